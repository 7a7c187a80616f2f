using System;
using System.Linq;

namespace Atlas.Windows.LegacyB;

/// <summary>Immutable normalised RGB pixel.</summary>
public readonly record struct Pixel(double R, double G, double B) {
    /// <summary>Mean intensity.</summary>
    public double I => (R+G+B)/3;

    /// <summary>Applies the same function independently to each channel.</summary>
    public Pixel Map(Func<double,double> f) => new(f(R), f(G), f(B));

    /// <summary>Frozen channel vector.</summary>
    public double[] Values => [R,G,B];
}

/// <summary>
/// Shared numeric helpers. On bad input they return an empty array, null, NaN, zero or infinity
/// rather than throwing, and callers test for these.
/// </summary>
public static class MathB {
    /// <summary>Clamps a change or strength parameter from 0 to 100%.</summary>
    public static double Unit(double x) => double.IsFinite(x) ? Math.Clamp(x,0,1) : 0;

    /// <summary>Achromatic pixel.</summary>
    public static Pixel Grey(double x) => new(x,x,x);

    /// <summary>Original smooth plate.</summary>
    public static Pixel Scene(double x,double y) {
        // a and b are offsets from (.58, .52) scaled by .19 and .15. g is a broad Gaussian peaking
        // at .12 there, and s collects the spot contributions.
        double a=(x-.58)/.19, b=(y-.52)/.15, g=.12*Math.Exp(-(a*a+b*b)/2), s=0;
        // Five narrow spots given as (centre x, centre y, peak). With the .00013 divisor, a point
        // .01 from a centre gets exp(−.0001/.00013) ≈ 0.46 of that spot's peak.
        foreach (var (cx,cy,cz) in new (double,double,double)[] {(.22,.28,.70),(.71,.22,.82),(.80,.71,.60),(.33,.76,.55),(.55,.42,.90)}) s+=cz*Math.Exp(-((x-cx)*(x-cx)+(y-cy)*(y-cy))/.00013);
        // The broad glow is tinted by channel gains 1.2, .65 and .85, while the spots add equally
        // to every channel and so stay neutral. At the glow centre this gives R .144, G .078, B
        // .102 before spots.
        return new(g*1.2+s,g*.65+s,g*.85+s);
    }

    /// <summary>Renders a 128×84 raster in row-major reading order.</summary>
    public static Pixel[] Raster(Func<double,double,Pixel> f,int w=128,int h=84)=>Enumerable.Range(0,w*h).Select(i=>f((double)(i%w)/(w-1),(double)(i/w)/(h-1))).ToArray();

    /// <summary>Root-mean-square difference between equal vectors.</summary>
    public static double RMS(double[] a,double[] b)=>a.Length>0&&a.Length==b.Length?Math.Sqrt(a.Zip(b,(x,y)=>(x-y)*(x-y)).Average()):double.PositiveInfinity;

    /// <summary>Root-mean-square second difference.</summary>
    public static double Rough(double[] a)=>a.Length<3?0:Math.Sqrt(Enumerable.Range(1,a.Length-2).Select(i=>Math.Pow(a[i-1]-2*a[i]+a[i+1],2)).Average());

    /// <summary>Normalised cyclic Gaussian kernel.</summary>
    public static double[] Kernel(int n,double sigma)=>n<2||!double.IsFinite(sigma)||sigma<=0?[]:Enumerable.Range(0,n).Select(i=>Math.Exp(-.5*Math.Pow(Math.Min(i,n-i)/sigma,2))).ToArray() is var a?a.Select(x=>x/a.Sum()).ToArray():[];

    /// <summary>Exact cyclic convolution.</summary>
    public static double[] Convolve(double[] a,double[] k) {
        // The kernel must span the whole cycle, the same length as the signal, as Kernel(n, …)
        // produces. An empty or mismatched input yields an empty result rather than an exception.
        if (a.Length==0||a.Length!=k.Length) return [];
        // r starts zeroed and accumulates the weighted sum for each output sample.
        int n=a.Length; double[] r=new double[n];
        // O(n²) direct sum. Since i−j is at least −(n−1), adding n before the modulo keeps the
        // index in 0..n−1. For example n = 96, i = 0, j = 5 reads a[91].
        for(int i=0;i<n;i++)for(int j=0;j<n;j++)r[i]+=k[j]*a[(i-j+n)%n];
        return r;
    }

