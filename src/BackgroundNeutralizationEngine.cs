/*
 * Builds a 48 by 32 synthetic RGB image with a gradient, a star, a pedestal and a per-channel
 * cast, then neutralizes its background. Compute picks reference pixels by region and passes them
 * to Offsets, which averages each channel within the bounds and returns the shift moving that mean
 * to the target. Compute applies the shifts to every pixel and scores the dark corner against a
 * cast-free ideal image.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Atlas.Windows;

/// <summary>Synthetic background-neutralization core.</summary>
public static class BackgroundNeutralizationEngine
{
    public const int Width = 48, Height = 32;

    public readonly record struct RGB(double R, double G, double B)
    {
        /// <summary>
        /// Index 0 reads R, 1 reads G, and any other value reads B.
        /// </summary>
        public double this[int c] => c == 0 ? R : c == 1 ? G : B;
    }

    public enum Reference { Sky, Object, Whole }

    public record Parameters(Reference Reference = Reference.Sky, double Cast = 1, double Target = 0.06,
        double Lower = 0, double Upper = 1, int GuidedStep = 0);

    public record Fit(double[] Means, int[] Counts, double[] Offsets);

    public record Output(Parameters Parameters, RGB[] Original, RGB[] Raw, RGB[] Ideal, int[] ReferenceIndices,
        int[] Counts, double[] Means, double[] Offsets, int ClippedSamples, double SkyError);

    public static Fit? Offsets(RGB[] samples, double lower, double upper, double target)
    {
        // At most one full image of samples is accepted.
        if (samples.Length == 0 || samples.Length > Width * Height || !new[] { lower, upper, target }.All(double.IsFinite) ||
            lower < 0 || upper > 1 || lower > upper || target < 0 || target > .2 ||
            samples.Any(p => !new[] { p.R, p.G, p.B }.All(double.IsFinite))) return null;
        var means = new double[3]; var counts = new int[3];
        for (var c = 0; c < 3; c++)
        {
            // Selection is lower-exclusive and upper-inclusive, so with lower 0 a value of exactly
            // 0 is rejected.
            var accepted = samples.Select(p => p[c]).Where(x => x > lower && x <= upper).ToArray();
            // One empty channel makes the whole fit null, not a partial result.
            if (accepted.Length == 0) return null;
            counts[c] = accepted.Length; means[c] = accepted.Sum() / accepted.Length;
        }
        // A channel mean of .12 with target .06 gives an offset of -.06.
        return new Fit(means, counts, means.Select(x => target - x).ToArray());
    }

    public static Output Compute(Parameters p)
    {
        if (!new[] { p.Cast, p.Target, p.Lower, p.Upper }.All(double.IsFinite) || p.Cast < 0 || p.Cast > 1.5 ||
            p.Target < 0 || p.Target > .2 || p.Lower < 0 || p.Lower > 1 || p.Upper < 0 || p.Upper > 1 ||
            p.Lower > p.Upper || p.GuidedStep is < 0 or > 3)
            throw new ArgumentException("Use finite bounded settings, or Reset lab.");
        var original = new List<RGB>(); var target = new List<RGB>(); var referenceIndices = new List<int>(); var skyIndices = new List<int>();
        for (var y = 0; y < Height; y++) for (var x = 0; x < Width; x++)
        {
            var rawGradient = .35 * Math.Exp(-(Math.Pow(x - 28, 2) / 70 + Math.Pow(y - 17, 2) / 35));
            var star = .65 * Math.Exp(-(Math.Pow(x - 36, 2) + Math.Pow(y - 9, 2)) / 2);
            var linear = new RGB(rawGradient + star, .7 * rawGradient + star, .4 * rawGradient + star);
            // In the top-left corner the gradient and star are nearly zero, so with Cast 1 the sky
            // reads about .08, .12, .06.
            original.Add(new RGB(.05 + linear.R + .03 * p.Cast, .05 + linear.G + .07 * p.Cast, .05 + linear.B + .01 * p.Cast));
            target.Add(new RGB(p.Target + linear.R, p.Target + linear.G, p.Target + linear.B));
            var dark = x < 10 && y < 10;
            if (dark) skyIndices.Add(y * Width + x);
            // Sky is the 10 by 10 corner (100 pixels), Object an 11 by 9 box near the gradient
            // peak (99 pixels), Whole all 1536, indexed row-major.
            if (p.Reference == Reference.Sky && dark || p.Reference == Reference.Object && x is >= 23 and <= 33 && y is >= 13 and <= 21 ||
                p.Reference == Reference.Whole) referenceIndices.Add(y * Width + x);
        }
        var fit = Offsets(referenceIndices.Select(i => original[i]).ToArray(), p.Lower, p.Upper, p.Target) ??
            throw new ArgumentException("No accepted reference samples in at least one RGB channel. Widen the selection bounds or Reset lab.");
        var raw = original.Select(s => new RGB(s.R + fit.Offsets[0], s.G + fit.Offsets[1], s.B + fit.Offsets[2])).ToArray();
        // Counts channel values, not pixels, so one pixel can add up to three.
        var clipped = raw.Sum(s => new[] { s.R, s.G, s.B }.Count(v => v < 0 || v > 1));
        // Error always uses the sky corner, whatever Reference chose, averaged over its 300
        // channel values before the square root.
        double error = 0; foreach (var i in skyIndices) error += Math.Pow(raw[i].R - target[i].R, 2) + Math.Pow(raw[i].G - target[i].G, 2) + Math.Pow(raw[i].B - target[i].B, 2);
        return new Output(p, original.ToArray(), raw, target.ToArray(), referenceIndices.ToArray(), fit.Counts, fit.Means, fit.Offsets, clipped, Math.Sqrt(error / (3 * skyIndices.Count)));
    }
}
