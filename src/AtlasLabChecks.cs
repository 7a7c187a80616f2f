/*
 * Runs a fixed series of checks against BackgroundNeutralizationEngine and returns how many ran.
 * The first failing check throws an Exception carrying its name, so a returned count means every
 * check held. The checks cover repeatable output, the sample window and offset arithmetic of
 * Offsets, rejection of bad input, and how Target, Reference and GuidedStep change the Compute
 * output.
 */
namespace Atlas.Windows;

using System;
using System.Linq;

public static class AtlasLabChecks {
    public static int Run() {
        // Every call counts, including calls made through Near and inside loops, so the total
        // depends on the loop sizes and the number of Reference values.
        int checks=0; void Check(bool v,string name) { checks++; if(!v) throw new Exception(name); }
        // The absolute tolerance of 1e-12 means expected values must match up to rounding only.
        void Near(double a,double b,string name){Check(Math.Abs(a-b)<1e-12,name);}
        var input=new BackgroundNeutralizationEngine.Parameters(BackgroundNeutralizationEngine.Reference.Sky,1,.06,0,1,0);
        var a=BackgroundNeutralizationEngine.Compute(input); var b=BackgroundNeutralizationEngine.Compute(input);
        // 32*16*3 gives 1536 raw pixels.
        Check(a.Original.SequenceEqual(b.Original)&&a.Raw.Length==32*16*3,"Determinism and dimensions");
        Check(a.Counts.SequenceEqual([100,100,100]),"Reference counts");
        // Each expected offset is the .1 argument minus the channel mean: .1-.2=-.1, .1-.3=-.2 and
        // .1-.4=-.3.
        var fit=BackgroundNeutralizationEngine.Offsets([new(.1,.2,.3),new(.3,.4,.5)],0,1,.1);
        for(int i=0;i<3;i++){Near(fit!.Means[i],new[]{.2,.3,.4}[i],"Hand mean");Near(fit.Offsets[i],new[]{-.1,-.2,-.3}[i],"Hand offset");}
        // In the window (0,1], R keeps only .5 (count 1, mean .5). G keeps .5 and 1 (count 2, mean
        // .75). B keeps only 1 (count 1, mean 1). Zeros are dropped.
        fit=BackgroundNeutralizationEngine.Offsets([new(0,.5,1),new(.5,1,0)],0,1,.1);
        Check(fit!.Counts.SequenceEqual([1,2,1]) && fit.Means.SequenceEqual([.5,.75,1]),"Exclusive lower, inclusive upper");
        // R is 0 here, which falls outside the window and leaves R with no samples.
        Check(BackgroundNeutralizationEngine.Offsets([new(0,.1,.2)],0,1,.1)==null,"Reject missing channel");
        var wrong=BackgroundNeutralizationEngine.Compute(input with{Reference=BackgroundNeutralizationEngine.Reference.Object});
        Check(wrong.SkyError>a.SkyError+.1 && wrong.ClippedSamples>a.ClippedSamples,"Wrong reference harms sky");
        Check(wrong.Raw.Any(p=>p.R<0),"Raw negative retained");
        var scalar=BackgroundNeutralizationEngine.Compute(input with{Target=.16});
        // Raising Target by 0.1 from the input's 0.06 must move R and G by exactly 0.1.
        for(int i=0;i<a.Raw.Length;i++){Near(scalar.Raw[i].R-a.Raw[i].R,.1,"Target scalar R");Near(scalar.Raw[i].G-a.Raw[i].G,.1,"Target scalar G");}
        Near(a.Raw[500].R-a.Raw[100].R,a.Original[500].R-a.Original[100].R,"Within-channel differences");
        foreach(var s in new[]{0,.2})foreach(var n in new[]{0,1.5})foreach(var r in Enum.GetValues<BackgroundNeutralizationEngine.Reference>()) Check(BackgroundNeutralizationEngine.Compute(input with{Target=s,Cast=n,Reference=r}).Raw.All(p=>double.IsFinite(p.R)&&double.IsFinite(p.G)&&double.IsFinite(p.B)),"Finite extrema");
        // Only ArgumentException counts as a rejection; any other exception escapes Run.
        foreach(var bad in new[]{input with{Upper=0},input with{Cast=double.NaN},input with{Lower=.9,Upper=.1}}){bool threw=false;try{BackgroundNeutralizationEngine.Compute(bad);}catch(ArgumentException){threw=true;}Check(threw,"Invalid settings rejected");}
        var display=BackgroundNeutralizationEngine.Compute(input with{GuidedStep=3});
        Check(a.Raw.SequenceEqual(display.Raw),"Presentation invariant");
        Check(BackgroundNeutralizationEngine.Offsets([],0,1,.1)==null,"Empty samples rejected");
        Check(BackgroundNeutralizationEngine.Offsets([new(double.PositiveInfinity,.2,.3)],0,1,.1)==null,"Non-finite samples rejected");
        return checks;
    }
}
