/*
 * Runs a fixed series of numeric self-checks against the LegacyA types and returns how many
 * assertions were made. Run walks plane fitting, GHS curves, histogram and gain fitting, image
 * math, transfer and curve mapping, sky models, saturation, integration, translation, green
 * suppression, multiscale layers, morphology, calibration and frame selection in that order. Some
 * sections mutate one object step by step, so later assertions depend on the settings left by
 * earlier ones. Every assertion goes through a local helper that counts it and throws on the first
 * failure, so a returned count means all checks held.
 */
using Atlas.Windows.LegacyA;

namespace Atlas.Windows;

public static class LegacyAChecks
{
    public static int Run()
    {
        // Incremented once per assertion, including each one inside loops, so the returned total
        // depends on the loop sizes below.
        var checks = 0;
        // Stops at the first failing check with an InvalidOperationException whose message is
        // prefixed with "LegacyA: ", so later checks are not run.
        void OK(bool ok, string name)
        {
            checks++;
            if (!ok) throw new InvalidOperationException("LegacyA: " + name);
        }
        // Uses an absolute tolerance, 1e-10 by default, and puts both values in the failure
        // message.
        void Near(double a, double b, string name, double tolerance = 1e-10) => OK(Math.Abs(a - b) <= tolerance, name + " " + a + " != " + b);

        // The `!.Value` unwraps a nullable result, so a null fit here would throw before any check
        // counts.
        var plane = MathA.FitPlane(MathA.SamplePositions.Select(p => (p.X, p.Y, MathA.Background(p.X, p.Y))).ToArray())!.Value;
        Near(plane.Offset, 0.04, "DBE known offset");
        Near(plane.XSlope, 0.12, "DBE known x slope");
        Near(plane.YSlope, 0.07, "DBE known y slope");
        // All three points lie on the line x = y, so no unique plane exists and null is expected.
        OK(MathA.FitPlane((0.0, 0, 0), (0.5, 0.5, 1), (1, 1, 2)) == null, "DBE rejects collinear points");
        OK(MathA.FitPlane((0.0, 0, 0), (1, 0, 1), (0, 1, double.NaN)) == null, "DBE rejects nonfinite");
        var contaminated = MathA.SamplePositions.Select(p => (p.X, p.Y, MathA.Observed(p.X, p.Y).Intensity)).ToList();
        var without = MathA.FitPlane(contaminated.ToArray())!.Value;
        // One extra sample at (0.58, 0.52) is enough to raise the fitted model there by more than
        // 0.01.
        contaminated.Add((0.58, 0.52, MathA.Observed(0.58, 0.52).Intensity));
        var with = MathA.FitPlane(contaminated.ToArray())!.Value;
        OK(with.Value(0.58, 0.52) > without.Value(0.58, 0.52) + 0.01, "DBE nebula contamination affects model");

        // curveStrength is e² − 1, about 6.389; at x = 0.5 the harmonic expectation is 0.5·7.389 /
        // (1 + 3.1945) ≈ 0.881.
        var curveStrength = double.ExpM1(2);
        foreach (var x in new[] { .01, .1, .5, .9 })
        {
            Near(MathA.GHS(x, 2, 1, 0), x * (1 + curveStrength) / (1 + curveStrength * x), "GHS harmonic branch", 1e-12);
            Near(MathA.GHS(x, 2, 0, 0), -double.ExpM1(-curveStrength * x) / -double.ExpM1(-curveStrength), "GHS exponential branch", 1e-12);
        }
        // Sweeps 4·4·4 = 64 parameter combinations, each sampled at 101 evenly spaced inputs from
        // 0 to 1.
        foreach (var strength in new[] { 0.0, .0000001, 1, 4 })
            foreach (var b in new[] { 0.0, .000001, 1, 8 })
                foreach (var sp in new[] { 0.0, .2, .5, 1 })
                {
                    var values = Enumerable.Range(0, 101).Select(i => MathA.GHS(i / 100.0, strength, b, sp)).ToArray();
                    Near(values[0], 0, "GHS black"); Near(values[^1], 1, "GHS white");
                    // Requires finite outputs and a nondecreasing sequence over each adjacent
                    // pair.
                    OK(values.All(double.IsFinite) && values.Zip(values.Skip(1)).All(p => p.First <= p.Second), "GHS monotone");
                    if (strength == 0) Near(values[37], .37, "GHS identity");
                    // With sp at 0.5 the curve is expected to be point-symmetric about (0.5, 0.5),
                    // so outputs at 0.2 and 0.8 sum to 1.
                    if (sp == .5) Near(values[20] + values[80], 1, "GHS symmetry");
                }

        var histogram = MathA.Histogram(new double[] { 0, .01, .5, 1, double.NaN, double.PositiveInfinity }, 10);
        // NaN and positive infinity are left out of the counts, leaving 4 of 6 values, and 1.0
        // must land in the last of the 10 bins.
        OK(histogram.Sum() == 4 && histogram[9] == 1, "Histogram finite population/endpoints");
        var scales = new[] { .5, .8, 1, 1.2 };
        // Every target is the scale times 0.65, so the fitted gain should be 1/0.65 ≈ 1.538.
        var gain = MathA.FitGain(scales, scales.Select(v => v * .65).ToArray())!.Value;
        Near(gain, 1 / .65, "SPCC known reciprocal", 1e-12);
        // Null is expected both for mismatched lengths and for all-zero targets.
        OK(MathA.FitGain(new[] { 1.0, 2 }, new[] { 1.0 }) == null && MathA.FitGain(new[] { 1.0, 2 }, new double[] { 0, 0 }) == null, "SPCC invalid samples");

        Near(MathA.ImageMath(0, .2, .6, .75, 0, .5), .2, "Blend A endpoint");
        Near(MathA.ImageMath(0, .2, .6, .75, 1, .5), .6, "Blend B endpoint");
        Near(MathA.ImageMath(2, .2, .6, .75, .5, .5), .5, "Mask blend hand case");
        Near(MathA.ImageMath(1, .2, .6, .75, .5, .5), .2 - .6, "Signed difference retained");
        // An input equal to the 0.2 threshold gives 0 while 0.21 gives 1, so the comparison is
        // strict.
        Near(MathA.ImageMath(3, .2, .6, .75, .5, .2), 0, "Threshold boundary exclusive");
        Near(MathA.ImageMath(3, .21, .6, .75, .5, .2), 1, "Threshold above boundary");

        var transfer = new Transfer(true);
        // A new Transfer must be the identity at all 101 sample points before any setting is
        // changed.
        for (int i = 0; i <= 100; i++) Near(transfer.Mapped(i / 100.0), i / 100.0, "Transfer identity", 1e-12);
        transfer.Midtones = .25;
        // With midtones 0.25, the input 0.25 is expected to map to exactly 0.5.
        Near(transfer.Mapped(.25), .5, "Documented MTF midpoint");
        var displayOnly = new Transfer(false) { Midtones = .1 };
        // Display-only mode leaves the stored value untouched while the displayed value still
        // brightens.
        Near(displayOnly.Stored(.08), .08, "STF stored invariant");
        OK(displayOnly.Displayed(.08) > .08, "STF display changes");
        displayOnly.ScreenEnabled = false;
        Near(displayOnly.Displayed(.08), .08, "STF disabled display");
        transfer.Shadows = .1; transfer.Highlights = .9;
        // With shadows at 0.1 and highlights at 0.9, inputs below 0.1 and above 0.9 each collapse
        // to one output.
        Near(transfer.Mapped(.02), transfer.Mapped(.08), "Shadow clipping removes distinction");
        Near(transfer.Mapped(.92), transfer.Mapped(.98), "Highlight clipping removes distinction");
        transfer.Midtones = double.NaN;
        // A NaN midtones setting returns the input unchanged even though shadows and highlights
        // are still set.
        Near(transfer.Mapped(.3), .3, "Invalid transfer fallback");

        var curve = new Curve();
        for (int i = 0; i <= 100; i++) Near(curve.Mapped(i / 100.0), i / 100.0, "Curve identity", 1e-12);
        curve.Shadow = .15; curve.Highlight = .85;
        // The knot at input 0.25 takes the Shadow value 0.15 as its output.
        Near(curve.Mapped(.25), .15, "Curve knot");
        OK(curve.Slopes[1] > 1 && !curve.ReversesTones, "Curve contrast slope");
        // Putting Shadow above Middle makes the curve decrease, which ReversesTones must report.
        curve.Shadow = .8; curve.Middle = .2;
        OK(curve.ReversesTones, "Curve reversal detected");

        foreach (var strength in new[] { 0.0, 1, 2 })
        {
            var sky = new AutomaticSky { Strength = strength };
            Near(sky.ModelError(sky.Plane), 0, "ABE clean grid");
            var withSubject = new AutomaticSky { Strength = strength, Contaminated = true };
            // Contamination both adds samples and pushes the fit error above 0.01, for every
            // tested strength.
            OK(withSubject.Samples.Length > sky.Samples.Length && withSubject.ModelError(withSubject.Plane) > .01, "ABE contaminated grid");
        }
        // Expected factors are 0.5 for bias −1 and 2 for bias 1.
        Near(Saturation.Factor(-1), .5, "Saturation negative bias");
        Near(Saturation.Factor(1), 2, "Saturation positive bias");
        for (int i = 0; i <= 50; i++)
        {
            // 51 hues at saturation 0.7 and value 0.8 must survive the HSV round trip through a
            // default Saturation unchanged.
            var source = Saturation.RGB(i / 50.0, .7, .8);
            var same = new Saturation().Mapped(source);
            Near(source.R, same.R, "HSV identity R"); Near(source.G, same.G, "HSV identity G"); Near(source.B, same.B, "HSV identity B");
        }
        // Hue 0.99 lies near the wrap point, and with Band 1 its weight is expected to be 0.95.
        Near(new Saturation { Bias = 2, Band = 1 }.Weight(.99), .95, "Hue wrap weight");
        var blue = Saturation.RGB(2.0 / 3, .5, .8);
        // Raising saturation 0.5 with bias 2 must stop at 1 rather than exceed it.
        Near(Saturation.HSV(new Saturation { Bias = 2 }.Mapped(blue)).Saturation, 1, "Saturation ceiling");

        var integration = new Integration();
        var mean = integration.Combined(new[] { 1.0, 2, 3 });
        Near(mean.Value, 2, "Arithmetic mean"); OK(mean.Samples == 3, "Mean count");
        integration.Noise = .1; integration.Reject = true;
        // The 0.9 outlier is rejected around the 0.1 median, leaving three samples averaging 0.1.
        var rejected = integration.Combined(new[] { .1, .1, .1, .9 });
        Near(rejected.Value, .1, "Known median rejection"); OK(rejected.Samples == 3, "Rejection sample count");
        Near(Integration.Normal(0xDF3UL), Integration.Normal(0xDF3UL), "Deterministic normal draw");
        var stack = integration.Measure();
        OK(stack.IntegratedRmse < stack.FirstRmse, "Stack reduces known scene error");

        var translation = new Translation();
        Near(translation.Fit.X, -.1, "Translation x fit");
        Near(translation.Fit.Y, .07, "Translation y fit");
        // sqrt(0.0149) is sqrt(0.1² + 0.07²), the length of the uncorrected offset.
        Near(translation.Residual, Math.Sqrt(.0149), "Uncorrected pair RMS");
        translation.Apply = true; Near(translation.Residual, 0, "Corrected pair RMS");
        var missing = translation.CorrectedPixel(1, 0);
        // A pixel shifted in from outside the frame keeps intensity 0.
        OK(missing.Intensity == 0, "Missing translated edge retained");
        var suppression = new GreenSuppression { Mix = .5 };
        var color = new RGB(.2, .8, .4);
        var suppressed = suppression.Mapped(color);
        // The expected green 0.55 lies halfway between 0.8 and 0.3, the mean of R and B.
        Near(suppressed.R, .2, "Green cap preserves R"); Near(suppressed.B, .4, "Green cap preserves B"); Near(suppressed.G, .55, "Green cap half mix");

        var multiscale = new Multiscale(null);
        OK(multiscale.Layers[0].Values.Any(v => v < 0) && multiscale.Layers[0].Values.Any(v => v > 0), "Signed scale detail");
        for (int selected = 0; selected < 4; selected++)
        {
            var plus = multiscale.Reconstruct(selected, 1, 0);
            var zero = multiscale.Reconstruct(selected, 0, 0);
            for (int i = 0; i < plus.Values.Length; i++)
            {
                // With gain 1 for the selected layer, the reconstruction must reproduce the
                // source.
                Near(plus.Values[i], multiscale.Source.Values[i], "Telescoping reconstruction", 1e-12);
                // Gain 0 removes exactly the selected layer and leaves the others intact.
                Near(zero.Values[i], multiscale.Source.Values[i] - multiscale.Layers[selected].Values[i], "Only selected layer changes", 1e-12);
            }
        }
        Near(Multiscale.Soft(-.1, .04), -.06, "Soft threshold sign");
        // Layer 3 gives the same output with threshold 0 and 0.08, so the threshold does not touch
        // it.
        OK(multiscale.Reconstruct(3, .7, 0).Values.SequenceEqual(multiscale.Reconstruct(3, .7, .08).Values), "Residual never thresholded");

        var morphology = new Morphology { Iterations = 2, Mix = .5 };
        var impulse = new MonoPlane(3, 3, new[] { 0, 0, 0, 0, 1.0, 0, 0, 0, 0 });
        // 0.25 is 0.5², which matches the mix being applied in each of the two iterations.
        Near(morphology.Apply(impulse).Values[4], .25, "Morphology mix inside each iteration");
        morphology.Mix = 0;
        OK(morphology.Apply(impulse).Values.SequenceEqual(impulse.Values), "Zero morphology mix identity");
        morphology.Radius = 3;
        // A radius-3 cross has 1 + 4·3 = 13 offsets and excludes diagonals such as (1, 1).
        OK(morphology.Offsets.Length == 13 && !morphology.Offsets.Contains((1, 1)), "Cross footprint geometry");
        foreach (var square in new[] { false, true }) foreach (var dilate in new[] { false, true })
        {
            var constant = new MonoPlane(5, 4, Enumerable.Repeat(.3, 20).ToArray());
            var result = new Morphology { Square = square, Dilation = dilate, Radius = 3, Iterations = 3, Mix = .8 }.Apply(constant).Values;
            // A constant plane must stay constant for all four combinations of footprint shape and
            // operation.
            OK(result.All(v => Math.Abs(v - .3) < 1e-12), "Constant morphology invariant");
        }

        foreach (var flatStrength in new[] { .0, .3, .6 })
        {
            var calibration = new Calibration { FlatStrength = flatStrength };
            OK(calibration.Measure().Error < 1e-14, "Consistent raw-dark history");
            // Both flags are turned off together, and these settings stay for the checks after
            // this one within the same iteration.
            calibration.StoredDarkIncludesBias = false; calibration.RemoveBiasFromDark = false;
            OK(calibration.Measure().Error < 1e-14, "Consistent calibrated-dark history");
            Near(calibration.Flat(0, 0), 1 - flatStrength, "Flat corner response");
        }
        var wrong = new Calibration { RemoveBiasFromDark = false }.Measure();
        // Keeping the default StoredDarkIncludesBias with RemoveBiasFromDark off must leave error
        // above 0.05 and negative values.
        OK(wrong.Error > .05 && wrong.Minimum < 0 && wrong.Negative > 0, "Wrong calibration retains negative raw values");

        var selection = new Selection { MaximumWidth = 4.5, RejectCloud = false };
        Near(selection.Minutes, 30, "Selection time");
        Near(selection.EffectiveCount, 6, "Equal weights count");
        var mixed = new Selection { MaximumWidth = 2.6 };
        OK(mixed.Accepted.Select(e => e.Id).SequenceEqual(new[] { 1, 2 }), "Selection acceptance");
        var weighted = new Selection { MaximumWidth = 2.6, Weighted = true };
        // Weighting must keep the same accepted frames and minutes while lowering the effective
        // count and weighted width.
        OK(weighted.Accepted.SequenceEqual(mixed.Accepted) && weighted.Minutes == mixed.Minutes && weighted.EffectiveCount < 2 && weighted.WeightedWidth < mixed.WeightedWidth, "Weighting distinct from selection");
        var empty = new Selection { MaximumWidth = 1.5 };
        // When no frame is accepted, WeightedWidth is null and EffectiveCount is 0.
        OK(empty.Accepted.Length == 0 && empty.WeightedWidth is null && empty.EffectiveCount == 0, "Empty selection explicit");

        return checks;
    }
}
