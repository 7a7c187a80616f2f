/*
 * Simulates an 80×56 image in which the target differs from the reference by a gain, an offset and
 * a spatial gradient, then fits corrections that map target values onto the reference from a grid
 * of paired samples. Compute builds the images and samples. FitSamples fits a 2-, 4- or 7-term
 * model and can reject outliers over repeated solves, with Solve doing each least-squares fit by
 * pivoted QR. Fit.Predict applies the coefficients to every pixel, and each fit adds its images,
 * metrics and charts to one result; a fit that throws only adds feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Atlas.Windows;
public static class LocalFitEngine
{
    /// <summary>
    /// X and Y are the sample's coordinates in [-1,1]; Index is its row-major pixel position.
    /// </summary>
    public record Sample(double X, double Y, double Target, double Reference, int Index);
    /// <summary>
    /// Kept marks the samples used in the final solve; TrainingRMS covers kept residuals, AllRMS
    /// every sample, and DiagonalRatio is the largest over the smallest QR pivot norm.
    /// </summary>
    public record Fit(double[] Coefficients, bool[] Kept, double TrainingRMS, double AllRMS, double DiagonalRatio)
    {
        /// <summary>
        /// The coefficient count selects the model, with terms in the same order as Features, so
        /// the two must stay aligned.
        /// </summary>
        public double Predict(double target,double x,double y)
        {var c=Coefficients;double value=c[0]*target+c[1];if(c.Length>=4)value+=c[2]*x+c[3]*y;if(c.Length==7)value+=c[4]*x*x+c[5]*x*y+c[6]*y*y;return value;}
    }
    /// <summary>
    /// For w=80, column 0 maps to -1 and column 79 to 1; a w or h of 1 divides by zero and gives
    /// non-finite values.
    /// </summary>
    public static (double X,double Y) Coordinate(int i,int w,int h) => ((2.0*(i%w))/(w-1)-1,(2.0*(i/w))/(h-1)-1);
    /// <summary>
    /// Any n other than 2 or 4 yields the 7-term row.
    /// </summary>
    public static double[] Features(Sample s,int n) => n==2?[s.Target,1]:n==4?[s.Target,1,s.X,s.Y]:[s.Target,1,s.X,s.Y,s.X*s.X,s.X*s.Y,s.Y*s.Y];
    /// <summary>
    /// Solves rows·coefficients ≈ rhs by Gram-Schmidt QR with column pivoting on copies of the
    /// design columns; rows must be non-empty, and a zero or non-finite largest column norm throws
    /// ArgumentException.
    /// </summary>
    public static (double[] Coefficients,double ConditionRatio) Solve(double[][] rows,double[] rhs)
    {int m=rows.Length,n=rows[0].Length;var columns=Enumerable.Range(0,n).Select(j=>rows.Select(r=>r[j]).ToArray()).ToArray();var order=Enumerable.Range(0,n).ToArray();var r=Enumerable.Range(0,n).Select(_=>new double[n]).ToArray();var projection=new double[n];var diagonals=new List<double>();double scale=columns.Max(c=>Math.Sqrt(c.Sum(x=>x*x)));if(!double.IsFinite(scale)||scale<=0)throw new ArgumentException("Sample design is rank-deficient or numerically unresolved; no correction is accepted.");
        // Each step swaps in the remaining column with the largest residual norm, with its order
        // slot and the R entries above row k. It throws if that norm is at or below 1e-10 of the
        // largest column norm, then normalises the column, projects rhs onto it and removes its
        // component from later columns.
        for(int k=0;k<n;k++){int pivot=k;double best=-1;for(int j=k;j<n;j++){double ss=columns[j].Sum(x=>x*x);if(ss>best){best=ss;pivot=j;}}(columns[k],columns[pivot])=(columns[pivot],columns[k]);(order[k],order[pivot])=(order[pivot],order[k]);for(int i=0;i<k;i++)(r[i][k],r[i][pivot])=(r[i][pivot],r[i][k]);double normk=Math.Sqrt(columns[k].Sum(x=>x*x));if(!double.IsFinite(normk)||normk<=scale*1e-10)throw new ArgumentException("Sample design is rank-deficient or numerically unresolved; no correction is accepted.");r[k][k]=normk;diagonals.Add(normk);var q=columns[k].Select(x=>x/normk).ToArray();projection[k]=q.Select((x,i)=>x*rhs[i]).Sum();for(int j=k+1;j<n;j++){r[k][j]=q.Select((x,i)=>x*columns[j][i]).Sum();for(int i=0;i<m;i++)columns[j][i]-=r[k][j]*q[i];}}
        // Back substitution upward through the upper-triangular R.
        var triangular=new double[n];for(int i=n-1;i>=0;i--){double sum=projection[i];for(int j=i+1;j<n;j++)sum-=r[i][j]*triangular[j];triangular[i]=sum/r[i][i];}
        // Undoes the pivot permutation so coefficient j matches feature j.
        var actual=new double[n];for(int j=0;j<n;j++)actual[order[j]]=triangular[j];
        return(actual,diagonals.Max()/diagonals.Min());
    }
    /// <summary>
    /// Only 2, 4 or 7 terms and between terms+2 and 256 samples are accepted.
    /// </summary>
    public static Fit FitSamples(Sample[] samples,int terms,bool robust)
    {if(!new[]{2,4,7}.Contains(terms)||samples.Length<terms+2||samples.Length>256)throw new ArgumentException("Fit needs finite paired samples and at least two more samples than coefficients.");
        var kept=Enumerable.Repeat(true,samples.Length).ToArray();double[] solution=[];double ratio=0;double[] residual;
        // Without robust this is one solve; with robust, up to four.
        for(int pass=0;pass<=(robust?3:0);pass++)
        {var indices=Enumerable.Range(0,samples.Length).Where(i=>kept[i]).ToArray();if(indices.Length<terms+2)throw new ArgumentException("Residual rejection left too little independent support; no correction is accepted.");var (coefficients,conditionRatio)=Solve(indices.Select(i=>Features(samples[i],terms)).ToArray(),indices.Select(i=>samples[i].Reference).ToArray());solution=coefficients;ratio=conditionRatio;if(!robust||pass==3)break;
            // Center and scale use only kept residuals; cutoff is 5.1891·scale, never below 0.003.
            // Rejected samples stay rejected, and an unchanged mask stops the loop, so returned
            // coefficients always come from a solve on the final mask.
            var allResiduals=samples.Select(s=>s.Reference-Features(s,terms).Select((x,i)=>x*solution[i]).Sum()).ToArray();var center=NM.Median(indices.Select(i=>allResiduals[i]));double scale=NM.Median(indices.Select(i=>Math.Abs(allResiduals[i]-center)));double cutoff=Math.Max(0.003,5.1891*scale);var next=kept.Select((v,i)=>v&&Math.Abs(allResiduals[i]-center)<=cutoff).ToArray();if(next.SequenceEqual(kept))break;kept=next;
        }
        residual=samples.Select(s=>s.Reference-Features(s,terms).Select((x,i)=>x*solution[i]).Sum()).ToArray();return new(solution,kept,NM.RMS(residual.Where((v,i)=>kept[i])),NM.RMS(residual),ratio);
    }
    public static LabResult Compute(LabParameters p)
    {
        double gain=p.V("signalGain",1.15),offset=p.V("offset",.035),gradient=p.V("gradient",.045),refDefect=p.V("referenceDefect",0);
        // With referenceDefect 0 the reference equals truth.
        var truth=new double[4480];var reference=new double[4480];var target=new double[4480];for(int i=0;i<4480;i++){var (x,y)=Coordinate(i,80,56);double t=.18+.13*Math.Exp(-Math.Pow((x-.12)/.48,2)-Math.Pow((y+.05)/.38,2));foreach(var (cx,cy,a) in new[]{(-.55,-.38,.37),(.43,-.49,.42),(.56,.45,.35)})t+=a*Math.Exp(-((x-cx)*(x-cx)+(y-cy)*(y-cy))/.003);
            // Speckle is deterministic: i=1 gives 37, so 0.012·(74/250−1) ≈ −0.0084. Since target
            // is affine in truth plus a linear gradient, a clean 4-term fit is exact: defaults
            // give c0=1/1.15≈0.870, c1≈−0.0304, c2≈−0.0391, c3≈−0.0196.
            double qx=(x+1)/2,qy=(y+1)/2;double localDefect=.18*Math.Exp(-Math.Pow((qx-.42)/.045,2)-Math.Pow((qy-.28)/.05,2));double speckle=.012*(2*((i*37+i/80*19)%251)/250.0-1);truth[i]=t;reference[i]=t+refDefect*(localDefect+speckle);target[i]=gain*t+offset+gradient*(x+.5*y);}
        // Support 0, 2 or other gives 4×4, 10×8 or 6×5 samples spanning 6%–94% of each axis;
        // column 0 lands at round(4.74)=5, the last at round(74.26)=74.
        int support=p.I("support",1);var (sx,sy)=support switch{0=>(4,4),2=>(10,8),_=>(6,5)};var samples=new List<Sample>();for(int r=0;r<sy;r++)for(int c=0;c<sx;c++){int x=(int)Math.Round((.06+.88*c/(sx-1))*79,MidpointRounding.AwayFromZero),y=(int)Math.Round((.06+.88*r/(sy-1))*55,MidpointRounding.AwayFromZero);int i=y*80+x;var (nx,ny)=Coordinate(i,80,56);samples.Add(new Sample(nx,ny,target[i],reference[i],i));}
        var result=new LabResult().Image("Reference",80,56,reference).Image("Uncorrected target",80,56,target);
        // The two-term fit always runs, then a 4- or 7-term fit; each has its own try so one
        // failure leaves the other. Difference mode shows 4·|corrected−reference|.
        foreach(int terms in new[]{2,p.I("basis",0)==0?4:7}){string name=terms==2?"Global gain + offset":"Spatial fit";try{var fit=FitSamples(samples.ToArray(),terms,p.B("robust"));var corrected=Enumerable.Range(0,target.Length).Select(i=>{var c=Coordinate(i,80,56);return fit.Predict(target[i],c.X,c.Y);}).ToArray();result.Image(name,80,56,p.B("difference")?corrected.Select((v,i)=>4*Math.Abs(v-reference[i])).ToArray():corrected);
            // Coefficient 0 is reported as gain, so the loop starts at 1; raw clips count values
            // outside [0,1].
            result.Metric(name+" gain",fit.Coefficients[0]).Metric(name+" training RMS",fit.TrainingRMS).Metric(name+" all-sample RMS",fit.AllRMS).Metric(name+" QR diagonal ratio",fit.DiagonalRatio).Metric(name+" retained samples",fit.Kept.Count(x=>x)).Metric(name+" reference RMS",NM.RMS(corrected.Select((v,i)=>v-reference[i]))).Metric(name+" truth RMS",NM.RMS(corrected.Select((v,i)=>v-truth[i]))).Metric(name+" raw clips",corrected.Count(x=>x<0||x>1));for(int k=1;k<fit.Coefficients.Length;k++)result.Metric(name+" coefficient "+k,fit.Coefficients[k]);
            // Target 0 and y 0 leave only the additive x terms, sampled at 101 points.
            if(terms!=2){var l=Enumerable.Range(0,101).Select(i=>fit.Predict(0,2.0*i/100-1,0)).ToArray();double rangeValue=Math.Max(.01,l.Max(Math.Abs));result.Charts.Add(new Series("Fitted additive correction · x −1→1",l,Minimum:-rangeValue,Maximum:rangeValue));var residual=samples.Select(s=>s.Reference-fit.Predict(s.Target,s.X,s.Y)).ToArray();double rv=Math.Max(.003,residual.Max(Math.Abs));result.Charts.Add(new Series("Paired-sample residuals · accent kept, red rejected",residual,samples.Select(s=>(s.X+1)/2).ToArray(),fit.Kept,Scatter:true,Minimum:-rv,Maximum:rv));}
            // Only fits that did not throw store arrays.
            result.Arrays[terms==2?"global":"local"]=corrected;result.Arrays[terms==2?"globalCoefficients":"localCoefficients"]=fit.Coefficients;
        }catch(ArgumentException ex){result.Feedback+=name+": "+ex.Message+"\n";}}
        // Each sample pixel is marked with 1.
        var grid=new double[4480];foreach(var s in samples)grid[s.Index]=1;result.Image("Paired sample grid",80,56,grid);result.Metric("Sample count",samples.Count);return result;
    }
}
