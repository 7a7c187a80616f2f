/*
 * Builds an interactive lesson panel: a titled vertical stack with an Output area for text, image
 * rows, curves and histograms, and an Inputs area of sliders, pickers, check boxes and integer
 * boxes. Each input reads its starting value from a getter, writes user changes through a setter
 * and then calls the shared Update delegate. Each input also registers a closure in ResetControls
 * that copies the getter's value back into the control. Finish is meant to run after all inputs
 * are added: it appends optional notes and a reset button, then calls Update once to draw the
 * first state. Plot is a small control that paints a faint background and hands all further
 * drawing to a supplied delegate.
 */
using System;
using System.Linq;

namespace Atlas.Windows.LegacyA
{
    /// <summary>
    /// Control whose content comes entirely from the callback, which receives the drawing context
    /// and the current bounds size; it asks for the available width and a fixed height.
    /// </summary>
    public sealed class Plot : Avalonia.Controls.Control
    {
        private System.Action<Avalonia.Media.DrawingContext, Avalonia.Size> draw;
        private double height;
        public Plot(System.Action<Avalonia.Media.DrawingContext, Avalonia.Size> draw, double height = 180)
        {
            this.draw = draw;
            this.height = height;
        }
        public override void Render(Avalonia.Media.DrawingContext c)
        {
            // The translucent grey background is painted before the callback, so the callback's
            // shapes sit on top of it.
            c.DrawRectangle(new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#10888888")), null, new Avalonia.Rect(Bounds.Size));
            draw(c, Bounds.Size);
        }
        protected override Avalonia.Size MeasureOverride(Avalonia.Size available)
        {
            // A control cannot report an infinite desired size, so an unconstrained width falls
            // back to 500; the height is always the constructor value.
            return new Avalonia.Size(double.IsFinite(available.Width) ? available.Width : 500, height);
        }
    }
    public sealed class Lesson : Avalonia.Controls.StackPanel
    {
        /// <summary>
        /// Set while the reset button restores the controls. The change handlers check it, so
        /// restoring several controls does not run Update once per control; a single Update follows
        /// instead.
        /// </summary>
        bool resetting;
        public readonly string Id;
        public readonly Avalonia.Controls.StackPanel Output = new() { Spacing = 14 };
        public readonly Avalonia.Controls.StackPanel Inputs = new() { Spacing = 10 };
        /// <summary>
        /// One closure per input created through this class, each pushing the model value from its
        /// getter back into its control.
        /// </summary>
        public readonly System.Collections.Generic.List<System.Action> ResetControls = new();
        /// <summary>
        /// Recomputes outputs after a change; it starts as a no-op, so handlers that fire before a
        /// caller assigns it do nothing.
        /// </summary>
        public System.Action Update = () => { };
        public Lesson(string id, string title, string scope, string introduction)
        {
            Id = id;
            Spacing = 14;
            Classes.Add("atlas-lab");
            // Title, scope and introduction come first, then Output, then Inputs, so results
            // appear above the controls that drive them.
            Children.Add(ArticleRenderer.Label(title, 17, true));
            Children.Add(ArticleRenderer.Label(scope, 13, true));
            Children.Add(ArticleRenderer.Label(introduction, 13));
            Children.Add(Output);
            Children.Add(Inputs);
        }
        public Avalonia.Controls.Slider Slider(string name, double min, double max, System.Func<double> get, System.Action<double> set, string key)
        {
            // Adds one child to Inputs, a panel holding the label and the slider; FoldInputs
            // callers counting children need this.
            var panel = ArticleRenderer.Stack(5);
            panel.MaxWidth = 560;
            panel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            var label = ArticleRenderer.Label(name + "  " + get().ToString("F3"), 12);
            var slider = new Avalonia.Controls.Slider
            {
                Minimum = min,
                Maximum = max,
                Value = get()
            };
            LabLayout.SliderTrack(slider, this);
            Avalonia.Automation.AutomationProperties.SetName(slider, name);
            // Automation ids take the form "lab.{Id}.{key}", so keys must be unique within one
            // lesson to stay distinguishable.
            Avalonia.Automation.AutomationProperties.SetAutomationId(slider, "lab." + Id + "." + key);
            panel.Children.Add(label); panel.Children.Add(slider); Inputs.Children.Add(panel);
            // PropertyChanged fires for every property, so anything other than Value is ignored.
            // The setter runs before the label refresh and Update, so Update sees the new value.
            slider.PropertyChanged += (_, e) =>
            {
                if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty) return;
                set(slider.Value);
                label.Text = name + "  " + slider.Value.ToString("F3");
                if (!resetting) Update();
            };
            // Assigning slider.Value here re-enters the handler above and calls set with the
            // getter's own value; resetting keeps that from calling Update.
            ResetControls.Add(() => { slider.Value = get(); label.Text = name + "  " + get().ToString("F3"); });
            return slider;
        }
        public Avalonia.Controls.ComboBox Pick(string name, string[] values, System.Func<int> get, System.Action<int> set, string key)
        {
            // Adds two children to Inputs: this label and the combo box.
            Inputs.Children.Add(ArticleRenderer.Label(name, 12));
            var combo = new Avalonia.Controls.ComboBox
            {
                ItemsSource = values,
                SelectedIndex = get(),
                MinWidth = 200,
                MaxWidth = 420,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };
            Avalonia.Automation.AutomationProperties.SetName(combo, name);
            Avalonia.Automation.AutomationProperties.SetAutomationId(combo, "lab." + Id + "." + key);
            // A SelectedIndex of -1 means nothing is selected; it is skipped so set never receives
            // -1.
            combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) { set(combo.SelectedIndex); if (!resetting) Update(); } };
            Inputs.Children.Add(combo);
            ResetControls.Add(() => combo.SelectedIndex = get());
            return combo;
        }
        public Avalonia.Controls.CheckBox Toggle(string name, System.Func<bool> get, System.Action<bool> set, string key)
        {
            var control = new Avalonia.Controls.CheckBox { Content = ArticleRenderer.Label(name, 13), IsChecked = get() };
            Avalonia.Automation.AutomationProperties.SetAutomationId(control, "lab." + Id + "." + key);
            // An indeterminate (null) state is passed to the setter as false.
            control.IsCheckedChanged += (_, _) => { set(control.IsChecked ?? false); if (!resetting) Update(); };
            Inputs.Children.Add(control);
            ResetControls.Add(() => control.IsChecked = get());
            return control;
        }
        public Avalonia.Controls.NumericUpDown Integer(string name, int min, int max, System.Func<int> get, System.Action<int> set, string key)
        {
            Inputs.Children.Add(ArticleRenderer.Label(name, 12));
            var control = new Avalonia.Controls.NumericUpDown { Minimum = min, Maximum = max, Value = get(), Increment = 1, FormatString = "0", Width = 150, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            Avalonia.Automation.AutomationProperties.SetName(control, name);
            Avalonia.Automation.AutomationProperties.SetAutomationId(control, "lab." + Id + "." + key);
            // A cleared box gives a null Value, which falls back to min; the decimal value is cast
            // to int, which drops any fraction.
            control.ValueChanged += (_, _) => { set((int)(control.Value ?? min)); if (!resetting) Update(); };
            Inputs.Children.Add(control);
            ResetControls.Add(() => control.Value = get());
            return control;
        }
        /// <summary>
        /// Moves every Inputs child at index start or later into a new expander appended at the
        /// end. For example, with 3 children present, a caller records 3, adds a slider (one child)
        /// and a picker (two children), then FoldInputs(3, ...) moves those 3. RemoveAt at the same
        /// index works because the remaining children shift left.
        /// </summary>
        public Avalonia.Controls.Expander FoldInputs(int start, string title, bool expanded = false)
        {
            var body = ArticleRenderer.Stack(10);
            while (Inputs.Children.Count > start)
            {
                var child = Inputs.Children[start];
                Inputs.Children.RemoveAt(start);
                body.Children.Add(child);
            }
            var fold = new Avalonia.Controls.Expander { Header = title, Content = body, IsExpanded = expanded, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            Inputs.Children.Add(fold);
            return fold;
        }
        /// <summary>
        /// Same moving rule as FoldInputs but on Output; changed is called with the new state each
        /// time the expander opens or closes.
        /// </summary>
        public Avalonia.Controls.Expander FoldOutput(int start, string title, bool expanded, System.Action<bool> changed)
        {
            var body = ArticleRenderer.Stack(10);
            while (Output.Children.Count > start)
            {
                var child = Output.Children[start];
                Output.Children.RemoveAt(start);
                body.Children.Add(child);
            }
            var fold = new Avalonia.Controls.Expander { Header = title, Content = body, IsExpanded = expanded, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            fold.PropertyChanged += (_, e) => { if (e.Property == Avalonia.Controls.Expander.IsExpandedProperty) changed(fold.IsExpanded); };
            Output.Children.Add(fold);
            return fold;
        }
        public void Finish(System.Action reset, string level)
        {
            // Notes are looked up by lesson Id; the block is added only when that entry exists and
            // is non-empty, and it starts open only for the "advanced" level.
            if (TeachingNotes.Values.TryGetValue(Id, out var notes) && notes.Length > 0)
            {
                var notesPanel = ArticleRenderer.Stack(10);
                foreach (var note in notes) notesPanel.Children.Add(ArticleRenderer.Label(note, 12));
                Children.Add(new Avalonia.Controls.Expander { Header = "Model scope and interpretation", Content = notesPanel, IsExpanded = level == "advanced", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch });
            }
            // Order matters: reset first restores the model values, the closures then copy them
            // into the controls with Update suppressed, and a single Update redraws the outputs.
            var button = Button("Reset experiment", () =>
            {
                resetting = true;
                reset();
                foreach (var control in ResetControls) control();
                resetting = false;
                Update();
            });
            Avalonia.Automation.AutomationProperties.SetAutomationId(button, "lab." + Id + ".reset");
            Children.Add(button);
            // Draws the initial outputs once all inputs and notes are in place.
            Update();
        }
        public static Avalonia.Controls.Button Button(string name, System.Action action)
        {
            var button = new Avalonia.Controls.Button { Content = ArticleRenderer.Label(name, 13), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            button.Click += (_, _) => action();
            return button;
        }
        public void Text(string text)
        {
            Output.Children.Add(ArticleRenderer.Label(text, 13));
        }
        public void Images(params (string Title, Raster Image)[] images)
        {
            Images(1, images);
        }
        public void Images(double gamma, params (string Title, Raster Image)[] images)
        {
            // One star column per image gives every image an equal share of the width.
            var grid = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", images.Length))), ColumnSpacing = 12 };
            for (int i = 0; i < images.Length; i++)
            {
                var panel = ArticleRenderer.Stack(7);
                panel.Children.Add(ArticleRenderer.Label(images[i].Title, 12, true));
                var view = new RasterView(images[i].Image, gamma);
                Avalonia.Automation.AutomationProperties.SetName(view, images[i].Title + ", synthetic image");
                panel.Children.Add(view);
                Avalonia.Controls.Grid.SetColumn(panel, i);
                grid.Children.Add(panel);
            }
            Output.Children.Add(grid);
        }
        public void Curve(System.Func<double, double> transform, string title = "Transfer curve", double maximum = 1.0)
        {
            Output.Children.Add(ArticleRenderer.Label(title, 14, true));
            Output.Children.Add(new Plot((c, size) =>
            {
                var pen = new Avalonia.Media.Pen(Avalonia.Media.Brushes.DodgerBlue, 2.5);
                // Grey identity diagonal from bottom-left to top-right, for comparing the
                // transform against output equal to input.
                c.DrawLine(new Avalonia.Media.Pen(Avalonia.Media.Brushes.Gray), new Avalonia.Point(0, size.Height), new Avalonia.Point(size.Width, 0));
                // Samples the transform at 201 evenly spaced inputs from 0 to 1. The y value is
                // flipped because screen y grows downward, and maximum sets the output value that
                // reaches the top. For example, i = 100 gives x = half the width; if
                // transform(0.5) = 0.25 and maximum = 1, y = 0.75 of the height.
                Avalonia.Point[] points = Enumerable.Range(0, 201).Select(i => new Avalonia.Point(i / 200.0 * size.Width, (1 - transform(i / 200.0) / maximum) * size.Height)).ToArray();
                for (int i = 1; i < points.Length; i++) c.DrawLine(pen, points[i - 1], points[i]);
            }));
            Text("Input intensity → · Output intensity ↑ · Grey line: identity");
        }
        public void Histogram(Raster a, Raster b)
        {
            // Both histograms are built from the same intensity property with the same 64
            // argument, so the two series can be drawn over the same axis.
            var original = MathA.Histogram(a.Pixels.Select(p => p.Intensity), 64);
            var transformed = MathA.Histogram(b.Pixels.Select(p => p.Intensity), 64);
            Output.Children.Add(ArticleRenderer.Label("Histogram · mean RGB intensity · log count scale", 14, true));
            Output.Children.Add(new Plot((c, size) =>
            {
                // Heights use log(1 + count) so a few very full bins do not flatten the rest. One
                // shared maximum keeps the two series comparable. When every count is zero the
                // maximum is 0 and nothing is drawn, which also avoids dividing by zero.
                double maximum = double.LogP1(Math.Max(original.Max(), transformed.Max()));
                if (maximum <= 0) return;
                foreach (var series in new[] { (Values: original, Brush: (Avalonia.Media.IBrush)new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#66888888"))), (Values: transformed, Brush: (Avalonia.Media.IBrush)new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B01689D4"))) })
                {
                    // Bar width follows each series' own length. Bars are drawn half a pixel
                    // narrower than a bin so neighbouring bars stay separated, and never narrower
                    // than 0.5.
                    double bin = size.Width / series.Values.Length;
                    for (int i = 0; i < series.Values.Length; i++)
                    {
                        // An empty bin gives log(1) = 0 and so a zero-height bar; the bin holding
                        // the largest count reaches the full height.
                        double h = double.LogP1(series.Values[i]) / maximum * size.Height;
                        c.DrawRectangle(series.Brush, null, new Avalonia.Rect(i * bin, size.Height - h, Math.Max(.5, bin - .5), h));
                    }
                }
            }, 130));
            Text("0 · black                       1 · white\nGrey: input · Accent: output · Same synthetic pixels, new intensity distribution");
        }
    }
}
