/*
 * Simulates smoothing a 96×64 synthetic scene that has stars and a fine texture patch:
 * deterministic Gaussian noise is added, then the image is blended with a binomial blur. The same
 * blend is applied to the clean scene and to the texture alone, so the metrics can separate noise
 * removed from signal lost. Response gives the blend's analytic frequency response for the chart.
 */
namespace Atlas.Windows;

/// <summary>
/// Built-in noise-reduction demonstration with a known low-frequency texture.
/// </summary>
public static class NoiseEngine
{
    /// <summary>
    /// These are normalized binomial rows (sums 4, 16 and 256) with 3, 5 or 9 taps; any radius
    /// other than 1, 2 or 4 throws.
    /// </summary>
    public static double[] Kernel(int radius) => radius switch
    {
        1 => new[] { 1.0, 2, 1 }.Select(x => x / 4).ToArray(),
        2 => new[] { 1.0, 4, 6, 4, 1 }.Select(x => x / 16).ToArray(),
        4 => new[] { 1.0, 8, 28, 56, 70, 56, 28, 8, 1 }.Select(x => x / 256).ToArray(),
        _ => throw new ArgumentException("Invalid binomial footprint")
    };

    public static double[] Noise(int count)
    {
        // With a fixed seed, every call with the same count returns the same values.
        ulong state = 24301;
        double Uniform()
        {
            // An xorshift step is followed by a multiply that keeps the top 53 bits; the +0.5
            // keeps the result strictly between 0 and 1, so Log never sees zero.
            state ^= state >> 12; state ^= state << 25; state ^= state >> 27;
            return ((state * 2685821657736338717UL >> 11) + .5) / (1UL << 53);
        }
        var values = new double[count];
        for (int i = 0; i < count; i += 2)
        {
            // Box–Muller turns each pair of uniforms into two standard normal values; for an odd
            // count the last sine value is dropped.
            double radius = Math.Sqrt(-2 * Math.Log(Uniform())), angle = 2 * Math.PI * Uniform();
            values[i] = radius * Math.Cos(angle);
            if (i + 1 < count) values[i + 1] = radius * Math.Sin(angle);
        }
        return values;
    }

    public static double[] Filter(double[] input, int w, int h, double strength, int radius)
    {
        double[] blurred = NM.Convolve(input, w, h, Kernel(radius));
        // This is a linear blend: strength 0 gives the input and strength 1 gives the full blur.
        return input.Select((x, i) => (1 - strength) * x + strength * blurred[i]).ToArray();
    }

    /// <summary>
    /// Radius r has a per-axis response of cos^(2r)(πf). At f = 0.5 with strength 0.65 the response
    /// is 0.35, and at f = 0 it is 1.
    /// </summary>
    public static double Response(double fx, double fy, double strength, int radius) =>
        1 - strength + strength * Math.Pow(Math.Cos(Math.PI * fx), 2 * radius) * Math.Pow(Math.Cos(Math.PI * fy), 2 * radius);

