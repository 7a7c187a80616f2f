/*
 * Builds an LRGB image by pushing each colour pixel toward a separate luminance value while
 * keeping its offsets from its own luminance. Combine does this for one pixel, clips each channel
 * and reports how much clipping disturbed luminance and chroma. Compute renders a soft colour
 * scene and a sharp, optionally shifted luminance scene. It feeds every pixel through Combine and
 * accumulates clipping counts and RMS errors. It also keeps row 40 as luminance profiles.
 */
namespace Atlas.Windows;
public static class LRGBEngine
{
 /// <summary>
 /// These are the Rec. 709 / sRGB luminance weights, which sum to about 1.
 /// </summary>
 public static readonly double RW=0.21263900587151036,GW=0.7151686787677559,BW=0.07219231536073371;
 public record Pixel(NewerRGB Raw,NewerRGB Clipped,double RequestedY,double DisplayedY,int ClippedChannels,double ChromaSquaredError);
 public static double Luminance(NewerRGB p)=>(RW*p.R+GW*p.G+BW*p.B)/(RW+GW+BW);
 /// <summary>
 /// Example with weights 0.75 and 1: colour (0.5,0.3,0.1) has y≈0.328; with l=1 the target is 0.832
 /// and raw becomes (1.004,0.804,0.604), so one channel clips.
 /// </summary>
 public static Pixel Combine(NewerRGB colour,double l,LabParameters p){var c=colour.Map(NM.Unit);double y=Luminance(c);double target=(1-NM.Bound(p.V("luminanceContribution",.75),0,1,.75))*y+NM.Bound(p.V("luminanceContribution",.75),0,1,.75)*NM.Bound(l,0,2,0);var chroma=c.Map(x=>NM.Bound(p.V("colourContribution",1),0,1,1)*(x-y));var raw=chroma.Map(x=>target+x);var clipped=raw.Map(NM.Unit);double actual=Luminance(clipped);double err=Enumerable.Range(0,3).Sum(i=>Math.Pow(clipped[i]-actual-chroma[i],2));return new(raw,clipped,target,actual,Enumerable.Range(0,3).Count(i=>raw[i]<0||raw[i]>1),err);}
 /// <summary>
 /// Sharp shrinks star and strip widths, so the luminance source carries finer detail than the
 /// colour source.
 /// </summary>
 public static NewerRGB Scene(double x,double y,bool sharp){x=NM.Unit(x);y=NM.Unit(y);double G(double cx,double cy,double sx,double sy)=>Math.Exp(-.5*(Math.Pow((x-cx)/sx,2)+Math.Pow((y-cy)/sy,2)));double strip=.11*Math.Exp(-.5*Math.Pow((y-.48-.09*Math.Sin(10*x))/(sharp?.009:.035),2));double stars=new[]{(.22,.28,.65),(.72,.31,.55),(.53,.73,.58)}.Sum(s=>s.Item3*G(s.Item1,s.Item2,sharp?.009:.025,sharp?.014:.039));var q=new NewerRGB(.035+.42*G(.4,.52,.22,.19)+.10*G(.68,.56,.19,.22)+strip+stars,.035+.17*G(.4,.52,.22,.19)+.18*G(.68,.56,.19,.22)+strip+stars,.035+.08*G(.4,.52,.22,.19)+.43*G(.68,.56,.19,.22)+strip+stars);return q.Map(NM.Unit);}
 /// <summary>
 /// This is the standard sRGB transfer curve, linear below 0.0031308, applied only to the displayed
 /// images.
 /// </summary>
 public static double Encode(double x){x=NM.Unit(x);return x<=.0031308?12.92*x:1.055*Math.Pow(x,1/2.4)-.055;}
 public static LabResult Compute(LabParameters p){int w=128,h=80,n=w*h;var src=new NewerRGB[n];var lsrc=new NewerRGB[n];var requested=new NewerRGB[n];var clipped=new NewerRGB[n];var diff=new NewerRGB[n];int clippedChannels=0,clippedPixels=0;double err=0,chromaErr=0,changeErr=0,sumL=0;double scale=NM.Bound(p.V("luminanceGain",1),0,2,1);var profiles=new double[3][];for(int k=0;k<3;k++)profiles[k]=new double[w];
  // The luminance input is sampled horizontalOffset pixels away, so a nonzero offset misregisters
  // its stars against the colour stars.
  for(int y=0;y<h;y++)for(int x=0;x<w;x++){int i=y*w+x;double xf=(double)x/(w-1),yf=(double)y/(h-1);var c=Scene(xf,yf,false);double source=scale*Luminance(Scene(xf+NM.Bound(p.V("horizontalOffset",0),-8,8,0)/(w-1),yf,true));var r=Combine(c,source,p);src[i]=c.Map(Encode);lsrc[i]=new(Encode(source),Encode(source),Encode(source));requested[i]=r.Raw;clipped[i]=r.Clipped;diff[i]=new(NM.Unit(4*Math.Abs(r.Clipped.R-c.R)),NM.Unit(4*Math.Abs(r.Clipped.G-c.G)),NM.Unit(4*Math.Abs(r.Clipped.B-c.B)));clippedChannels+=r.ClippedChannels;if(r.ClippedChannels>0)clippedPixels++;err+=Math.Pow(r.DisplayedY-r.RequestedY,2);chromaErr+=r.ChromaSquaredError;changeErr+=Enumerable.Range(0,3).Sum(j=>Math.Pow(r.Clipped[j]-c[j],2));sumL+=source;if(y==40){profiles[0][x]=Luminance(c);profiles[1][x]=r.RequestedY;profiles[2][x]=r.DisplayedY;}}
  var d=new LabResult();d.Images.Add(new NewerRaster("RGB source",w,h,src,""));d.Images.Add(new NewerRaster("L source",w,h,lsrc,""));d.Images.Add(new NewerRaster("Combined",w,h,clipped.Select(v=>v.Map(Encode)).ToArray(),""));d.Images.Add(new NewerRaster("Difference ×4",w,h,diff,""));d.Metric("Clipped channels",clippedChannels).Metric("Clipped pixels",clippedPixels).Metric("Luminance RMS error",Math.Sqrt(err/n)).Metric("Chroma RMS error",Math.Sqrt(chromaErr/(3*n))).Metric("Change RMS",Math.Sqrt(changeErr/(3*n))).Metric("Mean L",sumL/n);
  // The raw arrays keep the unclipped requested channels, so values outside 0..1 remain visible
  // there.
  for(int k=0;k<3;k++)d.Arrays["raw"+k]=requested.Select(v=>v[k]).ToArray();for(int k=0;k<3;k++)d.Charts.Add(new Series(new[]{"RGB luminance","Requested luminance","Displayed luminance"}[k],profiles[k],null,null,false,0,2));
  return d;
 }
}