    /// <summary>Least-squares background plane z = xa + yb + c.</summary>
    public static double[]? Plane((double X,double Y,double Z)[] samples) {
        // Three unknowns need at least three samples. Testing the sum X+Y+Z rejects any NaN or
        // infinity in one check, and also rejects triples whose sum overflows.
        if(samples.Length<3||samples.Any(s=>!double.IsFinite(s.X+s.Y+s.Z)))return null;
        // Augmented 3×4 matrix: columns 0 to 2 take the sum of v·vᵀ and column 3 takes the sum of
        // v·Z.
        double[,] m=new double[3,4];
        // Accumulates the normal equations with basis v = (1, X, Y). Because the constant comes
        // first, the solved coefficients are ordered constant, X, Y, not the a, b, c order of the
        // summary.
        for(int k=0;k<samples.Length;k++){double[] v={1,samples[k].X,samples[k].Y};for(int i=0;i<3;i++){for(int j=0;j<3;j++)m[i,j]+=v[i]*v[j];m[i,3]+=v[i]*samples[k].Z;}}
        // Gauss-Jordan elimination with partial pivoting. A pivot at or below 1e-10 means the
        // system is singular, as when all samples share one X or lie on one line, and null is
        // returned. Rows are swapped before the pivot row is divided through. The elimination runs
        // over every other row, above and below, so column 3 ends up holding the solution with no
        // back substitution. Inner loops start at column i because earlier columns are already
        // zero.
        for(int i=0;i<3;i++){int p=i;for(int j=i+1;j<3;j++)if(Math.Abs(m[j,i])>Math.Abs(m[p,i]))p=j;if(Math.Abs(m[p,i])<=1e-10)return null;for(int j=0;j<4;j++)(m[i,j],m[p,j])=(m[p,j],m[i,j]);double s=m[i,i];for(int j=i;j<4;j++)m[i,j]/=s;for(int r=0;r<3;r++)if(r!=i){double f=m[r,i];for(int j=i;j<4;j++)m[r,j]-=f*m[i,j];}}
        // Returned as [c, a, b]: the constant term, then the X coefficient, then the Y
        // coefficient.
        return[m[0,3],m[1,3],m[2,3]];
    }

    /// <summary>Median of finite numbers.</summary>
    public static double Median(double[] a)=>a.Length==0||a.Any(x=>!double.IsFinite(x))?double.NaN:a.Order().ToArray() is var s?(s.Length%2==1?s[s.Length/2]:(s[s.Length/2-1]+s[s.Length/2])/2):0;
}

/// <summary>Independent additive RGB gains.</summary>
public sealed class RGBModel {
    /// <summary>Per-channel gain sliders.</summary>
    public double RedGain=1,GreenGain=1,BlueGain=1;
    /// <summary>Independent channel switches.</summary>
    public bool Red=true,Green=true,Blue=true;
    /// <summary>Exchanges the red and blue channels.</summary>
    public bool Swap;
    /// <summary>One sample on the original smooth plate.</summary>
    public Pixel Output(double x,double y){var p=MathB.Scene(x,y);return new(Red?RedGain*(Swap?p.B:p.R):0,Green?GreenGain*p.G:0,Blue?BlueGain*(Swap?p.R:p.B):0);}
}

/// <summary>Original two-dimensional affine recovery model.</summary>
public sealed class AffineModel {
    /// <summary>Ten calibration pairs; the seventh becomes an outlier when contaminated.</summary>
    public (double X,double Y)[] Pairs => Enumerable.Range(0,10).Select(i=>{double x=.05+.1*i;return(x,Contaminate&&i==6?.98:.04+.85*x);}).ToArray();
    /// <summary>Lower bound of the selection interval.</summary>
    public double Lower=0;
    /// <summary>Upper bound of the selection interval.</summary>
    public double Upper=1;
    /// <summary>Replaces the seventh pair with an outlier.</summary>
    public bool Contaminate;
    /// <summary>Pairs strictly inside the selection interval.</summary>
    public (double X,double Y)[] Selected=>Pairs.Where(p=>p.X>Lower&&p.Y>Lower&&p.X<Upper&&p.Y<Upper).ToArray();