    public static LabResult Compute(LabParameters p)
    {
        var texture = new double[96 * 64];
        var starsMask = new bool[96 * 64];
        var detail = new bool[96 * 64];
        var stars = new[] { (18.0, 16.0, .62), (73.0, 14.0, .65), (75.0, 49.0, .58), (25.0, 47.0, .60) };
        double[] clean = NM.Grid(96, 64, (x, y) =>
        {
            double u = x / 95.0, v = y / 63.0;
            double gradient = 0.16 + 0.005 * u;
            double nebula = 0.14 * Math.Exp(-0.5 * (Math.Pow((u - .54) / .23, 2) + Math.Pow((v - .52) / .2, 2)));
            double filament = 0.045 * Math.Exp(-0.5 * Math.Pow((y - (33 + 3 * Math.Sin(10 * u))) / .6, 2)) * Math.Exp(-Math.Pow((u - .5) / .3, 6));
            // The texture patch is 32×16 = 512 pixels, with periods of 4 columns and 6 rows; the
            // lambda also records it and the masks for use in the metrics.
            bool detailRegion = x is >= 32 and < 64 && y is >= 8 and < 24;
            double fineTexture = detailRegion ? 0.025 * Math.Sin(2 * Math.PI * x / 4) * Math.Sin(2 * Math.PI * y / 6) : 0;
            int index = y * 96 + x;
            texture[index] = fineTexture;
            detail[index] = detailRegion;
            double intensity = gradient + nebula + filament + fineTexture;
            foreach (var s in stars)
            {
                double d2 = Math.Pow(x - s.Item1, 2) + Math.Pow(y - s.Item2, 2);
                intensity += s.Item3 * Math.Exp(-d2 / (2 * .8 * .8));
                if (d2 <= 4) starsMask[index] = true;
            }
            return intensity;
        });
        double noise = NM.Bound(p.V("noise", .05), 0, .12, .05);
        double strength = NM.Bound(p.V("strength", .65), 0, 1, .65);
        // The footprint index is clamped to 0..2 and picks radius 1, 2 or 4; for example, a
        // footprint of 5 becomes radius 4.
        int radius = new[] { 1, 2, 4 }[Math.Clamp(p.I("footprint", 1), 0, 2)];
        double[] ns = Noise(96 * 64);
        double[] noisy = clean.Select((v, i) => v + noise * ns[i]).ToArray();
        var processed = Filter(noisy, 96, 64, strength, radius);
        // Because the filter is linear, filtering the clean scene alone shows how much true signal
        // this setting changes.
        double[] cleanFiltered = Filter(clean, 96, 64, strength, radius);
        double[] texturePass = Filter(texture, 96, 64, strength, radius);
        var difference = noisy.Select((v, i) => v - processed[i]).ToArray();
        var result = new LabResult().Image("Noisy input", 96, 64, noisy)
            .Image("Processed", 96, 64, processed)
            .Image("Signed removed component", 96, 64, difference.Select(x => .5 + 4 * x).ToArray())
            .Image("Known clean reference", 96, 64, clean);
        foreach (var (name, indexes) in new[] {
            ("Background", Enumerable.Range(0, 96 * 64).Where(i => i % 96 < 12 && i / 96 < 12).ToArray()),
            ("Stars", Enumerable.Range(0, 96 * 64).Where(i => starsMask[i]).ToArray()),
            ("Texture", Enumerable.Range(0, 96 * 64).Where(i => detail[i]).ToArray()) })
        {
            result.Metric(name + " samples", indexes.Length)
                .Metric(name + " RMS before", NM.RMS(indexes.Select(i => noisy[i] - clean[i])))
                .Metric(name + " RMS after", NM.RMS(indexes.Select(i => processed[i] - clean[i])))
                .Metric(name + " clean-signal change", NM.RMS(indexes.Select(i => cleanFiltered[i] - clean[i])));
        }
        // Retained texture projects the filtered texture onto the original: 1 means untouched, and
        // lower values mean more smoothing.
        result.Metric("Retained texture", Enumerable.Range(0, 6144).Sum(i => texturePass[i] * texture[i]) / texture.Sum(v => v * v))
            .Metric("Whole RMS before", NM.RMS(noisy.Select((v, i) => v - clean[i])))
            .Metric("Whole RMS after", NM.RMS(processed.Select((v, i) => v - clean[i])))
            .Metric("Input display clips", noisy.Count(x => x < 0 || x > 1))
            .Metric("Output display clips", processed.Count(x => x < 0 || x > 1))
            .Metric("Difference display clips", difference.Count(x => .5 + 4 * x < 0 || .5 + 4 * x > 1));
        // The 129 points sample f from 0 to 0.5 cycles per pixel along x.
        result.Charts.Add(new Series("Interior frequency response",
            Enumerable.Range(0, 129).Select(i => Response(i / 256.0, 0, strength, radius)).ToArray()));
        result.Arrays["processed"] = processed;
        result.Arrays["noise"] = ns;
        return result;
    }
}
