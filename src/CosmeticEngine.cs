/*
 * Finds and repairs hot and cold single-pixel defects, then scores the repair on a synthetic star
 * field with planted defects. Correct compares each pixel with the median of its eight neighbours
 * at distance step. It flags the pixel when the difference exceeds a multiple of a robust spread
 * estimate, and blends it toward that median. Compute builds the scene, plants known defects and
 * runs Correct once. It then counts the mask against the planted positions and packages images,
 * metrics and arrays.
 */
namespace Atlas.Windows;
public static class CosmeticEngine
{
 /// <summary>
 /// Offsets are multiplied by step, so with step 2 the ring skips the adjacent pixels and reaches
 /// the next same-parity site; out-of-frame neighbours are dropped, so a corner at step 1 gets only
 /// 3 indices.
 /// </summary>
 public static int[] Neighbors(int x,int y,int w,int h,int step)=>Enumerable.Range(-1,3).SelectMany(dy=>Enumerable.Range(-1,3),(dy,dx)=>new{dy,dx}).Where(a=>(a.dx!=0||a.dy!=0)&&x+a.dx*step>=0&&x+a.dx*step<w&&y+a.dy*step>=0&&y+a.dy*step<h).Select(a=>(y+a.dy*step)*w+x+a.dx*step).ToArray();
 public record Correction(double[] Values,int[] Mask,double Multiplier);
 /// <summary>
 /// The threshold multiplier falls linearly from 12 at sensitivity 0 to 0.7 at sensitivity 1,
 /// giving 6.915 at 0.45; a CFA scene uses step 2 so a pixel is only compared with sites of its own
 /// colour.
 /// </summary>
 public static Correction Correct(double[] a,int w,int h,LabParameters p){if(w<3||h<3||w>128||h>128||a.Length!=w*h||a.Any(v=>!double.IsFinite(v)||v<0||v>1))throw new ArgumentException("Invalid samples");double c=12-11.3*NM.Bound(p.V("sensitivity",.45),0,1,.45),amount=NM.Bound(p.V("amount",1),0,1,1);int step=p.B("cfaScene",false)&&p.B("matchCFASite",true)?2:1;var result=a.ToArray();var mask=new int[a.Length];
  // Sigma is the median absolute deviation scaled by 1.4826, floored at 0.012 so a flat ring
  // cannot flag tiny noise; mask holds 1 for hot and -1 for cold, and amount 1 replaces the pixel
  // with the ring median.
  for(int y=0;y<h;y++)for(int x=0;x<w;x++){int i=y*w+x;var ring=Neighbors(x,y,w,h,step).Select(j=>a[j]).ToArray();if(ring.Length<3)continue;double center=NM.Median(ring),sigma=Math.Max(.012,1.4826*NM.Median(ring.Select(v=>Math.Abs(v-center))));double z=a[i]-center;int dir=p.B("repairHot",true)&&z>c*sigma?1:p.B("repairCold",true)&&z<-c*sigma?-1:0;if(dir!=0){mask[i]=dir;result[i]=(1-amount)*a[i]+amount*center;}}
  return new(result,mask,c);
 }
 public static LabResult Compute(LabParameters p){int w=64,h=48;var stars=new[]{(14.0,13.0,.58),(45.0,10.0,.65),(32.0,32.0,.49),(51.0,36.0,.57)};
  double[] truth=NM.Grid(w,h,(x,y)=>{double s=.18+.035*x/63+.018*y/47;foreach(var st in stars){double dx=x-st.Item1,dy=y-st.Item2;s+=st.Item3*Math.Exp(-(dx*dx+dy*dy)/3.8);}s+=.028*((((x*73+y*151+x*y*19)%97)/96.0)-.5);if(p.B("cfaScene",false))s*=y%2==0?x%2==0?1:.72:x%2==0?.72:.46;return NM.Unit(s);});
  double[] original=truth.ToArray();int[] injected=new int[w*h];
  foreach(var(x,y,s)in new[]{(7,8,1),(25,18,1),(56,25,1),(20,39,1),(9,30,-1),(39,20,-1),(57,40,-1),(28,6,-1)}){int i=y*w+x;injected[i]=s;original[i]=s>0?1:0;}
  // This defect adds only 0.06, while at sensitivity 0.45 the threshold is at least
  // 6.915×0.012≈0.083, so whether it is flagged depends on where the pixel's underlying value sits
  // relative to its ring median.
  int cfaX=18,cfaY=22,cfaI=cfaY*w+cfaX;injected[cfaI]=1;original[cfaI]=truth[cfaI]+.06;
  var c=Correct(original,w,h,p);
  // A flag counts as a true positive only at a planted position, and the CFA defect counts as
  // planted.
  int tp=0,fp=0,fn=0,tn=0;for(int i=0;i<w*h;i++){if(injected[i]!=0){if(c.Mask[i]!=0)tp++;else fn++;}else if(c.Mask[i]!=0)fp++;else tn++;}
  var bad=Enumerable.Range(0,w*h).Where(i=>injected[i]!=0).ToArray();
  var r=new LabResult().Image("Original",w,h,original).Image("Corrected",w,h,c.Values).Image("Difference ×4",w,h,original.Select((x,i)=>Math.Min(1,4*Math.Abs(x-c.Values[i]))).ToArray()).Image("Detection mask",w,h,c.Mask.Select(x=>x==0?0:1.0).ToArray()).Metric("True positives",tp).Metric("False positives",fp).Metric("False negatives",fn).Metric("True negatives",tn).Metric("Changed pixels",original.Where((x,i)=>x!=c.Values[i]).Count()).Metric("Defect error before",bad.Average(i=>Math.Abs(original[i]-truth[i]))).Metric("Defect error after",bad.Average(i=>Math.Abs(c.Values[i]-truth[i]))).Metric("Threshold multiplier",c.Multiplier);r.Arrays["corrected"]=c.Values;r.Arrays["mask"]=c.Mask.Select(x=>(double)x).ToArray();return r;
 }
}