    /// <summary>Ordinary least squares on selected pairs.</summary>
    public static (double Intercept,double Slope)? Fit((double X,double Y)[] p){if(p.Length<2||p.Any(x=>!double.IsFinite(x.X)||!double.IsFinite(x.Y)))return null;double mx=p.Average(x=>x.X),my=p.Average(x=>x.Y),d=p.Sum(x=>Math.Pow(x.X-mx,2));if(d<=1e-12)return null;double m=p.Sum(x=>(x.X-mx)*(x.Y-my))/d,b=my-m*mx;return double.IsFinite(m)&&double.IsFinite(b)?(b,m):null;}
    /// <summary>Displayed affine determination.</summary>
    public (double Intercept,double Slope)? Solution=>Fit(Selected);
}

/// <summary>Clipped adaptive histogram equalisation on a 64×44 raster.</summary>
public sealed class LocalContrastModel {
    /// <summary>Neighbourhood radius.</summary>
    public int Radius=5;
    /// <summary>Contrast factor; 2× gives cap 2/32.</summary>
    public double Clip=2,Amount=.45;
    /// <summary>Redistributes histogram excess until its mass is one.</summary>
    public static double[] Capped(int[] counts,double factor){if(counts.Length==0||counts.Any(x=>x<0)||counts.Sum()<=0||!double.IsFinite(factor))return[];double n=counts.Sum(),cap=Math.Max(1,factor)/counts.Length;if(factor<=1)return Enumerable.Repeat(1/(double)counts.Length,counts.Length).ToArray();double[] p=counts.Select(x=>Math.Min(cap,x/n)).ToArray();double lo=0,hi=cap;for(int k=0;k<40;k++){double mid=(lo+hi)/2;if(p.Sum(x=>Math.Min(cap,x+mid))<1)lo=mid;else hi=mid;}return p.Select(x=>Math.Min(cap,x+(lo+hi)/2)).ToArray();}
    /// <summary>Clean synthetic scene with a flat dark corner.</summary>
    public static readonly double[] Clean=Enumerable.Range(0,64*44).Select(i=>{double x=(i%64)/63.0,y=(i/64)/43.0;if(x<.24&&y<.30)return .14;return .14+.32*Math.Exp(-Math.Pow((x-.57)/.25,2)-Math.Pow((y-.53)/.22,2))+.035*Math.Sin(35*x+9*y)*Math.Exp(-Math.Pow((x-.57)/.27,2)-Math.Pow((y-.53)/.28,2))+.55*Math.Exp(-Math.Pow((x-.78)/.025,2)-Math.Pow((y-.25)/.035,2));}).ToArray();
    /// <summary>Deterministic camera noise makes independent local redistributions visible.</summary>
    public static readonly double[] Input=Clean.Select((v,i)=>v+.007*Math.Sin(i*12.9898+3.1)).ToArray();

    /// <summary>Applies the deterministic equaliser.</summary>
    public double[] Output(){double[] q=(double[])Input.Clone();int r=Math.Clamp(Radius,2,12);double t=MathB.Unit(Amount);if(t<=0||!double.IsFinite(Clip))return q;for(int y=0;y<44;y++)for(int x=0;x<64;x++){int[] c=new int[32];for(int yy=Math.Max(0,y-r);yy<=Math.Min(43,y+r);yy++)for(int xx=Math.Max(0,x-r);xx<=Math.Min(63,x+r);xx++)c[Math.Min(31,(int)(MathB.Unit(Input[yy*64+xx])*32))]++;double[] capped=Capped(c,Clip);int i=y*64+x;double p=MathB.Unit(Input[i])*32;int b=Math.Min(31,(int)p);double v=capped.Take(b).Sum()+(p-b)*capped[b];q[i]=(1-t)*Input[i]+t*v;}return q;}
    /// <summary>Standard deviation of a representative quiet neighbourhood.</summary>
    public static double Quiet(double[] a){double[] quiet=Enumerable.Range(0,12).SelectMany(y=>Enumerable.Range(0,15).Select(x=>a[y*64+x])).ToArray();double m=quiet.Average();return Math.Sqrt(quiet.Average(x=>(x-m)*(x-m)));}
}

