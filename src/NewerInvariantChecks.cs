/*
 * Runs two kinds of self-check over the lab engines and returns how many assertions were
 * evaluated. NewerInvariantChecks.Run calls engine methods directly and tests properties that can
 * be derived by hand: identities at zero settings, normalizations, boundary support, adjointness
 * and rejection of malformed arrays. NewerLabChecks.Run runs each registered engine's Compute
 * under three parameter variants and reduces every array named in a JSON golden file to a probe
 * vector. It compares that vector against the golden values and also checks every returned
 * raster's shape and pixel values. Both runners throw on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Atlas.Windows
{
 public static class NewerInvariantChecks
 {
  public static int Run()
  {
   int checks=0;
   // Every assertion increments the count, passing or not, so the returned number is the count of
   // properties evaluated; the first false one throws with its name.
   void Ok(bool value,string name){checks++;if(!value)throw new Exception(name);}
   // The default tolerance is absolute; the restoration flux check loosens it to 1e-9.
   void Near(double a,double b,string name,double tolerance=1e-10)=>Ok(Math.Abs(a-b)<=tolerance,name);
   // Only ArgumentException or a subclass counts as rejection; any other exception escapes Run,
   // and no exception at all fails the check.
   void Required(Action action,string name){bool rejected=false;try{action();}catch(ArgumentException){rejected=true;}Ok(rejected,name);}
   // A constant 0.3 over 16 samples must give 0.3 in bin 0, not 16 × 0.3 = 4.8, so this direction
   // divides by the sample count.
   var constantFourier=FourierPairEngine.Transform(Enumerable.Repeat(new FourierPairEngine.C(0.3,0),16).ToArray(),4,false);
   Near(constantFourier[0].Re,0.3,"Fourier DC");Ok(constantFourier.Skip(1).All(x=>x.Magnitude<1e-14),"Fourier constant other bins");
   var unit=FourierPairEngine.Transform(new[]{new FourierPairEngine.C(1,0)}.Concat(Enumerable.Repeat(new FourierPairEngine.C(0,0),15)).ToArray(),4,false);
   // A unit impulse spreads 1/16 = 0.0625 into every bin with zero imaginary part, which confirms
   // the same scaling.
   Ok(unit.All(x=>Math.Abs(x.Re-.0625)<1e-14&&Math.Abs(x.Im)<1e-14),"Fourier impulse normalization");
   Required(()=>FourierPairEngine.Transform(Array.Empty<FourierPairEngine.C>(),16,false),"Fourier malformed input");
   var identity=new ChannelMatchEngine.Plane(new double[]{1,2,3,4},new bool[]{true,true,true,true});
   // A zero shift must reproduce the 2x2 plane and keep every pixel valid, the border included.
   var moved=ChannelMatchEngine.Translate(identity,2,2,0,0,1);
   Ok(moved.Values.SequenceEqual(identity.Values)&&moved.Valid.All(x=>x),"Channel identity including boundaries");
   // After a half-pixel shift, indices 0 and 2 (column 0) lose support, while index 1 interpolates
   // halfway between 1 and 2 to give 1.5.
   var boundary=ChannelMatchEngine.Translate(identity,2,2,.5,0,1);
   Ok(!boundary.Valid[0]&&!boundary.Valid[2]&&boundary.Valid[1],"Channel closed support");
   Near(boundary.Values[1],1.5,"Channel hand bilinear");
   // A 3x3 field of 0.2 with a single bright centre pixel.
   var d=Enumerable.Repeat(.2,9).ToArray();d[4]=1;
   // With default parameters, the centre is replaced by the neighbourhood median 0.2 and flagged
   // in the mask.
   var cosmetic=CosmeticEngine.Correct(d,3,3,new LabParameters());
   Near(cosmetic.Values[4],.2,"Cosmetic center median");Ok(cosmetic.Mask[4]==1,"Cosmetic hot classification");
   var amountZero=new LabParameters{{"amount",0}};
   Ok(CosmeticEngine.Correct(d,3,3,amountZero).Values.SequenceEqual(d),"Cosmetic amount zero identity");
   // With luminance contribution 0, the L value 0.8 must have no effect on the raw colour.
   var neutral=new NewerRGB(.2,.3,.4);
   var noLuma=LRGBEngine.Combine(neutral,.8,new LabParameters{{"luminanceContribution",0}});
   Near(noLuma.Raw.R,neutral.R,"LRGB zero L identity R");
   Near(noLuma.Raw.G,neutral.G,"LRGB zero L identity G");
   Near(noLuma.Raw.B,neutral.B,"LRGB zero L identity B");
   // With colour contribution 0, the output must be grey, with all three channels equal.
   var noChroma=LRGBEngine.Combine(neutral,.6,new LabParameters{{"colourContribution",0}});
   Near(noChroma.Raw.R,noChroma.Raw.G,"LRGB neutral chroma");Near(noChroma.Raw.G,noChroma.Raw.B,"LRGB neutral chroma B");
   Near(MaskedEngine.Power(0,.3),0,"Masked black fixed");Near(MaskedEngine.Power(1,.3),1,"Masked white fixed");
   // Gamma derives an exponent from the pair (.018, .03), and one Step with it must map .018
   // exactly to .03.
   var reference=MaskedEngine.Gamma(.018,.03,1);Near(MaskedEngine.Step(.018,reference,1),.03,"Masked reference scheduling");
   var maskedResult=MaskedEngine.Compute(new LabParameters{{"protection",0}});
   // This exponent satisfies .018^g = .22, so with protection 0 the staged result must equal one
   // power of the 96x64 scene.
   double oneGamma=Math.Log(.22)/Math.Log(.018);
   var scene=MaskedEngine.Scene(96,64);
   Ok(maskedResult.Arrays["final"].Select((v,i)=>Math.Abs(v-MaskedEngine.Power(scene[i],oneGamma))).Max()<1e-12,
    "Unprotected staged gamma composition");
   // For each width, the kernel must sum to 1, and an 8x8 constant image must come back unchanged,
   // which requires the border extension to preserve constants.
   foreach(double q in new double[]{.5,3,8})
   {
    var kernel=NM.Kernel(q);Near(kernel.Sum(),1,"Normalized Gaussian");
    var constantResult=NM.Convolve(Enumerable.Repeat(.2,64).ToArray(),8,8,kernel);
    Ok(constantResult.All(v=>Math.Abs(v-.2)<1e-12),"Gaussian repeated-edge constant");
   }
   var zeroRecovery=MASEngine.Compute(new LabParameters{{"recovery",0}});
   // With recovery 0, the raw output must equal BaseStretch applied pixel by pixel to the
   // synthetic scene.
   var synthetic=MASEngine.Synthetic(0,128,80);
   Ok(zeroRecovery.Arrays["raw"].Select((v,i)=>Math.Abs(v-MASEngine.BaseStretch(synthetic[i]))).Max()<1e-12,
    "MAS zero recovery baseline");
   // A median picks an existing value, so exact equality is required here rather than a tolerance.
   Ok(NM.MedianFilter(Enumerable.Repeat(.3,25).ToArray(),5,5,4).All(v=>v==.3),"Median replicated boundary constant");
   var zeroMMT=MMTEngine.Compute(new LabParameters());
   Ok(zeroMMT.Metrics["Identity reconstruction maximum error"]<1e-14,"MMT telescoping identity");
   // Two calls with the same argument must give identical sequences, so the noise is
   // deterministic.
   Ok(NoiseEngine.Noise(100).SequenceEqual(NoiseEngine.Noise(100)),"Noise reproducibility");
   // The response is 1 at frequency 0 and 0 at 0.5, the Nyquist frequency.
   Near(NoiseEngine.Response(0,0,1,4),1,"Noise DC response");Near(NoiseEngine.Response(.5,0,1,4),0,"Noise Nyquist response");
   var noiseRamp=Enumerable.Range(0,16).Select(i=>i/16.0).ToArray();
   Ok(NoiseEngine.Filter(noiseRamp,4,4,0,2).SequenceEqual(noiseRamp),"Noise zero strength identity");
   // The kernel is asymmetric, so the transposed convolution differs from the plain one; with a
   // symmetric kernel this check could not tell them apart.
   var kernelBlur=new double[]{.2,.3,.5};
   var s=Enumerable.Range(0,16).Select(i=>i%5/10.0).ToArray();
   var y=Enumerable.Range(0,16).Select(i=>i%3/7.0).ToArray();
   var ks=BlurEngine.Convolve(s,4,4,kernelBlur,false);
   var hty=BlurEngine.Convolve(y,4,4,kernelBlur,true);
   // This is the adjoint identity <Ks, y> = <s, Kᵀy>, where the true flag selects Kᵀ.
   Near(ks.Select((v,i)=>v*y[i]).Sum(),s.Select((v,i)=>v*hty[i]).Sum(),"RL true adjoint");
   Ok(BlurEngine.Restore(s,4,4,kernelBlur,0).Item1.SequenceEqual(s),"RL zero iteration identity");
   var restored=BlurEngine.Restore(s,4,4,kernelBlur,4);
   // The kernel sums to 1.0, so four iterations must conserve the total flux within 1e-9.
   Near(restored.Item1.Sum(),s.Sum(),"RL normalized flux",1e-9);
   // Arguments are input, denoised, region, amount and protection; the three cases check exact
   // endpoints, and mismatched lengths must throw.
   var input=new double[]{.1,.3,.7};var denoised=new double[]{.2,.4,.5};var region=new double[]{1,1,1};
   Ok(MLDenoiseEngine.Blend(input,denoised,region,0,0).SequenceEqual(input),"ML amount zero");
   Ok(MLDenoiseEngine.Blend(input,denoised,region,1,1).SequenceEqual(input),"ML whole protection");
   Ok(MLDenoiseEngine.Blend(input,denoised,region,1,0).SequenceEqual(denoised),"ML full application");
   Required(()=>MLDenoiseEngine.Blend(input,Array.Empty<double>(),region,1,0),"ML malformed arrays");
   // A constant 24x24 field must yield no peaks and an all-zero star layer.
   var constantStar=StarLayerEngine.Separate(Enumerable.Repeat(.2,24*24).ToArray(),24,24,.05,3,true,5);
   Ok(constantStar.Peaks.Length==0&&constantStar.Stars.All(v=>v==0),"Star constant no peaks");
   var starResult=StarLayerEngine.Compute(new LabParameters());
   // Stars and remainder must rebuild the input, yet the RMS against the true stars must stay
   // positive, so closure alone does not prove accuracy.
   Ok(starResult.Metrics["Closure maximum"]<1e-14,"Star algebraic closure");
   Ok(starResult.Metrics["Star-estimate RMS"]>0,"Closure does not imply accurate separation");
   // i%5 gives sx in {-1,-.5,0,.5,1}, and integer i/5 gives sy in {-1,-1/3,1/3,1}; c grows with
   // i², so it is not a linear mix of sx and sy. For example, i=7 gives sx=0, sy=-1/3, c=.69.
   var samples=Enumerable.Range(0,20).Select(i=>{double sx=i%5/2.0-1,sy=i/5/1.5-1;double c=.2+.01*i*i;return new LocalFitEngine.Sample(sx,sy,c,.7*c+.02+.03*sx-.01*sy,i);}).ToArray();
   // The targets are exactly linear, so the four coefficients (gain, intercept, x, y) must be
   // recovered within 1e-10.
   var fit=LocalFitEngine.FitSamples(samples,4,false);
   Near(fit.Coefficients[0],.7,"Local gain");Near(fit.Coefficients[1],.02,"Local intercept");Near(fit.Coefficients[2],.03,"Local x coefficient");Near(fit.Coefficients[3],-.01,"Local y coefficient");
   // Ten identical samples make the design rank-deficient, and the fit must throw instead of
   // returning coefficients.
   Required(()=>LocalFitEngine.FitSamples(Enumerable.Repeat(new LocalFitEngine.Sample(0,0,.2,.3,0),10).ToArray(),4,false),"Local rank deficiency fails closed");
   var nearest=CometEngine.Resample(new double[]{.1,.2,.3,.4},2,2,.5,0,true);
   Ok(!nearest.Support[0]&&nearest.Support[1],"Comet nearest closed support");
   // Each pixel is valid in only one plane, so the means must be .8 and .4 with count 1, not the
   // diluted values .4 and .2.
   var averaged=CometEngine.Average(new CometEngine.Plane(new double[]{.8,0},new[]{true,false}),
    new CometEngine.Plane(new double[]{0,.4},new[]{false,true}));
   Ok(averaged.Item1.SequenceEqual(new[]{.8,.4})&&averaged.Item2.SequenceEqual(new[]{1,1}),
    "Comet missing support does not dilute mean");
   var ramp=DebayerEngine.Scene(1,8,8);
   // Each mosaic pixel keeps only the channel that Channel(0, x, y) selects at x = i%8, y = i/8.
   var mosaic=Enumerable.Range(0,64).Select(i=>ramp[i][DebayerEngine.Channel(0,i%8,i/8)]).ToArray();
   var rebuilt=DebayerEngine.Reconstruct(mosaic,8,8,0,false);
   // Only the interior pixels, excluding the one-pixel border, must match in all three channels
   // within 1e-14.
   Ok(Enumerable.Range(0,64).Where(i=>i%8>0&&i%8<7&&i/8>0&&i/8<7).All(i=>Enumerable.Range(0,3).All(c=>Math.Abs(ramp[i][c]-rebuilt[i][c])<1e-14)),"Debayer interior ramps exact");
   // Even at an edge position, the contributor weights must still sum to 1.
   Near(DebayerEngine.Contributors(2,0,0,8,8,0,false).Sum(c=>c.Weight),1,"Debayer edge weight normalization");
   Required(()=>DebayerEngine.Reconstruct(Array.Empty<double>(),8,8,0,false),"Debayer malformed array");
   return checks;
  }
 }
 public static class NewerLabChecks
 {
  /// <summary>
  /// Keys are engine ids, which are also the prefixes of the golden-file keys ("id/variant").
  /// </summary>
  public static readonly Dictionary<string,Func<LabParameters,LabResult>> Engines=new()
  {
   ["fourier-pair"]=FourierPairEngine.Compute,["channel-offset-gain"]=ChannelMatchEngine.Compute,
   ["cosmetic-defects"]=CosmeticEngine.Compute,["lrgb-luminance"]=LRGBEngine.Compute,
   ["masked-progression"]=MaskedEngine.Compute,["mas-spatial-scales"]=MASEngine.Compute,
   ["mmt-median-scales"]=MMTEngine.Compute,["noise-detail-tradeoff"]=NoiseEngine.Compute,
   ["restoration-psf"]=BlurEngine.Compute,["protected-denoise-blend"]=MLDenoiseEngine.Compute,
   ["star-layer-separation"]=StarLayerEngine.Compute,["local-spatial-fit"]=LocalFitEngine.Compute,
   ["comet-reference-frames"]=CometEngine.Compute,["debayer-cfa"]=DebayerEngine.Compute
  };
  /// <summary>
  /// Variant 0 returns empty parameters, so engine defaults apply; variants 1 and 2 override named
  /// values, such as ("restoration-psf", 2) setting iterations 24 and psfRatio 1.8. An unlisted
  /// pair gets no overrides.
  /// </summary>
  public static LabParameters Variant(string id,int variant)
  {
   var parameters=new LabParameters();if(variant==0)return parameters;
   (string,double)[] changes=(id,variant)switch
   {
    ("fourier-pair",1)=>new[]{("gain",0.0)},("fourier-pair",2)=>new[]{("phase",Math.PI)},
    ("channel-offset-gain",1)=>new[]{("redX",-1.2),("blueX",0.9)},
    ("channel-offset-gain",2)=>new[]{("redGain",2.0),("redX",3.0),("passes",3.0)},
    ("cosmetic-defects",1)=>new[]{("sensitivity",0.9)},
    ("cosmetic-defects",2)=>new[]{("amount",0.0),("cfaScene",1.0)},
    ("lrgb-luminance",1)=>new[]{("luminanceContribution",0.0)},
    ("lrgb-luminance",2)=>new[]{("luminanceGain",2.0),("horizontalOffset",8.0)},
    ("masked-progression",1)=>new[]{("target",0.35),("iterations",20.0)},
    ("masked-progression",2)=>new[]{("target",0.018),("protection",0.0)},
    ("mas-spatial-scales",1)=>new[]{("recovery",0.0)},
    ("mas-spatial-scales",2)=>new[]{("structureScale",8.0),("recovery",4.0)},
    ("mmt-median-scales",1)=>new[]{("gain0",0.0)},
    ("mmt-median-scales",2)=>new[]{("gain0",2.0),("gain1",2.0),("gain2",2.0),("gain3",2.0),("noise",1.0)},
    ("noise-detail-tradeoff",1)=>new[]{("strength",0.0)},
    ("noise-detail-tradeoff",2)=>new[]{("noise",0.12),("footprint",2.0)},
    ("restoration-psf",1)=>new[]{("iterations",0.0)},
    ("restoration-psf",2)=>new[]{("iterations",24.0),("psfRatio",1.8)},
    ("protected-denoise-blend",1)=>new[]{("amount",0.0)},
    ("protected-denoise-blend",2)=>new[]{("protection",1.0),("region",2.0)},
    ("star-layer-separation",1)=>new[]{("threshold",0.15),("reach",1.0)},
    ("star-layer-separation",2)=>new[]{("scene",1.0),("starGain",0.0)},
    ("local-spatial-fit",1)=>new[]{("referenceDefect",1.0),("robust",1.0),("basis",1.0)},
    ("local-spatial-fit",2)=>new[]{("support",0.0),("signalGain",0.75),("gradient",-0.06)},
    ("comet-reference-frames",1)=>new[]{("alignment",1.0)},
    ("comet-reference-frames",2)=>new[]{("alignment",1.0),("endpointError",3.0),("interpolation",1.0),("speed",6.0)},
    ("debayer-cfa",1)=>new[]{("decodingPattern",1.0)},
    ("debayer-cfa",2)=>new[]{("scene",2.0),("method",1.0)},
    _=>Array.Empty<(string,double)>()
   };
   // The indexer overwrites, so a later duplicate name would win.
   foreach(var (n,v) in changes)parameters[n]=v;
   return parameters;
  }
  /// <summary>
  /// Builds 22 probes: length, mean, RMS, min, max, then 17 samples at floor(i(n-1)/16). For n=5
  /// these are indices 0,0,0,0,1,1,1,1,2,2,2,2,3,3,3,3,4.
  /// </summary>
  public static double[] Probes(double[] a)
  {
   // An empty array gives an empty probe vector, which then fails the shape check against a
   // non-empty reference.
   if(a.Length==0)return Array.Empty<double>();
   return new[]{(double)a.Length,a.Average(),NM.RMS(a),a.Min(),a.Max()}.Concat(Enumerable.Range(0,17).Select(i=>a[(int)(i*(a.Length-1.0)/16)])).ToArray();
  }
  public static int Run(string goldenPath)
  {
   using var golden=System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(goldenPath));
   int checks=0;
   foreach(var (id,engine) in Engines)for(int variant=0;variant<3;variant++)
   {
    var result=engine(Variant(id,variant));
    var expected=golden.RootElement.GetProperty(id+"/"+variant);
    // Only arrays named in the golden entry are compared; a name missing from the result throws,
    // and extra result arrays go unchecked.
    foreach(var array in expected.EnumerateObject())
    {
     var actual=Probes(result.Arrays[array.Name]);
     var reference=array.Value.EnumerateArray().Select(x=>x.GetDouble()).ToArray();
     if(actual.Length!=reference.Length)throw new Exception(id+" shape "+array.Name);
     // The tolerance is absolute 1e-10 for |reference| ≤ 1 and relative above that; a reference of
     // 500 allows 5e-8. A NaN or infinite value always fails, and the message shows both values to
     // 17 significant digits.
     for(int i=0;i<actual.Length;i++){checks++;if(!double.IsFinite(actual[i])||Math.Abs(actual[i]-reference[i])>1e-10*Math.Max(1,Math.Abs(reference[i])))throw new Exception($"{id}/{variant} {array.Name}[{i}] Swift {reference[i]:G17}; C# {actual[i]:G17}");}
    }
    // Each raster counts as one check and needs exactly Width × Height pixels with finite R, G and
    // B.
    foreach(var raster in result.Images){checks++;if(raster.Pixels.Length!=raster.Width*raster.Height||raster.Pixels.Any(p=>!double.IsFinite(p.R)||!double.IsFinite(p.G)||!double.IsFinite(p.B)))throw new Exception(id+" invalid raster");}
   }
   return checks;
  }
 }
}
