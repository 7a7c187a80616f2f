/*
 * Brightens a synthetic 96×64 star field over n stages, holding back bright pixels. Each stage
 * solves for the exponent that moves a tracked background level onto a linear ramp from Background
 * to target. The same step is then applied to the image, a 257-point transfer curve and a probe
 * value. A single power curve reaching the same background is returned for comparison.
 */
namespace Atlas.Windows;
// Mathematically exact global stepwise-active masking.
public static class MaskedEngine { public const double Background=.018; public static double Power(double x,double gamma)=>x<=0?0:x>=1?1:Math.Pow(x,gamma); public static double Step(double x,double gamma,double protection)=>x+(1-protection*x)*(Power(x,gamma)-x); public static double Gamma(double b,double desired,double protection)=>Math.Abs(desired-b)<1e-15?1:Math.Log(b+(desired-b)/(1-protection*b))/Math.Log(b);
public static double[] Scene(int w,int h)=>NM.Grid(w,h,(x,y)=>{double a=x/(double)(w-1),b=y/(double)(h-1);double v=Background+.075*Math.Exp(-Math.Pow((a-.56)/.19,2)-Math.Pow((b-.53)/.14,2));foreach(var (cx,cy,s) in new[]{(.23,.31,.88),(.74,.22,.7),(.79,.73,.91),(.34,.78,.54)})v+=s*Math.Exp(-((a-cx)*(a-cx)+(b-cy)*(b-cy))/.0007);return Math.Min(1,v);});
public static LabResult Compute(LabParameters p){int w=96,h=64,n=p.I("iterations",12);double target=p.V("target",.22),protection=p.V("protection",1),fraction=p.V("stageFraction",1),probe=p.V("probe",.5);if(!double.IsFinite(target)|| target<Background || target>.45 || n<1 || n>32 || !double.IsFinite(protection)||protection<0||protection>1||fraction<0||fraction>1)throw new ArgumentException("Use a finite target from 0.018 to 0.45, 1 to 32 iterations, and protection from 0 to 1.");
var scene=Scene(w,h); var images=new List<double[]>{scene}; var masks=new List<double[]>{new double[scene.Length]}; var refs=new List<double>{Background}; var gammas=new List<double>{1};double running=Background; var transfer=Enumerable.Range(0,257).Select(x=>x/256.0).ToArray(); var selectedTransfer=transfer;
// Example: with n=12, a fraction of 0.5 selects stage 6. Stage 0 is the original image, with an
// all-zero mask and gamma 1.
int selected=(int)Math.Round(fraction*n,MidpointRounding.AwayFromZero); var trajectory=new List<double>{probe};
// Gamma gives the exponent for which running^gamma = running +
// (desired-running)/(1-protection*running), so stepping running lands exactly on desired, and
// stage n lands on target.
for(int i=1;i<=n;i++){double desired=Background+(target-Background)*i/n;double gamma=Gamma(running,desired,protection);var previous=images[i-1];
 // Step moves each pixel toward x^gamma by the factor 1-protection*x, so the mask
 // protection*previous holds bright pixels back.
 var next=previous.Select(x=>Step(x,gamma,protection)).ToArray();masks.Add(previous.Select(x=>protection*x).ToArray());images.Add(next);running=Step(running,gamma,protection);refs.Add(running);gammas.Add(gamma);transfer=transfer.Select(x=>Step(x,gamma,protection)).ToArray();if(i==selected)selectedTransfer=transfer;trajectory.Add(Step(trajectory.Last(),gamma,protection));}
// This exponent maps Background directly to target in one step.
double oneGamma=Math.Log(target)/Math.Log(Background);var one=scene.Select(x=>Power(x,oneGamma)).ToArray();
var finalImage=images[n];var r=new LabResult().Image("Original",w,h,scene).Image($"Selected stage {selected} of {n}",w,h,images[selected]).Image("Protection mask used for selected stage",w,h,masks[selected]).Image("One-step power comparison",w,h,one);
r.Metric("Selected stage",selected).Metric("Model background reference",refs[selected]).Metric("Selected-stage median",NM.Median(images[selected])).Metric("Step gamma",gammas[selected]).Metric("One-step gamma",oneGamma).Metric("Maximum final / one-step difference",finalImage.Select((x,i)=>Math.Abs(x-one[i])).Max());
r.Charts.Add(new("Selected-stage transfer",selectedTransfer));r.Charts.Add(new("One-step transfer",Enumerable.Range(0,257).Select(x=>Power(x/256.0,oneGamma)).ToArray()));r.Charts.Add(new("Probe trajectory",trajectory.ToArray()));r.Charts.Add(new("Input histogram",NM.Histogram(scene,64)));r.Charts.Add(new("Stage histogram",NM.Histogram(images[selected],64)));
r.Arrays["final"]=images[n];r.Arrays["selected"]=images[selected];r.Arrays["trajectory"]=trajectory.ToArray();return r;}
}