/// <summary>Fixed local-mean decomposition of a one-dimensional profile.</summary>
public sealed class CoarseModel {
    /// <summary>Original bell scene.</summary>
    public static readonly double[] Input=Enumerable.Range(0,128).Select(i=>{double x=i/127.0;return .04+.77*Math.Exp(-Math.Pow((x-.52)/.14,2))+.045*Math.Sin(95*x)*Math.Exp(-Math.Pow((x-.52)/.16,2))+.1*Math.Exp(-Math.Pow((x-.17)/.04,2));}).ToArray();
    /// <summary>Width of the cyclic local mean.</summary>
    public double Scale=7;
    /// <summary>Original compressive coarse-scale slider.</summary>
    public double Strength=2;
    /// <summary>Original blend slider from original to reconstructed.</summary>
    public double Amount=.6;
    /// <summary>Cyclic Gaussian local mean at the selected scale.</summary>
    public double[] Base=>MathB.Convolve(Input,MathB.Kernel(128,Scale));
    /// <summary>Concave compression curve.</summary>
    public static double Compress(double x,double c)=>(1+Math.Max(0,c))*x/(1+Math.Max(0,c)*x);

    /// <summary>Compress base component and recombine original details.</summary>
    public double[] Output()=>Input.Zip(Base,(x,b)=>(1-MathB.Unit(Amount))*x+MathB.Unit(Amount)*(Compress(b,Strength)+x-b)).ToArray();
}

/// <summary>Iterative visualisation of Lucy-Richardson probability flow.</summary>
public sealed class RestorationModel {
    /// <summary>One-dimensional slice with two nearby and one distant peak.</summary>
    public static readonly double[] Truth=Enumerable.Range(0,96).Select(i=>.03+.55*Math.Exp(-.5*Math.Pow((i-30)/1.4,2))+.34*Math.Exp(-.5*Math.Pow((i-39)/1.8,2))+.12*Math.Exp(-.5*Math.Pow((i-65)/7,2))).ToArray();
    /// <summary>Blur before noise.</summary>
    public static readonly double[] Blurred=MathB.Convolve(Truth,MathB.Kernel(96,2.2));
    /// <summary>Deterministic sinusoidal observation noise.</summary>
    public double[] Observation=>Blurred.Select((v,i)=>Math.Max(1e-9,v+Math.Max(0,Noise)*Math.Sin(2.7*i+.3))).ToArray();
    /// <summary>Original Gaussian and noise adjustments.</summary>
    public double Sigma=2.2,Noise=.003;
    /// <summary>Iteration count, clamped to at most 80.</summary>
    public int Iterations=8;
    /// <summary>Runs normalised Richardson iteration.</summary>
    public double[] Restored(){double[] o=Observation,k=MathB.Kernel(96,Sigma);if(k.Length!=96)return o;double[] x=Enumerable.Repeat(o.Average(),96).ToArray();for(int n=0;n<Math.Clamp(Iterations,0,80);n++){var a=MathB.Convolve(x,k);var r=MathB.Convolve(o.Zip(a,(p,q)=>p/Math.Max(1e-12,q)).ToArray(),k);x=x.Zip(r,(p,q)=>p*q).ToArray();}return x;}
}

