/*
 * Splits a small grayscale field into a starless layer and a star layer, then tests that split on
 * a synthetic 96×64 scene with known stars. Separate estimates the sky with a ring median, keeps
 * local maxima of the sky-subtracted residual above the threshold, and paints a hard or feathered
 * disk around each. The masked residual becomes the star layer, and the starless layer is the
 * input minus it, so the two layers sum back to the input. Compute builds the scene, runs
 * Separate, recombines the layers with gains, and reports images and error metrics against the
 * truth.
 */
namespace Atlas.Windows;

public static class StarLayerEngine
{
    public record Layers(double[] Background, (int x, int y, double value)[] Peaks, double[] Mask, double[] Stars, double[] Starless);

    public static Layers Separate(double[] input, int w,int h,double threshold,double reach,bool feather,int radius)
    {
        if(w<24||h<24||w>128||h>128||input.Length!=w*h||input.Any(x=>!double.IsFinite(x)||x<0||x>1)||threshold is<.005 or>.22||reach is<1 or>7||radius is<2 or>9) throw new ArgumentException("The detector requires one finite unit-range sample per field location.");
        // The offsets form a square ring at Chebyshev distance radius, 8·radius samples (radius 5
        // gives 40); samples past the border clamp to the nearest edge pixel.
        var offsets=Enumerable.Range(-radius,2*radius+1).SelectMany(dy=>Enumerable.Range(-radius,2*radius+1),(dy,dx)=>new{dx,dy}).Where(a=>Math.Max(Math.Abs(a.dx),Math.Abs(a.dy))==radius).Select(a=>(a.dx,a.dy)).ToArray();
        // A local ring median estimates the slowly varying sky.
        var background=NM.Grid(w,h,(x,y)=>NM.Median(offsets.Select(v=>input[Math.Clamp(y+v.dy,0,h-1)*w+Math.Clamp(x+v.dx,0,w-1)])));
        var b=input.Select((x,i)=>Math.Max(0,x-background[i])).ToArray();
        var peaks=new List<(int x,int y,double value)>();
        // A neighbour that is equal and earlier in row-major order disqualifies a pixel, so a flat
        // plateau yields exactly one peak.
        for(int y=0;y<h;y++)for(int x=0;x<w;x++){int i=y*w+x;if(b[i]<=threshold)continue;bool best=true;for(int yy=Math.Max(0,y-1);yy<=Math.Min(h-1,y+1);yy++)for(int xx=Math.Max(0,x-1);xx<=Math.Min(w-1,x+1);xx++){int k=yy*w+xx;if(b[k]>b[i]||(b[k]==b[i]&&k<i))best=false;}if(best)peaks.Add((x,y,b[i]));}
        var mask=new double[input.Length];int r=(int)Math.Ceiling(reach);
        // The feathered weight is (1−(d/reach)²)²; with reach 3, d=1.5 gives 0.5625. Overlapping
        // disks take the maximum, so the mask stays within [0,1].
        foreach(var(x,y,_)in peaks)for(int yy=Math.Max(0,y-r);yy<=Math.Min(h-1,y+r);yy++)for(int xx=Math.Max(0,x-r);xx<=Math.Min(w-1,x+r);xx++){double d=Math.Sqrt((xx-x)*(xx-x)+(yy-y)*(yy-y));if(d>=reach)continue;double a=feather?Math.Pow(1-Math.Pow(d/reach,2),2):1;mask[yy*w+xx]=Math.Max(mask[yy*w+xx],a);}
        var stars=input.Select((x,i)=>mask[i]*(x-background[i])).ToArray();
        return new Layers(background,peaks.ToArray(),mask,stars,input.Select((x,i)=>x-stars[i]).ToArray());
    }
    public static LabResult Compute(LabParameters p)
    {
        int scene=p.I("scene",0);
        // Scene 2 drops the nebula and band, leaving a flat .035 sky.
        var diffuse=NM.Grid(96,64,(x,y)=>{double u=x/95.0,v=y/63.0;double neb=.16*Math.Exp(-Math.Pow((u-.54)/.25,2)-Math.Pow((v-.48)/.22,2))+.14*Math.Exp(-((u-.57)*(u-.57)+(v-.43)*(v-.43))/.0007);double band=.055*Math.Exp(-Math.Pow((v-(.56+.06*Math.Sin(8*u)))/.019,2))*Math.Exp(-Math.Pow((u-.5)/.35,4));return .035+(scene==2?0:neb+band);});
        // Each tuple is centre u, centre v, amplitude and core sigma in pixels; every star also
        // gets a tenth-strength halo with 2σ²=24.5.
        var sources=new[]{(.20,.25,.60,.85),(.69,.24,.48,1.05),(.74,.73,.34,1.20),(.36,.72,.032,.90),(.56,.42,.055,1.0)};
        var truthStars=NM.Grid(96,64,(x,y)=>scene==1?0:sources.Sum(s=>{double d2=Math.Pow(x-s.Item1*95,2)+Math.Pow(y-s.Item2*63,2);return s.Item3*(Math.Exp(-d2/(2*s.Item4*s.Item4))+.1*Math.Exp(-d2/24.5));}));
        var input=diffuse.Select((x,i)=>x+truthStars[i]).ToArray();
        var s=Separate(input,96,64,p.V("threshold",.055),p.V("reach",3),p.B("feather",true),p.I("backgroundRadius",5));
        double dg=p.V("diffuseGain",1),sg=p.V("starGain",1);
        var edited=s.Starless.Select((x,i)=>dg*x+sg*s.Stars[i]).ToArray();
        var starError=s.Stars.Select((x,i)=>x-truthStars[i]).ToArray();
        // Diagnostic values outside 1–4 show the extraction mask.
        double[] qualityMap=p.I("diagnostic",0) switch{1=>s.Stars.Select(x=>.5+2*x).ToArray(),2=>starError.Select(x=>4*Math.Abs(x)).ToArray(),3=>s.Starless.Select((x,i)=>4*Math.Abs(x-diffuse[i])).ToArray(),4=>edited.Select((x,i)=>4*Math.Abs(x-input[i])).ToArray(),_=>s.Mask};
        var r=new LabResult().Image("Original",96,64,input,"")
            .Image("Starless estimate",96,64,s.Starless,"")
            .Image("Star estimate",96,64,s.Stars,"")
            .Image("Recombined",96,64,edited,"")
            .Image(new[]{"Extraction weight","Signed star estimate","Star-estimate error ×4","Starless error ×4","Recombined change ×4"}[Math.Clamp(p.I("diagnostic",0),0,4)],96,64,qualityMap,"");
        r.Metric("Detected peaks",s.Peaks.Length);
        r.Metric("Closure maximum",input.Select((x,i)=>Math.Abs(s.Starless[i]+s.Stars[i]-x)).Max());
        r.Metric("Star-estimate RMS",NM.RMS(starError));
        // Samples with truth between .001 and .02 fall in neither region.
        r.Metric("Diffuse-region error RMS",NM.RMS(starError.Where((_,i)=>truthStars[i]<.001)));
        r.Metric("Star-region residual RMS",NM.RMS(starError.Where((_,i)=>truthStars[i]>.02)));
        r.Metric("Edited change RMS", NM.RMS(edited.Select((x,i)=>x-input[i])));
        r.Metric("Negative star samples",s.Stars.Count(x=>x<0));
        r.Metric("Clipped recombined samples",edited.Count(x=>x<0||x>1));
        r.Metric("Diagnostic display clips",qualityMap.Count(x=>x<0||x>1));
        if(!truthStars.Any(v=>v>.02))
        {
            r.Metrics.Remove("Star-region residual RMS");
            r.Feedback+="No true-star region in this scene; star-region residual RMS is unavailable.";
        }
        r.Arrays["stars"]=s.Stars;r.Arrays["starless"]=s.Starless;r.Arrays["recombined"]=edited;return r;
    }
}
