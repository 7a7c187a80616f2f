/*
 * Runs every registered Lab through a scripted UI check on the Avalonia UI thread and returns one
 * receipt per Lab and level. RunAsync pairs each registered id with its article and puts the built
 * view into the host window. It forces layout at 850 pixels wide, moves a slider and puts it back,
 * answers the trace choice for script-trace, and clicks reset. Wait polls between steps so views
 * that report computing can finish. A missing article, text, control or result throws instead of
 * adding a receipt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Atlas.Windows;

public static class AtlasLabUiChecks {
    /// <summary>
    /// Joins four id sources and two literal ids, then sorts them; duplicates survive here and are
    /// caught by the distinct-count check in RunAsync.
    /// </summary>
    public static string[] Registered => LegacyALabs.Registered.Concat(LegacyB.LegacyBLabs.Kinds).Concat(NewerLabs.Specs.Keys).Concat(new[] { "background-reference", "script-trace" }).Order().ToArray();

    public record Receipt(string Lab, string Level, int VisibleControls, int TextBlocks, bool ChangedControl, bool ResetInvoked, int RasterPanels);

    public static async Task<Receipt[]> RunAsync(IEnumerable<JsonObject> articles, Window host) {
        Dispatcher.UIThread.VerifyAccess();
        // Articles without a lab field are dropped, and only the first article per lab id is kept.
        var byLab = articles.Where(a => a["lab"] != null).GroupBy(a => a["lab"]!.ToString()).ToDictionary(g => g.Key, g => g.First());
        var receipts = new List<Receipt>();
        // Any id appearing twice lowers the distinct count below 48 and aborts the run.
        if (Registered.Distinct().Count() != 48) throw new Exception("Expected 48 distinct registered Labs");
        foreach (var id in Registered) {
            if (!byLab.TryGetValue(id, out var article)) throw new Exception("Missing real Lab article: " + id);
            foreach (var level in new[] { "beginner", "advanced" }) {
                var view = AtlasLabs.Create(article, level);
                host.Content = new ScrollViewer { Content = view, Padding = new Thickness(20) };
                await Wait(view);
                view.Measure(new Size(850, double.PositiveInfinity));
                // The height is at least 100, even when the view asks for less.
                view.Arrange(new Rect(0, 0, 850, Math.Max(100, view.DesiredSize.Height)));
                await Task.Delay(30);
                var nodes = view.GetVisualDescendants().OfType<Control>().ToArray();
                var text = nodes.OfType<TextBlock>().Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToArray();
                if (text.Length < 2 || text.Any(t => t.Text!.Contains("not yet been ported"))) throw new Exception(id + " missing teaching view");
                var changed = false;
                var slider = nodes.OfType<Slider>().FirstOrDefault(s => s.IsEffectivelyVisible && s.IsEnabled && s.Maximum > s.Minimum);
                if (slider != null) {
                    var old = slider.Value;
                    // Jumps to the minimum unless the value is already within 1e-5 of it, then to
                    // the maximum; in range 0..10, value 4 goes to 0 and value 0 goes to 10.
                    slider.Value = Math.Abs(old - slider.Minimum) > 1e-5 ? slider.Minimum : slider.Maximum;
                    await Wait(view);
                    if (view is NewerLabView changedView && changedView.Failure != null) throw new Exception(id + " changed control failed: " + changedView.Failure);
                    // Compares with the old value, so a slider that clamps or snaps back reports
                    // no change.
                    changed = slider.Value != old;
                    slider.Value = old;
                    await Wait(view);
                }
                if (id == "script-trace") {
                    var choice = nodes.OfType<Button>().FirstOrDefault(b => (AutomationProperties.GetAutomationId(b) ?? "").StartsWith("lab.trace.choice."));
                    if (choice == null) throw new Exception("Missing trace choice");
                    choice.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    await Task.Delay(20);
                    // Replaces the slider result with whether answer feedback text appeared; this
                    // step waits a fixed 20 ms instead of calling Wait.
                    changed = view.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text is "Reasoning supported" or "Reconsider this choice");
                    if (!changed) throw new Exception("Trace answer feedback absent");
                }
                var reset = view.GetVisualDescendants().OfType<Button>().FirstOrDefault(IsReset);
                if (reset == null) throw new Exception(id + " reset absent");
                reset.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Wait(view);
                if (view is NewerLabView resetView && (resetView.LastResult == null || resetView.Failure != null)) throw new Exception(id + " reset failed");
                // Counts come from nodes captured before the interactions, so controls added later
                // are not included; ResetInvoked is always true because a missing or failed reset
                // throws first.
                var visible = nodes.Count(c => c.IsEffectivelyVisible && (c is Slider || c is Button || c is ComboBox || c is CheckBox || c is NumericUpDown));
                var rasters = nodes.Count(c => c is NewerRasterView || c is LabRasterControl || c.GetType().Name.Contains("Raster"));
                receipts.Add(new Receipt(id, level, visible, text.Length, changed, true, rasters));
            }
        }
        return receipts.ToArray();
    }

    private static async Task Wait(Control view) {
        // Polls up to 400 times at 25 ms, about 10 seconds; views that are not NewerLabView return
        // after one delay.
        for (var i = 0; i < 400; i++) {
            await Task.Delay(25);
            if (view is not NewerLabView lab || !lab.IsComputing) return;
        }
        throw new TimeoutException("Lab calculation did not complete");
    }

    private static bool IsReset(Button b) {
        // Reads a TextBlock's text or otherwise the content's string form, and accepts any label
        // starting with "Reset", case-sensitively.
        var label = b.Content is TextBlock t ? t.Text : b.Content?.ToString();
        return label != null && label.StartsWith("Reset");
    }
}
