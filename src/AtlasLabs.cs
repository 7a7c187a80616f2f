/*
 * Builds the lab panel shown with an article, choosing a view from the article's "lab" value. It
 * renders the "script-trace" kind itself as cards of multiple-choice reasoning exercises. Any
 * other kind is offered in turn to the newer and legacy lab factories, and ResetSession clears the
 * session state those views keep.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Atlas.Windows;

public static class AtlasLabs
{
    /// <summary>
    /// Known kinds are matched first. Any other value, including a missing one, goes to NewerLabs,
    /// then LegacyALabs, then LegacyBLabs, and the first non-null control wins; only when all three
    /// return null is an ArgumentException thrown.
    /// </summary>
    public static Control Create(JsonObject article, string level) => article["lab"]?.ToString() switch
    {
        "background-reference" => new BackgroundReferenceView(level),
        "script-trace" => Trace(article, level),
        _ => NewerLabs.Create(article, level) ?? LegacyALabs.Create(article, level) ?? Atlas.Windows.LegacyB.LegacyBLabs.Create(article, level) ?? throw new ArgumentException("Unknown Lab kind: " + article["lab"])
    };

    public static void ResetSession(string labID)
    {
        if (labID == "background-reference") BackgroundReferenceView.ResetSession();
        // NewerLabView is asked to reset for every id, not only background-reference.
        NewerLabView.ResetSession(labID);
    }

    /// <summary>
    /// Line height steps with size: 17 and up gives 24, 13 to under 17 gives 20, and smaller gives
    /// 17. From 14 upward the weight is SemiBold, so Text(x, 14) is a semibold line with height 20.
    /// </summary>
    internal static TextBlock Text(string text, double size = 13) => new()
    { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
      LineHeight = size >= 17 ? 24 : size >= 13 ? 20 : 17,
      FontWeight = size >= 14 ? FontWeight.SemiBold : FontWeight.Normal };

    internal static Button Button(string text, Action action) { var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left }; b.Click += (_, _) => action(); return b; }

    private static Control Trace(JsonObject article, string level)
    {
        var root = new StackPanel { Spacing = 20 };
        root.Children.Add(Text("Predict, choose, explain", 17));
        root.Children.Add(Text("These hypothetical cases teach reasoning from the cited source. Choices reveal explanations. Atlas does not run PixInsight, inspect your files, convert images or validate a scientific result.", 13));
        var resets = new List<Action>();
        foreach (var node in article["trace_exercises"]?.AsArray() ?? [])
        {
            if (node is null) continue;
            // Only exercises tagged "all" or exactly matching the learner's level are shown; the
            // rest are skipped silently.
            if (node["level"]?.ToString() != "all" && node["level"]?.ToString() != level) continue;
            var card = new StackPanel { Spacing = 12 };
            card.Children.Add(Text(node["context"]?.ToString() ?? "", 13));
            card.Children.Add(Text(node["question"]?.ToString() ?? "", 14));
            var feedback = new StackPanel { Spacing = 5, IsVisible = false };
            var buttons = new List<(Button control, string title)>();
            foreach (var item in node["choices"]?.AsArray() ?? [])
            {
                if (item is null) continue;
                var title = item["title"]?.ToString() ?? "";
                // Declared before assignment so the click handler can find its own button among
                // the stored ones by reference.
                Button? button = null;
                button = Button("○  " + title, () => {
                    // Every button in the card is redrawn, with a filled marker on the clicked one
                    // and empty markers on the rest, so only one choice looks selected.
                    foreach (var entry in buttons) entry.control.Content = Text((ReferenceEquals(entry.control, button) ? "●  " : "○  ") + entry.title, 13);
                    feedback.Children.Clear();
                    feedback.Children.Add(Text(item["correct"]?.GetValue<bool>() == true ? "Reasoning supported" : "Reconsider this choice", 14));
                    feedback.Children.Add(Text(item["feedback"]?.ToString() ?? "", 13));
                    feedback.IsVisible = true;
                });
                // Replaces the plain string content set by Button with a wrapping TextBlock, so
                // long titles wrap inside the stretched button.
                button.Content = Text("○  " + title, 13);
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                AutomationProperties.SetAutomationId(button, "lab.trace.choice." + item["id"]);
                buttons.Add((button, title));
                card.Children.Add(button);
            }
            card.Children.Add(feedback);
            AutomationProperties.SetAutomationId(feedback, "lab.trace.feedback." + node["id"]);
            root.Children.Add(new Border { Child = card, Padding = new(16), CornerRadius = new(10), Background = new SolidColorBrush(Color.FromArgb(15, 128, 128, 128)) });
            // Each card registers a closure that hides its feedback and restores empty markers;
            // the reset button below runs all of them.
            resets.Add(() => { feedback.IsVisible = false; feedback.Children.Clear(); foreach (var entry in buttons) entry.control.Content = Text("○  " + entry.title, 13); });
        }
        root.Children.Add(Button("Reset choices", () => { foreach (var reset in resets) reset(); }));
        return root;
    }
}
