/*
 * Models a set of image-processing steps on synthetic data. Each class holds public tuning fields,
 * and its computed properties and methods read those fields again on every call, so nothing is
 * cached and changing a field changes the next result. Most steps read the shared scene and
 * helpers in MathA. Integration draws seeded noisy samples per pixel and combines them,
 * AutomaticSky fits a plane to grid samples, and Translation shifts reference points and fits the
 * offset back. Multiscale splits a MonoPlane into difference layers by repeated box smoothing and
 * then sums them back with one layer reduced.
 */
namespace Atlas.Windows.LegacyA;

public sealed class Transfer
{
    private bool permanent;
    /// <summary>
    /// These defaults make Mapped an identity on 0..1: with midtones .5 the curve is (−.5x)/(0·x −
    /// .5) = x.
    /// </summary>
    public Transfer(bool permanent) { this.permanent = permanent; Midtones = 0.5; Highlights = 1; ScreenEnabled = true; }
    public double Shadows;
    public double Midtones;
    public double Highlights;
    public bool ScreenEnabled;
    public double Mapped(double input)
    {
        // Any non-finite value or invalid setting falls back to clamping the input instead of
        // throwing. Invalid means shadows below 0, highlights above 1, shadows not below
        // highlights, or midtones outside the open interval 0..1.
        if (!new[] { input, Shadows, Midtones, Highlights }.All(double.IsFinite) || Shadows < 0 || Highlights > 1 || Shadows >= Highlights || Midtones <= 0 || Midtones >= 1) return MathA.Unit(input);
        // Rescales so Shadows maps to 0 and Highlights to 1, then clamps; e.g. Shadows .2,
        // Highlights .6 and input .4 give x = .5.
        double x = MathA.Unit((input - Shadows) / (Highlights - Shadows));
        // A rational midtone curve that keeps both ends fixed; e.g. Midtones .25 and x = .5 give
        // (−.75·.5)/((−.5)(.5) − .25) = .75, so a low midtone brightens.
        return x is 0 or 1 ? x : MathA.Unit((Midtones - 1) * x / ((2 * Midtones - 1) * x - Midtones));
    }
    /// <summary>
    /// Stored changes data only when permanent, but Displayed also applies the curve when
    /// ScreenEnabled, so the preview can differ from what is stored.
    /// </summary>
    public double Stored(double x) => permanent ? Mapped(x) : x;
    public double Displayed(double x) => permanent || ScreenEnabled ? Mapped(x) : x;
}
public sealed class Curve
{
    public double Shadow = 0.25, Middle = 0.5, Highlight = 0.75;
    /// <summary>
    /// Five knots at inputs 0, .25, .5, .75 and 1 with fixed ends; a new clamped array is built on
    /// each access.
    /// </summary>
    public double[] Outputs => new[] { 0, Shadow, Middle, Highlight, 1 }.Select(MathA.Unit).ToArray();
    /// <summary>
    /// The slope of each of the four segments is the output difference times 4, because each
    /// segment spans a quarter of the input.
    /// </summary>
    public double[] Slopes => Outputs.Zip(Outputs.Skip(1)).Select(p => 4 * (p.Second - p.First)).ToArray();
    public bool ReversesTones => Slopes.Any(v => v < 0);
    /// <summary>
    /// i picks the quarter segment and is capped at 3, so input 1 uses the last segment with f = 1.
    /// With defaults, .6 gives i = 2 and f = .4, so the output is .5 + .4·(.75 − .5) = .6.
    /// </summary>
    public double Mapped(double value) { double x = MathA.Unit(value); int i = Math.Min(3, (int)(x * 4)); double f = x * 4 - i, o = Outputs[i]; return o + f * (Outputs[i + 1] - o); }
}
public sealed class AutomaticSky
{
    public double Strength = 1;
    public bool Contaminated;
    /// <summary>
    /// Strength scales only the gradient and not the .04 offset.
    /// </summary>
    public double Sky(double x, double y) => 0.04 + Strength * (0.12 * x + 0.07 * y);
    public double Subject(double x, double y)
    {
        // Returns zero outside the ellipse; inside it falls smoothly as a·(1 − n)², peaking at a
        // in the centre.
        static double Bump(double x, double y, double cx, double cy, double rx, double ry, double a)
        { double n = Math.Pow((x - cx) / rx, 2) + Math.Pow((y - cy) / ry, 2); return n >= 1 ? 0 : a * Math.Pow(1 - n, 2); }
        return Bump(x, y, 0.57, 0.51, 0.32, 0.30, 0.22) + Bump(x, y, 0.20, 0.25, 0.035, 0.04, 0.60);
    }
    /// <summary>
    /// A 9×9 grid from .05 to .95 in steps of .1125. Unless Contaminated is set, points where the
    /// subject is effectively nonzero are dropped.
    /// </summary>
    public Sample[] Samples => Enumerable.Range(0, 81).Select(i => new Sample(i, .05 + .1125 * (i % 9), .05 + .1125 * (i / 9))).Where(p => Contaminated || Subject(p.X, p.Y) < 1e-10).ToArray();
    /// <summary>
    /// Fits sky plus subject, so kept contaminated points bias the plane. A failed fit (fewer than
    /// three points, or singular) gives a flat zero plane.
    /// </summary>
    public Plane Plane => MathA.FitPlane(Samples.Select(p => (p.X, p.Y, Sky(p.X, p.Y) + Subject(p.X, p.Y))).ToArray()) ?? new Plane(0, 0, 0);
    /// <summary>
    /// RMS difference from the true sky over an 11×11 grid with step .1 covering the whole unit
    /// square.
    /// </summary>
    public double ModelError(Plane p) => Math.Sqrt(Enumerable.Range(0, 121).Sum(i => Math.Pow(p.Value((i % 11) / 10.0, (i / 11) / 10.0) - Sky((i % 11) / 10.0, (i / 11) / 10.0), 2)) / 121);
}
public sealed class Saturation
{
    public double Bias;
    public int Band;
    /// <summary>
    /// A positive bias adds linearly and a negative one divides, so −1 halves and +1 doubles. The
    /// factor stays positive, and a non-finite bias gives 1.
    /// </summary>
    public static double Factor(double bias) => !double.IsFinite(bias) ? 1 : bias >= 0 ? 1 + bias : 1 / (1 - bias);
    /// <summary>
    /// Band 0 weights every hue fully, band 1 centres on hue 0, and any other band centres on 4/6.
    /// Weight falls linearly to zero at hue distance .2, measured around the wheel, so hue .95 is
    /// .05 from 0 and gets weight .75.
    /// </summary>
    public double Weight(double hue) => Band == 0 ? 1 : Math.Max(0, 1 - Math.Min(Math.Abs(hue - (Band == 1 ? 0 : 4.0 / 6)), 1 - Math.Abs(hue - (Band == 1 ? 0 : 4.0 / 6))) / .2);
    public static (double Hue, double Saturation, double Value) HSV(RGB p)
    {
        double r = MathA.Unit(p.R), g = MathA.Unit(p.G), b = MathA.Unit(p.B), m = Math.Max(r, Math.Max(g, b)), k = Math.Min(r, Math.Min(g, b)), d = m - k;
        // Near-gray pixels get hue and saturation 0, which avoids dividing by d.
        if (d <= 1e-12) return (0, 0, m);
        double h = ((m == r ? (g - b) / d : m == g ? 2 + (b - r) / d : 4 + (r - g) / d) / 6);
        return (h < 0 ? h + 1 : h, d / m, m);
    }
    public static RGB RGB(double hue, double saturation, double value)
    {
        // Hue wraps into 0..1, so 1.25 acts as .25; saturation and value are clamped.
        double h = hue - Math.Floor(hue), s = MathA.Unit(saturation), v = MathA.Unit(value), k = h * 6; int sector = (int)Math.Floor(k); double f = k - sector, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        // % 6 folds a sector of 6 back to 0, which occurs when rounding makes h equal 1.
        return (sector % 6) switch { 0 => new RGB(v, t, p), 1 => new RGB(q, v, p), 2 => new RGB(p, v, t), 3 => new RGB(p, q, v), 4 => new RGB(t, p, v), _ => new RGB(v, p, q) };
    }
    /// <summary>
    /// Saturation after the factor can exceed 1; Mapped relies on RGB clamping it.
    /// </summary>
    public double Unclamped(RGB p) { var h = HSV(p); return h.Saturation * Factor(Bias * Weight(h.Hue)); }
    public RGB Mapped(RGB p) { var h = HSV(p); return RGB(h.Hue, Unclamped(p), h.Value); }
}
public sealed class Integration
{
    public int Count = 6;
    public double Noise = 0.04;
    public bool Reject;
    public int BoundedCount => Math.Clamp(Count, 3, 12);
    public double Signal(double x, double y) => .08 + .8 * MathA.Scene(x, y).Intensity;
    public static double Normal(ulong seed)
    {
        // The +.5 keeps the uniform value above zero, so the Log in Normal stays finite.
        static double Uniform(ulong c) { ulong z = c + 0x9e3779b97f4a7c15, y = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9; var x = (y ^ (y >> 27)) * 0x94d049bb133111eb; return (((x ^ (x >> 31)) >> 11) + .5) / 9007199254740992.0; }
        // Box–Muller transform: uniforms from seed and seed + 7919 give one standard normal value
        // that is the same for the same seed.
        return Math.Sqrt(-2 * Math.Log(Uniform(seed))) * Math.Cos(2 * Math.PI * Uniform(seed + 7919));
    }
    public double[] Samples(double x, double y)
    {
        // The seed comes from the position rounded to the 128×84 grid, so each pixel gets
        // repeatable noise.
        ulong seed = (ulong)Math.Max(0, (int)Math.Round(x * 127, MidpointRounding.AwayFromZero) + (int)Math.Round(y * 83, MidpointRounding.AwayFromZero) * 131);
        // Each sample adds its own seeded noise. The first sample in a small patch near (.28,
        // .645) also gets a .65 outlier, which Combined can drop when Reject is set.
        return Enumerable.Range(0, BoundedCount).Select(i => Signal(x, y) + Math.Max(0, Noise) * Normal(seed + (ulong)(i + 1) * 104729) + (i == 0 && x > .26 && x < .30 && y > .62 && y < .67 ? .65 : 0)).ToArray();
    }
    public (double Value, int Samples) Combined(double[] values)
    {
        if (values.Length == 0) return (0, 0);
        // For an even count the median averages the two middle values.
        var sorted = values.Order().ToArray(); int n = values.Length; double median = n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
        // Values more than 3·Noise from the median are dropped. The tolerance never goes below
        // 1e-9, so zero noise still keeps exact matches.
        var kept = Reject ? values.Where(v => Math.Abs(v - median) <= Math.Max(1e-9, 3 * Math.Max(0, Noise))).ToArray() : values;
        // If every value is rejected, the median is returned with a kept count of 0.
        return kept.Length == 0 ? (median, 0) : (kept.Average(), kept.Length);
    }
    public (Raster First, Raster Integrated, double FirstRmse, double IntegratedRmse, int Rejected) Measure()
    {
        var first = new RGB[128 * 84]; var integrated = new RGB[first.Length]; double raw = 0, combined = 0; int rejected = 0;
        for (int i = 0; i < first.Length; i++)
        {
            double x = i % 128 / 127.0, y = i / 128 / 83.0; var samples = Samples(x, y); var (value, count) = Combined(samples);
            // Both errors are measured against the noise-free signal; rejected totals the samples
            // dropped.
            first[i] = RGB.Gray(samples[0]); integrated[i] = RGB.Gray(value); double s = Signal(x, y); raw += Math.Pow(samples[0] - s, 2); combined += Math.Pow(value - s, 2); rejected += samples.Length - count;
        }
        return (new Raster(128, 84, first), new Raster(128, 84, integrated), Math.Sqrt(raw / first.Length), Math.Sqrt(combined / first.Length), rejected);
    }
}
public sealed class Translation
{
    public static readonly Sample[] Reference = { new(0, .22, .28), new(1, .71, .22), new(2, .80, .71) };
    public double DX = .10, DY = -.07;
    public bool Apply;
    public Sample[] Target => Reference.Select(p => new Sample(p.Id, p.X + DX, p.Y + DY)).ToArray();
    /// <summary>
    /// The mean offset that maps target back to reference; for a pure shift it is (−DX, −DY).
    /// </summary>
    public (double X, double Y) Fit => (Reference.Zip(Target).Average(p => p.First.X - p.Second.X), Reference.Zip(Target).Average(p => p.First.Y - p.Second.Y));
    /// <summary>
    /// RMS distance after correction. It is 0 when Apply uses the fit; otherwise it is the shift
    /// length, √(.1² + .07²) ≈ .122 with defaults.
    /// </summary>
    public double Residual { get { var f = Apply ? Fit : (0, 0); return Math.Sqrt(Reference.Zip(Target).Average(p => Math.Pow(p.Second.X + f.Item1 - p.First.X, 2) + Math.Pow(p.Second.Y + f.Item2 - p.First.Y, 2))); } }
    public static RGB Scene(double x, double y) { return MathA.Scene(x, y).Map(v => .04 + v * 1.2); }
    /// <summary>
    /// Pixels outside the unit square are black, and the scene appears moved by (+DX, +DY).
    /// </summary>
    public RGB TargetPixel(double x, double y) => x < 0 || x > 1 || y < 0 || y > 1 ? new RGB(0, 0, 0) : Scene(x - DX, y - DY);
    /// <summary>
    /// With Apply, this samples TargetPixel(x + DX, y + DY), which recovers Scene(x, y) wherever
    /// that shifted point stays inside the frame.
    /// </summary>
    public RGB CorrectedPixel(double x, double y) { var f = Apply ? Fit : (0, 0); return TargetPixel(x - f.Item1, y - f.Item2); }
}
public sealed class GreenSuppression
{
    public double Excess = .12, Mix = .5;
    public bool RealFeature = true;
    /// <summary>
    /// Green gets a wavy excess and, when RealFeature is set, a Gaussian blob at (.68, .55); both
    /// are added before the clamp.
    /// </summary>
    public RGB Source(double x, double y) { var p = MathA.Scene(x, y).Map(v => MathA.Unit(.06 + v * .8)); double nuisance = Excess * (.5 + .5 * Math.Sin(x * 14) * Math.Cos(y * 13)); double signal = RealFeature ? .30 * Math.Exp(-(Math.Pow((x - .68) / .07, 2) + Math.Pow((y - .55) / .09, 2)) / 2) : 0; return new RGB(p.R, MathA.Unit(p.G + nuisance + signal), p.B); }
    /// <summary>
    /// Blends green toward the smaller of itself and the red–blue mean, so green is only ever
    /// lowered; Mix 1 caps it fully, including the blob.
    /// </summary>
    public RGB Mapped(RGB p) { double limit = Math.Min(p.G, (p.R + p.B) / 2), mix = MathA.Unit(Mix); return new RGB(p.R, (1 - mix) * p.G + mix * limit, p.B); }
}
public sealed record MonoPlane(int Width, int Height, double[] Values)
{
    /// <summary>
    /// Out-of-range coordinates clamp to the nearest edge pixel.
    /// </summary>
    public double Sample(int x, int y) => Values[Math.Clamp(y, 0, Height - 1) * Width + Math.Clamp(x, 0, Width - 1)];
    public double Sum => Values.Sum();
    /// <summary>
    /// Signed mode shows 0 as mid gray and scales values by 3.
    /// </summary>
    public Raster Display(bool signed = false) => new(Width, Height, Values.Select(v => RGB.Gray(MathA.Unit(signed ? 0.5 + 3 * v : v))).ToArray());
    public MonoPlane Smoothed(int radius)
    {
        // A separable box blur: a horizontal pass, then a vertical pass, each dividing by 2r + 1.
        // Radius 0 or less copies the plane.
        int r = Math.Max(0, radius); double d = 2 * r + 1; var first = new double[Values.Length]; var second = new double[Values.Length];
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) for (int i = -r; i <= r; i++) first[y * Width + x] += Sample(x + i, y) / d;
        // The vertical pass samples the horizontal result through a, so edges clamp the same way.
        var a = new MonoPlane(Width, Height, first); for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) for (int i = -r; i <= r; i++) second[y * Width + x] += a.Sample(x, y + i) / d;
        return new(Width, Height, second);
    }
    /// <summary>
    /// A 128×84 plane from the shared scene; its optional noise is seeded by pixel index, so it
    /// repeats exactly.
    /// </summary>
    public static MonoPlane Invented(bool noisy) => new(128, 84, Enumerable.Range(0, 128 * 84).Select(i => .07 + .9 * MathA.Scene(i % 128 / 127.0, i / 128 / 83.0).Intensity + (noisy ? .02 * Integration.Normal((ulong)i + 3571u) : 0)).ToArray());
}
public sealed class Multiscale
{
    public readonly MonoPlane Source;
    public readonly MonoPlane[] Layers;
    public Multiscale(MonoPlane? source = null)
    {
        Source = source ?? MonoPlane.Invented(true); MonoPlane current = Source; var layers = new List<MonoPlane>();
        // Each layer is current minus its smoothing at radii 1, 2 and 4, and the next step smooths
        // that smoothed plane again.
        foreach (int radius in new[] { 1, 2, 4 }) { var smooth = current.Smoothed(radius); layers.Add(new(Source.Width, Source.Height, current.Values.Zip(smooth.Values).Select(p => p.First - p.Second).ToArray())); current = smooth; }
        // The last smooth residual is appended, so the four layers sum back to Source up to
        // rounding.
        layers.Add(current); Layers = layers.ToArray();
    }
    /// <summary>
    /// Shrinks toward zero by the threshold, so .3 with .1 gives .2 and −.05 gives 0.
    /// </summary>
    public static double Soft(double value, double threshold) => (value < 0 ? -1 : 1) * Math.Max(0, Math.Abs(value) - Math.Max(0, threshold));
    public MonoPlane Reconstruct(int selected, double retain, double threshold)
    {
        double[] result = new double[Source.Values.Length];
        // Only the selected layer changes: it is scaled by retain, clamped to 0..1. Detail layers
        // 0–2 are also soft-thresholded, while layer 3 is only scaled. An index outside 0–3
        // reproduces Source.
        for (int layer = 0; layer < Layers.Length; layer++) for (int i = 0; i < result.Length; i++) { double v = Layers[layer].Values[i]; result[i] += layer == selected ? MathA.Unit(retain) * (layer == 3 ? v : Soft(v, threshold)) : v; }
        return new(Source.Width, Source.Height, result);
    }
}
