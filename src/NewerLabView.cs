/*
 * Builds the interactive panel for one lab from its spec: one input row per control, action
 * buttons, an optional step guide, and areas for images, a before/after comparison, metrics and
 * charts. Every input reads and writes a LabParameters object that is kept per lab ID in a static
 * dictionary, and each change calls Refresh. Refresh copies the parameters, waits briefly, runs
 * the spec's Compute on a worker thread, and renders the result only if no newer Refresh has
 * started since. SyncControls pushes parameter values back into the inputs with the resetting flag
 * set, so their handlers neither write back nor recompute.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Atlas.Windows;

/// <summary>The interactive view of one lab: its controls, images, charts and metrics, built from its spec.</summary>
public sealed class NewerLabView : StackPanel
{
    /// <summary>
    /// Entries outlive any one view, so reopening a lab keeps its values; ResetSession drops an
    /// entry so the next view built for that lab starts from defaults.
    /// </summary>
    private static readonly Dictionary<string, LabParameters> Sessions = new();
    private readonly NewerLabSpec spec;
    private readonly string level;
    /// <summary>
    /// The same object as this lab's Sessions entry; "Reset lab" replaces both together so they
    /// stay in step.
    /// </summary>
    private LabParameters p;
    private readonly WrapPanel images;
    private readonly StackPanel metrics;
    private readonly StackPanel charts;
    private readonly StackPanel guide;
    private readonly StackPanel comparison;
    private readonly TextBlock status;
    /// <summary>
    /// Only controls shown at this level are registered here, so lookups by key must tolerate
    /// absent entries.
    /// </summary>
    private readonly Dictionary<string, Control> controls = new();
    private readonly Dictionary<string, StackPanel> controlRows = new();
    /// <summary>
    /// Incremented by every Refresh; a computation whose captured token no longer matches is
    /// discarded, so only the newest request renders.
    /// </summary>
    private int generation;
    /// <summary>
    /// True only while SyncControls writes values into inputs, so the change handlers ignore those
    /// programmatic changes.
    /// </summary>
    private bool resetting;
    private LabResult? result;
    private DispatcherTimer? timer;
    public static void ResetSession(string labID) => Sessions.Remove(labID);
    public bool IsComputing { get; private set; }
    public LabResult? LastResult => result;
    public string? Failure { get; private set; }

    public NewerLabView(NewerLabSpec spec, string level)
    {
        this.spec = spec; this.level = level; Spacing = 12;
        // The session is shared by both levels, so a value changed at one level shows at the other.
        if (!Sessions.TryGetValue(spec.ID, out p!)) Sessions[spec.ID] = p = NewerLabs.Defaults(spec);
        images = new WrapPanel { Orientation = Orientation.Horizontal };
        metrics = new StackPanel { Spacing = 10 }; charts = new StackPanel { Spacing = 6 }; guide = new StackPanel { Spacing = 8 }; comparison = new StackPanel { Spacing = 6 };
        status = AtlasLabs.Text("", 11);
        Children.Add(AtlasLabs.Text(spec.Title, 17));
        // Introductions hold a beginner entry, then an advanced one.
        if (NewerLessonText.TrackIntroductions.TryGetValue(spec.ID, out var intro)) Children.Add(AtlasLabs.Text(intro[level == "advanced" ? 1 : 0], 13));
        // Advanced controls are hidden at the beginner level, but their session values still feed Compute.
        foreach (var c in spec.Controls.Where(c => level == "advanced" || !c.Advanced)) AddControl(c);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each action writes the session, then syncs the controls without feedback and recomputes once.
        void Add(string label, Action change) { var b = AtlasLabs.Button(label, () => { change(); SyncControls(); Refresh(); }); b.Margin = new Thickness(0, 0, 8, 8); actions.Children.Add(b); }
        // RefreshGuide is called because the guided step also returns to its default, and neither
        // SyncControls nor Refresh rebuilds the guide.
        Add("Reset lab", () => { Sessions[spec.ID] = p = NewerLabs.Defaults(spec); RefreshGuide(); });
        if (spec.ID == "masked-progression")
        {
            // Stage s of n is the fraction s/n; the engine rounds the fraction back to the same stage.
            int Stage() => (int)Math.Round(p.V("stageFraction") * p.I("iterations"), MidpointRounding.AwayFromZero);
            Add("Initial", () => p["stageFraction"] = 0);
            // Example: with 4 iterations and stageFraction 0.5, Stage() is 2, so Previous gives
            // 1/4 = 0.25; the double cast avoids integer division, and the clamps keep the
            // fraction within 0 to 1.
            Add("Previous stage", () => p["stageFraction"] = Math.Max(0, Stage() - 1) / (double)p.I("iterations"));
            Add("Next stage", () => p["stageFraction"] = Math.Min(p.I("iterations"), Stage() + 1) / (double)p.I("iterations"));
            Add("Final", () => p["stageFraction"] = 1);
        }
        // The engine shifts red by (1.2, −0.6) with gain 0.85 and blue by (−0.9, 0.8) with gain 1.12.
        if (spec.ID == "channel-offset-gain")
            Add("Apply known inverse example", () => { p["redX"] = -1.2; p["redY"] = .6; p["redGain"] = 1 / .85; p["blueX"] = .9; p["blueY"] = -.8; p["blueGain"] = 1 / 1.12; });
        if (spec.ID == "comet-reference-frames")
        {
            // The frame count is the selectedFrame maximum plus one; with a maximum of 7 there are
            // 8 frames and each tick wraps frame 7 back to 0.
            int frames = (int)spec.Controls.First(c => c.Key == "selectedFrame").Maximum + 1;
            // A second press stops the sequence; leaving the visual tree stops it too.
            var play = AtlasLabs.Button("Play sequence", () =>
            {
                if (timer is { IsEnabled: true }) { timer.Stop(); return; }
                // The timer is created on the first press and reused afterwards; each tick
                // advances the frame, updates the inputs and recomputes.
                if (timer is null) { timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(.6) }; timer.Tick += (_, _) => { p["selectedFrame"] = (p.I("selectedFrame") + 1) % frames; SyncControls(); Refresh(); }; }
                timer.Start();
            });
            play.Margin = new Thickness(0, 0, 8, 8); actions.Children.Add(play);
            DetachedFromVisualTree += (_, _) => timer?.Stop();
        }
        Children.Add(actions);
        Children.Add(status); Children.Add(images); Children.Add(comparison); Children.Add(metrics); Children.Add(charts);
        // The guide is filled by RefreshGuide at both levels but is only placed in the panel at
        // the beginner level.
        if (level == "beginner") Children.Add(guide);
        foreach (var paragraph in NewerLessonText.Prose[spec.ID]) Children.Add(AtlasLabs.Text(paragraph, 12));
        RefreshGuide();
        Refresh();
    }

    /// <summary>
    /// Chooses the input kind in order: choices give a ComboBox, toggles a CheckBox, integers a
    /// NumericUpDown, and everything else a Slider. Each handler writes the session and recomputes
    /// unless resetting is set. The choice and toggle handlers also rerun UpdateVisibility, because
    /// those values decide which other rows are shown. Rows are appended straight to this panel, so
    /// they appear in spec order.
    /// </summary>
    private void AddControl(LabControlSpec c)
    {
        var row = new StackPanel { Spacing = 4, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        Control input;
        if (c.Choices is not null)
        {
            row.Orientation = Orientation.Horizontal;
            row.Spacing = 10;
            row.Children.Add(new TextBlock { Text = c.Label, FontSize = 12, Width = 210, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            var combo = new ComboBox { ItemsSource = c.Choices, SelectedIndex = p.I(c.Key), MinWidth = 210, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };
            combo.SelectionChanged += (_, _) =>
            {
                // SelectedIndex is -1 when the selection is cleared, and that case leaves the
                // session untouched.
                if (!resetting && combo.SelectedIndex >= 0)
                {
                    p[c.Key] = combo.SelectedIndex;
                    UpdateVisibility();
                    Refresh();
                }
            };
            input = combo;
        }
        else if (c.Toggle)
        {
            var check = new CheckBox { Content = c.Label, IsChecked = p.B(c.Key) };
            // Toggles are stored as 1 or 0; an unset (null) check state counts as 0.
            check.IsCheckedChanged += (_, _) => { if (!resetting) { p[c.Key] = check.IsChecked == true ? 1 : 0; UpdateVisibility(); Refresh(); } };
            input = check;
        }
        else
        {
            var label = AtlasLabs.Text(c.Label + ": " + p.V(c.Key).ToString("G6", CultureInfo.InvariantCulture), 12);
            row.Children.Add(label);
            if (c.Integer)
            {
                // The stepper shows its own number, so the label drops the value suffix that
                // sliders keep.
                label.Text = c.Label;
                var stepper = new NumericUpDown { Minimum = (decimal)c.Minimum, Maximum = (decimal)c.Maximum, Increment = 1, Value = (decimal)p.V(c.Key), FormatString = "0", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 120 };
                // Value is null while the field is empty, and that case is ignored.
                stepper.ValueChanged += (_, _) => { if (!resetting && stepper.Value is decimal v) { p[c.Key] = (double)v; Refresh(); } };
                input = stepper;
            }
            else
            {
                // Keyboard steps are 1% and 10% of the range; a range of 0 to 2 gives steps of
                // 0.02 and 0.2.
                var slider = new Slider { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Stretch, Minimum = c.Minimum, Maximum = c.Maximum, Value = p.V(c.Key), SmallChange = (c.Maximum - c.Minimum) / 100, LargeChange = (c.Maximum - c.Minimum) / 10 };
                LabLayout.SliderTrack(slider, this);
                // The label updates even while resetting, so synced values are displayed; only the
                // session write and the recompute are suppressed.
                slider.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) { label.Text = c.Label + ": " + slider.Value.ToString("G6", CultureInfo.InvariantCulture); if (!resetting) { p[c.Key] = slider.Value; Refresh(); } } };
                input = slider;
            }
        }
        AutomationProperties.SetName(input, c.Label);
        AutomationProperties.SetAutomationId(input, "lab." + spec.ID + "." + c.Key);
        row.Children.Add(input);
        if (c.Choices is not null)
            SizeChanged += (_, _) => { bool stacked = Bounds.Width < 530; row.Orientation = stacked ? Orientation.Vertical : Orientation.Horizontal; ((TextBlock)row.Children[0]).Width = stacked ? double.NaN : 210; };
        controlRows[c.Key] = row;
        controls[c.Key] = input;
        Children.Add(row);
        // This runs after each row is added, and UpdateVisibility guards its lookups, so rows that
        // don't exist yet are simply skipped.
        UpdateVisibility();
    }

    /// <summary>
    /// Shows only the red or the blue offset and gain rows according to "selected", shows only the
    /// gain row whose index equals "selected", and enables the CFA-site match only when the CFA
    /// scene is on.
    /// </summary>
    private void UpdateVisibility()
    {
        if (spec.ID == "channel-offset-gain")
            foreach (var pair in controlRows)
                if (pair.Key is "redX" or "redY" or "redGain" or "blueX" or "blueY" or "blueGain")
                    pair.Value.IsVisible = pair.Key.StartsWith(p.I("selected") == 0 ? "red" : "blue");
        if (spec.ID == "mmt-median-scales")
            for (int i = 0; i < 4; i++)
                if (controlRows.TryGetValue("gain" + i, out var rowControl))
                    rowControl.IsVisible = p.I("selected") == i;
        if (controls.TryGetValue("matchCFASite", out var c))
            c.IsEnabled = p.B("cfaScene");
    }

    /// <summary>
    /// The handlers skip UpdateVisibility while resetting is set, so it runs once after all values
    /// are written.
    /// </summary>
    private void SyncControls()
    {
        resetting = true;
        foreach (var (key, control) in controls)
            switch (control)
            {
                case Slider slider:
                    slider.Value = p.V(key);
                    break;
                case ComboBox combo:
                    combo.SelectedIndex = p.I(key);
                    break;
                case CheckBox check:
                    check.IsChecked = p.B(key);
                    break;
                case NumericUpDown numeric:
                    numeric.Value = (decimal)p.V(key);
                    break;
            }
        resetting = false;
        UpdateVisibility();
    }

    /// <summary>
    /// The guide is rebuilt from scratch on each call. The step is clamped, so 5 steps with
    /// guidedStep 9 show "Step 5 of 5". The buttons change only the guide and never trigger
    /// Compute.
    /// </summary>
    private void RefreshGuide()
    {
        guide.Children.Clear();
        var steps = NewerLessonText.Steps[spec.ID];
        if (steps.Length == 0) return;
        int step = Math.Clamp(p.I("guidedStep"), 0, steps.Length - 1);
        guide.Children.Add(AtlasLabs.Text($"Step {step + 1} of {steps.Length}", 14));
        guide.Children.Add(AtlasLabs.Text(steps[step], 13));
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var previous = AtlasLabs.Button("Previous step", () => { p["guidedStep"] = Math.Max(0, step - 1); RefreshGuide(); });
        var next = AtlasLabs.Button("Next step", () => { p["guidedStep"] = Math.Min(steps.Length - 1, p.I("guidedStep") + 1); RefreshGuide(); });
        previous.IsEnabled = step > 0; next.IsEnabled = step < steps.Length - 1;
        nav.Children.Add(previous); nav.Children.Add(next); guide.Children.Add(nav);
    }

    /// <summary>
    /// Awaits resume on the UI thread, so the result, status and panels are updated there. A
    /// superseded call returns without clearing IsComputing; the newest call clears it.
    /// </summary>
    private async void Refresh()
    {
        int token = ++generation;
        IsComputing = true;
        Failure = null;
        status.Text = "Updating… previews retain the last completed calculation.";
        // Compute works on a copy, so values the user changes during the computation cannot alter
        // a run that is already in progress.
        var snapshot = new LabParameters();
        foreach (var item in p) snapshot[item.Key] = item.Value;
        try
        {
            // A short pause coalesces continuous slider movement into final computation.
            await Task.Delay(25);
            // Any newer Refresh during the pause makes this one drop out before computing.
            if (token != generation) return;
            var computed = await Task.Run(() => spec.Compute(snapshot));
            if (token != generation) return;
            result = computed;
            IsComputing = false;
            // Lists visible slider and stepper values from the snapshot, for example "Completed ·
            // Radius 3 · Gain 1.5"; choices and toggles are left out.
            status.Text = "Completed · " + string.Join(" · ", spec.Controls.Where(c => c.Choices is null && !c.Toggle && controlRows.TryGetValue(c.Key, out var r) && r.IsVisible).Select(c => c.Label + " " + snapshot.V(c.Key).ToString("G4", CultureInfo.InvariantCulture)));
            RenderResult();
        }
        catch (Exception exception)
        {
            // On failure the previous result is kept in LastResult while the panels are emptied.
            if (token != generation) return;
            IsComputing = false;
            Failure = exception.Message;
            status.Text = exception.Message;
            images.Children.Clear();
            metrics.Children.Clear();
            comparison.Children.Clear();
            charts.Children.Clear();
        }
    }

    /// <summary>
    /// Maps each lab to the result images it shows and their order; the indices assume the engine's
    /// image order. "display" selects a view. For cosmetic defects, display 0 shows images 0 and 1.
    /// For LRGB, display 3 shows image 2. For spatial scales, display 2 shows image 1. For the
    /// local fit, the fallback correction of 2 shows image 3, clamped to the last image.
    /// </summary>
    private IEnumerable<NewerRaster> VisibleImages(LabResult r)
    {
        var all = r.Images;
        int d = p.I("display");
        return spec.ID switch
        {
            "fourier-pair" => all,
            "channel-offset-gain" => new[] { all[0], all[1], all[3] }.Concat(level == "advanced" ? new[] { all[2] } : Array.Empty<NewerRaster>()),
            "debayer-cfa" => new[] { all[4], all[3] },
            "cosmetic-defects" => new[] { all[0], all[new[] { 1, 0, 2, 3 }[d]] }.Concat(p.B("showMask") ? new[] { all[3] } : Array.Empty<NewerRaster>()),
            "lrgb-luminance" => d == 0 ? all.Take(3) : new[] { all[new[] { 0, 1, 0, 2, 3 }[d]] },
            "masked-progression" => level == "advanced" ? all : all.Take(2),
            "mas-spatial-scales" => (d == 0 ? all.Take(3) : new[] { all[d - 1] }).Concat(level == "advanced" ? all.Skip(3) : Array.Empty<NewerRaster>()),
            "mmt-median-scales" => new[] { all[0], all[1], all[new[] { 2, 3, 4 }[d]] },
            "local-spatial-fit" => new[] { all[0], all[1], all[Math.Min(all.Count - 1, p.I("correction", 2) + 1)] }.Concat(level == "advanced" ? new[] { all[^1] } : Array.Empty<NewerRaster>()),
            "comet-reference-frames" => new[] { all[0], all[1] }.Concat(p.B("showStack", true) ? new[] { all[2] } : Array.Empty<NewerRaster>()).Concat(level == "advanced" ? new[] { all[3] } : Array.Empty<NewerRaster>()),
            "restoration-psf" => new[] { all[0], all[1], all[d + 2] },
            "noise-detail-tradeoff" => new[] { all[3], all[0], all[1], all[2] },
            "star-layer-separation" => all,
            "protected-denoise-blend" => new[] { all[0], all[p.B("showDifference") ? 5 : 2] }.Concat(level == "advanced" ? new[] { all[6], all[1], all[4], all[5] } : Array.Empty<NewerRaster>()),
            _ => all
        };
    }

    /// <summary>
    /// Rebuilds images, metrics and charts from the current result, then the comparison; if there
    /// is no result yet, the panels are left as they are.
    /// </summary>
    private void RenderResult()
    {
        if (result is null) return;
        images.Children.Clear();
        metrics.Children.Clear();
        charts.Children.Clear();
        foreach (var image in VisibleImages(result))
        {
            var panel = new StackPanel { Spacing = 5, Margin = new Avalonia.Thickness(0, 0, 12, 10), Width = 220 };
            var title = AtlasLabs.Text(image.Title, 12);
            title.FontWeight = FontWeight.SemiBold;
            title.MinHeight = 32;
            panel.Children.Add(title);
            // Pixel-grid images get a larger 260-pixel view.
            var view = new NewerRasterView(image, image.Title.StartsWith("Pixel grid") ? 260 : 220);
            if (spec.ID == "debayer-cfa" && image.Title.StartsWith("Pixel grid"))
            {
                var viewport = result.Arrays["viewport"];
                // The viewport gives the grid's top-left position in the full image, so full-image
                // coordinates are converted to grid cells by subtracting it, and clicks are
                // converted back by adding it.
                int vx = (int)viewport[0], vy = (int)viewport[1];
                panel.Width = 260;
                view.PixelGrid = true;
                // The channel index for each position picks a letter from "RGB".
                if (p.B("showFilters", true)) view.FilterLetter = (x, y) => "RGB"[DebayerEngine.Channel(p.I("sensorPattern"), vx + x, vy + y)].ToString();
                view.Selected = (p.I("selectedX") - vx, p.I("selectedY") - vy);
                // Contributors arrive as triples; only the first two values (x and y) are used,
                // and cells that fall outside the grid are dropped.
                view.Contributors = result.Arrays["contributors"].Chunk(3).Select(c => ((int)c[0] - vx, (int)c[1] - vy)).Where(c => c.Item1 >= 0 && c.Item1 < image.Width && c.Item2 >= 0 && c.Item2 < image.Height).ToArray();
                view.SelectPixel = (x, y) => { p["selectedX"] = vx + x; p["selectedY"] = vy + y; SyncControls(); Refresh(); };
            }
            panel.Children.Add(view);
            if (image.Detail.Length > 0) panel.Children.Add(AtlasLabs.Text(image.Detail, 11));
            images.Children.Add(panel);
        }
        var metricPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var item in result.Metrics)
            metricPanel.Children.Add(new Border { Width = 215, Padding = new Avalonia.Thickness(0, 0, 12, 6), Child = AtlasLabs.Text(item.Key + ": " + item.Value.ToString("G7", CultureInfo.InvariantCulture), 12) });
        metrics.Children.Add(metricPanel);
        if (result.Feedback.Length > 0) metrics.Children.Add(AtlasLabs.Text(result.Feedback, 13));
        // Charts share one plot when they have the same length, the same scatter flag and the same
        // title category. Only "profile" is matched case-insensitively. A title with no keyword is
        // its own category, so for example two 256-sample line charts whose titles contain
        // "histogram" are drawn together.
        foreach (var group in result.Charts.GroupBy(c => (c.Values.Length, c.Scatter, c.Title.Contains("profile", StringComparison.OrdinalIgnoreCase) ? "profile" : c.Title.Contains("kernel") ? "kernel" : c.Title.Contains("transfer") ? "transfer" : c.Title.Contains("histogram") ? "histogram" : c.Title.Contains("luminance") ? "luminance" : c.Title.Contains("row 36") ? "row36" : c.Title)))
        {
            var plot = new NewerChart(group.ToArray());
            // Each title is prefixed with the plot's legend marker for its position in the group.
            charts.Children.Add(AtlasLabs.Text(string.Join(" · ", group.Select((c, i) => plot.Legend(i) + c.Title)), 12));
            charts.Children.Add(plot);
            charts.Children.Add(AtlasLabs.Text($"Vertical range {plot.Minimum:G5} to {plot.Maximum:G5} · horizontal samples in order unless specified", 11));
        }
        RenderComparison();
    }

    /// <summary>
    /// Draws the overlaid image on top of the underlying one, clipped to the left "reveal" fraction
    /// of the 360-pixel width; the default of 0.5 shows 180 pixels of it. Nothing is drawn with
    /// fewer than two images or when their sizes differ.
    /// </summary>
    private void RenderComparison()
    {
        comparison.Children.Clear();
        if (result is null || result.Images.Count < 2) return;
        NewerRaster underlying = result.Images[spec.ID == "restoration-psf" ? 1 : 0];
        NewerRaster overlaid = spec.ID switch
        {
            "lrgb-luminance" => result.Images[2],
            "protected-denoise-blend" => result.Images[2],
            "mmt-median-scales" => result.Images[2],
            "restoration-psf" => result.Images[2],
            "star-layer-separation" => result.Images[3],
            "comet-reference-frames" => result.Images[p.B("showStack", true) ? 2 : 1],
            "local-spatial-fit" => result.Images[Math.Min(result.Images.Count - 1, p.I("correction", 2) + 1)],
            _ => result.Images[1]
        };
        if (underlying.Width != overlaid.Width || underlying.Height != overlaid.Height) return;
        var rightImage = new NewerRasterView(underlying, 360);
        var overlay = new NewerRasterView(overlaid, 360);
        // Height keeps the aspect ratio: a 200×100 image gives 180.
        var canvas = new Grid { Width = 360, Height = 360d * underlying.Height / underlying.Width, HorizontalAlignment = HorizontalAlignment.Left };
        canvas.Children.Add(rightImage); canvas.Children.Add(overlay);
        void Clip(double value) => overlay.Clip = new RectangleGeometry(new Rect(0, 0, 360 * value, canvas.Height));
        Clip(p.V("reveal", .5));
        comparison.Children.Add(AtlasLabs.Text(overlaid.Title + " left · " + underlying.Title + " right", 12));
        comparison.Children.Add(canvas);
        var slider = new Slider { Minimum = 0, Maximum = 1, Value = p.V("reveal", .5), Width = 360, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(slider, "Comparison reveal");
        // Moving the reveal slider only saves the value and re-clips the overlay; it never
        // triggers a recompute.
        slider.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) { p["reveal"] = slider.Value; Clip(slider.Value); } };
        comparison.Children.Add(slider);
    }
}
