// Windows implementations of the deterministic lesson calculations.
namespace Atlas.Windows;
using static NM;
public static class BlurEngine
{
    /// <summary>
    /// Runs a separable blur: a horizontal pass, then a vertical pass with the same 1D kernel, both
    /// wrapping around the image edges. Input must have w*h values, and the kernel must have odd
    /// length, no negative taps and taps summing to 1 within 1e-12. With adjoint set, the kernel is
    /// reversed, which gives the transpose of this wrapped convolution; Restore uses that for its
    /// correction step.
    /// </summary>
    public static double[] Convolve(double[] values,int w,int h,double[] kernel,bool adjoint=false)
    {
        if(values.Length!=w*h || kernel.Length%2!=1 || kernel.Any(x=>x<0) || Math.Abs(kernel.Sum()-1)>1e-12)throw new ArgumentException("Invalid convolution input");
        // C# % keeps the sign of the dividend, so the size is added back before the second modulo;
        // wrap(-1,96) is (-1+96)%96 = 95.
        int wrap(int n,int size)=>((n%size)+size)%size;
        var k = adjoint ? kernel.Reverse().ToArray() : kernel;int radius=k.Length/2;var horizontal=new double[values.Length];var output=new double[values.Length];
        // A 3-tap kernel has radius 1, so at x=0 tap 0 reads column w-1. Both output arrays start
        // at zero and are accumulated into.
        for(int y=0;y<h;y++)for(int x=0;x<w;x++)for(int i=0;i<k.Length;i++)horizontal[y*w+x]+=k[i]*values[y*w+wrap(x+i-radius,w)];
        // This vertical pass reads the horizontal result, not the input.
        for(int y=0;y<h;y++)for(int x=0;x<w;x++)for(int i=0;i<k.Length;i++)output[y*w+x]+=k[i]*horizontal[wrap(y+i-radius,h)*w+x];
        return output;
    }
    /// <summary>
    /// Richardson–Lucy iteration that returns the restored image and the forward-fit RMS. fit[0]
    /// measures observed against its own reblur; one entry is appended per iteration, so the array
    /// always has iterations+1 values.
    /// </summary>
    public static (double[] image,double[] fit) Restore(double[] observed,int w,int h,double[] k,int iterations)
    {
        var prediction=Convolve(observed,w,h,k);var fit=new List<double>{RMS(prediction.Select((v,i)=>v-observed[i]))};
        // With zero iterations or no positive pixel, it returns a copy of observed and repeats the
        // first fit value iterations+1 times.
        if(iterations==0||!observed.Any(x=>x>0))return (observed.ToArray(),Enumerable.Repeat(fit[0],iterations+1).ToArray());
        // The update is multiplicative, so a zero pixel would stay zero forever; the 1e-12 floor
        // lets it grow.
        var current=observed.Select(x=>Math.Max(1e-12,x)).ToArray();
        for(int n=0;n<iterations;n++){
            // The denominator floor prevents division by zero. The ratio is blurred back with the
            // reversed kernel.
            var blurred=Convolve(current,w,h,k);var ratio=observed.Select((x,i)=>x/Math.Max(1e-12,blurred[i])).ToArray();var correction=Convolve(ratio,w,h,k,true);
            current=current.Select((x,i)=>x*correction[i]).ToArray();var forward=Convolve(current,w,h,k);fit.Add(RMS(forward.Select((x,i)=>x-observed[i])));
        }
        return (current,fit.ToArray());
    }
    public static LabResult Compute(LabParameters p)
    {
        // Each star is (column, row, amplitude).
        var stars=new[]{(20,16,.78),(76,15,.68),(72,50,.72)};
        var truth=Grid(96,64,(x,y)=>{double a=(x-48.0)/18,b=(y-35.0)/10,r2=a*a+b*b;return Unit(.025+.22*Math.Exp(-.5*r2)+.18*Math.Exp(-(((x-48.0)*(x-48.0))+((y-35.0)*(y-35.0)))/8)+.018*Math.Cos(.8*(x-48.0)+.13*(y-35.0))*Math.Exp(-.5*r2)+stars.Sum(s=>s.Item3*Math.Exp(-(Math.Pow(x-s.Item1,2)+Math.Pow(y-s.Item2,2))/(2*0.65*0.65))));});
        // The iteration count is clamped to 0..24 and also sets the unsharp gain below.
        double sigma=Bound(p.V("blurSigma",1.4),.5,2.5,1.4),noise=Bound(p.V("noise",.25),0,1,.25),ratio=Bound(p.V("psfRatio",1.0),.5,1.8,1.0);int iterations=Math.Clamp(p.I("iterations",8),0,24);
        // The assumed PSF width is sigma*ratio, so ratio 1 matches the true PSF; sigma 1.4 with
        // ratio 1.5 assumes 2.1.
        var truePsf=Kernel(Bound(sigma,.25,4.5,1.4));var assumed=Kernel(Bound(sigma*ratio,.25,4.5,1.4));
        var blurred=Convolve(truth,96,64,truePsf);
        // Deterministic noise: a column/row hash modulo 257 maps to 2h/256-1, in [-1,1], scaled by
        // .012*noise. For pixel 0 the hash is 31, giving -0.7578; with noise .25 that is about
        // -0.0023.
        var observed=blurred.Select((x,i)=>Unit(x+.012*noise*(2.0*((73*(i%96)+151*(i/96)+19*(i%96)*(i/96)+31)%257)/256-1))).ToArray();
        var restoredResult=Restore(observed,96,64,assumed,iterations);var restored=restoredResult.image;var restoredUnit=restored.Select(Unit).ToArray();
        // The gain is iterations/8, so the default 8 adds the full observed-minus-reblurred
        // difference and 0 leaves observed unchanged.
        var reblurred=Convolve(observed,96,64,assumed);var sharpened=observed.Select((x,i)=>x+(iterations/8.0)*(x-reblurred[i])).ToArray();var sharpenedUnit=sharpened.Select(Unit).ToArray();
        var result=new LabResult().Image("Known truth",96,64,truth).Image("Blurred observation",96,64,observed).Image("Classical RL restoration",96,64,restoredUnit).Image("Simple unsharp contrast",96,64,sharpenedUnit).Image("Restoration change ×4",96,64,restoredUnit.Select((x,i)=>4*Math.Abs(x-observed[i])).ToArray());
        foreach(var (label,values) in new[]{("Observed",observed),("Restored",restoredUnit),("Sharpened",sharpenedUnit)}){
            // i%96 is the column and i/96 the row of the 96×64 grid (6144 pixels). Star pixels lie
            // within distance 5 of any star.
            result.Metric(label+" stars RMS",RMS(Enumerable.Range(0,6144).Where(i=>stars.Any(s=>Math.Pow(i%96-s.Item1,2)+Math.Pow(i/96-s.Item2,2)<=25)).Select(i=>values[i]-truth[i])));
            // An ellipse with semi-axes 20 and 13 around (48,35).
            result.Metric(label+" galaxy RMS",RMS(Enumerable.Range(0,6144).Where(i=>Math.Pow((i%96-48)/20.0,2)+Math.Pow((i/96-35)/13.0,2)<=1).Select(i=>values[i]-truth[i])));
            // The top-left 12×12 corner.
            result.Metric(label+" background RMS",RMS(Enumerable.Range(0,6144).Where(i=>i%96<12&&i/96<12).Select(i=>values[i]-truth[i])));
        }
        // Clip counts use the unclipped restored and sharpened arrays.
        result.Metric("Restored clips",restored.Count(x=>x>1)).Metric("Sharpened low clips",sharpened.Count(x=>x<0)).Metric("Sharpened high clips",sharpened.Count(x=>x>1)).Metric("Raw restored peak",restored.Max()).Metric("Flux difference",restored.Sum()-observed.Sum());
        result.Charts.Add(new Series("Forward-fit RMS per iteration",restoredResult.fit));
        // Row 16, columns 10..30 (21 values), crossing the star at (20,16).
        foreach(var (label,values) in new[]{("Truth profile",truth),("Observed profile",observed),("Restored profile",restoredUnit),("Sharpened profile",sharpenedUnit)})result.Charts.Add(new Series(label,Enumerable.Range(10,21).Select(x=>values[96*16+x]).ToArray()));
        result.Charts.Add(new Series("True PSF kernel",truePsf));result.Charts.Add(new Series("Assumed PSF kernel",assumed));result.Arrays["rawRestored"]=restored;result.Arrays["fitRMS"]=restoredResult.fit;return result;
    }
}
public static class MLDenoiseEngine
{
    public static readonly (double X,double Y)[] Stars=[(22,18),(76,20),(70,52)];
    public static double FilamentY(double x) => 33+5*Math.Sin(x/18);
    /// <summary>
    /// Region 0 is a filament band with Gaussian width 3, tapered to zero over columns 10→20 and
    /// 86→76; at x=15 the taper is 0.5. Region 2 is everywhere and 3 is nowhere. Any other value
    /// takes the strongest single star Gaussian (sd 4), so overlapping stars never sum.
    /// </summary>
    public static double Region(int region,double x,double y)=>region switch {
        0=>Math.Exp(-.5*Math.Pow((y-FilamentY(x))/3,2))*Math.Clamp(Math.Min((x-10)/10,(86-x)/10),0,1),
        2=>1,3=>0,
        _=>Stars.Max(s=>Math.Exp(-.5*(Math.Pow(x-s.X,2)+Math.Pow(y-s.Y,2))/16)) };
    /// <summary>
    /// xorshift32 from a fixed nonzero seed, so each call yields the same sequence scaled into
    /// [-1,1].
    /// </summary>
    public static double[] Pattern(int n)
    {
        uint state=1831565813u;var output=new double[n];
        for(int i=0;i<n;i++){state^=state<<13;state^=state>>17;state^=state<<5;output[i]=2.0*state/4294967295.0-1;}
        return output;
    }
    /// <summary>
    /// Mixes each pixel toward the baseline by weight amount*(1-protection*region). With amount .8
    /// and protection .9, a region-1 pixel gets .08 and a region-0 pixel .8. All inputs must be
    /// finite and in [0,1].
    /// </summary>
    public static double[] Blend(double[] original,double[] baseline,double[] region,double amount,double protection)
    {
        if(original.Length==0||baseline.Length!=original.Length||region.Length!=original.Length||new[]{amount,protection}.Any(x=>!double.IsFinite(x)||x<0||x>1)||original.Concat(baseline).Concat(region).Any(x=>!double.IsFinite(x)||x<0||x>1))throw new ArgumentException("Use finite bounded lesson settings. Reset lab restores the example.");
        return original.Select((x,i)=>{double weight=amount*(1-protection*region[i]);return (1-weight)*x+weight*baseline[i];}).ToArray();
    }
    public static LabResult Compute(LabParameters p)
    {
        double noise=p.V("noise",.04),sigma=p.V("sigma",1.5),amount=p.V("amount",.8),protection=p.V("protection",.9);
        // Amount and protection are validated inside Blend.
        if(!double.IsFinite(noise)||noise<0||noise>.08||!double.IsFinite(sigma)||sigma<.5||sigma>2.5)throw new ArgumentException("Use finite bounded lesson settings. Reset lab restores the example.");
        var clean=Grid(96,64,(x,y)=>.11+.1*Math.Exp(-.5*(Math.Pow((x-52)/19.0,2)+Math.Pow((y-35)/14.0,2)))+.065*Math.Exp(-.5*Math.Pow((y-FilamentY(x))/.8,2))*Math.Exp(-.5*Math.Pow((x-48)/24.0,2))+Enumerable.Range(0,3).Sum(j=>(.38+.04*j)*Math.Exp(-.5*(Math.Pow(x-Stars[j].X,2)+Math.Pow(y-Stars[j].Y,2))/.9)));
        var pattern=Pattern(6144);var noisy=clean.Select((x,i)=>x+noise*pattern[i]).ToArray();var currentRegion=Grid(96,64,(x,y)=>Region(p.I("region",0),x,y));
        // The mask equals 1-protection*region, so amount times its mean is the average blend
        // weight reported below.
        var baseline=Convolve(noisy,96,64,Kernel(sigma));var blended=Blend(noisy,baseline,currentRegion,amount,protection);var mask=currentRegion.Select(x=>1-protection*x).ToArray();
        var result=new LabResult().Image("Noisy input",96,64,noisy).Image("Smoothed baseline",96,64,baseline).Image("Protected blend",96,64,blended).Image("Selected region",96,64,currentRegion).Image("Application mask",96,64,mask).Image("Difference ×4",96,64,blended.Select((x,i)=>4*Math.Abs(x-noisy[i])).ToArray());
        // Background is the top-left 16×16. Filament pixels are in columns 20..75 with a row
        // within 1 of the centerline.
        foreach(var (label,indices) in new[]{("Background",Enumerable.Range(0,6144).Where(i=>i%96<16&&i/96<16).ToArray()),("Filament",Enumerable.Range(0,6144).Where(i=>i%96>=20&&i%96<76&&Math.Abs(i/96-FilamentY(i%96))<1).ToArray())})
            foreach(var (name,values) in new[]{("input",noisy),("baseline",baseline),("result",blended)})result.Metric(label+" "+name+" RMS",RMS(indices.Select(i=>values[i]-clean[i])));
        // Display clips count changes above 0.25, which exceed 1 after the ×4 scaling.
        result.Metric("Change RMS",RMS(blended.Select((x,i)=>x-noisy[i]))).Metric("Mean applied weight",amount*mask.Average()).Metric("Difference display clips",blended.Select((x,i)=>4*Math.Abs(x-noisy[i])).Count(x=>x>1));
        result.Image("Known clean teaching scene",96,64,clean);
        foreach(var (label,values) in new[]{("Input row 36",noisy),("Baseline row 36",baseline),("Blended row 36",blended)})result.Charts.Add(new Series(label,values.Skip(96*36).Take(96).ToArray(),null,null,false,0,.8));
        result.Arrays["result"]=blended;result.Arrays["pattern"]=pattern;result.Arrays["applicationMask"]=mask;return result;
    }
}
