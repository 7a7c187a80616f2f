/*
 * Builds an 80×56 synthetic scene with three stars, adds a fixed noise pattern, and splits the
 * noisy image into three median-difference detail layers plus a residual. Per-layer gains
 * recombine the layers, and the result reports images and error metrics against the clean scene.
 * The star mask is filled as a side effect of Clean.
 */
namespace Atlas.Windows;

/// <summary>
/// Built-in MMT teaching demonstration: reconstructs a synthetic scene exactly
/// as a sum of image planes obtained by repeated median filtering.
/// </summary>
public static class MMTEngine
{
    public static LabResult Compute(LabParameters p)
    {
        var stars = new[] { (18.0, 16.0, 0.55), (58.0, 14.0, 0.56), (47.0, 40.0, 0.5) };
        bool[] star = new bool[80 * 56];
        double Clean(int x, int y)
        {
            double u = x / 79.0, v = y / 55.0;
            double gradient = 0.12 + 0.02 * u;
            double nebula = 0.23 * Math.Exp(-0.5 * (Math.Pow((u - 0.51) / .23, 2) + Math.Pow((v - 0.51) / .22, 2)));
            double filament = 0.08 * Math.Exp(-0.5 * Math.Pow((y - (28 + 4 * Math.Sin(8 * u))) / .8, 2)) * Math.Exp(-Math.Pow((u - 0.5) / .36, 4));
            double total = gradient + nebula + filament;
            foreach (var s in stars)
            {
                double d2 = Math.Pow(x - s.Item1, 2) + Math.Pow(y - s.Item2, 2);
                total += s.Item3 * Math.Exp(-d2 / (2 * .8 * .8));
                // The star mask covers pixels within distance 2 of a centre, that is, squared
                // distance up to 4.
                if (d2 <= 4) star[y * 80 + x] = true;
            }
            return total;
        }
        double[] truth = NM.Grid(80, 56, Clean);
        double noise = NM.Bound(p.V("noise", .5), 0, 1, .5);
        // Noise is a fixed hash of column and row modulo 251, mapped to -1..1. It is at most ±0.08
        // at the full setting and repeats exactly between runs.
        double[] input = truth.Select((v, i) => v + .08 * noise * (2.0 * ((i % 80 * 131 + (i / 80 * 59) + i % 80 * (i / 80) * 17) % 251) / 250.0 - 1)).ToArray();
        var layers = new List<double[]>();
        double[] current = input;
        // Each layer holds what the size-k median removed, and the layers telescope back to the
        // input: input − m1 + m1 − m2 + m2 − m4 + m4.
        foreach (int k in new[] { 1, 2, 4 })
        {
            double[] next = NM.MedianFilter(current, 80, 56, k);
            layers.Add(current.Select((x, i) => x - next[i]).ToArray());
            current = next;
        }
        layers.Add(current);
        double[] gains = Enumerable.Range(0, 4).Select(i => NM.Bound(p.V("gain" + i, 1), 0, 2, 1)).ToArray();
        var reconstructed = Enumerable.Range(0, 4480).Select(i => Enumerable.Range(0, 4).Sum(j => gains[j] * layers[j][i])).ToArray();
        double[] identity = Enumerable.Range(0, 4480).Select(i => layers.Sum(a => a[i])).ToArray();
        // The images use the normalized values, while the clip metric below counts raw
        // reconstructed values outside 0..1.
        double[] normalized = reconstructed.Select(NM.Unit).ToArray();
        int selected = Math.Clamp(p.I("selected", 0), 0, 3);
        double[] selectedContribution = layers[selected].Select(x => x * gains[selected]).ToArray();
        // Detail layers are signed, so they are centred at 0.5 and stretched by a contrast of 1 to
        // 8; for example, +0.05 at contrast 4 shows as 0.7.
        double[] selectedDisplay = selected == 3
            ? selectedContribution
            : selectedContribution.Select(x => 0.5 + NM.Bound(p.V("signedContrast", 4), 1, 8, 4) * x).ToArray();
        var result = new LabResult()
            .Image("Original", 80, 56, input)
            .Image("Selected layer contribution", 80, 56, selectedDisplay)
            .Image("Reconstruction", 80, 56, normalized)
            .Image("Difference ×4", 80, 56, normalized.Select((x, i) => Math.Min(1, 4 * Math.Abs(x - input[i]))).ToArray())
            .Image("Known clean reference", 80, 56, truth);
        double rmsError(double[] values, Func<int, bool> mask) => NM.RMS(Enumerable.Range(0, 4480).Where(mask).Select(i => values[i] - truth[i]));
        // The identity error checks the telescoping sum and should stay at rounding level; the
        // background metrics use the 14×14 top-left corner.
        result.Metric("Identity reconstruction maximum error", Enumerable.Range(0, 4480).Select(i => Math.Abs(identity[i] - input[i])).Max())
            .Metric("Clipped samples", reconstructed.Count(x => x < 0 || x > 1))
            .Metric("Background RMS before", rmsError(input, i => i % 80 < 14 && i / 80 < 14))
            .Metric("Background RMS after", rmsError(normalized, i => i % 80 < 14 && i / 80 < 14))
            .Metric("Star RMS before", rmsError(input, i => star[i]))
            .Metric("Star RMS after", rmsError(normalized, i => star[i]))
            .Metric("Selected mean", layers[selected].Average())
            .Metric("Selected RMS", NM.RMS(layers[selected]))
            .Metric("Selected display clips", selectedDisplay.Count(x => x < 0 || x > 1));
        result.Arrays["reconstructed"] = reconstructed;
        // This layer is stored without its gain, unlike the displayed contribution.
        result.Arrays["selected"] = layers[selected];
        return result;
    }
}
