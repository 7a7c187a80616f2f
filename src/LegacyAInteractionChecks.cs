/*
 * Drives every registered lab through its real Avalonia controls on the UI thread. Lesson payloads
 * are read from a read-only SQLite file, and each lab is built at the beginner and advanced
 * levels. For each build the code records the parameter states and the output text, changes every
 * parameter, raises the reset button's click, and asserts that both return to their baseline. A
 * few labs also get their own state-transition checks. Every assertion goes through Check, which
 * counts it and throws on the first failure, and the method returns the count with one record for
 * each lab and level.
 */
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Atlas.Windows.LegacyA;
using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;

namespace Atlas.Windows;

/// <summary>Actively executes each migrated lab on the real UI thread and verifies state, validation, feedback, and reset.</summary>
public static class LegacyAInteractionChecks
{
    public static JsonObject Run(string payloadDirectory)
    {
        // This throws if the method is not on the UI thread, which it must be to set control
        // properties and raise routed events.
        Dispatcher.UIThread.VerifyAccess();
        int assertions = 0;
        // The count includes the assertion that fails, although a failure aborts the whole run.
        void Check(bool condition, string name)
        {
            assertions++;
            if (!condition) throw new InvalidOperationException("LegacyA UI contract: " + name);
        }

        JsonArray records = new();
        Dictionary<string, JsonObject> payloads = new();
        SqliteConnectionStringBuilder b = new() { DataSource = Path.Combine(payloadDirectory, "knowledge.sqlite"), Mode = SqliteOpenMode.ReadOnly };
        using (SqliteConnection connection = new(b.ToString()))
        {
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT article_json FROM rich_articles";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                JsonObject value = JsonNode.Parse(reader.GetString(0))!.AsObject();
                // A row without "lab" is keyed by the empty string, and TryAdd keeps only the
                // first row seen for each lab.
                string lab = value["lab"]?.ToString() ?? "";
                payloads.TryAdd(lab, value);
            }
        }

        foreach (string id in LegacyALabs.Registered)
        {
            // Checking for the payload first turns a missing payload into a named failure, rather
            // than a KeyNotFoundException on the indexer below.
            Check(payloads.ContainsKey(id), id + " has a real content route");
            foreach (string level in new[] { "beginner", "advanced" })
            {
                var lesson = (Lesson)LegacyALabs.Create(payloads[id], level);
                Check(lesson is not null, id + " constructs");
                if (lesson is null) throw new Exception(id);
                Control[] controls = Controls(lesson.Inputs).ToArray();
                // Each state string has the form automationId:value, so controls that share a
                // value can still be told apart.
                string[] initial = controls.Where(IsParameter).Select(State).ToArray();
                // The baseline is the text of every TextBlock under Output, joined in tree order.
                string baseline = Words(lesson.Output);

                foreach (Control c in controls)
                {
                    switch (c)
                    {
                        case Slider slider:
                            // The slider moves to 73% of its range; for example, a range of 0..2
                            // gives 1.46.
                            slider.Value = slider.Minimum + (slider.Maximum - slider.Minimum) * .73;
                            break;
                        case CheckBox checkBox:
                            checkBox.IsChecked = !(checkBox.IsChecked ?? false);
                            break;
                        // The selection advances by one and wraps, and combos with fewer than two
                        // items are left alone.
                        case ComboBox combo when combo.ItemCount > 1:
                            combo.SelectedIndex = (combo.SelectedIndex + 1) % combo.ItemCount;
                            break;
                        case NumericUpDown number:
                            number.Value = number.Maximum;
                            break;
                    }
                }

                // This uses set membership rather than position, so the check passes if any state
                // is new, and it is vacuous when the lab has no parameters.
                Check(controls.Where(IsParameter).Any(c => !initial.Contains(State(c))) || initial.Length == 0, id + " parameters actually changed");
                // Single throws if the reset automation id is missing or duplicated.
                Button reset = Controls(lesson).OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "lab." + id + ".reset");
                // Raising Click directly exercises the handler without pointer input.
                reset.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // The states are compared in order, so every control must return to exactly its
                // own initial value.
                Check(controls.Where(IsParameter).Select(State).SequenceEqual(initial), id + " all parameter defaults restored");
                Check(Words(lesson.Output) == baseline, id + " feedback and outputs reset to initial state");

                if (id == "dbe")
                {
                    // This first clears the samples so that the plane fit becomes invalid, then
                    // restores them to confirm recovery.
                    Click(lesson, "Clear samples");
                    Check(Words(lesson.Output).Contains("correction is unavailable"), "DBE invalid fit stop condition");
                    Click(lesson, "Sky samples");
                    Check(Words(lesson.Output).Contains("Model:"), "DBE valid-fit recovery");
                }
                if (id == "pixelmath")
                {
                    // The change is made after the reset, so the expected text comes from defaults
                    // plus the second combo item.
                    controls.OfType<ComboBox>().First().SelectedIndex = 1;
                    Check(Words(lesson.Output).Contains("-0.400"), "PixelMath signed difference feedback");
                }
                if (id == "selection")
                {
                    controls.OfType<Slider>().First().Value = 1.5;
                    Check(Words(lesson.Output).Contains("No frames accepted"), "Selection empty-result stop condition");
                }
                if (id == "wbpp")
                {
                    Expander[] expanders = Controls(lesson.Output).OfType<Expander>().ToArray();
                    if (expanders.Length >= 2)
                    {
                        expanders[0].IsExpanded = true;
                        expanders[1].IsExpanded = true;
                        // Opening both expanders must leave only the second one open; labs with
                        // fewer than two expanders skip this check.
                        Check(!expanders[0].IsExpanded && expanders[1].IsExpanded, "WBPP exclusive stage selection");
                    }
                }

                records.Add(new JsonObject { ["lab"] = id, ["level"] = level, ["parameters"] = initial.Length, ["reset"] = "passed" });
            }
        }
        return new JsonObject { ["status"] = "passed", ["assertions"] = assertions, ["routes"] = records, ["scope"] = "Real-content control construction, parameter changes, reset feedback and selected state transitions on initialized Avalonia UI thread; not pointer or visual acceptance" };
    }

    private static bool IsParameter(Control c) => c is Slider or CheckBox or ComboBox or NumericUpDown;
    private static string State(Control c)
    {
        string id = AutomationProperties.GetAutomationId(c);
        // The "R" format round-trips doubles, and a null IsChecked or Value becomes an empty
        // string.
        return id + ":" + c switch { Slider s => s.Value.ToString("R"), CheckBox b => b.IsChecked.ToString() ?? "", ComboBox x => x.SelectedIndex.ToString(), NumericUpDown n => n.Value.ToString() ?? "", _ => "" };
    }
    /// <summary>
    /// The root comes first, followed by its logical (not visual) descendants.
    /// </summary>
    private static IEnumerable<Control> Controls(Control root) => new[] { root }.Concat(root.GetLogicalDescendants().OfType<Control>());
    private static string Words(Control root) => string.Join("\n", Controls(root).OfType<TextBlock>().Select(t => t.Text ?? ""));
    /// <summary>
    /// Only buttons whose content is a TextBlock with exactly this text match; First throws if
    /// there is none.
    /// </summary>
    private static void Click(Control root, string caption) => Controls(root).OfType<Button>().First(b => b.Content is TextBlock t && t.Text == caption).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
