/*
 * Builds a 128×80 grayscale test scene, splits it into three difference-of-Gaussian detail bands
 * plus a residual, and applies a parameterized recovery stretch that is compared against a plain
 * log stretch. Compute reads LabParameters, makes the scene with Synthetic, blurs it at three
 * scales with NM.Convolve, and collects images, metrics, centre-row profiles and arrays into a
 * LabResult. All images are row-major arrays indexed y*w+x.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Atlas.Windows;

public readonly record struct NewerRGB(double R,double G,double B){public double this[int c]=>c==0?R:c==1?G:B;public NewerRGB Map(Func<double,double> f)=>new(f(R),f(G),f(B));}
public record NewerRaster(string Title,int Width,int Height,NewerRGB[] Pixels,string Detail=""){public static NewerRaster Gray(string title,int w,int h,double[] v,string detail="")=>new(title,w,h,v.Select(x=>new NewerRGB(x,x,x)).ToArray(),detail);}
public record Series(string Title,double[] Values,double[]? X=null,bool[]? Kept=null,bool Scatter=false,double? Minimum=null,double? Maximum=null);
public sealed class LabResult
{public List<NewerRaster>Images=new();public List<Series>Charts=new();public Dictionary<string,double>Metrics=new();public Dictionary<string,double[]>Arrays=new();public string Feedback="";public LabResult Image(string title,int w,int h,double[] a,string detail="")
{Images.Add(NewerRaster.Gray(title,w,h,a,detail));return this;}
public LabResult Metric(string name,double v){Metrics[name]=v;return this;}}
public sealed class LabParameters:Dictionary<string,double>
{public double V(string k,double fallback=0)=>TryGetValue(k,out var v)?v:fallback;public int I(string k,int fallback=0)=>(int)Math.Round(V(k,fallback),MidpointRounding.AwayFromZero);public bool B(string k,bool fallback=false)=>V(k,fallback?1:0)!=0;}
public static class NM
{public static double Unit(double x)=>double.IsFinite(x)?Math.Clamp(x,0,1):0;
public static double Bound(double x,double a,double b,double f)=>double.IsFinite(x)?Math.Clamp(x,a,b):f;
public static double Median(IEnumerable<double> values){var a=values.Order().ToArray();return a.Length==0?0:a.Length%2==1?a[a.Length/2]:(a[a.Length/2-1]+a[a.Length/2])/2;}
public static double RMS(IEnumerable<double> v){var a=v.ToArray();return a.Length==0?0:Math.Sqrt(a.Sum(x=>x*x)/a.Length);}
public static double[] Grid(int w,int h,Func<int,int,double>f){var a=new double[w*h];for(int y=0;y<h;y++)for(int x=0;x<w;x++)a[y*w+x]=f(x,y);return a;}
/// <summary>
/// The radius is ceil(3σ), so σ=1.5 gives r=5 and 11 taps; the taps are divided by their sum so
/// they total 1.
/// </summary>
public static double[] Kernel(double sigma){int r=(int)Math.Ceiling(3*sigma);var k=Enumerable.Range(-r,2*r+1).Select(i=>Math.Exp(-.5*i*i/(sigma*sigma))).ToArray();double s=k.Sum();return k.Select(x=>x/s).ToArray();}
/// <summary>
/// Separable blur: a horizontal pass into t, then a vertical pass into o, with out-of-range
/// coordinates clamped to the border pixel.
/// </summary>
public static double[] Convolve(double[] a,int w,int h,double[] k){int r=k.Length/2;var t=new double[a.Length];var o=new double[a.Length];
for(int y=0;y<h;y++)for(int x=0;x<w;x++)
{double sum=0;for(int i=-r;i<=r;i++)sum+=k[i+r]*a[y*w+Math.Clamp(x+i,0,w-1)];t[y*w+x]=sum;}
for(int y=0;y<h;y++)for(int x=0;x<w;x++)
{double sum=0;for(int i=-r;i<=r;i++)sum+=k[i+r]*t[Math.Clamp(y+i,0,h-1)*w+x];o[y*w+x]=sum;}
return o;}
/// <summary>
/// Each output is the median of the (2r+1)² neighbourhood, with the border replicated through
/// clamping.
/// </summary>
public static double[] MedianFilter(double[] a,int w,int h,int r)=>Grid(w,h,(x,y)=>Median(Enumerable.Range(-r,2*r+1).SelectMany(dy=>Enumerable.Range(-r,2*r+1).Select(dx=>a[Math.Clamp(y+dy,0,h-1)*w+Math.Clamp(x+dx,0,w-1)]))));
/// <summary>
/// A value of exactly 1 would give index bins, so Math.Min puts it in the last bin.
/// </summary>
public static double[] Histogram(double[] a,int bins=64){var h=new double[bins];foreach(var v in a)h[Math.Min(bins-1,(int)(Unit(v)*bins))]++;return h;}
public static NewerRGB[] RGBs(double[] a)=>a.Select(v=>new NewerRGB(v,v,v)).ToArray();}
public static class MASEngine
{public static double[] Synthetic(int scene,int w,int h)=>NM.Grid(w,h,(xx,yy)=>{double x=(double)xx/(w-1),y=(double)yy/(h-1),diag=Math.Sin(2*Math.PI*x*19)*Math.Sin(2*Math.PI*y*13);
if(scene==1)return NM.Unit((x<.5?.025:.62)+.004*diag);
if(scene==2)return NM.Unit(.07+.018*diag+.025*Gauss(.5,.5,.23,.25));
double cloud=.14*Gauss(.43,.53,.23,.24),faint=.18*Gauss(.57,.48,.055,.065)+.06*Gauss(.32,.67,.075,.05),texture=.014*diag*Gauss(.43,.53,.22,.22);
double Gauss(double cx,double cy,double sx,double sy)=>Math.Exp(-.5*(Math.Pow((x-cx)/sx,2)+Math.Pow((y-cy)/sy,2)));
double stars=new[]{(.18,.22,.88),(.73,.29,.72),(.71,.75,.64),(.3,.44,.55)}.Sum(s=>s.Item3*Gauss(s.Item1,s.Item2,1.1/w,1.1/h));
return NM.Unit(.016+.006*x+cloud+faint+texture+stars);});
/// <summary>
/// Maps 0→0 and 1→1; for example 0.1 gives ln1.6/ln7 ≈ 0.24.
/// </summary>
public static double BaseStretch(double x)=>Math.Log(1+6*NM.Unit(x))/Math.Log(7);
/// <summary>
/// With the defaults, g=0.1 and b=0.08 give 0.24+1.2·(1−0.8·0.24)·(1+0.6·0.92)·0.02 ≈ 0.27. The
/// result is not clamped and can leave [0,1].
/// </summary>
public static double Recover(double sample,double basis,LabParameters p){double g=NM.Unit(sample),b=NM.Unit(basis),baseline=BaseStretch(g);
return baseline+NM.Bound(p.V("recovery",1.2),0,4,1.2)*(1-NM.Bound(p.V("highlightProtection",.8),0,1,.8)*baseline)*
(1+NM.Bound(p.V("backgroundEmphasis",.6),0,2,.6)*(1-b))*(g-b);}
public static LabResult Compute(LabParameters p)
{double scale=NM.Bound(p.V("structureScale",3),1,8,3);int scene=p.I("scene",0);var input=Synthetic(scene,128,80);
var a=NM.Convolve(input,128,80,NM.Kernel(scale/2));var b=NM.Convolve(input,128,80,NM.Kernel(scale));var c=NM.Convolve(input,128,80,NM.Kernel(2*scale));
// The four bands are telescoping differences, so adding them back together reproduces the input
// exactly.
var detail=new[]{input.Select((x,i)=>x-a[i]).ToArray(),a.Select((x,i)=>x-b[i]).ToArray(),b.Select((x,i)=>x-c[i]).ToArray(),c};
// The medium blur b is the local basis for Recover; result is raw clamped to [0,1].
var baseline=input.Select(BaseStretch).ToArray();var raw=input.Select((x,i)=>Recover(x,b[i],p)).ToArray();var result=raw.Select(NM.Unit).ToArray();
// Pixels darker than 0.04 in the input count as background for the background-change metric.
var delta=result.Select((x,i)=>x-baseline[i]).ToArray();var background=Enumerable.Range(0,input.Length).Where(i=>input[i]<.04).ToArray();var kernel=NM.Kernel(scale);
var r=new LabResult().Image("Original",128,80,input).Image("Processed",128,80,result).Image("Difference ×4",128,80,result.Select((x,i)=>4*Math.Abs(x-input[i])).ToArray());
for(int i=0;i<4;i++)
{r.Image(new[]{"Fine band","Medium band","Broad band","Residual base"}[i],128,80,i<3?detail[i].Select(x=>.5+4*x).ToArray():detail[i]);
r.Metric(new[]{"Fine RMS","Medium RMS","Broad RMS","Residual RMS"}[i],NM.RMS(detail[i]));}
// The clipped counts come from raw, before clamping.
r.Metric("Low clipped",raw.Count(x=>x<0)).Metric("High clipped",raw.Count(x=>x>1)).Metric("Recovery RMS",NM.RMS(delta)).Metric("Clipping RMS",NM.RMS(result.Select((x,i)=>x-raw[i]))).
Metric("Background change RMS",NM.RMS(background.Select(i=>delta[i]))).
Metric("Background samples",background.Length).
Metric("Effective kernel sigma",Math.Sqrt(kernel.Select((x,i)=>x*Math.Pow(i-kernel.Length/2,2)).Sum()));
// Row 40 of 80 is the centre, so the row starts at offset 40·128.
foreach(var(t,v)in new[]{("Original",input),("Baseline stretch",baseline),("Output",result)})r.Charts.Add(new($"{t} centre-row profile",v.Skip(40*128).Take(128).Select(NM.Unit).ToArray(),Minimum:0,Maximum:1));
r.Arrays["raw"]=raw;r.Arrays["result"]=result;return r;}}
