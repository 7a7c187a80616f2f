/*
 * Simulates six frames of a comet nucleus moving in a straight line past fixed stars. Each frame
 * is shifted so its estimated nucleus lands on a reference frame's estimate. Resample shifts both
 * the full frames and a nucleus-only term, and Average stacks them wherever samples are valid.
 * Compute then reports images, per-frame positions and shifts, and nucleus-size and coverage
 * metrics.
 */
namespace Atlas.Windows;

using System;
using System.Linq;

public static class CometEngine {
    public static readonly double[] Times = [0, 45, 105, 165, 240, 330];
    /// <summary>
    /// The third value of each star scales its Gaussian peak in Compute.
    /// </summary>
    public static readonly (double X, double Y, double R)[] Stars = [(18,16,.68),(83,18,.75),(91,51,.65),(27,57,.60)];
    public record Plane(double[] Values, bool[] Support);
    private const int W = 112, H = 72;
    /// <summary>
    /// Output pixel (x,y) reads the source at (x-dx,y-dy). Where that point lies outside the image,
    /// the pixel stays 0 and Support stays false. Nearest mode rounds halves away from zero, so
    /// sx=2.5 reads column 3, while bilinear mode weights columns 2 and 3 equally.
    /// </summary>
    public static Plane Resample(double[] a, int w, int h, double dx, double dy, bool nearest) {
        var output = new double[a.Length]; var support = new bool[a.Length];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
            double sx = x - dx, sy = y - dy; int i = y * w + x; if (sx < 0 || sy < 0 || sx > w - 1 || sy > h - 1) continue; support[i] = true;
            if (nearest) output[i] = a[(int)Math.Round(sy, MidpointRounding.AwayFromZero) * w + (int)Math.Round(sx, MidpointRounding.AwayFromZero)];
            else {
                // Clamping keeps x1 and y1 in range at the last column and row, where fx or fy is
                // 0 and the clamped neighbour gets no weight.
                int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy); int x1 = Math.Min(w - 1, x0 + 1), y1 = Math.Min(h - 1, y0 + 1); double fx = sx - x0, fy = sy - y0;
                output[i] = (1 - fy) * ((1 - fx) * a[y0 * w + x0] + fx * a[y0 * w + x1]) + fy * ((1 - fx) * a[y1 * w + x0] + fx * a[y1 * w + x1]);
            }
        }
        return new(output, support);
    }
    /// <summary>
    /// Pixels supported by no plane average to 0. The method needs at least one plane, and all
    /// planes must have equal lengths.
    /// </summary>
    public static (double[] Values, int[] Count) Average(params Plane[] planes) {
        var sum = new double[planes[0].Values.Length]; var count = new int[sum.Length];
        foreach (var p in planes) for (int i = 0; i < sum.Length; i++) if (p.Support[i]) { sum[i] += p.Values[i]; count[i]++; }
        return (sum.Select((v, i) => count[i] > 0 ? v / count[i] : 0.0).ToArray(), count);
    }
    public static LabResult Compute(LabParameters p) {
        double speed = NM.Bound(p.V("speed",4),0,6,4), error = NM.Bound(p.V("endpointError"),-3,3,0); int reference = Math.Clamp(p.I("reference",2),0,5);
        int selected = Math.Clamp(p.I("selectedFrame"),0,5);
        // With speed 4 at t=330, the nucleus sits at (54, 36.16).
        var points = Times.Select(t => (32+speed*t/60, 30+.28*speed*t/60)).ToArray();
        // The error moves only x and is scaled by t/330, so frame 1 has none and frame 6 has all
        // of it.
        var estimates = points.Select((v,i)=>(v.Item1+error*Times[i]/330,v.Item2)).ToArray();
        // Alignment 0 keeps every shift at zero, so the stars stay registered.
        var shifts = estimates.Select(v => p.I("alignment")==0 ? (0.0,0.0) : (estimates[reference].Item1-v.Item1,estimates[reference].Item2-v.Item2)).ToArray();
        var original = new double[6][]; var core = new double[6][];
        // core[k] is filled from inside the NM.Grid callback and keeps the uncapped nucleus term.
        // The total, with the tail for rx<0 only, is capped at 1.
        for(int k=0;k<6;k++) { core[k]=new double[W*H]; original[k]=NM.Grid(W,H,(x,y)=>{ double rx=x-points[k].Item1, ry=y-points[k].Item2, cc=.48*Math.Exp(-(rx*rx+ry*ry)/2.88), anti=.07*Math.Exp(-(rx*rx+ry*ry)/18), tail=rx<0?.07*Math.Exp(rx/13)*Math.Exp(-ry*ry/10.579999999999998):0; core[k][y*W+x]=cc; return Math.Min(1,.025+cc+anti+tail+Stars.Sum(s=>s.R*Math.Exp(-((x-s.X)*(x-s.X)+(y-s.Y)*(y-s.Y))/1.62))); });}
        var planes=original.Select((a,i)=>Resample(a,W,H,shifts[i].Item1,shifts[i].Item2,p.I("interpolation")==1)).ToArray();
        var coreShifted=core.Select((a,i)=>Resample(a,W,H,shifts[i].Item1,shifts[i].Item2,p.I("interpolation")==1)).ToArray();
        // nucleus holds the aligned mean of the nucleus-only term. Its centroid and RMS radius grow
        // as alignment worsens.
        var stack=Average(planes); var nucleus=Average(coreShifted); double sum=nucleus.Values.Sum(); double cx=nucleus.Values.Select((v,i)=>(i%W)*v).Sum()/sum, cy=nucleus.Values.Select((v,i)=>(i/W)*v).Sum()/sum;
        double radius=Math.Sqrt(nucleus.Values.Select((v,i)=>v*((i%W-cx)*(i%W-cx)+(i/W-cy)*(i/W-cy))).Sum()/sum);
        var result=new LabResult().Image("Original selected frame",W,H,original[selected],"").Image("Aligned selected frame",W,H,planes[selected].Values,"").Image("Six-frame valid-sample mean",W,H,stack.Values,"").Image("Valid frame coverage / 6",W,H,stack.Count.Select(v=>v/6.0).ToArray(),"");
        // Star RMS equals the RMS shift because the stars never move. Nucleus RMS is 0 when the
        // error is zero and alignment is on.
        result.Metric("Nucleus position RMS",Math.Sqrt(points.Select((v,i)=>Math.Pow(v.Item1+shifts[i].Item1-points[reference].Item1,2)+Math.Pow(v.Item2+shifts[i].Item2-points[reference].Item2,2)).Sum()/6)).Metric("Star position RMS",Math.Sqrt(shifts.Sum(v=>v.Item1*v.Item1+v.Item2*v.Item2)/6)).Metric("Known isolated nucleus radius",radius).Metric("Minimum coverage",stack.Count.Min()).Metric("Maximum coverage",stack.Count.Max());
        for(int i=0;i<6;i++) result.Metric($"Frame {i+1} time (s)",Times[i]).Metric($"Frame {i+1} true nucleus x",points[i].Item1).Metric($"Frame {i+1} true nucleus y",points[i].Item2).Metric($"Frame {i+1} estimated nucleus x",estimates[i].Item1).Metric($"Frame {i+1} estimated nucleus y",estimates[i].Item2).Metric($"Frame {i+1} shift x",shifts[i].Item1).Metric($"Frame {i+1} shift y",shifts[i].Item2);
        result.Arrays["stack"]=stack.Values; result.Arrays["coverage"]=stack.Count.Select(x=>(double)x).ToArray(); return result;
    }
}
