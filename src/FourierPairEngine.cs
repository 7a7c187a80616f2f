/*
 * Runs a small Fourier lab on a 16×16 scene. A separable direct DFT transforms the scene, then one
 * frequency bin and its conjugate mirror are scaled and phase-rotated, and the inverse transform
 * rebuilds the image. Compute chains Transform, Edit and Transform, then reports images and error
 * metrics.
 */
using System;using System.Linq;
namespace Atlas.Windows;
public static class FourierPairEngine{public readonly record struct C(double Re,double Im){public double Magnitude=>Math.Sqrt(Re*Re+Im*Im);}
 /// <summary>
 /// Each forward pass divides by n, so the spectrum is scaled by 1/n². The inverse is unscaled, so
 /// forward then inverse returns the input. Rows are transformed first, then the columns of that
 /// result.
 /// </summary>
 public static C[] Transform(C[] input,int n,bool inverse){if(n<2||n>32||input.Length!=n*n||input.Any(z=>!double.IsFinite(z.Re)||!double.IsFinite(z.Im)))throw new ArgumentException("Invalid finite Fourier input");double s=inverse?1:-1,k=inverse?1.0:1.0/n;var r=new C[n*n];var o=new C[n*n];
  for(int y=0;y<n;y++)for(int x=0;x<n;x++){double a=0,b=0;for(int t=0;t<n;t++){double th=s*2*Math.PI*x*t/n;double c=Math.Cos(th),q=Math.Sin(th);var z=input[y*n+t];a+=z.Re*c-z.Im*q;b+=z.Re*q+z.Im*c;}r[y*n+x]=new(a*k,b*k);}
  for(int y=0;y<n;y++)for(int x=0;x<n;x++){double a=0,b=0;for(int t=0;t<n;t++){double th=s*2*Math.PI*y*t/n;double c=Math.Cos(th),q=Math.Sin(th);var z=r[t*n+x];a+=z.Re*c-z.Im*q;b+=z.Re*q+z.Im*c;}o[y*n+x]=new(a*k,b*k);}return o;}
 /// <summary>
 /// Writing the conjugate into the mirrored bin keeps the inverse real. Requiring kx of at least 1
 /// keeps the two bins distinct. For n=16, kx=3, ky=1, the mirror index is 15*16+13=253.
 /// </summary>
 public static C[] Edit(C[] input,int n,int kx,int ky,double gain,double phase){if(kx<1||kx>=n/2||ky<0||ky>=n/2||!double.IsFinite(gain)||gain<0||gain>2||!double.IsFinite(phase)||Math.Abs(phase)>Math.PI)throw new ArgumentException("Use finite bounded Fourier lesson settings, or Reset lab.");var o=(C[])input.Clone();var z=input[ky*n+kx];double cs=Math.Cos(phase),sn=Math.Sin(phase);var m=new C(gain*(z.Re*cs-z.Im*sn),gain*(z.Re*sn+z.Im*cs));o[ky*n+kx]=m;o[((n-ky)%n)*n+((n-kx)%n)]=new(m.Re,-m.Im);return o;}
 /// <summary>
 /// The default kx=3, ky=1 picks the bin of the scene's cosine term.
 /// </summary>
 public static LabResult Compute(LabParameters p){int kx=p.I("kx",3),ky=p.I("ky",1);double gain=p.V("gain",1),phase=p.V("phase",0);var orig=NM.Grid(16,16,(x,y)=>.35+.13*Math.Cos(2*Math.PI*(3*x+y)/16+.4)+.24*Math.Exp(-((x-8)*(x-8)+(y-9)*(y-9))/6.0));var spec=Transform(orig.Select(x=>new C(x,0)).ToArray(),16,false);var edited=Edit(spec,16,kx,ky,gain,phase);var rec=Transform(edited,16,true);var rt=Transform(spec,16,true);
  // Offsetting the source index by 8 on both axes moves the zero-frequency bin to the centre. Log
  // scaling is clamped to at most 1.
  var r=new LabResult().Image("Original periodic scene",16,16,orig).Image("Reconstruction",16,16,rec.Select(x=>x.Re).ToArray());var shifted=Enumerable.Range(0,256).Select(i=>{int x=i%16,y=(i/16+8)%16,j=(y*16+(x+8)%16);double m=Math.Min(1,Math.Log(1+30*edited[j].Magnitude)/Math.Log(16));return (j==ky*16+kx||j==((16-ky)%16)*16+((16-kx)%16)) ? new NewerRGB(1,m,0) : new NewerRGB(m,m,m);}).ToArray();r.Images.Insert(1,new NewerRaster("Centred spectrum · selected conjugate pair",16,16,shifted));
  // With 1/N forward scaling, the mean square of the scene should equal the summed spectral power.
  r.Metric("Round-trip RMS",NM.RMS(orig.Select((x,i)=>x-rt[i].Re))).Metric("Maximum imaginary leakage",rec.Max(x=>Math.Abs(x.Im))).Metric("Change RMS",NM.RMS(orig.Select((x,i)=>x-rec[i].Re))).Metric("Parseval error",Math.Abs(orig.Sum(x=>x*x)/orig.Length-spec.Sum(x=>x.Re*x.Re+x.Im*x.Im))).Metric("Selected real",spec[ky*16+kx].Re).Metric("Selected imaginary",spec[ky*16+kx].Im).Metric("Edited real",edited[ky*16+kx].Re).Metric("Edited imaginary",edited[ky*16+kx].Im);r.Arrays["original"]=orig;r.Arrays["reconstruction"]=rec.Select(x=>x.Re).ToArray();return r;}
}