/// <summary>Elliptical response of one stored point-spread function.</summary>
public sealed class PSFModel {
    /// <summary>Full width at half maximum, axis ratio, angle in degrees and Moffat exponent.</summary>
    public double Fwhm=4,Ratio=.7,Angle=25,Beta=2.5;
    /// <summary>Selects the Gaussian instead of the Moffat profile.</summary>
    public bool Gaussian;
    /// <summary>Original acceptance rules for finite values and ranges.</summary>
    public bool Valid=>double.IsFinite(Fwhm)&&Fwhm>0&&double.IsFinite(Ratio)&&Ratio>0&&Ratio<=1&&double.IsFinite(Angle)&&double.IsFinite(Beta)&&Beta>1;
    /// <summary>Gaussian width.</summary>
    public double Sigma=>Fwhm/(2*Math.Sqrt(2*Math.Log(2)));
    /// <summary>Moffat core scale.</summary>
    public double Alpha=>Fwhm/(2*Math.Sqrt(Math.Pow(2,1/Beta)-1));
    /// <summary>Elliptical Gaussian or Moffat envelope.</summary>
    public double Value(double x,double y,bool? gaussian=null){if(!Valid||!double.IsFinite(x)||!double.IsFinite(y))return 0;double a=Angle*Math.PI/180,u=x*Math.Cos(a)+y*Math.Sin(a),v=-x*Math.Sin(a)+y*Math.Cos(a),s=gaussian??Gaussian?Sigma:Alpha,r=Math.Pow(u/s,2)+Math.Pow(v/(s*Ratio),2);return gaussian??Gaussian?Math.Exp(-.5*r):Math.Pow(1+r,-Beta);}
    /// <summary>151 samples along the major axis from 0 to 15 in steps of 0.1.</summary>
    public double[] Profile(bool? gaussian=null)=>Enumerable.Range(0,151).Select(i=>Value(i/10.0*Math.Cos(Angle*Math.PI/180),i/10.0*Math.Sin(Angle*Math.PI/180),gaussian)).ToArray();
    /// <summary>Analytic volume under the profile.</summary>
    public double Area=>Valid?(Gaussian?2*Math.PI*Sigma*Sigma*Ratio:Math.PI*Alpha*Alpha*Ratio/(Beta-1)):0;
}

/// <summary>Seamless fuzzy extraction with optional spatial neighbourhood voting.</summary>
public sealed class RangeModel {
    /// <summary>Band limits and feather width.</summary>
    public double Lower=.25,Upper=.65,Feather=.05;
    /// <summary>Neighbourhood smoothing width; zero disables smoothing.</summary>
    public double Sigma;
    /// <summary>Original non-destructive mask inversion.</summary>
    public bool Invert;
    /// <summary>Deterministic 64×44 input raster.</summary>
    public static readonly double[] Input=Enumerable.Range(0,64*44).Select(i=>{double x=(i%64)/63.0,y=(i/64)/43.0;return MathB.Unit(.08+.17*x+.43*Math.Exp(-Math.Pow((x-.52)/.26,2)-Math.Pow((y-.56)/.30,2))+.68*Math.Exp(-Math.Pow((x-.79)/.032,2)-Math.Pow((y-.23)/.045,2)));}).ToArray();
    /// <summary>
    /// Smoothstep: 0 for x at or below l, 1 at or above u, and 3t²−2t³ in between, passing 0.5 at
    /// the midpoint. With Lower .25 and Feather .05, x = .25 gives t = .5 and a value of .5.
    /// Membership only calls this when Feather &gt; 0, so u − l is always positive.
    /// </summary>
    private static double Smooth(double l,double u,double x){double t=MathB.Unit((x-l)/(u-l));return t*t*(3-2*t);}
    /// <summary>Independent smooth intervals multiplied together.</summary>
    public double Membership(double x)=>!double.IsFinite(Lower)||!double.IsFinite(Upper)||!double.IsFinite(Feather)||!double.IsFinite(x)||Lower>Upper?0:Feather<=0?(x>=Lower&&x<=Upper?1:0):Smooth(Lower-Feather,Lower+Feather,x)*(1-Smooth(Upper-Feather,Upper+Feather,x));
    /// <summary>Mask output after optional neighbourhood support and inversion.</summary>
    public double[] Output(){double[] m=Input.Select(Membership).ToArray();double[] s=Sigma<=0?m:NeighbourhoodModel.Blur(m,64,44,Sigma,Math.Min(12,Math.Max(1,(int)Math.Ceiling(3*Math.Min(3,Sigma))))).Select(MathB.Unit).ToArray();return Invert?s.Select(x=>1-x).ToArray():s;}
}
