/*
 * Loads every article whose lab is "script-trace" from a read-only SQLite file, builds its lab in
 * beginner and advanced modes inside the host window, and drives it by raising Click routed events
 * on its buttons. In each mode it clicks every choice of each shown exercise in turn, checking
 * feedback visibility, exact verdict and source text, and that only the clicked choice is marked.
 * It then presses "Reset choices" and checks that every panel is hidden and emptied and every
 * choice is unmarked. The first failed check throws; otherwise it returns a JSON summary of counts
 * and per-mode coverage.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;

namespace Atlas.Windows;

/// <summary>
/// Exercises the trace labs through logical button events and checks feedback and reset. Pointer, accessibility and Windows runtime acceptance are out of scope.
/// </summary>
public static class TraceChecks
{
    public static JsonObject Run(string payloadDirectory, Avalonia.Controls.Window host)
    {
        // Throws unless called on the UI thread, because the method creates controls and sets the
        // host's content.
        Dispatcher.UIThread.VerifyAccess();
        var articles = new List<JsonObject>();
        // ReadOnly mode never creates the database, so opening fails if knowledge.sqlite is absent
        // from the payload directory.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(payloadDirectory, "knowledge.sqlite"), Mode = SqliteOpenMode.ReadOnly };
        using (var connection = new SqliteConnection(connectionString.ToString()))
        {
            connection.Open();
            using var read = connection.CreateCommand();
            // There is no ORDER BY, so the order of articles, and of coverage entries, follows
            // whatever order SQLite returns.
            read.CommandText = "SELECT article_json FROM rich_articles WHERE json_extract(article_json,'$.lab')='script-trace'";
            using var rows = read.ExecuteReader();
            while (rows.Read()) articles.Add(JsonNode.Parse(rows.GetString(0))!.AsObject());
        }

        int assertions = 0;
        // Counts every assertion, passed or failed, and throws on the first failure, so one broken
        // contract ends the whole run.
        void Check(bool ok, string context) { assertions++; if (!ok) throw new Exception("Trace contract: " + context); }
        int clicks = 0, eligibleVisits = 0;
        var coverage = new JsonArray();
        foreach (var article in articles)
        {
            var exercises = article["trace_exercises"]!.AsArray().OfType<JsonObject>().ToArray();
            string id = article["id"]?.ToString() ?? article["title"]?.ToString() ?? "unknown";
            foreach (var level in new[] { "beginner", "advanced" })
            {
                var lab = AtlasLabs.Create(article, level);
                host.Content = new ScrollViewer { Content = lab };
                var controls = Controls(lab).ToArray();
                // An exercise marked "all" appears in both modes; levels all, beginner and
                // advanced give two expected exercises per mode.
                var expected = exercises.Where(e => e["level"]?.ToString() == "all" || e["level"]?.ToString() == level).ToArray();
                // The lab must render one feedback panel per filtered exercise, which proves it
                // applies the level filter itself.
                Check(controls.OfType<Avalonia.Controls.StackPanel>().Count(c => (Avalonia.Automation.AutomationProperties.GetAutomationId(c) ?? "").StartsWith("lab.trace.feedback.")) == expected.Length, id + " mode filtering " + level);
                int modeClicks = 0;
                var visibleFeedback = new List<Avalonia.Controls.StackPanel>();
                foreach (var exercise in expected)
                {
                    string eid = exercise["id"]!.ToString();
                    // Single throws rather than failing a Check when the panel is missing or its
                    // automation id repeats.
                    var expectedFeedback = controls.OfType<Avalonia.Controls.StackPanel>().Single(c => Avalonia.Automation.AutomationProperties.GetAutomationId(c) == "lab.trace.feedback." + eid);
                    visibleFeedback.Add(expectedFeedback);
                    // The feedback panel's parent is taken as the exercise container, and all its
                    // buttons must be this exercise's choices.
                    var root = (Avalonia.Controls.Control)expectedFeedback.Parent!;
                    var choices = exercise["choices"]!.AsArray().OfType<JsonObject>().ToArray();
                    var buttons = Controls(root).OfType<Avalonia.Controls.Button>().ToArray();
                    Check(buttons.Length == choices.Length, id + " choice count");
                    Check(!expectedFeedback.IsVisible, id + " initial feedback hidden");
                    foreach (var choice in choices)
                    {
                        string cid = choice["id"]!.ToString();
                        var hit = buttons.Single(b => Avalonia.Automation.AutomationProperties.GetAutomationId(b) == "lab.trace.choice." + cid);
                        hit.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                        clicks++; modeClicks++;
                        Check(expectedFeedback.IsVisible, id + " feedback visible " + cid);
                        var feedback = Controls(expectedFeedback).OfType<Avalonia.Controls.TextBlock>().Select(t => t.Text!).ToArray();
                        // The panel must hold exactly two TextBlocks: the verdict chosen by
                        // "correct", then the source feedback text.
                        Check(feedback.SequenceEqual([choice["correct"]!.GetValue<bool>() ? "Reasoning supported" : "Reconsider this choice", choice["feedback"]!.ToString()]), id + " exact correctness and source feedback " + cid);
                        // Clicking choices in order tests switching: after each click only that
                        // button reads "●  " plus its title, and every other choice reads "○  "
                        // plus its title.
                        foreach (var peer in choices) Check(Caption(buttons.Single(b => Avalonia.Automation.AutomationProperties.GetAutomationId(b) == "lab.trace.choice." + peer["id"]?.ToString())) == (peer == choice ? "●  " : "○  ") + peer["title"]?.ToString(), id + " exclusive selection " + cid);
                    }
                    // Counts per mode, so an "all" exercise is counted twice.
                    eligibleVisits++;
                }
                // Exactly one "Reset choices" button must exist per lab, otherwise Single throws.
                controls.OfType<Avalonia.Controls.Button>().Single(b => Caption(b) == "Reset choices").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                foreach (var expectedFeedback in visibleFeedback) { Check(!expectedFeedback.IsVisible, id + " reset feedback hidden"); Check(expectedFeedback.Children.Count == 0, id + " reset stale feedback cleared"); }
                foreach (var exercise in expected)
                    foreach (var choice in exercise["choices"]!.AsArray().OfType<JsonObject>())
                    {
                        var expectedFeedback = visibleFeedback.Single(f => Avalonia.Automation.AutomationProperties.GetAutomationId(f) == "lab.trace.feedback." + exercise["id"]?.ToString());
                        var buttons = Controls((Avalonia.Controls.Control)expectedFeedback.Parent!).OfType<Avalonia.Controls.Button>().ToArray();
                        var hit = buttons.Single(b => Avalonia.Automation.AutomationProperties.GetAutomationId(b) == "lab.trace.choice." + choice["id"]?.ToString());
                        Check(Caption(hit) == "○  " + choice["title"]?.ToString(), id + " reset unselected");
                    }
                // Added only after every check for this mode has passed.
                coverage.Add(new JsonObject { ["article"] = id, ["mode"] = level, ["exercises"] = expected.Length, ["choice_clicks"] = modeClicks, ["reset"] = "passed" });
            }
        }
        return new JsonObject
        {
            ["status"] = "passed", ["articles"] = articles.Count,
            ["source_exercises"] = articles.Sum(a => a["trace_exercises"]!.AsArray().Count),
            ["source_choices"] = articles.Sum(a => a["trace_exercises"]!.AsArray().Sum(e => e!["choices"]!.AsArray().Count)),
            ["mode_routes"] = coverage.Count, ["eligible_exercise_visits"] = eligibleVisits, ["choice_clicks"] = clicks, ["assertions"] = assertions, ["coverage"] = coverage,
            ["scope"] = "Initialized native Avalonia host, logical button events and exact source feedback/reset contracts; not pointer, accessibility or Windows runtime acceptance"
        };
    }
    /// <summary>
    /// Lists the root first, then its logical (not visual) descendants that are controls.
    /// </summary>
    private static IEnumerable<Avalonia.Controls.Control> Controls(Avalonia.Controls.Control root) => [root, .. root.GetLogicalDescendants().OfType<Avalonia.Controls.Control>()];
    /// <summary>
    /// Returns the TextBlock text when the content is a TextBlock, otherwise the content's
    /// ToString, or null if there is no content.
    /// </summary>
    private static string? Caption(Avalonia.Controls.Button b) => b.Content is Avalonia.Controls.TextBlock t ? t.Text : b.Content?.ToString();
}
