/*
 * Drives a live window through a scripted check of one guide's interactive view and returns a JSON
 * summary. For each light and dark theme and each 650 and 950 width, it builds a fresh view and
 * steps the screenshot zoom slider. It then verifies that hotspot buttons keep their set size,
 * stay inside their canvas, open their explanation when clicked and accept focus. It also checks
 * that directory search filters. A failed check throws at once, so a returned object means every
 * check passed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace Atlas.Windows;

public static class InterfaceInteractionChecks
{
    public static async Task<JsonObject> RunAsync(Window host, string payload)
    {
        var guides = JsonNode.Parse(File.ReadAllText(Path.Combine(payload, "interface-catalogue.json"))) !["guides"]!.AsArray();
        // First throws when no guide has this process id, ending the run.
        var guide = guides.OfType<JsonObject>().First(g => ArticleRenderer.Text(g, "process_id") == "process-backgroundneutralization");
        var checks = 0;
        foreach (var theme in new[] { ThemeVariant.Light, ThemeVariant.Dark })
        foreach (var width in new double[] { 650, 950 })
        {
            host.RequestedThemeVariant = theme; host.Width = width; host.Height = 760;
            var view = InterfaceView.Create(guide, payload, "beginner", (_,_) => { });
            // The delay plus UpdateLayout lets the new content lay out before its visual tree is
            // read.
            host.Content = view; await Task.Delay(120); host.UpdateLayout();
            var nodes = view.GetVisualDescendants().OfType<Control>().ToArray();
            var zoom = nodes.OfType<Slider>().Single(s => AutomationProperties.GetName(s) == "Screenshot zoom");
            var shot = guide["screenshots"]!.AsArray()[0]!;
            // The target is the first control whose screenshot_id matches the first screenshot's
            // id.
            var first = ArticleRenderer.Items(guide["controls"]).First(c => ArticleRenderer.Text(c, "screenshot_id") == ArticleRenderer.Text(shot, "id"));
            var name = ArticleRenderer.Text(first, "name");
            foreach (var factor in new[] { 1.0, 2.5, 5.0 })
            {
                zoom.Value = factor; await Task.Delay(30); host.UpdateLayout();
                // Hotspots are buttons whose direct parent is a Canvas overlay, and the 0.1 slack
                // in the bounds checks absorbs layout rounding.
                foreach (var button in view.GetVisualDescendants().OfType<Button>().Where(b => b.Parent is Canvas))
                {
                    var overlay = (Canvas)button.Parent!;
                    Check(Math.Abs(button.Bounds.Width - button.Width) < 0.01 && Math.Abs(button.Bounds.Height - button.Height) < 0.01, $"Hotspot {AutomationProperties.GetName(button)} bounds {button.Bounds.Size} differ from authored {button.Width}×{button.Height}", ref checks);
                    Check(Canvas.GetLeft(button) >= 0 && Canvas.GetTop(button) >= 0 && Canvas.GetLeft(button) + button.Bounds.Width <= overlay.Bounds.Width + 0.1 && Canvas.GetTop(button) + button.Bounds.Height <= overlay.Bounds.Height + 0.1, "Hotspot escaped displayed image bounds", ref checks);
                }
                var target = view.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == name);
                Check(target.Bounds.Width > 0 && target.Bounds.Height > 0, "Hotspot vanished after resize/zoom", ref checks);
                // Raises Click directly rather than pointer input. The explanation counts as shown
                // when some SelectableTextBlock's text equals the control name.
                target.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(20);
                Check(view.GetVisualDescendants().OfType<SelectableTextBlock>().Any(t => t.Text == name), "Hotspot did not open authored explanation", ref checks);
                target.Focus(); Check(target.IsFocused, "Hotspot cannot receive keyboard focus", ref checks);
                var overlayForBounds = (Canvas)target.Parent!;
                Check(Canvas.GetLeft(target) >= 0 && Canvas.GetTop(target) >= 0 && Canvas.GetLeft(target) + target.Bounds.Width <= overlayForBounds.Bounds.Width + 0.1, "Hotspot escaped displayed image", ref checks);
            }
            var query = nodes.OfType<TextBox>().Single(t => t.PlaceholderText == "Find a control in this panel");
            // A nonsense query must leave the directory ListBox empty. Single throws if the view
            // holds more than one ListBox, and the query is cleared afterwards.
            query.Text = "no-such-control-Atlas-fixture"; await Task.Delay(20);
            Check(nodes.OfType<ListBox>().Single().ItemCount == 0, "Directory search does not filter", ref checks);
            query.Text = "";
        }
        return new JsonObject { ["status"] = "passed", ["assertions"] = checks, ["scope"] = "Native Mac Avalonia, light/dark, 650/950 DIP explorer, 1x/2.5x/5x image zoom, real hotspot selection/focus and directory filtering; not Windows DPI evidence" };
    }
    /// <summary>
    /// Increments the shared counter first, then throws with the message on failure, which aborts
    /// RunAsync.
    /// </summary>
    private static void Check(bool condition, string message, ref int checks)
    {
        checks++;
        if (!condition) throw new InvalidOperationException(message);
    }
}
