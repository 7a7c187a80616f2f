/*
 * Shared numeric helpers: clamping to 0..1, a synthetic scene of a smooth glow plus five narrow
 * points over a linear background, and sampling of functions into rasters. They also include
 * least-squares plane and gain fits, a tone stretch, histogram binning and a few pixel operations.
 * Bad input gives null, 0 or the clamped input instead of an exception, except for an unknown
 * image operation.
 */
namespace Atlas.Windows.LegacyA;

public static class MathA
{
    /// <summary>
    /// NaN and infinities become 0.
    /// </summary>
    public static double Unit(double x) => double.IsFinite(x) ? Math.Clamp(x, 0, 1) : 0;
    public static RGB Scene(double x, double y)
    {
        // A smooth nebula field plus isolated compact cores.
        double a = (x - .58) / .19, b = (y - .52) / .15;
        double nebula = .12 * Math.Exp(-(a * a + b * b) / 2);
        double tiny = 0;
        // Each tuple is x, y and peak; the small divisor keeps each core only about a hundredth
        // wide.
        foreach (var star in new[] { (.22, .28, .70), (.71, .22, .82), (.80, .71, .60), (.33, .76, .55), (.55, .42, .90) })
        { double dx = x - star.Item1, dy = y - star.Item2; tiny += star.Item3 * Math.Exp(-(dx * dx + dy * dy) / .00013); }
        // Cores add equally to every channel, while the glow is tinted per channel.
        return new RGB(nebula * 1.2 + tiny, nebula * .65 + tiny, nebula * .85 + tiny);
    }
    public static double Background(double x, double y) => .04 + .12 * x + .07 * y;
    public static RGB Observed(double x, double y) => Scene(x, y).Map(v => v + Background(x, y));
    public static Raster Raster(Func<double, double, RGB> f, int width = 128, int height = 84)
    {
        // Sizes clamp to 2..512, so w − 1 and h − 1 are never zero and coordinates span 0..1
        // inclusive.
        int w = Math.Clamp(width, 2, 512), h = Math.Clamp(height, 2, 512);
        return new(w, h, Enumerable.Range(0, w*h).Select(i => f((i % w) / (double)(w-1), (i / w) / (double)(h-1))).ToArray());
    }
    public static Plane? FitPlane(params (double X, double Y, double Value)[] samples)
    {
        if (samples.Length < 3 || samples.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Value))) return null;
        // Augmented normal equations for value = c0 + c1·x + c2·y.
        var m = new double[3, 4];
        foreach (var p in samples)
        {
            var basis = new[] { 1, p.X, p.Y };
            for (int row = 0; row < 3; row++) { for (int col = 0; col < 3; col++) m[row, col] += basis[row] * basis[col]; m[row, 3] += basis[row] * p.Value; }
        }
        for (int i = 0; i < 3; i++)
        {
            int pivot = i; for (int r = i + 1; r < 3; r++) if (Math.Abs(m[r, i]) > Math.Abs(m[pivot, i])) pivot = r;
            // Gauss–Jordan elimination with partial pivoting; a near-zero pivot, as from collinear
            // points, returns null.
            if (Math.Abs(m[pivot, i]) <= 1e-10) return null;
            for (int c = 0; c < 4; c++) (m[i, c], m[pivot, c]) = (m[pivot, c], m[i, c]);
            double d = m[i, i]; for (int c = i; c < 4; c++) m[i, c] /= d;
            for (int r = 0; r < 3; r++) if (r != i) { double f = m[r, i]; for (int c = i; c < 4; c++) m[r, c] -= f * m[i, c]; }
        }
        // The last column now holds the coefficients in basis order 1, x, y.
        return new(m[0, 3], m[1, 3], m[2, 3]);
    }
    public static double GHS(double x, double stretch, double b, double sp)
    {
        double v = Unit(x); if (!double.IsFinite(stretch) || !double.IsFinite(b) || !double.IsFinite(sp)) return v;
        // Inputs are clamped, and D = e^k − 1.
        double k = Math.Clamp(stretch, 0, 6), local = Math.Clamp(b, 0, 20), focus = Unit(sp), D = double.ExpM1(k);
        // When local is near zero, the exponential limit is used. Both branches are 0 at u = 0 and
        // increase with u.
        static double T(double u, double local, double d) => local < 1e-8 ? -double.ExpM1(-d * u) : -double.ExpM1(-double.LogP1(local * d * u) / local);
        double Curve(double value) => value < focus ? -T(focus - value, local, D) : T(value - focus, local, D);
        // The curve is mirrored around focus and normalised so 0 maps to 0 and 1 maps to 1.
        // Stretch 0 gives D = 0 and returns the clamped input.
        if (D <= 1e-10) return v; double low = Curve(0), high = Curve(1); return Unit((Curve(v) - low) / (high - low));
    }
    public static int[] Histogram(IEnumerable<double> values, int bins = 64)
    {
        int b = Math.Clamp(bins, 2, 512); var h = new int[b];
        // Non-finite values are skipped, and value 1 lands in the last bin instead of overflowing.
        foreach (var v in values.Where(double.IsFinite)) h[Math.Min(b - 1, (int)(Unit(v) * b))]++;
        return h;
    }
    public static double? FitGain(double[] reference, double[] measured)
    {
        // Needs equal lengths, at least two pairs, and only positive finite values.
        if (reference.Length != measured.Length || reference.Length < 2 || reference.Zip(measured).Any(p => !double.IsFinite(p.First) || !double.IsFinite(p.Second) || p.First <= 0 || p.Second <= 0)) return null;
        // Least-squares slope through the origin. The inverse is returned, so measured values
        // double the reference give a gain of .5.
        double slope = reference.Zip(measured).Sum(p => p.First * p.Second) / reference.Sum(v => v * v);
        return double.IsFinite(slope) && slope > 0 ? 1 / slope : null;
    }
    public static double ImageMath(int operation, double a, double b, double mask, double weight, double threshold)
    {
        if (new[] { a, b, mask, weight, threshold }.Any(v => !double.IsFinite(v))) return 0;
        return operation switch
        { 0 => (1 - Unit(weight)) * a + Unit(weight) * b, 1 => a - b,
          2 => (1 - Unit(mask)) * a + Unit(mask) * b, 3 => a > Unit(threshold) ? 1 : 0,
          _ => throw new ArgumentOutOfRangeException(nameof(operation)) };
    }
    public static readonly Sample[] SamplePositions = [new(0,.08,.10), new(1,.90,.12), new(2,.10,.88), new(3,.88,.90), new(4,.50,.08), new(5,.08,.50)];
}
