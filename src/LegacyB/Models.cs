/*
 * Synthetic models for image-processing demonstrations: Gaussian blur and unsharp masking on
 * row-major arrays, saturation recovery from a long and short exposure, 1-D resampling, grid flips
 * and rotations, footprint-weighted binning of sub-pixel samples, sky background fitting, and
 * median-targeted intensity stretches. Most methods check their inputs and return an empty array
 * or null rather than throwing. The instance classes keep their settings in public fields and
 * rebuild their outputs from them on each read; only BackgroundModel caches, and it rebuilds when
 * those fields change.
 */
namespace Atlas.Windows.LegacyB;

public static class NeighbourhoodModel
{
    /// <summary>
    /// Returns an odd-length Gaussian normalised to sum 1, or empty for a non-finite sigma, one
    /// above 8, or one below 0.25 when no radius is given. For sigma 1 the radius is ceil(3) = 3,
    /// giving 7 taps.
    /// </summary>
    public static double[] Kernel(double sigma, int? radius = null)
    {
        if (!double.IsFinite(sigma) || sigma < (radius is null ? .25 : double.Epsilon) || sigma > 8)
        {
            return [];
        }
        var r = radius ?? (int)Math.Ceiling(3 * sigma);
        var k = Enumerable.Range(-r, 2 * r + 1).Select(i => Math.Exp(-((double)i*i)/(2*sigma*sigma))).ToArray();
        var s = k.Sum();
        return k.Select(x => x/s).ToArray();
    }
    public static double[] Blur(double[] a,int w,int h,double sigma,int? radius=null)
    {
        var k=Kernel(sigma,radius);
        // Input is limited to 16384 finite values that exactly fill w by h, and the kernel must be
        // non-empty.
        if(w<=0||h<=0||w>4096||h>4096||a.Length!=w*h||a.Length>16384||a.Any(x=>!double.IsFinite(x))||k.Length==0)return [];
        var c=k.Length/2;
        var b=new double[a.Length];var result=new double[a.Length];
        // Horizontal pass into b; Math.Clamp repeats the edge pixel for taps that fall outside the
        // row.
        for(var y=0;y<h;y++)for(var x=0;x<w;x++)for(var i=0;i<k.Length;i++)b[y*w+x]+=k[i]*a[y*w+Math.Clamp(x+i-c,0,w-1)];
        if(b.Any(x=>!double.IsFinite(x)))return [];
        // Vertical pass over the horizontal result, so the two 1-D passes make one separable 2-D
        // Gaussian with the same edge clamping.
        for(var y=0;y<h;y++)for(var x=0;x<w;x++)for(var i=0;i<k.Length;i++)result[y*w+x]+=k[i]*b[Math.Clamp(y+i-c,0,h-1)*w+x];
        return result.All(double.IsFinite)?result:[];
    }
    public static double[] Enhance(double[] a,double[] b,double gain)
    {
        if(a.Length==0||a.Length!=b.Length||!double.IsFinite(gain)||gain<0||gain>5||a.Concat(b).Any(x=>!double.IsFinite(x)))return [];
        // A gain of zero returns the same array instance as a, not a copy.
        if(gain==0)return a;
        // Unsharp mask: with b a blurred copy of a, gain 1, x 0.5 and y 0.3 gives 0.7.
        var o=a.Zip(b,(x,y)=>x+gain*(x-y)).ToArray();
        return o.All(double.IsFinite)?o:[];
    }
    public static double[] Scene(int w=96,int h=64){if(w<=0||h<=0||w>4096||h>4096||(long)w*h>16384)return [];
        // Pixel coordinates over a 0.08 floor: a broad glow and two narrow peaks centred near
        // (43,28) and (72,19).
        return Enumerable.Range(0,w*h).Select(i=>{double x=i%w,y=i/w;return .08+.2*Math.Exp(-Math.Pow((x-59)/22,2)/2-Math.Pow((y-35)/17,2)/2)+.65*Math.Exp(-Math.Pow((x-43)/1.3,2)/2-Math.Pow((y-28)/1.3,2)/2)+.3*Math.Exp(-Math.Pow((x-72)/1.7,2)/2-Math.Pow((y-19)/1.7,2)/2);}).ToArray();}
    public static double[] Perturbation(int n){if(n<=0||n>16384)return [];
        // Each index is mixed deterministically with xor-shifts and multiplies; the top 53 bits
        // divided by 2^53 give [0,1), which is then mapped to [-1,1).
        return Enumerable.Range(0,n).Select(i=>{ulong z=(ulong)i+0x9e3779b97f4a7c15UL;z=(z^(z>>30))*0xbf58476d1ce4e5b9UL;z=(z^(z>>27))*0x94d049bb133111ebUL;z^=z>>31;return 2*(z>>11)/9007199254740992.0-1;}).ToArray();}
    public static double[] Binary(double[] a,double t)=>double.IsFinite(t)&&t>=0&&t<=1&&a.Length>0&&!a.Any(x=>!double.IsFinite(x))?a.Select(x=>x<t?0d:1d).ToArray():[];
    /// <summary>
    /// Linear ramp from t-half to t+half; with t 0.5 and half 0.06, inputs 0.44, 0.5 and 0.56 map
    /// to 0, 0.5 and 1.
    /// </summary>
    public static double[] Soft(double[] a,double t,double half=.06)=>double.IsFinite(t)&&t>=0&&t<=1&&double.IsFinite(half)&&half>0&&half<=1&&a.Length>0&&!a.Any(x=>!double.IsFinite(x))?a.Select(x=>Math.Clamp((x-t+half)/(2*half),0,1)).ToArray():[];
}
public sealed class ExposureModel
{
    public double LongTime=1;public double Ratio=.125;public bool IncludeShort=true;
    public static double Scene(double x,double y)=>.08+.5*Math.Exp(-Math.Pow(x-.55,2)/.07-Math.Pow(y-.5,2)/.13)+10*Math.Exp(-Math.Pow(x-.47,2)/.0012-Math.Pow(y-.44,2)/.0012);
    public static double? Measurement(double r,double time)
    {
        if(!double.IsFinite(r)||r<0||!double.IsFinite(time)||time<=0||!double.IsFinite(r*time))return null;
        // The sensor saturates at 1, so any r*time of 1 or more reads as 1.
        return Math.Min(1,r*time);
    }
    public static (double? Value,bool UsedShort)? Recover(double l,double? s,double lt,double st)
    {if(!double.IsFinite(l)||l<0||l>1||!double.IsFinite(lt)||lt<=0||!double.IsFinite(st)||st<=0||st>=lt)return null;
        // An unsaturated long reading wins; otherwise an unsaturated short one is used; if both
        // clip, Value is null.
        if(l<1){var v=l/lt;if(!double.IsFinite(v))return null;return (v,false);}if(s is double d){if(!double.IsFinite(d)||d<0||d>1)return null;if(d<1){var v=d/st;if(!double.IsFinite(v))return null;return (v,true);}}return (null,false);}
    /// <summary>
    /// Short time is LongTime*Ratio, and Recover returns null unless that is below LongTime. With r
    /// 4, LongTime 1 and Ratio 0.125, the long read clips at 1 and the short 0.5 gives 0.5/0.125 =
    /// 4 with UsedShort true.
    /// </summary>
    public (double? Value,bool UsedShort)? Result(double r){var l=Measurement(r,LongTime);var s=Measurement(r,LongTime*Ratio);if(l==null||s==null)return null;return Recover(l.Value,IncludeShort?s:null,LongTime,LongTime*Ratio);}
}
public sealed class GridModel
{
    public int Count=16;public int Method=1;
    public static double Truth(double x)=>.18+.09*Math.Sin(1.3*Math.PI*x)+.62*Math.Exp(-Math.Pow((x-14.4)/.4,2)/2)+.2*Math.Exp(-Math.Pow((x-21)/2.5,2)/2);
    public static double[] Input => Enumerable.Range(0,32).Select(i=>Truth(i+.5)).ToArray();
    public static double[]? Resample(double[] a,int n,int method)
    {
        if(a.Length==0||a.Any(x=>!double.IsFinite(x))||n<=0||n>4096)return null;
        var length=a.Length;
        if(method==2)
        {
            // Block averaging needs n to divide the input length evenly.
            if(n>length||length%n!=0)return null;
            var stride=length/n;
            return Enumerable.Range(0,n).Select(j=>
            {
                var part=a.Skip(j*stride).Take(stride).ToArray();
                var scale=part.Max(Math.Abs);
                if(scale==0)return 0;
                // Dividing by scale and multiplying back gives the block mean; the clamps only
                // bound it by the block's range.
                var shape=Math.Clamp(part.Sum(x=>x/scale)/stride,-1,1);
                return Math.Clamp(shape*scale,part.Min(),part.Max());
            }).ToArray();
        }
        return Enumerable.Range(0,n).Select(j=>
        {
            // Centre of output cell j in input units; for 32 inputs and n 16, j=0 gives pos 1.
            var pos=(j+.5)*length/n;
            if(method==0)return a[Math.Clamp((int)Math.Floor(pos),0,length-1)];
            // Every method other than 0 and 2 interpolates linearly; pos 1 gives t 0.5, blending
            // a[0] and a[1] equally.
            var t=pos-.5;var f=t-Math.Floor(t);var i=(int)Math.Floor(t);
            return (1-f)*a[Math.Clamp(i,0,length-1)]+f*a[Math.Clamp(i+1,0,length-1)];
        }).ToArray();
    }
    public double[]? Output => Resample(Input,Count,Method);
}
public sealed class PermutationModel
{
    public int Operation;public int Selected;
    public int Width=>Operation is 1 or 2?4:6;
    public int Height=>Operation is 1 or 2?6:4;
    /// <summary>
    /// Samples are row-major on a 6-wide, 4-tall grid. Operations 1 and 2 rotate by a quarter turn
    /// clockwise and anticlockwise onto a 4-by-6 grid, 3 rotates by a half turn, 4 mirrors
    /// left-right, 5 flips top-bottom, and any other value leaves samples in place.
    /// </summary>
    public (int X,int Y) Destination(int sample)
    {
        int x=sample%6,y=sample/6;
        return Operation switch
        {
            1 => (3-y,x),
            2 => (y,5-x),
            3 => (5-x,3-y),
            4 => (5-x,y),
            5 => (x,3-y),
            _ => (x,y)
        };
    }
    public int[] Output
    {
        get
        {
            var o=new int[24];
            // The output stores, at each destination, the index of the source sample that moved
            // there.
            for(var s=0;s<24;s++){var (x,y)=Destination(s);o[y*Width+x]=s;}
            return o;
        }
    }
}
public sealed class SamplingModel
{
    public int Scale=2;
    public double Footprint=.7;
    public bool Dither;
    public static double Truth(double x)=>.08+.65*Math.Exp(-Math.Pow((x-7.4)/.65,2)/2)+.25*Math.Exp(-Math.Pow((x-10.7)/1.2,2)/2);
    /// <summary>
    /// Without Dither all four offsets are 0, so the 16 positions repeat four times; with Dither
    /// they shift by quarter pixels.
    /// </summary>
    public (double X,double Y)[] Samples=>
        (Dither?new[]{0.0,.25,.5,.75}:new double[4])
            .SelectMany(o=>Enumerable.Range(0,16).Select(i=>
            {
                var x=i+.5+o;
                // Each Y is a box average of Truth over the unit interval centred on x, using 32
                // midpoint subsamples.
                return (X:x,Y:Enumerable.Range(0,32).Average(j=>Truth(x-.5+(j+.5)/32)));
            })).ToArray();
    public (double X, double? Y, double Weight)[] Bins
    {
        get
        {
            var s=Samples;var w=1.0/Scale;
            return Enumerable.Range(0,16*Scale).Select(i=>
            {
                double a=i*w,b=a+w,sum=0,weight=0;
                foreach(var(x,y)in s)
                {
                    // Weight is the overlap length between the sample's footprint and the bin.
                    var o=Math.Max(0,Math.Min(b,x+Footprint/2)-Math.Max(a,x-Footprint/2));
                    sum+=o*y;weight+=o;
                }
                // Bins that no footprint reaches get a null Y; at Scale 8 with footprint 0.7 and
                // no dither, the bin [0.875,1] falls between footprints ending at 0.85 and
                // starting at 1.15.
                return((a+b)/2,weight<=1e-12?null:(double?)(sum/weight),weight);
            }).ToArray();
        }
    }
}
public sealed class BackgroundModel
{
    public double Strength=1;public bool Curved=true;public bool Contaminated;
    public static double Cloud(double x,double y)=>.09*Math.Exp(-Math.Pow((x-.58)/.27,2)/2-Math.Pow((y-.52)/.23,2)/2);
    public Pixel Truth(double x,double y){var p=MathB.Scene(x,y);var c=Cloud(x,y);return new(p.R+1.2*c,p.G+.65*c,p.B+.85*c);}
    /// <summary>
    /// Strength scales the tilt and the optional sine bump but not the 0.04 pedestal.
    /// </summary>
    public double Sky(double x,double y)=>.04+Strength*(.12*x+.07*y+(Curved?.12*Math.Sin(Math.PI*x)*Math.Sin(Math.PI*y):0));
    public Pixel Input(double x,double y)=>Truth(x,y).Map(v=>v+Sky(x,y));
    private (double,double,double)[] cachedMeasurements=[];
    private double[]? cachedPlane;
    private (double,bool,bool)? cacheKey;
    /// <summary>
    /// Rebuilds the 5-by-5 grid of sky samples at x and y in steps of 0.25, and the plane fit, only
    /// when Strength, Curved or Contaminated differ from the cached key; with Contaminated set,
    /// cloud light leaks into the samples.
    /// </summary>
    private void Ensure(){var key=(Strength,Curved,Contaminated);if(cacheKey==key)return;cachedMeasurements=Enumerable.Range(0,25).Select(i=>{double x=i%5/4.0,y=i/5/4.0;return(x,y,Sky(x,y)+(Contaminated?.9*Cloud(x,y):0));}).ToArray();cachedPlane=MathB.Plane(cachedMeasurements);cacheKey=key;}
    public (double X,double Y,double V)[]Measurements{get{Ensure();return cachedMeasurements;}}
    public double[]Plane{get{Ensure();return cachedPlane!;}}
    /// <summary>
    /// Degree-4 Bernstein weights, which sum to 1; at t=0 only the first is non-zero.
    /// </summary>
    public static double[] Basis(double t){var u=1-t;return[Math.Pow(u,4),4*t*Math.Pow(u,3),6*t*t*u*u,4*Math.Pow(t,3)*u,Math.Pow(t,4)];}
    public double Model(int method,double x,double y)
    {
        var m=Measurements;
        // Method 0 evaluates the fitted plane from its first three coefficients: constant, x and
        // y.
        if(method==0){var q=Plane;return q[0]+q[1]*x+q[2]*y;}
        // Other methods evaluate a Bézier surface with the 25 samples as control points, which
        // matches the samples exactly only at the four corners.
        var bx=Basis(x);var by=Basis(y);double sum=0;
        for(var row=0;row<5;row++)for(var col=0;col<5;col++)sum+=m[row*5+col].V*bx[col]*by[row];
        return sum;
    }
    /// <summary>
    /// The model already holds the constant sky pedestal, so subtracting it leaves levels that match Truth.
    /// </summary>
    public Pixel Corrected(int method,double x,double y)=>Input(x,y).Map(v=>v-Model(method,x,y));
}
public sealed class StretchModel
{
    public static readonly Pixel[] Input=MathB.Raster((x,y)=>{var p=MathB.Scene(x,y);var g=.75*Math.Exp(-((x-.39)*(x-.39)+(y-.24)*(y-.24))/.00018);return new Pixel(p.R+.012+g,p.G+.012+.55*g,p.B+.012+.30*g).Map(MathB.Unit);},129,85);
    public int Family=2;public double Black;public double Target=.25;public bool Shared=true;
    public Pixel[] Prepared=>Input.Select(p=>p.Map(x=>Math.Max(0,x-Black))).ToArray();
    public static double?Solve(int family,double c,double t)
    {
        // The median c must lie in (0,1) and the target t must be at least c and below 1.
        if(!double.IsFinite(c)||!double.IsFinite(t)||c<=0||c>=1||t<c||t>=1)return null;
        // Each value is the parameter at which Map is the identity, so a target equal to the
        // median leaves levels unchanged.
        if(t==c)return family==2?0:family==1?1:.5;
        double x;
        // Power family: c^x = t, so c 0.0625 and t 0.25 give x 0.5.
        if(family==1)x=Math.Log(t)/Math.Log(c);
        else if(family==0)x=c*(t-1)/((2*t-1)*c-t);
        else{double Value(double k)=>Math.Asinh(k*c)/Math.Asinh(k);double lo=0,hi=1;while(Value(hi)<t&&hi<1e30)hi*=2;
            if(Value(hi)<t)return null;
            for(var i=0;i<120;i++){var m=(lo+hi)/2;if(Value(m)<t)lo=m;else hi=m;}
            x=(lo+hi)/2;
        }
        return double.IsFinite(x)?x:null;
    }
    public double?Parameter
    {
        get
        {
            if(!double.IsFinite(Black)||Black<0||Black>.05)return null;
            var p=Prepared;
            // The parameter is chosen so that the median intensity after black subtraction maps to
            // Target.
            return Solve(Family,MathB.Median(p.Select(x=>x.I).ToArray()),Target);
        }
    }
    public static double Map(int family,double p,double value)
    {
        var x=Math.Max(0,value);if(x==0)return 0;
        return family switch
        {
            1=>Math.Pow(x,p),
            0=>(p-1)*x/((2*p-1)*x-p),
            _=>p==0?x:Math.Asinh(p*x)/Math.Asinh(p)
        };
    }
    public Pixel[]? Output()
    {
        var p=Prepared;var parameter=Parameter;
        if(parameter is not double a)return null;
        // Shared scales every channel by the stretch of the pixel's intensity, keeping colour
        // ratios, and zero-intensity pixels become default; otherwise each channel is stretched on
        // its own.
        return p.Select(v=>Shared
            ? v.I>0?v.Map(x=>x*Map(Family,a,v.I)/v.I):default
            : v.Map(x=>Map(Family,a,x))).ToArray();
    }
}
