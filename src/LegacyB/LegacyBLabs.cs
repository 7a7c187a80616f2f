/*
 * Builds interactive teaching-lab panels for an article. Create reads the article's lab kind,
 * rejects any kind not listed in Kinds, and wraps a newly built panel in a ContentControl. The
 * local Build function stacks a title, an optional opening commentary paragraph, a controls panel
 * and an output panel. A switch then wires the chosen kind's controls to a model object and
 * assigns a draw closure that fills the output panel. Each redraw clears the output panel before
 * running that closure. Reset swaps in the result of a fresh Build call, so all lab state lives in
 * locals captured by that call. Histogram bins mean RGB intensity for the stretching lab's
 * before-and-after plot.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json.Nodes;

namespace Atlas.Windows.LegacyB;

/// <summary>
/// Static entry point for the labs: the supported kind list, the panel factory and one histogram
/// helper used by the stretching lab.
/// </summary>
public static class LegacyBLabs
{
    /// <summary>
    /// The gate Create checks before building anything. Every entry also needs a key in the titles
    /// dictionary, because titles[kind] throws KeyNotFoundException for a missing key. It also
    /// needs a switch case, or the lab gets only the Reset button and an empty output.
    /// </summary>
    public static readonly string[] Kinds =
    [
        "sampling", "rgb-channels", "affine-fit", "local-contrast", "coarse-tone",
        "restoration", "psf-profiles", "range-mask", "background-comparison",
        "stretching-comparison", "exposure-recovery", "grid-resampling",
        "pixel-permutation", "neighborhood-detail", "threshold-selection",
    ];

    /// <summary>
    /// Returns null when the article's lab value is not in Kinds, so no lab is shown. The level
    /// string is used in two different ways. Titles test for "beginner" and give every other level
    /// the non-beginner wording. Readouts, expanders and extra commentary test for "advanced". For
    /// example, a level of "intermediate" gets the advanced-style titles but none of the
    /// advanced-only output.
    /// </summary>
    public static Control? Create(JsonObject article, string level)
    {
        var kind = J.Text(article, "lab", "");
        // Enumerable.Contains on a string array uses ordinary case-sensitive string equality, so
        // "RGB-channels" would not match.
        if (!Kinds.Contains(kind)) return null;

        // The host is created before Build runs so the Reset button's closure can capture it and
        // replace its Content.
        var host = new ContentControl();
        host.Content = Build();
        return host;

        // Each call creates new panels, models, slider variables and closures, with nothing shared
        // between calls. That is why replacing the host's content with another Build call returns
        // every control and value to its default.
        Control Build()
        {
            var root = new StackPanel { Spacing = 14, Classes = { "atlas-lab" } };
            var controls = new StackPanel { Spacing = 9 };
            var output = new StackPanel { Spacing = 12 };
            // Built inside Build rather than as a static table because several titles depend on
            // the level argument.
            var titles = new Dictionary<string, string>
            {
                ["sampling"] = "A finer output grid needs supporting measurements",
                ["rgb-channels"] = "Separate components, then assign them deliberately",
                ["affine-fit"] = "An affine match depends on the pairs you fit",
                ["local-contrast"] = "A neighbourhood can give texture more contrast",
                ["coarse-tone"] = "Change broad brightness while keeping a detail residual",
                ["restoration"] = "Restoration depends on the blur model and the data",
                ["psf-profiles"] = "Equal width does not mean equal wings",
                ["range-mask"] = "Choose brightness membership, then soften spatial edges",
                ["background-comparison"] = level is "beginner" ? "Separate unwanted glow from real cloud light" : "Compare model flexibility and signal contamination",
                ["stretching-comparison"] = level is "beginner" ? "Compare brightness and colour together" : "Match a toy median, then compare the mapping",
                ["exposure-recovery"] = level is "beginner" ? "A short exposure can keep a bright core" : "Separate exposure information from display compression",
                ["grid-resampling"] = level is "beginner" ? "More pixels are not more observations" : "Compare reconstruction with averaging existing samples",
                ["pixel-permutation"] = "Follow a sample through a rotation or mirror",
                ["neighborhood-detail"] = level is "beginner" ? "Blur spreads detail; sharpening adds its difference" : "Inspect the kernel, signed residual and amplified variation",
                ["threshold-selection"] = level is "beginner" ? "A threshold chooses values, not astronomical objects" : "Inspect the equality boundary and independent RGB decisions",
            };
            root.Children.Add(UI.Text(titles[kind], 17, true));
            root.Children.Add(UI.Text("Original synthetic teaching experiment · No PixInsight computation", 12, true));
            // Kinds with no commentary entry get an empty array, so every later index check simply
            // skips them instead of dereferencing null.
            var commentary = TeachingTextB.Text.GetValueOrDefault(kind) ?? [];
            // Picks which commentary paragraph opens the lab. The && binds tighter than the
            // conditional operator. Affine-fit always uses index 1. Background- and
            // stretching-comparison use index 1 only at the advanced level and index 0 otherwise.
            // Every other kind uses index 0.
            var opening = kind == "affine-fit" ? 1 : kind is "background-comparison" or "stretching-comparison" && level == "advanced" ? 1 : 0;
            // A commentary array too short for the chosen index shows no opening paragraph rather
            // than throwing.
            if (commentary.Length > opening) root.Children.Add(ArticleRenderer.Label(commentary[opening]));
            // Controls are added before output, so the sliders and checkboxes appear above the
            // charts and readouts.
            root.Children.Add(controls); root.Children.Add(output);
            // Starts as a no-op. Each switch case reassigns it, and Draw reads the captured
            // variable each time it runs, so the reassignment made after the helper wrappers exist
            // is still the one that runs.
            Action draw = () => { };
            // Clearing first stops charts and readouts from piling up on repeated redraws. Readout
            // appends to the same output panel, so readouts are cleared too.
            void Draw() { output.Children.Clear(); draw(); }
            // These wrappers append to the controls panel in call order, so the order of calls
            // inside each case is the on-screen order. Each also hands Draw to LabBUI alongside
            // its setter.
            void Slider(string t, double v, double lo, double hi, Action<double> set, bool integer = false) => LabBUI.Slider(controls, t, v, lo, hi, set, Draw, integer);
            void Check(string t, bool v, Action<bool> set) => LabBUI.Check(controls, t, v, set, Draw);
            void Choice(string t, string[] options, int selected, Action<int> set) => LabBUI.Choice(controls, t, options, selected, set, Draw);
            void Readout(string text) => LabBUI.Readout(output, text);

            switch (kind)
            {
                case "rgb-channels":
                {
                    // One model per lab instance. Its properties are written by the control
                    // setters and read by the draw closure.
                    var m = new RGBModel();
                    Check("Include red output", true, v => m.Red = v); Check("Include green output", true, v => m.Green = v); Check("Include blue output", true, v => m.Blue = v);
                    Check("Swap red and blue source assignments", false, v => m.Swap = v);
                    Slider("Synthetic red output gain", 1, 0, 3, v => m.RedGain = v); Slider("Synthetic green output gain", 1, 0, 3, v => m.GreenGain = v); Slider("Synthetic blue output gain", 1, 0, 3, v => m.BlueGain = v);
                    draw = () => {
                        // Both rasters are 128 × 84. The three component panels turn each channel
                        // of the unchanged original into a grey image so the separate channel
                        // values can be compared.
                        var before = MathB.Raster(MathB.Scene, 128, 84);
                        var after = MathB.Raster(m.Output, 128, 84);
                        output.Children.Add(LabBUI.Gallery(LabBUI.Raster("Red component values", before.Select(x => MathB.Grey(x.R)).ToArray(), 128, 84),
                            LabBUI.Raster("Green component values", before.Select(x => MathB.Grey(x.G)).ToArray(), 128, 84),
                            LabBUI.Raster("Blue component values", before.Select(x => MathB.Grey(x.B)).ToArray(), 128, 84)));
                        output.Children.Add(LabBUI.Gallery(LabBUI.Raster("Original synthetic RGB", before, 128, 84),
                            LabBUI.Raster("Chosen recombination", after, 128, 84)));
                        // RMS pairs the flattened channel values of before and after by position.
                        // The out-of-range figure counts individual components, not pixels, so one
                        // pixel can add more than one to it.
                        Readout($"Difference from original · RMS {MathB.RMS(before.SelectMany(x => x.Values).ToArray(), after.SelectMany(x => x.Values).ToArray()):F5} · out-of-display-range channel samples {after.Sum(x => x.Values.Count(v => v < 0 || v > 1))}");
                    };
                    break;
                }
                case "affine-fit":
                {
                    var m = new AffineModel();
                    Slider("Synthetic lower sample bound", 0, 0, 1, v => m.Lower = v); Slider("Synthetic upper sample bound", 1, 0, 1, v => m.Upper = v);
                    Check("Contaminate one reference pair", false, v => m.Contaminate = v);
                    draw = () => {
                        // Read once into locals for this draw. The excluded series is every pair
                        // not contained in selected, so together the orange and blue marker series
                        // cover every pair.
                        var pairs = m.Pairs; var selected = m.Selected;
                        var lines = new List<PlotLine>
                        {
                            new("Excluded pairs", pairs.Where(x => !selected.Contains(x)).Select(x => x.X).ToArray(), pairs.Where(x => !selected.Contains(x)).Select(x => x.Y).ToArray(), Colors.Orange, Markers: true),
                            new("Included pairs", selected.Select(x => x.X).ToArray(), selected.Select(x => x.Y).ToArray(), Colors.DodgerBlue, Markers: true),
                            new("Identity", [0, 1], [0, 1], Colors.Gray, Identity: true),
                        };
                        // A null solution means no fit is available; the readout then states that
                        // at least two distinct accepted target values are needed.
                        var solution = m.Solution;
                        if (solution is { } fit)
                        {
                            // The fitted line is drawn only through x = 0 and x = 1, giving y
                            // values of the intercept and the intercept plus the slope. For
                            // example, an intercept of .1 and a slope of .9 draws from (0, .1) to
                            // (1, 1).
                            lines.Add(new PlotLine("Fitted relationship", [0, 1], [fit.Intercept, fit.Intercept + fit.Slope], Colors.DodgerBlue));
                            // The RMS uses every pair, including excluded ones, so a contaminated
                            // pair left out of the fit still raises it. For example, with
                            // intercept .1 and slope .9, the pair (.5, .6) contributes a residual
                            // of .1 + .45 − .6 = −.05.
                            Readout($"Accepted {selected.Length} / 10 pairs · offset {fit.Intercept:F5} · slope {fit.Slope:F5} · RMS across all pairs {Math.Sqrt(pairs.Average(x => Math.Pow(fit.Intercept + fit.Slope * x.X - x.Y, 2))):F5}");
                        }
                        else Readout("No supported fit. At least two distinct accepted target values are required. Widen the interval or reset.");
                        // Both axes are fixed to 0…1, so points or fitted values outside that
                        // square fall outside the drawn range.
                        output.Children.Add(PlotB.Chart("Paired values and fitted relation", lines.ToArray(), 0, 1, 0, 1));
                    };
                    break;
                }
                case "local-contrast":
                {
                    var m = new LocalContrastModel();
                    // The radius slider runs in integer mode, and its value is truncated to int
                    // before it reaches the model.
                    Slider("Synthetic neighbourhood radius (lesson pixels)", 5, 2, 12, v => m.Radius = (int)v, true); Slider("Synthetic histogram cap factor", 2, 1, 8, v => m.Clip = v); Slider("Blend of remapped values", .45, 0, 1, v => m.Amount = v);
                    draw = () => {
                        var result = m.Output();
                        output.Children.Add(LabBUI.Gallery(LabBUI.Grey("Fixed textured input", LocalContrastModel.Input, 64, 44), LabBUI.Grey("Local histogram result", result, 64, 44)));
                        // The quiet-patch figures apply the same measure to the fixed input and
                        // the result, so the change in one flat area can be compared directly.
                        Readout($"Quiet-patch deviation · input {LocalContrastModel.Quiet(LocalContrastModel.Input):F5} · output {LocalContrastModel.Quiet(result):F5} · change RMS {MathB.RMS(LocalContrastModel.Input, result):F5}");
                    };
                    break;
                }
                case "coarse-tone":
                {
                    var m = new CoarseModel();
                    // The width, strength and blend sliders all feed one model; the draw closure
                    // asks it for the base and the recombined output.
                    Slider("Synthetic Gaussian base width (samples)", 7, 1, 18, v => m.Scale = v); Slider("Synthetic coarse-curve strength", 2, 0, 12, v => m.Strength = v); Slider("Blend of recombined result", .6, 0, 1, v => m.Amount = v);
                    draw = () => {
                        var result = m.Output(); var basis = m.Base;
                        output.Children.Add(PlotB.Profiles("One synthetic brightness cross-section",
                            ("Input", CoarseModel.Input, Colors.Gray), ("Coarse base", basis, Colors.Orange), ("Recombined result", result, Colors.DodgerBlue)));
                        // The residual pairs input and base by position. Zip stops at the shorter
                        // sequence.
                        var residual = CoarseModel.Input.Zip(basis, (x, y) => x - y).ToArray();
                        // The x positions are i / 127 for 128 samples, placing them from 0 to 1
                        // inclusive. The y range is fixed at ±0.2, so larger residuals fall
                        // outside the plot.
                        output.Children.Add(PlotB.Chart("Signed detail left after subtracting the base", [new PlotLine("Input minus base", Enumerable.Range(0, 128).Select(i => i / 127.0).ToArray(), residual, Colors.Purple)], 0, 1, -.2, .2));
                        // Reports the raw result range before any display clipping, plus how many
                        // samples fall outside 0…1.
                        Readout($"Raw result range {result.Min():F5}…{result.Max():F5} · out-of-drawing-range samples {result.Count(x => x < 0 || x > 1)} · change RMS {MathB.RMS(CoarseModel.Input, result):F5}");
                    };
                    break;
                }
                case "restoration":
                {
                    var m = new RestorationModel();
                    // Sigma is the width the restoration assumes, and the second slider scales the
                    // deterministic texture added to the observation.
                    Slider("Assumed Gaussian width (samples)", 2.2, .8, 4, v => m.Sigma = v); Slider("Deterministic texture amplitude", .003, 0, .02, v => m.Noise = v);
                    // The iteration slider is truncated to int, and zero iterations is an allowed
                    // setting.
                    Slider("Unregularized iteration count", 8, 0, 80, v => m.Iterations = (int)v, true);
                    draw = () => {
                        var restored = m.Restored(); var observed = m.Observation;
                        output.Children.Add(PlotB.Profiles("A known synthetic scene, observation and estimate",
                            ("Known truth", RestorationModel.Truth, Colors.Gray), ("Blurred noisy observation", observed, Colors.Orange), ("Restored estimate", restored, Colors.DodgerBlue)));
                        // Both RMS figures are measured against the same known truth, so they show
                        // directly whether restoration moved the estimate closer to it. Roughness
                        // is reported alongside because the iterations are unregularized.
                        Readout($"Known-truth RMS · observed input {MathB.RMS(observed, RestorationModel.Truth):F5} · restored {MathB.RMS(restored, RestorationModel.Truth):F5} · restored roughness {MathB.Rough(restored):F5}");
                    };
                    break;
                }
                case "psf-profiles":
                {
                    var m = new PSFModel();
                    // The default choice index is 1, so the preview starts as Moffat; only index 0
                    // sets Gaussian.
                    Choice("Preview profile", ["Gaussian", "Moffat"], 1, v => m.Gaussian = v == 0);
                    Slider("Synthetic major FWHM (lesson pixels)", 4, 2, 10, v => m.Fwhm = v);
                    Slider("Minor / major axis ratio", .7, .3, 1, v => m.Ratio = v);
                    Slider("Ellipse rotation (degrees)", 25, 0, 180, v => m.Angle = v);
                    Slider("Moffat wing exponent beta", 2.5, 1.2, 8, v => m.Beta = v);
                    draw = () => {
                        // Row-major 96 × 96 sampling. Column i % 96 and row i / 96 are moved to
                        // pixel centres with + .5 and scaled onto −12…12. For example, i = 0 gives
                        // x = 24 × .5 / 96 − 12 = −11.875, and column 48 gives 0.125.
                        var image = Enumerable.Range(0, 96 * 96).Select(i => MathB.Grey(m.Value(24.0 * (i % 96 + .5) / 96 - 12, 24.0 * (i / 96 + .5) / 96 - 12))).ToArray();
                        output.Children.Add(LabBUI.Raster("Selected analytic profile · fixed ±12 lesson-pixel field", image, 96, 96));
                        // Both curves share x values from 0 to 15 in steps of 0.1 (151 points).
                        // The Gaussian and Moffat cuts are always drawn together, whichever
                        // profile the preview shows.
                        output.Children.Add(PlotB.Chart("Major-axis cut · same FWHM and peak",
                            [new PlotLine("Gaussian", Enumerable.Range(0, 151).Select(i => i / 10.0).ToArray(), m.Profile(true), Colors.DodgerBlue),
                            new PlotLine("Moffat", Enumerable.Range(0, 151).Select(i => i / 10.0).ToArray(), m.Profile(false), Colors.Orange)], 0, 15, 0, 1));
                        // Minor FWHM is major times the ratio. With the defaults, 4 × .7 = 2.8.
                        Readout($"Major/minor FWHM {m.Fwhm:F3} / {m.Fwhm * m.Ratio:F3} · infinite analytic area {m.Area:F3} lesson pixels²");
                    };
                    break;
                }
                case "range-mask":
                {
                    var m = new RangeModel();
                    // The lower and upper bounds are independent sliders, so lower can be set
                    // above upper; the model decides what that produces.
                    Slider("Synthetic lower intensity bound", .25, 0, 1, v => m.Lower = v); Slider("Synthetic upper intensity bound", .65, 0, 1, v => m.Upper = v);
                    Slider("Intensity feather half-width", .05, 0, .2, v => m.Feather = v); Slider("Spatial Gaussian blur sigma (lesson pixels)", 0, 0, 3, v => m.Sigma = v);
                    Check("Invert the final mask", false, v => m.Invert = v);
                    draw = () => {
                        var result = m.Output();
                        output.Children.Add(LabBUI.Gallery(LabBUI.Grey("Fixed synthetic intensity", RangeModel.Input, 64, 44), LabBUI.Grey("Final mask participation", result, 64, 44)));
                        // The half-selected count treats a participation of exactly .5 as
                        // selected.
                        Readout($"Mean participation {result.Average():F4} · samples at least half selected {result.Count(x => x >= .5)} / {result.Length}");
                    };
                    break;
                }
                case "background-comparison":
                {
                    var m = new BackgroundModel();
                    // Strength and curvature shape the invented glow. The contamination checkbox
                    // changes which light the model treats as sky.
                    Slider("Amount of invented uneven glow", 1, 0, 2, v => m.Strength = v); Check("Add curvature to the glow", true, v => m.Curved = v);
                    Check("Mistake extended cloud light for sky", false, v => m.Contaminated = v);
                    draw = () => {
                        // Values are doubled only for display here, and the corrected panels below
                        // are doubled the same way.
                        output.Children.Add(LabBUI.Raster("Input · astronomical scene plus glow", MathB.Raster((x, y) => m.Input(x, y).Map(v => v * 2), 128, 84), 128, 84));
                        // Method 0 is the fitted plane and method 1 the coarse smooth surface. The
                        // same index selects both the heading and the model passed to Corrected
                        // and Model.
                        for (var method = 0; method < 2; method++)
                        {
                            var corrected = MathB.Raster((x, y) => m.Corrected(method, x, y), 128, 84);
                            output.Children.Add(UI.Text(method == 0 ? "Fitted plane" : "Coarse smooth surface", 15, true));
                            output.Children.Add(LabBUI.Gallery(LabBUI.Raster("Estimated glow", MathB.Raster((x, y) => MathB.Grey(m.Model(method, x, y) * 2), 128, 84), 128, 84),
                                LabBUI.Raster("Corrected scene", corrected.Select(x => x.Map(v => v * 2)).ToArray(), 128, 84)));
                            if (level == "advanced")
                            {
                                // Per-pixel error is the estimated glow minus the known sky, read
                                // back from the red channel of the grey pixels.
                                var error = MathB.Raster((x, y) => MathB.Grey(m.Model(method, x, y) - m.Sky(x, y)), 128, 84).Select(x => x.R).ToArray();
                                var correctedValues = corrected.SelectMany(x => x.Values).ToArray();
                                // The clipping count doubles each component before testing it,
                                // matching the doubled display. For example, a corrected value of
                                // .6 becomes 1.2 and is counted.
                                Readout($"Known-sky RMS error {Math.Sqrt(error.Average(x => x * x)):F5} · Raw corrected range {correctedValues.Min():F5} … {correctedValues.Max():F5} · {correctedValues.Count(v => v * 2 is < 0 or > 1)} RGB components clipped by the display");
                            }
                        }
                        // The plane readout treats p[0] as the constant term, p[1] as the x
                        // coefficient and p[2] as the y coefficient.
                        if (level == "advanced") { var p = m.Plane; Readout($"Plane: {p[0]:F5} + {p[1]:F5}·x + {p[2]:F5}·y"); }
                        // The explanatory text depends only on the contamination checkbox, not on
                        // the level or the fitting method.
                        Readout(m.Contaminated ? "The measurement assumption is now wrong: some genuine extended-cloud light is counted as glow. Check the corrected cloud, rather than judging success only by a darker or flatter sky." : "The clean case uses ideal knowledge of the invented sky. A real image does not provide that knowledge automatically; deciding which light is unwanted remains the essential challenge.");
                    };
                    break;
                }
                case "stretching-comparison":
                {
                    var m = new StretchModel();
                    // Family indices 0, 1 and 2 must stay in this order, because the formula
                    // switch in StretchModel.Map uses them.
                    Choice("Curve family", ["Midtones", "Gamma", "Normalized asinh"], 2, v => m.Family = v);
                    // Shared switches between one gain for all three channels and a separate curve
                    // for each channel. The target slider's lower bound of .001 keeps it above
                    // zero.
                    Slider("Target toy median", .25, .001, .65, v => m.Target = v); Check("Apply one gain to RGB", true, v => m.Shared = v);
                    Slider("Black subtraction", 0, 0, .05, v => m.Black = v);
                    // The Identity button sets Black to zero and Target to the median of the
                    // unprepared mean intensity. It then finds the matching sliders by the start
                    // of their label text and moves them so the controls show the new values.
                    // Renaming either slider above would stop that sync without any error.
                    controls.Children.Add(UI.Button("Identity", () => { m.Black = 0; m.Target = MathB.Median(StretchModel.Input.Select(x => x.I).ToArray()); foreach (var p in controls.Children.OfType<StackPanel>()) { var label = p.Children.OfType<TextBlock>().FirstOrDefault(); var slider = p.Children.OfType<Slider>().FirstOrDefault(); if (slider is not null && label?.Text?.StartsWith("Target toy median") == true) slider.Value = m.Target; else if (slider is not null && label?.Text?.StartsWith("Black subtraction") == true) slider.Value = 0; } Draw(); }));
                    draw = () => {
                        // A null mapping ends the draw after one explanatory readout, so no
                        // panels, probe or curve are shown.
                        var mapped = m.Output(); if (mapped is null) { Readout("No supported solution. The prepared median must be positive, with a target at least that median and below one. An almost-zero median can also exceed the finite asinh search range. Reduce Black subtraction, choose another curve, or use Reset lab; raise the target only if it is below the prepared median."); return; }
                        // The prepared image is the input after black subtraction. The histograms
                        // and the zero-component count use it, not the original.
                        var prepared = m.Prepared;
                        output.Children.Add(LabBUI.Gallery(LabBUI.Raster("Original linear scene", StretchModel.Input, 129, 85),
                            LabBUI.Raster("Mapped scene · display clips only", mapped, 129, 85)));
                        Readout(m.Shared ? "The same multiplier goes to red, green and blue in each positive pixel, preserving their prepared ratios before display clipping. The multiplier varies from pixel to pixel." : "Each channel value goes through the same nonlinear curve separately. Ratios can change even though the curve is shared.");
                        Readout($"Prepared mean-RGB median {MathB.Median(prepared.Select(x => x.I).ToArray()):F6} → raw output median {MathB.Median(mapped.Select(x => x.I).ToArray()):F6} · raw maximum {mapped.SelectMany(x => x.Values).Max():F6} · {mapped.Sum(x => x.Values.Count(v => v > 1))} RGB components above display white · {prepared.Sum(x => x.Values.Count(v => v == 0))} prepared components at zero");
                        // Row-major index in the 129-wide image: column 50 plus row 20 times 129,
                        // which is 2630.
                        const int Probe = 50 + 20 * 129;
                        var inputPixel = StretchModel.Input[Probe]; var preparedPixel = prepared[Probe]; var mappedPixel = mapped[Probe];
                        Readout($"One fixed pixel near the coloured star · x=50/128, y=20/84\nRGB before: ({inputPixel.R:F4}, {inputPixel.G:F4}, {inputPixel.B:F4})\nAfter black subtraction: ({preparedPixel.R:F4}, {preparedPixel.G:F4}, {preparedPixel.B:F4})\nRaw mapped RGB: ({mappedPixel.R:F4}, {mappedPixel.G:F4}, {mappedPixel.B:F4})");
                        var graph = UI.Stack();
                        // The curve is sampled at 257 points from 0 to 1 in steps of 1/256, using
                        // the same family and parameter that produced the mapped image.
                        var parameter = m.Parameter.Value; var xs = Enumerable.Range(0, 257).Select(i => i / 256d).ToArray();
                        graph.Children.Add(PlotB.Chart("Scalar transfer curve", [new PlotLine("Curve", xs, xs.Select(x => StretchModel.Map(m.Family, parameter, x)).ToArray(), Colors.DodgerBlue), new PlotLine("Identity", xs, xs, Colors.Gray, Identity: true)], 0, 1, 0, 1));
                        // Before and after histograms are binned identically by the helper at the
                        // end of this class, so their bars line up.
                        var beforeHistogram = LegacyBLabs.Histogram(prepared); var afterHistogram = LegacyBLabs.Histogram(mapped);
                        graph.Children.Add(UI.Text("Histogram input is the prepared image after Black subtraction. The Original linear scene panel stays unchanged.", 11));
                        graph.Children.Add(new HistogramPlotB(beforeHistogram, afterHistogram));
                        // Shows the formula for the current family. For asinh, the small-signal
                        // gain is k / asinh(k), reported as 1 when k is zero to avoid dividing by
                        // zero. For example, k = 10 gives about 10 / 2.998 ≈ 3.336.
                        graph.Children.Add(UI.Text(m.Family switch { 0 => $"f(x)=(m−1)x/[(2m−1)x−m]; m={parameter:F6}", 1 => $"f(x)=x^γ; γ={parameter:F6}", _ => $"f(x)=asinh(kx)/asinh(k); k={parameter:F6}; small-signal gain={(parameter == 0 ? 1 : parameter / Math.Asinh(parameter)):F6}" }, 12));
                        // The details start expanded only at the advanced level.
                        output.Children.Add(new Expander { Header = "See the curve, histogram and numbers", Content = graph, IsExpanded = level == "advanced" });
                    };
                    break;
                }
                case "exposure-recovery":
                {
                    var m = new ExposureModel();
                    Slider("Toy long exposure time", 1, .5, 2, v => m.LongTime = v);
                    // Choice indices map to fractions by position; the default index 2 is 1/8.
                    Choice("Short exposure relative to long", ["1/2", "1/4", "1/8", "1/16"], 2, v => m.Ratio = new[] { .5, .25, .125, .0625 }[v]);
                    Check("Include short exposure", true, v => m.IncludeShort = v);
                    draw = () => {
                        // Radiance is read from the red channel of each grey scene pixel over a
                        // 128 × 84 grid.
                        var radiance = MathB.Raster((x, y) => MathB.Grey(ExposureModel.Scene(x, y)), 128, 84).Select(x => x.R).ToArray();
                        (double? value, bool recovered)[] selected = radiance.Select(v => m.Result(v)!.Value).ToArray();
                        // Pixels with no selected value are painted pure red. Selected values use
                        // log(1 + v) / log(13), which maps 0…12 onto 0…1. For example, v = 3 gives
                        // ln 4 / ln 13 ≈ 0.54.
                        output.Children.Add(LabBUI.Gallery(
                            LabBUI.Raster("Long stored samples", radiance.Select(v => MathB.Grey(ExposureModel.Measurement(v, m.LongTime)!.Value)).ToArray(), 128, 84),
                            LabBUI.Raster("Short stored samples", radiance.Select(v => MathB.Grey(ExposureModel.Measurement(v, m.LongTime * m.Ratio)!.Value)).ToArray(), 128, 84),
                            LabBUI.Raster("Selected radiance · fixed log display", selected.Select(x => x.value is { } v ? MathB.Grey(Math.Log(1 + v) / Math.Log(13)) : new Pixel(1, 0, 0)).ToArray(), 128, 84)));
                        // A pixel counts as clipped in the long exposure when radiance times long
                        // time reaches 1. For example, radiance .6 at time 2 gives 1.2.
                        Readout($"{radiance.Count(v => v * m.LongTime >= 1)} clipped long-exposure pixels · {selected.Count(x => x.recovered)} recovered from short · {selected.Count(x => !x.value.HasValue)} missing after selection");
                        // Missing selections give a null difference and are filtered out, so the
                        // RMS covers recovered values only.
                        if (level == "advanced") Readout($"Known-truth RMS over recovered pixels {Math.Sqrt(radiance.Zip(selected, (v, r) => r.value - v).Where(x => x.HasValue).Select(x => x!.Value).Average(x => x * x)):F8}; missing pixels excluded.");
                    };
                    break;
                }
                case "grid-resampling":
                {
                    var m = new GridModel();
                    // Choice index maps to output counts by position; the default index 1 gives
                    // 16.
                    Choice("Output values", ["8", "16", "32", "64"], 1, v => m.Count = new[] { 8, 16, 32, 64 }[v]);
                    Choice("Toy method", ["Nearest sample", "Linear interpolation", "Integer block average"], 1, v => m.Method = v);
                    draw = () => {
                        // A null output stops the draw after the explanatory readout.
                        var outputValues = m.Output;
                        if (outputValues is null) { Readout("Integer block averaging only supports equal whole input blocks. Choose 8, 16 or 32 output values, another method, or Reset lab. It cannot create a 64-value grid by averaging 32 samples."); return; }
                        // The continuous truth is sampled at 641 points from 0 to 32 in steps of
                        // 0.05, so it looks smooth next to the 32 input points.
                        var truthX = Enumerable.Range(0, 641).Select(i => i / 20.0).ToArray();
                        // Input samples sit at i + .5, and output values at the centres of equal
                        // spans, (i + .5) × 32 / Count. With Count 8, that gives 2, 6, 10 and so
                        // on.
                        output.Children.Add(PlotB.Chart("Synthetic continuous truth, fixed input samples and output values",
                            [new PlotLine("Invented truth", truthX, truthX.Select(GridModel.Truth).ToArray(), Colors.Gray, Identity: true),
                            new PlotLine("Input point samples", Enumerable.Range(0, 32).Select(i => i + .5).ToArray(), GridModel.Input, Colors.DodgerBlue, Markers: true),
                            new PlotLine("Output values", Enumerable.Range(0, m.Count).Select(i => (i + .5) * 32 / m.Count).ToArray(), outputValues, Colors.Orange, Step: true)], 0, 32, 0, 1));
                        // This name array must stay in the same order as the "Toy method"
                        // options.
                        Readout($"32 fixed input measurements → {m.Count} output values · {new[] { "Nearest sample", "Linear interpolation", "Integer block average" }[m.Method]}");
                        // The means show whether the method keeps the overall level. The closure
                        // and the case end on this line.
                        if (level == "advanced") Readout($"Input sample mean {GridModel.Input.Average():F6} · output sample mean {outputValues.Average():F6}"); }; break;
                }
                case "pixel-permutation":
                {
                    var m = new PermutationModel();
                    // The operation index is also read at the destination readout, where indices 4
                    // and 5 (the mirrors) are treated as reversing handedness.
                    Choice("Grid operation", ["Original arrangement", "Quarter turn clockwise", "Quarter turn counter-clockwise", "Half turn", "Mirror left to right", "Mirror top to bottom"], 0, v => m.Operation = v);
                    // Integer mode over 0…23 covers the 24 input samples.
                    Slider("Highlighted sample", 0, 0, 23, v => m.Selected = (int)v, true);
                    draw = () => {
                        // Local helper that draws sample identities into a UniformGrid, which
                        // fills cells row by row in the order of values. Cell shade depends on
                        // index % 6, so samples from the same input column share a shade wherever
                        // they move. For example, index 7 gets alpha 20 + 1 × 9 = 29.
                        Control Grid(string title, int[] values, int width)
                        {
                            var g = new UniformGrid { Columns = width };
                            foreach (var index in values)
                            {
                                var text = UI.Text(index.ToString("D2"), 12, true); text.HorizontalAlignment = HorizontalAlignment.Center; text.VerticalAlignment = VerticalAlignment.Center;
                                // Only the highlighted sample gets a visible border, 3 units
                                // thick.
                                var cell = new Border { Child = text, Width = 34, Height = 30, Margin = new Thickness(1), Background = new SolidColorBrush(Color.FromArgb((byte)(20 + index % 6 * 9), 50, 130, 230)), BorderThickness = new Thickness(index == m.Selected ? 3 : 0), BorderBrush = Brushes.DodgerBlue };
                                // The accessible name repeats the panel title, the sample number
                                // and the highlight, so the grid can be read without colour.
                                AutomationProperties.SetName(cell, $"{title}, sample {index}{(index == m.Selected ? ", highlighted" : "")}"); g.Children.Add(cell);
                            }
                            return UI.Stack(UI.Text(title, 13, true), g);
                        }
                        // The input grid is always 6 × 4 with indices 0…23 in order. The output
                        // grid uses the model's width, which changes for quarter turns.
                        output.Children.Add(LabBUI.Gallery(Grid("Input · 6 × 4", Enumerable.Range(0, 24).ToArray(), 6),
                            Grid($"Output · {m.Width} × {m.Height}", m.Output, m.Width)));
                        var destination = m.Destination(m.Selected);
                        // Input coordinates come from the 6-wide row-major layout. For example,
                        // sample 14 is at column 14 % 6 = 2, row 14 / 6 = 2.
                        Readout($"Sample {m.Selected}: input ({m.Selected % 6}, {m.Selected / 6}) → output ({destination.X}, {destination.Y}). Output {m.Width} × {m.Height}. {(m.Operation is 4 or 5 ? "Handedness reverses." : "Handedness is preserved.")} All 24 sample identities remain present.");
                    };
                    break;
                }
                case "sampling":
                {
                    var m = new SamplingModel();
                    Check("Use four distinct subpixel offsets", false, v => m.Dither = v);
                    // Choice index maps to grid factors 1, 2 and 4 by position; the default index
                    // 1 gives 2×.
                    Choice("Output grid factor", ["1×", "2×", "4×"], 1, v => m.Scale = new[] { 1, 2, 4 }[v]);
                    Slider("Toy footprint width in input-pixel units", .7, .15, 1, v => m.Footprint = v);
                    draw = () => {
                        // Bins with a null Y are the uncovered ones counted in the readout.
                        var bins = m.Bins; var samples = m.Samples;
                        output.Children.Add(new SamplingPlotB(bins));
                        // The offset text is chosen here from Dither alone and only describes the
                        // setting; it is not read back from the model.
                        Readout($"{bins.Count(x => !x.Y.HasValue)} uncovered bins / {bins.Length} · {samples.Length} measurements from four exposures · offsets {string.Join(", ", m.Dither ? new[] { "0", "0.25", "0.5", "0.75" } : new[] { "0", "0", "0", "0" })}");
                    };
                    break;
                }
                case "neighborhood-detail":
                {
                    // Plain locals instead of a model object. The slider setters and the draw
                    // closure capture them, and a Reset rebuild redeclares them at these defaults.
                    double sigma = 2, gain = 1, variation = .02;
                    Slider("Toy blur width", sigma, .5, 4, v => sigma = v); Slider("Toy detail gain", gain, 0, 3, v => gain = v);
                    Slider("Artificial variation amplitude", variation, 0, .04, v => variation = v);
                    draw = () => {
                        // The scene and perturbation are regenerated on every draw. Only variation
                        // scales the perturbation added in the next step.
                        var input = NeighbourhoodModel.Scene(96, 64); var perturbation = NeighbourhoodModel.Perturbation(input.Length);
                        var samples = input.Zip(perturbation, (x, y) => x + variation * y).ToArray();
                        var blurred = NeighbourhoodModel.Blur(samples, 96, 64, sigma);
                        var sharpened = NeighbourhoodModel.Enhance(samples, blurred, gain);
                        // The signed difference is shown as .5 + d / 2, so a difference of zero is
                        // mid grey, −1 maps to 0 and +1 maps to 1.
                        output.Children.Add(LabBUI.Gallery(LabBUI.Grey("Original synthetic samples", samples, 96, 64), LabBUI.Grey("Blurred samples", blurred, 96, 64),
                            LabBUI.Grey("Signed difference · grey is zero", samples.Zip(blurred, (x, y) => .5 + (x - y) / 2).ToArray(), 96, 64),
                            LabBUI.Grey("Raw sharpened · display clips", sharpened, 96, 64)));
                        Readout($"Raw sharpened range {sharpened.Min():F5} … {sharpened.Max():F5} · {sharpened.Count(x => x < 0)} below zero · {sharpened.Count(x => x > 1)} above one");
                        var kernel = NeighbourhoodModel.Kernel(sigma);
                        var kernelPanel = UI.Stack(); kernelPanel.Children.Add(UI.Text("Finite Gaussian weights", 13, true)); kernelPanel.Children.Add(new KernelPlotB(kernel)); kernelPanel.Children.Add(UI.Text("Horizontal axis: −12…12 toy pixels · Vertical axis: coefficient 0…1. Finite support is ±ceil(3 × Toy blur width); sum is one. The same weights act horizontally and vertically.", 11));
                        // Slices row 28 of the 96-wide images, elements 2688 to 2783, from all
                        // three images for the horizontal cut.
                        var rows = new[] { samples, blurred, sharpened }.Select(a => a[(28 * 96)..(29 * 96)]).ToArray();
                        // The y range is at least −0.05…1.1 and widens to include any overshoot or
                        // undershoot in the three rows.
                        var low = Math.Min(-.05, rows.SelectMany(x => x).Min()); var high = Math.Max(1.1, rows.SelectMany(x => x).Max());
                        kernelPanel.Children.Add(PlotB.Chart("A horizontal cut through the first star", rows.Select((a, i) => new PlotLine(new[] { "Original", "Blurred", "Raw sharpened" }[i], Enumerable.Range(0, 96).Select(x => (double)x).ToArray(), a, new[] { Colors.DodgerBlue, Colors.Orange, Colors.Purple }[i])).ToArray(), 0, 95, low, high));
                        if (level == "advanced")
                        {
                            // Repeats the blur and enhance steps on the unperturbed input, so the
                            // readout can compare the injected variation before sharpening with
                            // what survives after it.
                            var sharpenedInput = NeighbourhoodModel.Enhance(input, NeighbourhoodModel.Blur(input, 96, 64, sigma), gain);
                            Readout($"Injected-difference RMS {MathB.RMS(samples, input):F6} → {MathB.RMS(sharpened, sharpenedInput):F6}");
                        }
                        output.Children.Add(new Expander { Header = "See the kernel and star profile", Content = kernelPanel, IsExpanded = level == "advanced" });
                    };
                    break;
                }
                case "threshold-selection":
                {
                    // Plain captured locals like the neighbourhood lab; Reset restores these
                    // defaults by rebuilding.
                    double threshold = .2; var rgb = false; var soft = true;
                    Slider("Toy threshold", threshold, 0, 1, v => threshold = v); Check("Use invented RGB values", false, v => rgb = v);
                    Check("Show an original soft transition", true, v => soft = v);
                    draw = () => {
                        var input = NeighbourhoodModel.Scene(96, 64); var perturbation = NeighbourhoodModel.Perturbation(input.Length);
                        // Each raw value is passed through MathB.Unit. In RGB mode the three
                        // channels are scaled by 1.15, .85 and .6 before Unit, so one sample can
                        // pass the threshold in some channels and not others.
                        var source = input.Zip(perturbation, (x, y) => { var raw = MathB.Unit(x + .012 * y); return rgb ? new Pixel(MathB.Unit(1.15 * raw), MathB.Unit(.85 * raw), MathB.Unit(.6 * raw)) : MathB.Grey(raw); }).ToArray();
                        // Values equal to the threshold become 1. The boundary readout below
                        // depends on this strict less-than test.
                        var binary = source.Select(p => p.Map(x => x < threshold ? 0.0 : 1.0)).ToArray();
                        // The binary raster gets an extra true argument that the other panels do
                        // not.
                        var panels = new List<Control> { LabBUI.Raster("Original synthetic values", source, 96, 64), LabBUI.Raster("Binary selection · zero or one", binary, 96, 64, true) };
                        // A linear ramp .12 wide centred on the threshold. For example, with
                        // threshold .2, x = .14 gives 0, x = .2 gives .5 and x = .26 gives 1, with
                        // clamping outside that span.
                        if (soft) panels.Add(LabBUI.Raster("Original soft ramp · a different operation", source.Select(p => p.Map(x => Math.Clamp((x - threshold + .06) / .12, 0, 1))).ToArray(), 96, 64));
                        output.Children.Add(LabBUI.Gallery(panels.ToArray()));
                        // Counts compare components exactly to 1, which the binary map produces
                        // directly.
                        Readout(rgb ? $"White components: R {binary.Count(p => p.R == 1)}, G {binary.Count(p => p.G == 1)}, B {binary.Count(p => p.B == 1)} of {binary.Length} pixels each" : $"{binary.Count(p => p.R == 1)} white samples of {binary.Length} · all remaining samples are zero");
                        // This boundary line is fixed text built from the threshold value; it does
                        // not probe any pixel.
                        Readout($"Boundary probe: sample {threshold:F3} equals the threshold → white (1).");
                        Readout(rgb ? "The same threshold is compared separately with red, green and blue. It can produce coloured binary pixels; it does not turn the image into a grayscale mask." : "Binary output keeps membership and loses the differences between selected intensities. The soft ramp retains transition values and can be useful when a gradual mask boundary is the actual goal.");
                    };
                    break;
                }
            }
            // Added after the kind's own controls, so Reset is always the last control. It
            // rebuilds the whole lab into the same host.
            controls.Children.Add(UI.Button("Reset lab", () => host.Content = Build()));
            // The first draw runs here, after every control and the draw closure are in place.
            Draw();
            // Commentary indices shown after the lab at every level. Kinds not listed use entry 1.
            // Indices past the end of the commentary array are skipped below, so a short array
            // only drops paragraphs.
            int[] available = kind switch { "affine-fit" => [2], "background-comparison" => new[]{6}, "stretching-comparison" => [2,7], "exposure-recovery" => [1,3], "grid-resampling" => [1,2,4], "pixel-permutation" => [2], "neighborhood-detail" => [1,2], "threshold-selection" => [1,6], "psf-profiles" => [1,3], _ => new[] { 1 } };
            // Indices shown only at the advanced level, in addition to those above; kinds not
            // listed use entry 2.
            int[] extra = kind switch { "affine-fit" => [3], "background-comparison" => new[]{2}, "stretching-comparison" => new[]{9}, "exposure-recovery" => [2], "grid-resampling" => [3], "pixel-permutation" => [1], "neighborhood-detail" => [3], "threshold-selection" => [4,5], _ => new[]{2} };
            foreach (var index in available) if (index < commentary.Length) root.Children.Add(ArticleRenderer.Label(commentary[index], 12));
            // Advanced extras follow the regular trailing paragraphs and are bounds-checked the
            // same way.
            if (level == "advanced") foreach (var index in extra) if (index < commentary.Length) root.Children.Add(ArticleRenderer.Label(commentary[index], 12));
            return root;
        }
    }
    /// <summary>
    /// Counts pixels into 64 bins by mean intensity passed through MathB.Unit, then log-compresses
    /// the counts. Math.Min keeps a scaled value of 64 in the last bin. For example, I = .5 goes to
    /// bin 32, and I = 1 goes to bin 63.
    /// </summary>
    internal static double[] Histogram(Pixel[] values)
    {
        var bins = new double[64];
        foreach (var pixel in values) bins[Math.Min(63, (int)(MathB.Unit(pixel.I) * 64))]++;
        // Storing log(1 + count) keeps empty bins at zero and stops a few crowded bins from
        // flattening the rest. For example, 99 pixels become ln 100 ≈ 4.6.
        return bins.Select(x => Math.Log(1 + x)).ToArray();
    }
}
