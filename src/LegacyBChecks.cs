/*
 * Builds numeric results from configured LegacyB models and checks expected properties of them.
 * Values returns a dictionary that maps each model name to a flat array of numbers taken from that
 * model, and it compares nothing itself. Run checks a list of conditions and tolerances. It throws
 * on the first failure, so when it returns, its count equals the number of checks made. The two
 * methods share no variables, and each builds its own model instances.
 */
namespace Atlas.Windows;

public static class LegacyBChecks
{
    /// <summary>
    /// Each array's length and element order come only from the expression that builds it, so
    /// reordering or adding elements changes any comparison made against these arrays.
    /// </summary>
    public static Dictionary<string, double[]> Values()
    {
        var result=new Dictionary<string, double[]>();
        var rgb=new LegacyB.RGBModel{RedGain=1.7,GreenGain=0.6,BlueGain=2.0,Swap=true};
        // Only the first 10 raster items are kept, and each item's Values are flattened in
        // sequence into one array.
        result["rgb"]=LegacyB.MathB.Raster(rgb.Output,128,84).Take(10).SelectMany(x=>x.Values).ToArray();
        var affine=new LegacyB.AffineModel{Contaminate=true,Lower=.1,Upper=.9};
        // Value on a null Solution throws, so this configuration must produce a fit.
        var fit=affine.Solution!.Value;
        // The third element is the number of Selected entries, stored as a double next to the
        // intercept and slope.
        result["affine"]=[fit.Intercept,fit.Slope,affine.Selected.Length];
        var local=new LegacyB.LocalContrastModel{Radius=7,Clip=3.5,Amount=.7};
        var localOutput=local.Output();
        // Reading index 1500 requires the output to have at least 1501 elements.
        result["local"]=[localOutput[0],localOutput[100],localOutput[1500],localOutput.Average(),LegacyB.LocalContrastModel.Quiet(localOutput)];
        var coarse=new LegacyB.CoarseModel{Scale=11,Strength=4,Amount=.8};
        var coarseOutput=coarse.Output();
        result["coarse"]=[coarseOutput[0],coarseOutput[40],coarseOutput[64],coarseOutput.Min(),coarseOutput.Max(),LegacyB.MathB.RMS(coarseOutput,LegacyB.CoarseModel.Input)];
        var restoration=new LegacyB.RestorationModel{Sigma=3.0,Noise=.01,Iterations=12};
        var restored=restoration.Restored();
        result["restoration"]=[restored[0],restored[30],restored[39],restored.Average(),LegacyB.MathB.RMS(restored,LegacyB.RestorationModel.Truth),LegacyB.MathB.Rough(restored)];
        var psf=new LegacyB.PSFModel{Fwhm=6.0,Ratio=.4,Angle=70.0,Beta=1.8};
        // Indexing the result of Profile throws if Profile returns null or has fewer than 31
        // elements.
        result["psf"]=[psf.Value(1,2),psf.Value(-3,1),psf.Sigma,psf.Alpha,psf.Area,psf.Profile()![30]];
        var range=new LegacyB.RangeModel{Lower=.18,Upper=.55,Feather=.1,Sigma=1.7,Invert=true};
        var rangeOutput=range.Output();
        result["range"]=[rangeOutput[0],rangeOutput[1000],rangeOutput[1500],rangeOutput.Average(),rangeOutput.Count(x=>x>=.5)];
        var background=new LegacyB.BackgroundModel{Strength=1.3,Curved=true,Contaminated=true};
        // The spreads make the length depend on the sizes of Plane and Corrected: all of Plane
        // comes first, then the model values for channels 0 and 1 at (.3, .7), then the corrected
        // values.
        result["background"]=[..background.Plane,background.Model(0,.3,.7),background.Model(1,.3,.7),..background.Corrected(1,.3,.7).Values];
        var stretch=new LegacyB.StretchModel{Family=2,Target=.35,Black=.003,Shared=true};
        var stretched=stretch.Output();
        // The fourth element counts every channel value above 1 across all items, and the last
        // three read item 2630.
        result["stretch"]=[stretch.Parameter!.Value,LegacyB.MathB.Median(stretched.Select(x=>x.I).ToArray()),stretched.SelectMany(x=>x.Values).Max(),stretched.Sum(x=>x.Values.Count(v=>v>1)),stretched[2630].R,stretched[2630].G,stretched[2630].B];
        var exposure=new LegacyB.ExposureModel{LongTime=1.7,Ratio=1/16.0};
        // Each of the three inputs adds two entries: the value, or -1 when it is null, then 1 or 0
        // for UsedShort, giving six in all.
        result["exposure"]=new[]{.1,2.0,20.0}.SelectMany(v=>{var item=exposure.Result(v)!.Value;return new[]{item.Value ?? -1.0,item.UsedShort ?1.0:0.0};}).ToArray();
        // If Resample returns null, Take throws.
        result["grid"]=LegacyB.GridModel.Resample(LegacyB.GridModel.Input,64,1)!.Take(10).ToArray();
        var permutation=new LegacyB.PermutationModel{Operation=2};
        result["permutation"]=permutation.Output.Select(x=>(double)x).ToArray();
        var sampling=new LegacyB.SamplingModel{Dither=true,Scale=4,Footprint=.3};
        // Bins 20 to 29 give three entries each, with a null Y written as -1.
        result["sampling"]=sampling.Bins.Skip(20).Take(10).SelectMany(x=>new[]{x.X,x.Y ?? -1.0,x.Weight}).ToArray();
        var scene=LegacyB.NeighbourhoodModel.Scene(96,64);
        var perturbation=LegacyB.NeighbourhoodModel.Perturbation(scene.Length);
        // Each observed sample is the scene value plus 0.03 times the perturbation, so 0.5 with a
        // perturbation of 1 gives 0.53.
        var observed=scene.Zip(perturbation,(x,y)=>x+.03*y).ToArray();
        var blurred=LegacyB.NeighbourhoodModel.Blur(observed,96,64,2.7)!;
        var enhanced=LegacyB.NeighbourhoodModel.Enhance(observed,blurred,2.1)!;
        // Index 2731 lies inside the 96 × 64 = 6144 samples.
        result["neighborhood"]=[perturbation[0],perturbation[100],blurred[100],blurred[2731],enhanced.Min(),enhanced.Max(),LegacyB.MathB.RMS(enhanced,observed)];
        // The inputs sit just below, at and just above the 0.2 threshold, and the five Binary
        // results come before the five Soft results.
        result["threshold"]=LegacyB.NeighbourhoodModel.Binary(new[]{0.0,.199,.2,.201,1.0},.2).Concat(LegacyB.NeighbourhoodModel.Soft(new[]{0.0,.14,.2,.26,1.0},.2,.06)!).ToArray();
        return result;
    }
    public static int Run()
    {
        int count=0;
        // cond is a closure over count, so each passing check increments the value that Run
        // returns, and a failing check throws with its message prefixed by "LegacyB: ".
        void cond(bool b,string m){if(!b)throw new Exception("LegacyB: "+m);count++;}
        void nearly(double a,double b,double epsilon=1e-10)=>cond(Math.Abs(a-b)<epsilon,$"{a} ≈ {b}");
        // With default settings, the raster of Output must match the Scene raster exactly, within
        // 1e-10 RMS.
        var rgb=new LegacyB.RGBModel();nearly(LegacyB.MathB.RMS(LegacyB.MathB.Raster(LegacyB.MathB.Scene,128,84).SelectMany(x=>x.Values).ToArray(),LegacyB.MathB.Raster(rgb.Output,128,84).SelectMany(x=>x.Values).ToArray()),0);
        rgb.Red=false;cond(LegacyB.MathB.Raster(rgb.Output,128,84).All(x=>x.R==0),"RGB excluded red zero");
        // Setting Lower above Upper must make Solution null, and two pairs that share their first
        // component must make Fit return null.
        var affine=new LegacyB.AffineModel{};nearly(affine.Solution!.Value.Intercept,.04);nearly(affine.Solution!.Value.Slope,.85);affine.Lower=.9;affine.Upper=.1;cond(affine.Solution is null,"reversed affine interval invalid");cond(LegacyB.AffineModel.Fit([(1.0,2.0),(1.0,3.0)])is null,"constant target cannot fit");
        // Both Amount 0 and Clip 1 with Amount 1 must leave the input unchanged. Capping
        // [100,0,0,0] at 2 must give a total of 1 with no element above 0.5, allowing 1e-11 for
        // rounding.
        var local=new LegacyB.LocalContrastModel{Amount=0};nearly(LegacyB.MathB.RMS(local.Output(),LegacyB.LocalContrastModel.Input),0);local.Amount=1;local.Clip=1;nearly(LegacyB.MathB.RMS(local.Output(),LegacyB.LocalContrastModel.Input),0);var capped=LegacyB.LocalContrastModel.Capped([100,0,0,0],2);nearly(capped.Sum(),1);cond(capped.Max()<=.50000000001,"histogram cap conserved");
        var coarse=new LegacyB.CoarseModel{Strength=0};nearly(LegacyB.MathB.RMS(coarse.Output(),LegacyB.CoarseModel.Input),0);coarse.Strength=5;coarse.Amount=0;nearly(LegacyB.MathB.RMS(coarse.Output(),LegacyB.CoarseModel.Input),0);
        // With zero iterations, every element must equal the mean of Observation within 1e-14.
        // After 20 iterations, every element must be finite and positive.
        var r=new LegacyB.RestorationModel{Iterations=0};cond(r.Restored().All(x=>Math.Abs(x-r.Observation.Average())<1e-14),"RL starts flat positive mean");r.Iterations=20;cond(r.Restored().All(x=>double.IsFinite(x)&&x>0),"RL finite positive");
        // At half the FWHM from the centre, both modes must give 0.5, along x at angle 0 and along
        // y at angle 90.
        var psf=new LegacyB.PSFModel{Angle=0};nearly(psf.Value(psf.Fwhm/2,0,true),.5);nearly(psf.Value(psf.Fwhm/2,0,false),.5);psf.Angle=90;nearly(psf.Value(0,psf.Fwhm/2,false),.5);psf.Beta=1;cond(!psf.Valid,"infinite area beta rejected");
        // With no feather, both range ends count as members. A reversed range must output all
        // zeros, and inverting it must then give all ones.
        var range=new LegacyB.RangeModel{Feather=0,Lower=.25,Upper=.65};nearly(range.Membership(.25),1);nearly(range.Membership(.65),1);range.Lower=.8;range.Upper=.2;cond(range.Output().All(x=>x==0),"reversed range empty");range.Invert=true;cond(range.Output().All(x=>x==1),"invert occurs last");
        // This reuses the range from the line above with Invert still true, and it expects 128 ×
        // 22 = 2816 outputs.
        range.Lower=.25;range.Upper=.65;range.Sigma=1e-2;cond(range.Output().Length==128*22,"small positive range sigma valid");
        // A flat model must equal Sky for both channels, contamination must raise channel 1 above
        // Sky, and the basis weights at 0.37 must sum to 1.
        var background=new LegacyB.BackgroundModel{Curved=false};foreach(int c in new[]{0,1})nearly(background.Model(c,.33,.72),background.Sky(.33,.72));background.Contaminated=true;cond(background.Model(1,.58,.52)>background.Sky(.58,.52),"contaminated sky removes signal");nearly(LegacyB.BackgroundModel.Basis(.37).Sum(),1);
        // For each family, the solved parameter must map 0.02 to 0.3 while fixing 0 and 1.
        foreach(int family in new[]{0,1,2}){double solution=LegacyB.StretchModel.Solve(family,.02,.3)!.Value;nearly(LegacyB.StretchModel.Map(family,solution,.02),.3);nearly(LegacyB.StretchModel.Map(family,solution,0),0);nearly(LegacyB.StretchModel.Map(family,solution,1),1);}cond(LegacyB.StretchModel.Solve(2,0,.3)is null,"zero median rejected");cond(LegacyB.StretchModel.Solve(1,.3,.2)is null,"darkening target rejected");
        // Both clipped inputs must leave Value null, and an unclipped long input must not use the
        // short one.
        var clipped=LegacyB.ExposureModel.Recover(1,1,1,.1)!.Value;cond(clipped.Value is null,"both exposure clips remain missing");var fromShort=LegacyB.ExposureModel.Recover(1,.5,1,.1)!.Value;nearly(fromShort.Value!.Value,5);cond(!LegacyB.ExposureModel.Recover(.5,null,1,.1)!.Value.UsedShort,"long unclipped chosen");cond(LegacyB.ExposureModel.Recover(1,.5,1,1)is null,"invalid exposure ratio rejected");
        // Mode 2 must refuse to enlarge to 64, and shrinking to 8 must keep the mean.
        cond(LegacyB.GridModel.Resample(LegacyB.GridModel.Input,64,2)is null,"block averaging cannot enlarge");nearly(LegacyB.GridModel.Resample(LegacyB.GridModel.Input,8,2)!.Average(),LegacyB.GridModel.Input.Average());nearly(LegacyB.MathB.RMS(LegacyB.GridModel.Resample(LegacyB.GridModel.Input,32,1)!,LegacyB.GridModel.Input),0);cond(LegacyB.GridModel.Resample([1,double.NaN],2,1)is null,"nonfinite grid rejected");
        // All six operations must output a rearrangement of 0 to 23, with Width × Height equal to
        // 24.
        for(int operation=0;operation<6;operation++){var p=new LegacyB.PermutationModel{Operation=operation};cond(p.Output.OrderBy(x=>x).SequenceEqual(Enumerable.Range(0,24)),"permutation preserves every sample");cond(p.Width*p.Height==24,"permutation dimensions preserve population");}
        // empty is counted before Dither is switched on, so the same instance is compared with
        // itself.
        var sampling=new LegacyB.SamplingModel{Scale=4,Footprint=.15};int empty=sampling.Bins.Count(x=>x.Y is null);sampling.Dither=true;cond(sampling.Bins.Count(x=>x.Y is null)<empty,"dither adds coverage");cond(sampling.Samples.Length==64,"sampling observation count fixed");
        // Blurring with 5 × 5 dimensions against 6144 samples must return an empty array, not
        // null, because the null-forgiving Length call would throw on null.
        nearly(LegacyB.NeighbourhoodModel.Kernel(2).Sum(),1);var constant=Enumerable.Repeat(.2,64).ToArray();nearly(LegacyB.MathB.RMS(constant,LegacyB.NeighbourhoodModel.Blur(constant,8,8,2)!),0);var scene=LegacyB.NeighbourhoodModel.Scene(96,64);var blur=LegacyB.NeighbourhoodModel.Blur(scene,96,64,2)!;nearly(LegacyB.MathB.RMS(scene,LegacyB.NeighbourhoodModel.Enhance(scene,blur,0)!),0);cond(LegacyB.NeighbourhoodModel.Blur(scene,5,5,2)!.Length==0,"invalid blur dimensions rejected");
        // A value equal to the threshold must map to 1 in Binary and to 0.5 in Soft, and NaN input
        // must give an empty result.
        nearly(LegacyB.NeighbourhoodModel.Binary([.2],.2)[0],1);nearly(LegacyB.NeighbourhoodModel.Soft([.2],.2,.06)[0],.5);cond(LegacyB.NeighbourhoodModel.Binary([double.NaN],.2).Length==0,"nonfinite threshold rejected");
        return count;
    }
}
