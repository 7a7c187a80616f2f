/*
 * Models for small synthetic image-processing lessons, plus the control that draws their results.
 * Morphology blends a neighbourhood minimum or maximum into a MonoPlane over one to three passes.
 * Calibration compares a corrected synthetic exposure with its known truth. Selection filters and
 * weights a fixed table of exposures. TeachingNotes holds lesson text keyed by lab name.
 * RasterView turns a Raster into a bitmap with a gamma curve, overlays a divider and sample
 * markers, and reports clicks as fractions of its size.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Atlas.Windows.LegacyA;

/// <summary>
/// Grayscale erosion or dilation over a cross or square footprint, with the operator's result
/// blended into the current image by Mix on every pass.
/// </summary>
public sealed class Morphology
{
    /// <summary>
    /// True selects the neighbourhood maximum (dilation); false selects the minimum (erosion).
    /// </summary>
    public bool Dilation;
    /// <summary>
    /// True uses every cell of the (2r+1)×(2r+1) block; false keeps only the centre row and column.
    /// </summary>
    public bool Square;
    /// <summary>
    /// Offsets clamps this to 1..3, so 0 or 10 act as 1 or 3.
    /// </summary>
    public int Radius = 1;
    /// <summary>
    /// Apply clamps this to 1..3 passes.
    /// </summary>
    public int Iterations = 1;
    /// <summary>
    /// Weight of the operator result in each pass, passed through MathA.Unit before use; 0.5 gives
    /// an even average of old value and min/max.
    /// </summary>
    public double Mix = .5;

    /// <summary>
    /// Footprint offsets as (X, Y) pairs, rows outer and columns inner. For r=1, Square gives 9
    /// offsets and the cross gives 5 (the centre plus four arms); for r=3 they are 49 and 13. Both
    /// shapes are symmetric about the centre, so the centre offset is always included.
    /// </summary>
    public (int X, int Y)[] Offsets
    {
        get
        {
            int r = Math.Clamp(Radius, 1, 3);
            // Range(-r, 2r+1) yields -r..r inclusive; the Where keeps a cell only when Square is
            // set or the cell lies on an axis.
            return Enumerable.Range(-r, 2 * r + 1)
                .SelectMany(y => Enumerable.Range(-r, 2 * r + 1)
                    .Where(x => Square || x == 0 || y == 0)
                    .Select(x => (x, y)))
                .ToArray();
        }
    }

    /// <summary>
    /// Runs the clamped number of passes. Each pass reads only the previous plane and writes a
    /// fresh array, so a value changed earlier in the same pass never feeds its neighbours. Width
    /// and Height come from source, so every intermediate plane keeps the input size. The returned
    /// plane is new unless the pass count is zero, which the clamp rules out.
    /// </summary>
    public MonoPlane Apply(MonoPlane source)
    {
        MonoPlane current = source;
        // Offsets is built once here, so changing Radius or Square during Apply has no effect on
        // this call.
        double a = MathA.Unit(Mix);
        var offsets = Offsets;
        for (int it = 0; it < Math.Clamp(Iterations, 1, 3); it++)
        {
            double[] values = new double[source.Values.Length];
            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    // Lazy sequence; only one of Max or Min enumerates it below. Edge handling for
                    // offsets beyond the plane is left to MonoPlane.Sample.
                    var samples = offsets.Select(o => current.Sample(x + o.X, y + o.Y));
                    double m = Dilation ? samples.Max() : samples.Min();
                    int i = y * source.Width + x;
                    // Row-major index. Example: a=0.5, current 0.2, neighbourhood minimum 0.0
                    // gives 0.1; with a=1 the pass is a pure erosion or dilation.
                    values[i] = (1 - a) * current.Values[i] + a * m;
                }
            }
            current = new MonoPlane(source.Width, source.Height, values);
        }
        return current;
    }
}

/// <summary>
/// Synthetic calibration: a truth scene is multiplied by a flat map, offset by bias and dark to
/// make the input, then corrected using the chosen switches. With all switches at their defaults
/// the correction undoes the input exactly.
/// </summary>
public sealed class Calibration
{
    public double FlatStrength = .45;
    /// <summary>
    /// Switches decide whether the stored dark contains bias, whether that bias is taken out of it,
    /// whether bias is subtracted from the exposure, and whether it is divided by the flat.
    /// </summary>
    public bool StoredDarkIncludesBias = true, RemoveBiasFromDark = true, SubtractTargetBias = true, DivideFlat = true;
    public const double Bias = .06, Dark = .02;
    /// <summary>
    /// Flat response from squared distance to the centre of the unit square, doubled and capped at
    /// 1. The centre gives 1; a corner gives 2×0.5=1, so 1−0.45=0.55. Values stay within
    /// [1−FlatStrength, 1], finite for division while FlatStrength &lt; 1.
    /// </summary>
    public double Flat(double x, double y) => 1 - FlatStrength * Math.Min(1, 2 * ((x - .5) * (x - .5) + (y - .5) * (y - .5)));
    /// <summary>
    /// Rescales each channel of MathA.Scene into 0.015 + 0.7v, keeping a small floor above zero for
    /// v ≥ 0.
    /// </summary>
    public RGB Truth(double x, double y) => MathA.Scene(x, y).Map(v => .015 + .7 * v);
    public RGB Input(double x, double y) => Truth(x, y).Map(v => v * Flat(x, y) + Bias + Dark);
    /// <summary>
    /// 0.08 by default; only Dark (0.02) when the stored dark lacks bias.
    /// </summary>
    public double StoredDark => Dark + (StoredDarkIncludesBias ? Bias : 0);
    /// <summary>
    /// Default 0.08 − 0.06 = 0.02. If the dark lacks bias but bias is still removed, this becomes
    /// −0.04, so bias effectively leaves twice.
    /// </summary>
    public double UsedDark => StoredDark - (RemoveBiasFromDark ? Bias : 0);
    /// <summary>
    /// Defaults give (T·F + 0.08 − 0.06 − 0.02)/F = T. If bias stays in the dark (UsedDark 0.08)
    /// the result is T − 0.06/F, which goes negative for the 0.015 sky floor; the doubled-removal
    /// case above gives T + 0.06/F.
    /// </summary>
    public RGB Output(double x, double y) => Input(x, y).Map(v => (v - (SubtractTargetBias ? Bias : 0) - UsedDark) / (DivideFlat ? Flat(x, y) : 1));

    /// <summary>
    /// Samples Output and Truth on the same 128×84 grid through MathA.Raster and compares them
    /// pixel by pixel in the order Zip pairs them.
    /// </summary>
    public (double Error, int Negative, double Minimum) Measure()
    {
        RGB[] output = MathA.Raster(Output, 128, 84).Pixels;
        RGB[] truth = MathA.Raster(Truth, 128, 84).Pixels;
        double[] errors = output.Zip(truth).SelectMany(p => new[] { p.First.R - p.Second.R, p.First.G - p.Second.G, p.First.B - p.Second.B }).ToArray();
        double[] values = output.SelectMany(p => new[] { p.R, p.G, p.B }).ToArray();
        // Error spans all three channels of every pixel; Negative counts channel values below zero,
        // which a display clamp would hide.
        return (Math.Sqrt(errors.Average(v => v * v)), values.Count(v => v < 0), values.Min());
    }
}

/// <summary>
/// One lesson exposure: an identifier, duration, profile width, elongation and a cloud flag
/// supplied as known fact.
/// </summary>
public readonly record struct Exposure(int Id, double Minutes, double Width, double Elongation, bool Cloud);

/// <summary>
/// Exposure acceptance by width cut and cloud flag, with optional inverse-square-width weighting.
/// Every property recomputes Accepted from the shared table on each access.
/// </summary>
public sealed class Selection
{
    public double MaximumWidth = 3.5;
    public bool RejectCloud = true;
    public bool Weighted;
    /// <summary>
    /// The width test is inclusive. Defaults accept ids 1, 2, 3 and 5: id 4 is cloudy despite width
    /// 2.0, and id 6 is 4.1 wide.
    /// </summary>
    public Exposure[] Accepted => Exposures.Where(e => e.Width <= MaximumWidth && (!RejectCloud || !e.Cloud)).ToArray();
    /// <summary>
    /// Weighted gives 1/w², so width 2.0 weighs 0.25 and width 4.0 weighs 0.0625; unweighted every
    /// frame counts 1.
    /// </summary>
    public double Weight(Exposure e) => Weighted ? 1 / (e.Width * e.Width) : 1;
    /// <summary>
    /// With defaults, four accepted five-minute frames give 20.
    /// </summary>
    public double Minutes => Accepted.Sum(e => e.Minutes);
    /// <summary>
    /// (Σw)²/Σw². With equal weights it equals the accepted count (4 by default); with width
    /// weighting the default set gives about 3.6. It returns 0 when nothing is accepted, because
    /// the sum of squares is then not positive.
    /// </summary>
    public double EffectiveCount => Accepted.Select(Weight).ToArray() is var weights && weights.Sum(v => v * v) is > 0 and var squares ? weights.Sum() * weights.Sum() / squares : 0;
    /// <summary>
    /// Weight-averaged width, or null when no frame is accepted. Unweighted defaults:
    /// (2.1+2.5+3.4+2.7)/4 = 2.675; weighting pulls it toward the narrower frames.
    /// </summary>
    public double? WeightedWidth => Accepted.Sum(Weight) is > 0 and var total ? Accepted.Sum(e => e.Width * Weight(e)) / total : null;

    /// <summary>
    /// Fixed table of six five-minute frames shared by all Selection instances; ids 3 and 6 are
    /// broad, and id 4 is cloudy but narrow.
    /// </summary>
    public static readonly Exposure[] Exposures =
    {
        new(1, 5, 2.1, 0.12, false), new(2, 5, 2.5, 0.17, false), new(3, 5, 3.4, 0.38, false),
        new(4, 5, 2.0, 0.13, true), new(5, 5, 2.7, 0.19, false), new(6, 5, 4.1, 0.45, false)
    };
}

/// <summary>
/// Lesson paragraphs keyed by lab name, each value an ordered array of paragraphs.
/// </summary>
public static class TeachingNotes
{
    /// <summary>
    /// Uses the default ordinal, case-sensitive string comparer, so lookups must match the
    /// lowercase keys exactly. The "histogram" and "stf" entries hold identical text.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, string[]> Values = new()
    {
        ["dbe"] = new[] { "The model is a tilted sheet of brightness fitted through the sample measurements. Samples must span the image; points all on one straight line cannot determine the sheet. Real DBE uses a more capable model." },
        ["ghs"] = new[] {
            "Local intensity changes how concentrated the adjustment is. The symmetry point is the input brightness around which contrast is placed. These controls share the same calculation as Advanced.",
            "The curve maps an old brightness to a new one. The histogram counts pixels at each brightness; grey is before and the accent colour is after. A taller column means more pixels, with the height compressed so small groups are visible.",
            "This teaching model applies the same restricted GHS mapping to each colour channel. It leaves out highlight protection, colour modes, masks and inverse processing. Both previews show the calculated values directly.",
            "Steeper curve regions increase local intensity separation. Raising SP moves contrast toward another intensity range. Endpoint preservation does not restore highlights already saturated in acquisition; stretching also reveals noise." },
        ["spcc"] = new[] {
            "A reference gives the model a reason to change colour, beyond making the image look pleasing. In real SPCC, the star positions, filter and camera information, and reference assumptions must also be correct.",
            "Scatter makes the invented star measurements less consistent. The graph compares each known reference ratio with its measurement. The line summarizes their relationship, and its inverse supplies a channel multiplier.",
            "This illustrates colour-channel multiplication with invented references, not SPCC's full calculation. The image and plotted stars are separate synthetic examples. Both previews have the same extra display brightening; calculations use the original values.",
            "A good numerical fit cannot prove that the filter, sensor or white-reference assumptions are correct. Larger scatter illustrates inconsistent measurements; this lab does not reject outliers or infer real star temperatures." },
        ["pixelmath"] = new[] {
            "A and B name the input images. w is the blend weight, t the brightness boundary, and M a mask whose brightness selects the local mix. In this example M fades from 0 at the left to 1 at the right.",
            "The displayed formula uses symbols w/t: define those in PixelMath or replace them with literal values before applying. A/B/M must name actual compatible views. This lab does not model PixelMath's full colour spaces, image resolution rules, output settings or mask application." },
        ["histogram"] = new[] {
            "Move midtone balance below the middle to reveal faint values. Moving the shadow boundary into the data removes low values; moving the highlight boundary inward removes bright-value distinctions. These sliders are teaching ranges, not recommended image settings.",
            "For c₀ < x < c₁: u = (x − c₀)/(c₁ − c₀), then M(m,u) = (m − 1)u / ((2m − 1)u − m). Values at or below c₀ map to zero; at or above c₁ to one. Identity is c₀=0, m=0.5, c₁=1. Range expansion and per-channel composition are outside this model.",
            "This is a manual scalar mapping. It does not implement Auto Stretch, linked/unlinked channel estimation, luminance transfer, inversion, real-time preview or PixInsight's pixel-format handling." },
        ["stf"] = new[] {
            "Move midtone balance below the middle to reveal faint values. Moving the shadow boundary into the data removes low values; moving the highlight boundary inward removes bright-value distinctions. These sliders are teaching ranges, not recommended image settings.",
            "For c₀ < x < c₁: u = (x − c₀)/(c₁ − c₀), then M(m,u) = (m − 1)u / ((2m − 1)u − m). Values at or below c₀ map to zero; at or above c₁ to one. Identity is c₀=0, m=0.5, c₁=1. Range expansion and per-channel composition are outside this model.",
            "This is a manual scalar mapping. It does not implement Auto Stretch, linked/unlinked channel estimation, luminance transfer, inversion, real-time preview or PixInsight's pixel-format handling." },
        ["curves"] = new[] {
            "Each control moves one point vertically on the curve. A point below the diagonal darkens that input; a point above it brightens it. The spacing between outputs controls how strongly neighbouring tones separate.",
            "Points lie at fixed input values 0.25, 0.50 and 0.75. This exercise joins them with straight lines; PixInsight also offers other interpolation methods and many colour components. These numbers describe the synthetic model, not recommended settings.",
            "Between adjacent knots: y = yᵢ + (x−xᵢ)(yᵢ₊₁−yᵢ)/(xᵢ₊₁−xᵢ). Segment slope is local scalar contrast: greater than one expands separation, between zero and one compresses it, and a negative slope reverses it. The same mapping is applied to R, G and B here; this can change colour ratios." },
        ["abe"] = new[] {
            "The regular grid supplies automatic measurements. Compare a grid that excludes the known synthetic subject with one that includes it. A smooth model can still be wrong: absorbed cloud light makes the corrected cloud fainter.",
            "The exclusion uses our knowledge of the invented subject. The toggle is a lesson control, not an ABE option. Real ABE must decide which measurements are background from image statistics. All panels share a fixed ×2 display scale; the corrected image retains a synthetic 0.04 pedestal for visibility.",
            "This ordinary least-squares degree-one fit minimizes squared residuals at accepted grid points. It demonstrates additive correction I−B with a display pedestal. It does not reproduce ABE's sample boxes, robust rejection, higher polynomial degrees, per-channel fitting, normalization or division. ABE's diagnostics must be assessed on real image content, not this known truth." },
        ["saturation"] = new[] {
            "Raise the bias to separate colours from grey, or lower it to soften colour. Watch how strongly saturated regions eventually reach the same ceiling. Select a hue band to compare a selective change with a change across all hues.",
            "This exercise keeps HSV value, not CIE lightness. Brightness can change here; PixInsight restores lightness through HSVL. Hue band is a simplified triangular selection, not an actual process control. The synthetic slider range is not a recommendation for your images.",
            "At each hue, k = bias × band weight. Factor f = 1+k for k≥0, or 1/(1−k) for k<0; S′ = min(1,Sf). Zero bias is identity. The bias conversion and clamp follow the examined source; the HSV reconstruction, simple band and display are deliberately narrower than PixInsight's colour pipeline. Saturation reaching one loses distinctions in this representation." },
        ["integration"] = new[] {
            "Every exposure shares the same signal and geometry, with independent-seed Gaussian noise. One exposure also contains a bright invented streak. Averaging reduces random scatter but spreads that streak into the result; a rejection rule can exclude distant samples.",
            "The panels use the same display scale and clamp only for drawing. Compare the sky scatter and bright streak separately. The rejection example uses the known synthetic noise: values farther than three noise standard deviations from the local stack median are excluded. This is a teaching rule, not recommended settings or any exact PixInsight sigma/Winsorized algorithm.",
            "Without rejection, each pixel is the arithmetic mean. With rejection, it is the mean of accepted values; the sample count can vary. For equal independent noise variance σ² and no bias, Var(mean)=σ²/N. Correlation, unequal weights, normalization errors and rejected valid samples break that simple example. The RMS readout compares with our known invented truth, not a real-image quality metric." },
        ["alignment"] = new[] {
            "The blue reference stars and orange target stars are already paired correctly. Move the target, then enable the fitted translation. The model estimates a common offset from those pairs. Real registration must first establish reliable correspondences and may need more complex geometry.",
            "Images are analytically re-evaluated from the continuous invented scene. They do not resample a measured raster with a PixInsight kernel. Black missing-edge regions are retained rather than inventing coverage. The marker plot uses normalized image coordinates, with y increasing downward.",
            "For known pairs rᵢ and tᵢ, the least-squares translation is Δ=mean(rᵢ−tᵢ). This minimizes Σ‖tᵢ+Δ−rᵢ‖². Coordinate fitting is separate from image resampling. This exercise omits detection, matching ambiguity, outliers, rotation, projective/spline distortion, scale differences and astrometric reference choices. Zero residual for invented exact pairs cannot establish real registration quality." },
        ["scnr"] = new[] {
            "Add nuisance green and compare the effect of the conceptual mix. Then include the deliberately genuine green feature. The same colour rule can reduce both; appearance alone does not label a sample as noise.",
            "This illustration changes only G and does not restore CIE lightness; brightness may change. Its mix is our lesson control, not actual SCNR Amount. The nuisance field and true feature are invented, not classifications measured from real data. Actual protection-method equations remain unconfirmed in the available primary evidence.",
            "Original teaching definition: cap=min(G,(R+B)/2), G′=(1−w)G+w·cap, R′=R, B′=B. This guarantees no green increase for 0≤w≤1 and preserves R/B exactly, but it can suppress legitimate signal. It is not an asserted Average Neutral formula, full SCNR implementation or CIE-lightness reconstruction. Diagnose calibration/background and data provenance before treating a colour cast as removable noise." },
        ["multiscale"] = new[] {
            "Separate an invented noisy scene into three signed detail images and a smooth residual. Change only the selected layer, then compare the reconstruction. Fine-scale structure contains both signal and noise; a scale alone cannot identify which you wanted to remove.",
            "Successive box-smoothing radii are 1, 2 and 4 synthetic pixels, with nearest-edge repeat. These are not PixInsight Starlet scale values. Detail display = clamp(0.5 + 3 × detail); zero is mid-grey. The residual and source/result use ordinary intensity with the same display clamp. Raw calculations remain signed and unclipped. All ranges describe this invented example, not recommended process settings.",
            "c₀=I; dⱼ=cⱼ₋₁−cⱼ; I=d₁+d₂+d₃+c₃. Unit retention and zero threshold reconstruct the input before display clipping. Only the selected detail receives sign(d)·max(|d|−λ,0) and its retention weight; selecting Residual changes its weight but never soft-thresholds it. This generic shrinkage is not MLT's noise estimation, iterative denoising, Bias, masks or significance criterion." },
        ["morphology"] = new[] {
            "Erosion chooses a neighbourhood minimum; dilation chooses its maximum. A footprint defines which neighbours participate. On this bright synthetic star field, the same operation changes stars, surrounding background and extended structure. It cannot select astronomical objects by meaning.",
            "Cross means two axial arms, including the centre; Square includes every cell shown. Both supports are symmetric. Samples beyond an edge repeat its nearest pixel. Mixing occurs inside every iteration. The images share a fixed display scale. Summed synthetic intensity illustrates nonconservation; it is not calibrated astronomical flux. Lesson ranges are not recommended PixInsight values. This example excludes thresholds, masks, interlacing, selection, multiple ways and composite operations.",
            "For support B, erosion is min over I(x+b) and dilation is max over I(x−b). Our symmetric footprints make reflection equivalent. Each iteration computes I_next=(1−a)I+a·M(I); mixing once after several iterations would be a different operation. No conserved sum or protection of faint structures follows from these definitions. This lab deliberately avoids the conflicting composite-name conventions in the examined sources." },
        ["calibration"] = new[] {
            "The invented exposure contains the desired scene multiplied by a flat-response map, plus bias and dark offsets. Decide which offsets are already present in the stored dark. Removing the same bias twice leaves a wrong sky even when stars look plausible.",
            "All images share one drawing scale. Display clamps below zero; the numbers above retain negative values. Flat response stays between 0.4 and 1 in this field at the largest variation, so division is finite. Real flats need proper calibration and normalization; a zero or very low response cannot be repaired by this lesson.",
            "Teaching equation: L=S·F+B+D, used dark=M_D−chosen bias removal, result=(L−chosen target bias−used dark)/F. Synthetic B=0.06 and D=0.02 are arbitrary illustration constants. The model excludes read/shot/master noise, dark optimization, overscan, pedestal metadata, saturation and spatial dark structure. Zero error here proves only consistent arithmetic for known invented inputs." },
        ["selection"] = new[] {
            "These six invented exposures show a trade-off: a stricter width cut removes broad profiles but also removes observing time. The cloudy exposure has a narrow profile, so width alone misses its defect. Selection and weighting answer different questions.",
            "Widths are arbitrary lesson units; the cloud flag is supplied knowledge. This is not a SubframeSelector measurement, eccentricity definition, PSFSignalWeight/SNRWeight model or tested selection formula. Real assessment also needs image inspection, acquisition context and consistent measurement parameters.",
            "For equal independent per-frame noise variance, weighted-mean variance is σ²Σw²/(Σw)². Effective count N_eff=(Σw)²/Σw² is shown only under that artificial equal-noise assumption. Real frames can have unequal noise and transparency; sharpening a toy weighted-width column does not establish optimal integration SNR or resolution."
        }
    };
}

/// <summary>
/// Displays a fixed Raster scaled to the control's bounds, with optional divider line, sample
/// markers and normalized click reporting.
/// </summary>
public sealed class RasterView : Control
{
    /// <summary>
    /// Owned bitmap: built in the constructor, disposed and nulled on detach, rebuilt on the next
    /// attach. Render skips the image while it is null.
    /// </summary>
    WriteableBitmap bitmap;
    /// <summary>
    /// Horizontal position of the white divider as a fraction of the width; null hides it.
    /// </summary>
    public double? DividerFraction { get; set; }
    readonly Raster raster;
    /// <summary>
    /// Called on every Render, so marker positions can change between frames without rebuilding the
    /// view.
    /// </summary>
    readonly Func<Sample[]> points;
    readonly Action<double, double> clicked;

    /// <summary>
    /// gamma is captured by Channel and fixed for this view; values below 1 brighten mid-tones and
    /// values above 1 darken them.
    /// </summary>
    public RasterView(Raster raster, double gamma = 1, Func<Sample[]> points = null, Action<double, double> clicked = null)
    {
        this.raster = raster;
        this.points = points;
        this.clicked = clicked;
        MinWidth = 100;
        ClipToBounds = true;
        void Create()
        {
            // Bgra8888 means each pixel is written as B, G, R, then alpha; Opaque matches the
            // constant 255 alpha below.
            bitmap = new WriteableBitmap(new PixelSize(raster.Width, raster.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using var frame = bitmap.Lock();
            // One reusable row buffer of width×4 bytes, copied row by row.
            byte[] row = new byte[raster.Width * 4];
            for (int y = 0; y < raster.Height; y++)
            {
                for (int x = 0; x < raster.Width; x++)
                {
                    RGB p = raster.Pixels[y * raster.Width + x];
                    row[x * 4] = Channel(p.B);
                    row[x * 4 + 1] = Channel(p.G);
                    row[x * 4 + 2] = Channel(p.R);
                    row[x * 4 + 3] = 255;
                }
                // Rows are placed at y·RowBytes, since the locked frame's stride may be wider than
                // width×4.
                Marshal.Copy(row, 0, IntPtr.Add(frame.Address, y * frame.RowBytes), row.Length);
            }
        }
        Create();
        // Applies MathA.Unit, then gamma, then scales to 0..255 with halves rounded up. Example:
        // v=0.25 with gamma 0.5 gives 0.5, then 127.5, rounded to 128.
        byte Channel(double v) => (byte)Math.Round(255 * Math.Pow(MathA.Unit(v), gamma), MidpointRounding.AwayFromZero);
        // Create runs in the constructor and again only if a detach disposed the bitmap, so the
        // first attach does not rebuild it.
        AttachedToVisualTree += (_, _) => { if (bitmap == null) Create(); };
        PointerPressed += (_, e) =>
        {
            if (clicked != null)
            {
                var p = e.GetPosition(this);
                // Reports the press as fractions of the current bounds, each passed through
                // MathA.Unit; a click at the right edge of a 250-wide view reports X = 1.
                clicked(MathA.Unit(p.X / Bounds.Width), MathA.Unit(p.Y / Bounds.Height));
            }
        };
        // Frees the native bitmap memory when the control leaves the tree.
        DetachedFromVisualTree += (_, _) => { bitmap?.Dispose(); bitmap = null; };
    }

    /// <summary>
    /// Width takes all available space, or 250 when unconstrained; height keeps the raster aspect
    /// ratio, so 128×84 at 250 wide gives about 164.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double width = double.IsFinite(availableSize.Width) ? availableSize.Width : 250;
        return new Size(width, width * raster.Height / raster.Width);
    }

    public override void Render(DrawingContext c)
    {
        // Source rectangle is the whole raster in pixels, stretched over the whole control.
        if (bitmap != null) c.DrawImage(bitmap, new Rect(0, 0, raster.Width, raster.Height), new Rect(Bounds.Size));
        if (DividerFraction is { } fraction)
        {
            c.DrawLine(new Pen(Brushes.White, 2), new Point(fraction * Bounds.Width, 0), new Point(fraction * Bounds.Width, Bounds.Height));
        }
        // Sample X and Y are treated as fractions of the bounds; each draws a hollow yellow circle
        // of radius 5 in device-independent units, regardless of raster size.
        if (points != null) foreach (var p in points()) c.DrawEllipse(null, new Pen(Brushes.Yellow, 1.5), new Point(p.X * Bounds.Width, p.Y * Bounds.Height), 5, 5);
    }
}
