/*
 * Computes named vectors of numbers by running the LegacyA numerical models on fixed inputs, then
 * checks each one against the "vectors" object of a JSON reference file. Every entry is a flat
 * array built by nested loops, so the order of values is part of the contract: the outer loop
 * varies slowest. Channels, Probe and Flag flatten colours and rasters and form key suffixes. The
 * check fails on the first difference in vector count, array length, finiteness or tolerance, and
 * otherwise returns a summary of the run.
 */
using Atlas.Windows.LegacyA;
using System.Text.Json.Nodes;

namespace Atlas.Windows;

/// <summary>Independent C# executor for the frozen pure numerical vectors. This deliberately excludes Avalonia UI state.</summary>
public static class LegacyAGoldenChecks
{
    public static JsonObject Run(string referencePath)
    {
        // Keys here must match the reference keys exactly, because the comparison looks each
        // reference name up in this dictionary.
        Dictionary<string, double[]> actual = new()
        {
            ["scene"] = new[] { (0.0, 0.0), (.58, .52), (.22, .28), (1.0, 1.0) }.SelectMany(p => Channels(MathA.Scene(p.Item1, p.Item2))).ToArray(),
            ["normal"] = new[] { 0UL, 1UL, 3571UL, 104729UL, ulong.MaxValue }.Select(n => Integration.Normal(n)).ToArray(),
            ["ghs"] = new[] { 0.0, .01, .1, .5, 1.0 }.SelectMany(x => new[] { (0.0, 1.0, 0.0), (2.0, 0.0, 0.0), (2.0, 1.0, 0.0), (1.5, 1.0, .5), (4.0, 8.0, 1.0) }.Select(p => MathA.GHS(x, p.Item1, p.Item2, p.Item3))).ToArray()
        };
        foreach (bool withNebula in new[] { false, true })
        {
            List<Sample> samples = MathA.SamplePositions.ToList();
            // The second pass adds one extra sample at (.58, .52), so the two plane fits differ
            // only by that sample.
            if (withNebula) samples.Add(new(10, .58, .52));
            // The fit is assumed to produce a value; an empty result would throw here instead of
            // producing a vector.
            Plane plane = MathA.FitPlane(samples.Select(s => (s.X, s.Y, MathA.Observed(s.X, s.Y).Intensity)).ToArray()).Value!;
            actual["dbe-" + Flag(withNebula)] = [plane.Offset, plane.XSlope, plane.YSlope];
        }
        // Twelve reference levels run from .55 to .55 + 11 × .075 = 1.375.
        double[] refs = Enumerable.Range(0, 12).Select(i => .55 + i * .075).ToArray();
        // Each target is refs scaled by gain plus a deterministic perturbation noise × sin(i ×
        // 2.3), so the vector is reproducible; 3 noise levels × 4 gains give 12 fitted values.
        actual["spcc"] = new[] { 0.0, .03, .2 }.SelectMany(noise => new[] { .4, .65, 1.35, 1.8 }.Select(gain => MathA.FitGain(refs, refs.Select((r, i) => r * gain + noise * Math.Sin(i * 2.3)).ToArray()).Value)).ToArray();
        actual["pixelmath"] = Enumerable.Range(0, 4).SelectMany(op => new[] { 0.0, .5, 1.0 }.Select(w => MathA.ImageMath(op, .2, .6, .75, w, .2))).ToArray();
        foreach (bool permanent in new[] { false, true })
        {
            Transfer t = new(permanent) { Shadows = .02, Midtones = .2, Highlights = .8, ScreenEnabled = false };
            // Six inputs, each with mapped, stored and displayed values, give 18 values per flag.
            actual["transfer-" + Flag(permanent)] = new[] { 0.0, .02, .08, .5, .8, 1.0 }.SelectMany(x => new[] { t.Mapped(x), t.Stored(x), t.Displayed(x) }).ToArray();
        }
        Curve c = new() { Shadow = .7, Middle = .2, Highlight = .8 };
        // The seven mapped values come first and the curve's slopes are appended after them.
        actual["curves"] = new[] { 0.0, .1, .25, .4, .5, .8, 1.0 }.Select(c.Mapped).Concat(c.Slopes).ToArray();
        foreach (bool contaminated in new[] { false, true })
        {
            AutomaticSky sky = new() { Strength = 1.4, Contaminated = contaminated };
            Plane p = sky.Plane;
            actual["abe-" + Flag(contaminated)] = [sky.Samples.Length, p.Offset, p.XSlope, p.YSlope, sky.ModelError(p)];
        }
        string[] bands = ["All hues", "Red hues", "Blue hues"];
        for (int band = 0; band < 3; band++)
        {
            Saturation s = new() { Bias = 1.2, Band = band };
            actual["saturation-" + bands[band]] = new[] { new RGB(.8, .2, .3), new RGB(.1, .3, .7), new RGB(.5, .5, .5) }.SelectMany(p => Channels(s.Mapped(p)).Append(s.Unclamped(p))).ToArray();
        }
        foreach (bool reject in new[] { false, true })
        {
            var result = new Integration { Count = 6, Noise = .04, Reject = reject }.Measure();
            actual["integration-" + Flag(reject)] = new[] { result.FirstRmse, result.IntegratedRmse, (double)result.Rejected }.Concat(Probe(result.First)).Concat(Probe(result.Integrated)).ToArray();
        }
        foreach (bool apply in new[] { false, true })
        {
            Translation t = new() { DX = .13, DY = -.09, Apply = apply };
            // A 128 × 84 raster has 10752 pixels, so the probe indices 0, 100, 3000 and last are
            // all in range.
            actual["alignment-" + Flag(apply)] = new[] { t.Fit.X, t.Fit.Y, t.Residual }.Concat(Probe(MathA.Raster(t.CorrectedPixel, 128, 84))).ToArray();
        }
        foreach (bool real in new[] { false, true })
        {
            GreenSuppression g = new() { Excess = .22, Mix = .75, RealFeature = real };
            actual["scnr-" + Flag(real)] = Probe(MathA.Raster(g.Source, 128, 84).Map(g.Mapped));
        }
        Multiscale ms = new(source: null);
        for (int l = 0; l < 4; l++)
        {
            MonoPlane x = ms.Reconstruct(l, .4, .025);
            // The per-level record holds min, max, reconstructed sum and layer sum, followed by
            // four sampled values.
            actual["multiscale-" + l] = new[] { x.Values.Min(), x.Values.Max(), x.Sum, ms.Layers[l].Sum }.Concat(new[] { 0, 100, 3000, x.Values.Length - 1 }.Select(i => x.Values[i])).ToArray();
        }
        foreach (bool dilation in new[] { false, true })
        foreach (bool square in new[] { false, true })
        {
            Morphology m = new() { Dilation = dilation, Square = square, Radius = 2, Iterations = 3, Mix = .6 };
            MonoPlane r = m.Apply(MonoPlane.Invented(false));
            actual[$"morphology-{(dilation ? "Dilation" : "Erosion")}-{(square ? "Square" : "Cross")}"] = new[] { (double)m.Offsets.Length, r.Sum }.Concat(new[] { 0, 100, 3000, r.Values.Length - 1 }.Select(i => r.Values[i])).ToArray();
        }
        foreach (bool storedIncludesBias in new[] { false, true })
        {
            Calibration cal = new() { FlatStrength = .6, StoredDarkIncludesBias = storedIncludesBias, RemoveBiasFromDark = true, SubtractTargetBias = true, DivideFlat = true };
            var measured = cal.Measure();
            actual["calibration-" + Flag(storedIncludesBias)] = new[] { cal.StoredDark, cal.UsedDark, measured.Error, (double)measured.Negative, measured.Minimum }.Concat(Probe(MathA.Raster(cal.Output, 128, 84))).ToArray();
        }
        foreach (bool weighted in new[] { false, true })
        {
            Selection s = new() { MaximumWidth = 3.5, RejectCloud = true, Weighted = weighted };
            // The accepted weights are appended after the four summary values, so their count
            // varies with Accepted.Length.
            actual["selection-" + Flag(weighted)] = new[] { (double)s.Accepted.Length, s.Minutes, s.EffectiveCount, s.WeightedWidth.Value! }.Concat(s.Accepted.Select(s.Weight)).ToArray();
        }

        JsonObject reference = JsonNode.Parse(File.ReadAllText(referencePath))!.AsObject();
        JsonObject vectors = reference["vectors"]!.AsObject();
        // This count test, together with the dictionary lookup below (which throws on an unknown
        // name), makes both key sets equal.
        if (actual.Count != vectors.Count) throw new Exception("Golden vector count differs");
        double maximumDifference = 0;
        int values = 0;
        foreach ((string name, JsonNode? node) in vectors)
        {
            JsonArray expectedArray = node!.AsArray();
            double[] computed = actual[name];
            if (computed.Length != expectedArray.Count) throw new Exception(name + " length differs");
            for (int i = 0; i < computed.Length; i++)
            {
                double e = expectedArray[i]!.GetValue<double>();
                double delta = Math.Abs(computed[i] - e);
                maximumDifference = Math.Max(maximumDifference, delta);
                values++;
                // The tolerance is absolute (1e-10) for |e| ≤ 1 and relative beyond that. For
                // example, e = 250 allows 2.5e-8. A NaN result gives a NaN delta, which fails
                // every comparison, so the IsFinite test is what catches it.
                if (!double.IsFinite(computed[i]) || delta > 1e-10 * Math.Max(1, Math.Abs(e))) throw new Exception($"Golden mismatch {name}[{i}]: Swift={e:R}, C#={computed[i]:R}, delta={delta:R}");
            }
        }
        // The largest delta seen is reported even when the run passes, which shows how close the
        // results came to the tolerance.
        return new JsonObject { ["status"] = "passed", ["reference_commit"] = reference["reference_commit"]!.DeepClone(), ["vectors"] = actual.Count, ["numeric_values"] = values, ["maximum_absolute_difference"] = maximumDifference, ["tolerance"] = "1e-10 * max(1, abs(Swift))", ["scope"] = "Original Atlas synthetic numerical models only; no PixInsight runtime equivalence claimed" };
    }

    internal static double[] Channels(RGB p) => [p.R, p.G, p.B];
    /// <summary>
    /// The probe yields 15 values: three channels at pixel indices 0, 100, 3000 and the last pixel,
    /// then the R, G and B sums. The raster needs at least 3001 pixels.
    /// </summary>
    internal static double[] Probe(Raster r) => new[] { 0, 100, 3000, r.Pixels.Length - 1 }.SelectMany(i => Channels(r.Pixels[i])).Concat(new[] { r.Pixels.Sum(p => p.R), r.Pixels.Sum(p => p.G), r.Pixels.Sum(p => p.B) }).ToArray();
    /// <summary>
    /// This yields lower-case literals, so the key names do not depend on culture-specific bool
    /// formatting.
    /// </summary>
    internal static string Flag(bool b) => b ? "true" : "false";
}
