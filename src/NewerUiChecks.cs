/*
 * Runs every Lab in NewerLabs.Specs inside a visible host window, once at beginner level and once
 * at advanced level. Each run sets every shown control to its extremes or to each of its choices,
 * presses the scripted action buttons and tries the guide, pixel, playback and reveal
 * interactions. It then checks that Reset brings back the default result arrays and saves two
 * screenshots. Wait polls the view after every change and turns a failure or a missing result into
 * an exception, so each step reads only settled output. A second check mounts article Labs through
 * AtlasLabs to prove that the session state survives a remount and is cleared by ResetSession.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace Atlas.Windows;

/// <summary>In-process visible-host interaction smoke for the complete active Lab catalog.</summary>
public static class NewerUiChecks
{
    /// <summary>
    /// One receipt per Lab and level. ChangedControls holds field keys and "action:" labels,
    /// StateChanges counts the value sets that were followed by a Wait, the flags record which
    /// optional interactions were found, and Screenshot names only the top-of-page image.
    /// </summary>
    public record Receipt(string Lab, string Level, string[] ChangedControls, int StateChanges, bool ResetEquivalent,
        bool GuideStep, bool PixelSelection, bool Playback, bool Reveal, string Screenshot);

    /// <summary>Renders and exercises beginner/advanced active Labs in the supplied visible window.</summary>
    public static async Task<Receipt[]> RunAsync(Window host, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        List<Receipt> receipts = [];
        foreach (NewerLabSpec spec in NewerLabs.Specs.Values)
        {
            // Advanced runs include controls marked Advanced, while beginner runs skip them (see
            // the filter on the field loop).
            foreach (string level in new[] { "beginner", "advanced" })
            {
                NewerLabView view = new(spec, level);
                // Searches the live visual tree at call time, so buttons that appear after earlier
                // changes are still found. It matches by text prefix, taken from a TextBlock's
                // text or otherwise from the content's ToString.
                Button? FindButton(string prefix) => view.GetVisualDescendants().OfType<Button>().FirstOrDefault(b =>
                    (b.Content is TextBlock text ? text.Text : b.Content?.ToString())?.StartsWith(prefix) == true);
                // The scroller lets the two screenshots capture both the top and the bottom of a
                // tall Lab.
                ScrollViewer scroller = new() { Content = view, Padding = new(20) };
                host.Content = scroller;
                await Wait(view);
                // Reset runs first so the baseline is the default result, which the final reset is
                // compared against.
                Button reset = FindButton("Reset") ?? throw new Exception("Reset missing");
                Activate(reset);
                await Wait(view);
                LabResult baseline = view.LastResult ?? throw new Exception("Missing default result");
                int changes = 0;
                List<string> changed = [];
                foreach (LabControlSpec field in spec.Controls.Where(c => level == "advanced" || !c.Advanced))
                {
                    // This snapshot is taken before the prerequisite selections below, and the
                    // target lookup uses it too, so the target control must already be in the tree
                    // at this point.
                    Control[] nodes = view.GetVisualDescendants().OfType<Control>().ToArray();
                    // For channel-offset-gain, the shared ".selected" combo is set to index 1
                    // before any "blue" field and to 0 before any "red" field.
                    if (field.Key.StartsWith("blue") && spec.ID == "channel-offset-gain" &&
                        nodes.FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "lab." + spec.ID + ".selected") is ComboBox selected)
                    {
                        selected.SelectedIndex = 1;
                        await Wait(view);
                    }
                    if (field.Key.StartsWith("red") && spec.ID == "channel-offset-gain" &&
                        nodes.FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "lab." + spec.ID + ".selected") is ComboBox red)
                    {
                        red.SelectedIndex = 0;
                        await Wait(view);
                    }
                    // Matches "gain" followed by exactly one character and uses that digit as the
                    // index, so "gain3" gives '3' - '0' = 3.
                    if (field.Key.StartsWith("gain") && field.Key.Length == 5 &&
                        spec.ID == "mmt-median-scales" && nodes.FirstOrDefault(c =>
                            AutomationProperties.GetAutomationId(c) == "lab." + spec.ID + ".selected") is ComboBox gain)
                    {
                        gain.SelectedIndex = field.Key[4] - '0';
                        await Wait(view);
                    }
                    if (field.Key == "matchCFASite" && nodes.FirstOrDefault(c =>
                            AutomationProperties.GetAutomationId(c) == "lab." + spec.ID + ".cfaScene") is CheckBox cfaScene)
                    {
                        cfaScene.IsChecked = true;
                        await Wait(view);
                    }
                    // Controls are located by the automation id "lab.{spec ID}.{field key}". A
                    // field with no such control stops the whole run.
                    Control control = nodes.FirstOrDefault(c =>
                        AutomationProperties.GetAutomationId(c) == "lab." + spec.ID + "." + field.Key)
                        ?? throw new Exception(spec.ID + " missing " + field.Key);
                    switch (control)
                    {
                        case Slider slider:
                            // Sliders and numeric spinners are driven to Minimum and then to
                            // Maximum, which counts as two changes.
                            foreach (double s in new[] { field.Minimum, field.Maximum })
                            {
                                slider.Value = s;
                                await Wait(view);
                                changes++;
                            }
                            break;
                        case NumericUpDown numeric:
                            foreach (double s in new[] { field.Minimum, field.Maximum })
                            {
                                numeric.Value = (decimal)s;
                                await Wait(view);
                                changes++;
                            }
                            break;
                        case ComboBox combo:
                            // Each choice index is selected in turn. An empty Choices array adds
                            // no changes but still records the key.
                            for (int i = 0; i < field.Choices.Length; i++)
                            {
                                combo.SelectedIndex = i;
                                await Wait(view);
                                changes++;
                            }
                            break;
                        case CheckBox checkbox:
                            // Setting false then true computes both states whatever the starting
                            // value was.
                            checkbox.IsChecked = false;
                            await Wait(view);
                            checkbox.IsChecked = true;
                            await Wait(view);
                            changes += 2;
                            break;
                        default:
                            throw new Exception("Unknown Lab control type");
                    }
                    changed.Add(field.Key);
                    // Resetting after each field makes the next field start from the defaults.
                    Activate(reset);
                    await Wait(view);
                }
                // Only these two Labs have scripted action buttons. Every other Lab presses none.
                string[] actions = spec.ID == "masked-progression"
                    ? ["Initial", "Previous stage", "Next stage", "Final"]
                    : spec.ID == "channel-offset-gain"
                        ? ["Apply known inverse example"]
                        : Array.Empty<string>();
                foreach (string label in actions)
                {
                    Activate(FindButton(label) ?? throw new Exception("Missing action " + label));
                    await Wait(view);
                    changed.Add("action:" + label);
                    changes++;
                }
                Activate(reset);
                await Wait(view);
                bool guide = false, pixel = false, playback = false, reveal = false;
                // guide becomes true once Next step exists, even if no Previous step button is
                // present afterwards.
                if (FindButton("Next step") is Button next)
                {
                    Activate(next);
                    guide = true;
                    if (FindButton("Previous step") is Button previous)
                        Activate(previous);
                }
                // Calls the raster view's SelectPixel callback at (0, 0) and requires the new
                // feedback to contain the text "Pixel (18, 14)".
                if (spec.ID == "debayer-cfa")
                {
                    (view.GetVisualDescendants().OfType<NewerRasterView>()
                        .FirstOrDefault(r => r.SelectPixel != null) ??
                        throw new Exception("Missing selectable pixel grid")).SelectPixel!(0, 0);
                    await Wait(view);
                    pixel = view.LastResult!.Feedback.Contains("Pixel (18, 14)");
                    if (!pixel) throw new Exception("Pixel-grid viewport selection did not update selected sample");
                }
                if (spec.ID == "comet-reference-frames")
                {
                    // The same button starts and then stops playback after about 850 ms. The frame
                    // spinner whose id ends in "selectedFrame" must then be above zero, and a null
                    // value also fails.
                    Button play = FindButton("Play sequence") ?? throw new Exception("Missing playback");
                    Activate(play);
                    await Task.Delay(850);
                    Activate(play);
                    await Wait(view);
                    NumericUpDown position = view.GetVisualDescendants().OfType<NumericUpDown>()
                        .First(n => (AutomationProperties.GetAutomationId(n) ?? "").EndsWith("selectedFrame"));
                    decimal? value = position.Value;
                    playback = value > 0;
                    if (!playback) throw new Exception("Playback did not advance");
                }
                // The reveal slider is found by its automation name. It is moved without a Wait,
                // so reveal records only that the slider exists and accepted values.
                if (view.GetVisualDescendants().OfType<Slider>()
                    .FirstOrDefault(s => AutomationProperties.GetName(s) == "Comparison reveal") is Slider revealSlider)
                {
                    revealSlider.Value = .2;
                    revealSlider.Value = .8;
                    reveal = true;
                }
                Activate(reset);
                await Wait(view);
                LabResult after = view.LastResult!;
                // Every baseline key must be present after the reset with element-wise equal
                // contents. Keys that exist only in the new result are not checked.
                bool equal = baseline.Arrays.All(kv => after.Arrays.ContainsKey(kv.Key) &&
                    kv.Value.AsSpan().SequenceEqual(after.Arrays[kv.Key]));
                if (!equal) throw new Exception(spec.ID + " reset changed default arrays");
                // Scrolls to the top and waits briefly before rendering the host at its current
                // bounds at 96 DPI.
                scroller.Offset = new Vector();
                await Task.Delay(50);
                string image = Path.Combine(outputDirectory, spec.ID + "-" + level + ".png");
                using (RenderTargetBitmap bitmap = new(new PixelSize((int)host.Bounds.Width, (int)host.Bounds.Height), new Vector(96, 96)))
                { bitmap.Render(host); bitmap.Save(image); }
                // The bottom offset is the extent minus the viewport height, clamped at zero when
                // the content fits.
                scroller.Offset = new Vector(0, Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height));
                await Task.Delay(50);
                using (RenderTargetBitmap bitmap = new(new PixelSize((int)host.Bounds.Width, (int)host.Bounds.Height), new Vector(96, 96)))
                { bitmap.Render(host); bitmap.Save(Path.Combine(outputDirectory, spec.ID + "-" + level + "-details.png")); }
                receipts.Add(new(spec.ID, level, changed.ToArray(), changes, equal,
                    guide, pixel, playback, reveal, image));
            }
        }
        return receipts.ToArray();
    }

    /// <summary>
    /// Polls every 10 ms for up to 800 rounds, which is at least 8 seconds. The first check happens
    /// only after one delay.
    /// </summary>
    static async Task Wait(NewerLabView view)
    {
        for (int i = 0; i < 800; i++)
        {
            await Task.Delay(10);
            if (!view.IsComputing)
            {
                if (view.Failure != null) throw new Exception(view.Failure);
                if (view.LastResult == null) throw new Exception("No Lab output");
                return;
            }
        }
        throw new TimeoutException("Lab update timed out");
    }
    /// <summary>
    /// Raises Click directly as a routed event, with no pointer input involved.
    /// </summary>
    static void Activate(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Creates an actual article session and proves in two trials that unmount/remount retains its lifetime cache.</summary>
    public static async Task<int> CheckSessionLifetimeAsync(Window host)
    {
        // Each Lab adds two to the count, so a full pass over the three ids returns 6.
        int count = 0;
        // Each call replaces the host's content, unmounting the previously created Lab.
        Control Create(string level, string id)
        {
            Control c = AtlasLabs.Create(new JsonObject { ["lab"] = id }, level);
            host.Content = new ScrollViewer { Content = c };
            return c;
        }
        foreach (string id in new[] { "background-reference", "fourier-pair", "noise-detail-tradeoff" })
        {
            // Clearing the session first makes original the Lab's default slider value.
            AtlasLabs.ResetSession(id);
            Control first = Create("beginner", id);
            // Only NewerLabView results are polled. Other controls rely on the fixed 30 ms delay
            // alone.
            if (first is NewerLabView fv) await Wait(fv);
            await Task.Delay(30);
            double original = Slider(first).Value;
            // The new value is 27% of the way across the range: with Minimum 0 and Maximum 100 it
            // is 27.
            double changed = Slider(first).Minimum + (Slider(first).Maximum - Slider(first).Minimum) * .27;
            Slider(first).Value = changed;
            if (first is NewerLabView fv2) await Wait(fv2);
            Control advanced = Create("advanced", id);
            if (advanced is NewerLabView av) await Wait(av);
            await Task.Delay(30);
            // The advanced remount shares the session, so its first slider must still hold the
            // changed value within 1e-10.
            if (Math.Abs(Slider(advanced).Value - changed) > 1e-10) throw new Exception(id + " lost mode state");
            count++;
            // After the reset, a fresh beginner host must show the original value again.
            AtlasLabs.ResetSession(id);
            Control fresh = Create("beginner", id);
            if (fresh is NewerLabView rv) await Wait(rv);
            await Task.Delay(30);
            if (Math.Abs(Slider(fresh).Value - original) > 1e-10) throw new Exception(id + " leaked state into new article host");
            count++;
        }
        return count;
    }
    /// <summary>
    /// Returns the first Slider in the visual tree and throws if the control has none.
    /// </summary>
    static Slider Slider(Control c) => c.GetVisualDescendants().OfType<Slider>().First();
}
