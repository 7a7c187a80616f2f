/*
 * Builds an interactive explorer that shows one captured interface screenshot at a time, overlays
 * clickable regions for its documented controls, and explains the chosen control at the Beginner
 * or Advanced level. The guide JSON supplies the screenshots, the controls and the guided-tour
 * ids. Choosing a panel runs Load, which checks the image file and then calls LayoutImage to draw
 * the image and its hotspot buttons. Selecting from the list or clicking a hotspot runs Select,
 * which re-syncs the directory and fills the explanation pane. The panel, the selection and the
 * zoom are kept in a per-process State, so a new explorer for the same process_id restores them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Atlas.Windows;

/// <summary>Native, cached visual explorer for verified PixInsight screenshots.</summary>
public static class InterfaceView
{
	/// <summary>
	/// Static and keyed by the guide's process_id, so remembered state outlives each Explorer and
	/// is shared by every explorer built for the same process.
	/// </summary>
	static readonly Dictionary<string, State> Sessions = new();

	/// <summary>
	/// Mutable view state shared with the explorer: the screenshot id, the selected control id
	/// (empty means none) and the zoom factor.
	/// </summary>
	sealed class State
	{
		public string Panel = "";
		public string Selected = "";
		public double Zoom = 1;
	}

	public static Control Create(JsonObject guide, string payloadDirectory, string level, Action<string, string> navigate) => new Explorer(guide, payloadDirectory, level, navigate);

	sealed class Explorer : Grid
	{
		readonly JsonObject guide;
		readonly string directory;
		readonly string level;
		readonly Action<string, string> navigate;
		readonly State state;
		/// <summary>
		/// Both arrays are read once from the guide at construction, so later changes to the guide
		/// JSON are not seen by this explorer.
		/// </summary>
		readonly JsonNode[] shots;
		readonly JsonNode[] controls;
		readonly ComboBox picker = new();
		readonly Slider zoom = new() { Minimum = 1, Maximum = 5, Width = 180 };
		readonly TextBlock zoomLabel = new();
		readonly TextBox query = new() { PlaceholderText = "Find a control in this panel" };
		readonly CheckBox guided = new() { Content = "Start with key controls" };
		readonly ListBox list = new() { Height = 180 };
		readonly StackPanel explanation = ArticleRenderer.Stack(12);
		readonly Canvas canvas = new();
		readonly ScrollViewer imageScroll = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, MinHeight = 360 };
		readonly Grid columns = new() { ColumnDefinitions = new("*,300") };
		readonly StackPanel imageColumn = ArticleRenderer.Stack(8);
		readonly StackPanel details = ArticleRenderer.Stack(10);
		readonly SelectableTextBlock conditions = ArticleRenderer.Label("", 11, false);
		readonly SelectableTextBlock coverage = ArticleRenderer.Label("", 11, false);
		Avalonia.Media.Imaging.Bitmap? bitmap;
		JsonNode? shot;
		/// <summary>
		/// Set while RefreshDirectory replaces the list's items and selection. Those assignments
		/// raise SelectionChanged, and without this guard the handler would call Select, which
		/// calls RefreshDirectory again.
		/// </summary>
		bool busy;
		/// <summary>
		/// Maps control id to its hotspot button. LayoutImage rebuilds it each time the image is
		/// laid out, so Select restyles only the buttons that are currently on the canvas.
		/// </summary>
		readonly Dictionary<string, Button> hotspots = new();

		static string T(JsonNode n, string k) => ArticleRenderer.Text(n, k);
		static IEnumerable<JsonNode> A(JsonNode? n) => ArticleRenderer.Items(n);

		public Explorer(JsonObject guide, string directory, string level, Action<string, string> navigate)
		{
			this.directory = directory;
			this.level = level;
			this.guide = guide;
			this.navigate = navigate;
			var process = T(guide, "process_id");
			// The first explorer for a process creates and stores a fresh State. Later ones reuse
			// it, which is how the panel, selection and zoom survive recreation.
			if (!Sessions.TryGetValue(process, out var remembered)) Sessions[process] = remembered = new();
			state = remembered;
			shots = A(guide["screenshots"]).ToArray();
			controls = A(guide["controls"]).ToArray();
			Margin = new(16); Classes.Add("atlas-interface");
			RowDefinitions = new("Auto,*"); RowSpacing = 12;
			var header = ArticleRenderer.Stack(8);
			var heading = ArticleRenderer.Label("Interface", 26, true);
			heading.FontFamily = new("Georgia, serif");
			header.Children.Add(heading);
			var titleRow = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
			titleRow.Children.Add(ArticleRenderer.Label("Explore the interface", 17, true));
			header.Children.Add(titleRow);
			var appVersion = T(guide, "application_version");
			var build = guide["application_build"]?.ToString();
			// Joins the core version, the build, an optional tool version and an "unconfirmed"
			// note. A missing version or build shows as "unknown". The tool part appears only when
			// non-empty, and the note appears only when application_version_confirmed is
			// explicitly false.
			var verified = AtlasPresentation.Secondary(ArticleRenderer.Label("PixInsight " + (appVersion.Length > 0 ? appVersion : "core version unknown") + (build is null ? " · build unknown" : " · build " + build) + (T(guide, "tool_version").Length > 0 ? " · tool " + T(guide, "tool_version") : "") + (guide["application_version_confirmed"]?.GetValue<bool>() == false ? " · capture version unconfirmed" : ""), 11, false));
			Grid.SetColumn(verified, 1);
			verified.VerticalAlignment = VerticalAlignment.Center;
			verified.MaxWidth = 300;
			titleRow.Children.Add(verified);
			picker.ItemsSource = shots.Select(s => T(s, "title")).ToArray();
			picker.MaxWidth = 420;
			picker.MinWidth = 260;
			picker.HorizontalAlignment = HorizontalAlignment.Left;
			AutomationProperties.SetName(picker, "Interface panel");
			header.Children.Add(picker);
			Children.Add(header);
			var zoomStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
			// The remembered zoom is assigned before the PropertyChanged handler is attached
			// further down, so this assignment does not trigger a layout.
			zoom.Value = state.Zoom; AutomationProperties.SetName(zoom, "Screenshot zoom");
			zoom.VerticalAlignment = VerticalAlignment.Center; zoomLabel.VerticalAlignment = VerticalAlignment.Center; zoomLabel.FontSize = 12; zoomLabel.MinWidth = 44;
			zoomStrip.Children.Add(zoom); zoomStrip.Children.Add(zoomLabel);
			var reset = new Button { Content = "Reset Zoom" }; reset.Click += (_, _) => zoom.Value = 1; zoomStrip.Children.Add(reset);
			imageColumn.Children.Add(zoomStrip);
			imageScroll.Content = new Border { Child = canvas, Padding = new(10) };
			AtlasPresentation.Resource(imageScroll, BackgroundProperty, "AtlasSubtleBrush");
			imageColumn.Children.Add(imageScroll);
			imageColumn.Children.Add(conditions);
			imageColumn.Children.Add(ArticleRenderer.Label("Hover to highlight a control, then click for its explanation. You can also choose a control from the directory.", 11, false));
			imageColumn.Children.Add(coverage);

			var directoryToolbar = new DockPanel();
			directoryToolbar.Children.Add(ArticleRenderer.Label("Control directory", 14, true));
			// Select(null) clears the stored selection, un-highlights every hotspot and shows the
			// "Choose a control" prompt.
			var deselect = new Button { Content = "Deselect" }; deselect.Click += (_, _) => Select(null);
			DockPanel.SetDock(deselect, Dock.Right); directoryToolbar.Children.Insert(0, deselect);
			deselect.Classes.Add("quiet");
			details.Children.Add(directoryToolbar);
			// Guided tours are meaningful only as Beginner content.
			guided.IsVisible = level == "beginner" && A(guide["guided_control_ids"]).Any();
			details.Children.Add(guided); details.Children.Add(query);
			list.ItemTemplate = new FuncDataTemplate<Item>((item, _) => new TextBlock { Text = item?.ToString() ?? "", TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19, MaxWidth = 270, });
			details.Children.Add(list); details.Children.Add(AtlasPresentation.Rule()); details.Children.Add(explanation);
			columns.ColumnSpacing = 16; columns.RowSpacing = 20;
			columns.Children.Add(imageColumn);
			Grid.SetColumn(details, 1); columns.Children.Add(details);
			var s = new ScrollViewer { Content = columns, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
			Grid.SetRow(s, 1); Children.Add(s);
			// Each panel change goes through Load. The initial SelectedIndex assignment at the end
			// of the constructor also reaches Load through this handler.
			picker.SelectionChanged += (_, _) => { if (picker.SelectedIndex >= 0) Load(shots[picker.SelectedIndex]); };
			// Stores the zoom in the shared State before re-laying out, so LayoutImage reads the
			// new value.
			zoom.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) { state.Zoom = zoom.Value; LayoutImage(); } };
			query.TextChanged += (_, _) => RefreshDirectory(); guided.IsCheckedChanged += (_, _) => RefreshDirectory();
			list.SelectionChanged += (_, _) => { if (!busy && list.SelectedItem is Item item) Select(item.Node); };
			imageScroll.SizeChanged += (_, _) => LayoutImage();
			// Switches between two columns and a stacked layout at 800 px. For example, at width
			// 1000 the image column gets 684 (1000 − 300 − 16 spacing) and the details column gets
			// 300. At width 600 both columns take the full width, the details move to row 1 and
			// the image viewport is fixed at 500. In the wide layout the viewport height is
			// Bounds.Height − 180, clamped to 360–650.
			SizeChanged += (_, _) => { var w = Math.Max(200, Bounds.Width); var narrow = w < 800; columns.Width = w; imageColumn.Width = narrow ? w : Math.Max(200, w - 316); details.Width = narrow ? w : 300; columns.ColumnDefinitions = new(narrow ? "*" : "*,300"); columns.RowDefinitions = new(narrow ? "Auto,Auto" : "*"); Grid.SetColumn(details, narrow ? 0 : 1); Grid.SetRow(details, narrow ? 1 : 0); imageScroll.Height = narrow ? 500 : Math.Max(360, Math.Min(650, Bounds.Height - 180)); };
			// Releases the decoded bitmap when the view leaves the visual tree. Load creates a new
			// one when it runs again.
			DetachedFromVisualTree += (_, _) => { bitmap?.Dispose(); bitmap = null; };
			var rememberedIndex = Array.FindIndex(shots, s => T(s, "id") == state.Panel);
			// Restores the remembered panel, falls back to the first one, or leaves nothing
			// selected when there are no screenshots. A non-negative index fires SelectionChanged
			// and therefore Load.
			picker.SelectedIndex = rememberedIndex >= 0 ? rememberedIndex : shots.Length > 0 ? 0 : -1;
			if (shots.Length == 0) imageColumn.Children.Add(ArticleRenderer.Label("Interface images are not available. Continue with How to use for the written walkthrough.", 13, false));
		}

		void Load(JsonNode selected)
		{
			// Load runs again for the remembered panel when the view is recreated. In that case
			// changed is false, and the remembered selection, query and zoom are kept.
			var changed = state.Panel != T(selected, "id");
			shot = selected; state.Panel = T(selected, "id");
			if (changed) { state.Selected = ""; query.Text = ""; }
			bitmap?.Dispose(); bitmap = null;
			// Setting zoom.Value here triggers LayoutImage through the handler. Because bitmap was
			// just cleared, that call only updates the percentage label.
			if (changed) { state.Zoom = 1; zoom.Value = 1; }
			canvas.Children.Clear(); hotspots.Clear();
			conditions.Text = T(selected, "conditions");
			// The notice appears when any entry in undocumented_controls references the current
			// screenshot id.
			coverage.Text = A(guide["undocumented_controls"]).Any(c => T(c, "screenshot_id") == state.Panel) ? "Some controls in this capture do not have explanations yet." : "";
			try
			{
				// The root ends with a separator so that a sibling directory whose name merely
				// starts with the same prefix fails the StartsWith test. Assets whose resolved
				// path leaves the payload directory are rejected.
				var asset = T(selected, "asset"); var root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar; var path = Path.GetFullPath(Path.Combine(directory, "InterfaceAssets", asset));
				if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path)) throw new IOException("Screenshot asset unavailable.");
				var data = File.ReadAllBytes(path); var expected = T(selected, "sha256");
				// The sha256 field must be exactly 64 characters and must match the file's hash
				// hex, compared case-insensitively. Any other length is rejected without hashing.
				if (expected.Length != 64 || !Convert.ToHexString(SHA256.HashData(data)).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("Screenshot integrity check failed.");
				using var stream = new MemoryStream(data); bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
				// A missing width or height gives null, which never equals an int, so captures
				// without recorded dimensions are rejected as well.
				if (bitmap.PixelSize.Width != selected["width"]?.GetValue<int>() || bitmap.PixelSize.Height != selected["height"]?.GetValue<int>()) throw new IOException("Screenshot dimensions do not match its receipt.");
				LayoutImage();
			}
			catch (Exception ex) { bitmap?.Dispose(); bitmap = null; canvas.Width = 400; canvas.Height = 100; canvas.Children.Add(ArticleRenderer.Label("Screenshot unavailable. " + ex.Message, 13, false)); }
			RefreshDirectory();
			// The remembered control is restored only if it belongs to this panel. Otherwise
			// FirstOrDefault returns null and Select shows the prompt.
			Select(controls.FirstOrDefault(c => T(c, "id") == state.Selected && T(c, "screenshot_id") == state.Panel));
		}

		/// <summary>
		/// Controls attached to the current screenshot. Both the directory and the hotspots derive
		/// from this.
		/// </summary>
		IEnumerable<JsonNode> Current() => controls.Where(c => T(c, "screenshot_id") == state.Panel);

		void RefreshDirectory()
		{
			busy = true;
			var ids = A(guide["guided_control_ids"]).Select(x => x.GetValue<string>()).ToHashSet();
			// The guided filter applies only when the box is checked and the level is not
			// "advanced". The name must contain the query case-insensitively, and an empty query
			// matches every name.
			var items = Current().Where(c => (!guided.IsChecked.GetValueOrDefault() || level == "advanced" || ids.Contains(T(c, "id"))) && T(c, "name").Contains(query.Text ?? "", StringComparison.OrdinalIgnoreCase)).Select(c => new Item(c)).ToArray();
			list.ItemsSource = items;
			// Becomes null when the selected control is filtered out, so the list then shows no
			// highlight while the explanation remains.
			list.SelectedItem = items.FirstOrDefault(i => T(i.Node, "id") == state.Selected);
			busy = false;
		}

		void Select(JsonNode? control)
		{
			// The state is updated before RefreshDirectory so that the list re-selects the new
			// item.
			state.Selected = control is null ? "" : T(control, "id");
			RefreshDirectory();
			explanation.Children.Clear();
			// Restyles every hotspot, clearing hover highlights and marking only the new
			// selection.
			foreach (var entry in hotspots) Style(entry.Value, entry.Key == state.Selected, false);
			if (control is null)
			{
				explanation.Children.Add(ArticleRenderer.Label("Choose a control", 14, true));
				explanation.Children.Add(ArticleRenderer.Label(Current().Any() ? "Select a name in the directory or click its region in the screenshot. The explanation follows your Beginner or Advanced learning level." : "This captured panel has no control explanations yet. Choose another panel or use the written walkthrough.", 13, false));
				return;
			}
			explanation.Children.Add(ArticleRenderer.Label(T(control, "name"), 17, true));
			// Reads the sub-object named after the level. Any level other than "beginner" uses the
			// advanced field set, and a control without that sub-object shows only its name.
			var forLevel = control[level];
			if (forLevel is not null)
			{
				if (level == "beginner") {
					ArticleRenderer.Field(explanation, forLevel, "what", "What it does");
					ArticleRenderer.Field(explanation, forLevel, "why", "Why it matters");
					ArticleRenderer.Field(explanation, forLevel, "changes", "When you change it");
					ArticleRenderer.Field(explanation, forLevel, "starting_point", "Starting point");
					ArticleRenderer.FieldList(explanation, forLevel, "mistakes", "Avoid these mistakes");
				} else {
					ArticleRenderer.Field(explanation, forLevel, "function", "Technical function");
					ArticleRenderer.FieldList(explanation, forLevel, "parameters", "Parameters");
					ArticleRenderer.FieldList(explanation, forLevel, "interactions", "Interactions");
					ArticleRenderer.Field(explanation, forLevel, "performance", "Performance");
					ArticleRenderer.FieldList(explanation, forLevel, "limitations", "Limitations");
				}
			}
			var target = T(control, "related_section");
			// Hyphens in the section id become spaces in the caption. The navigate callback
			// receives the block id if present, else the FAQ id, else null.
			if (target is not null && target.Length > 0) { var go = new Button { Content = "Open " + target.Replace('-', ' ') }; go.Click += (_, _) => navigate(target, T(control, "related_block_id") is { Length: > 0 } block ? block : T(control, "related_faq_id") is { Length: > 0 } faq ? faq : null); explanation.Children.Add(go); }
		}

		/// <summary>
		/// A missing node or key reads as 0. A control without a region therefore gets a zero-area
		/// hotspot, which sorts last in LayoutImage.
		/// </summary>
		static double Number(JsonNode? n, string k) => n?[k]?.GetValue<double>() ?? 0;

		void LayoutImage()
		{
			zoomLabel.Text = $"{state.Zoom * 100:F0}%";
			if (bitmap is null || shot is null) return;
			// The viewport size is floored at 220×300 so the image still gets a usable size before
			// the scroll viewer has been measured.
			var available = new Size(Math.Max(220, imageScroll.Bounds.Width - 24), Math.Max(300, imageScroll.Bounds.Height - 24));
			var actual = new Size(bitmap.PixelSize.Width, bitmap.PixelSize.Height);
			var size = InterfaceGeometry.Fit(actual, available, state.Zoom);
			var width = size.Width; var height = size.Height;
			// Each layout discards and recreates the image and every hotspot, so hover state is
			// lost and the buttons must be rebuilt on every zoom or resize.
			canvas.Width = width; canvas.Height = height; canvas.Children.Clear(); hotspots.Clear();
			var image = new Avalonia.Controls.Image { Source = bitmap, Width = width, Height = height, Stretch = Stretch.Fill };
			AutomationProperties.SetName(image, T(shot, "title") + ". " + T(shot, "description")); canvas.Children.Add(image);
			// Larger regions are added first. Canvas draws later children on top, so smaller
			// regions nested inside larger ones stay clickable.
			foreach (var c in Current().OrderByDescending(c => Number(c["region"], "width") * Number(c["region"], "height")))
			{
				var r = c["region"]; var id = T(c, "id"); var p = InterfaceGeometry.Project(new(Number(r, "x"), Number(r, "y"), Number(r, "width"), Number(r, "height")), new(width, height));
				// The template is a plain Border bound to the button's own Background, BorderBrush
				// and BorderThickness. It has no content or default chrome, so whatever Style
				// assigns is exactly what is drawn.
				var button = new Button { UseLayoutRounding = false, MinWidth = 0, MinHeight = 0, Width = p.Width, Height = p.Height, Padding = new(0), CornerRadius = new(3), Template = new FuncControlTemplate<Button>((owner, _) => new Border { CornerRadius = new(3), [!Border.BackgroundProperty] = new Avalonia.Data.Binding("Background") { Source = owner }, [!Border.BorderBrushProperty] = new Avalonia.Data.Binding("BorderBrush") { Source = owner }, [!Border.BorderThicknessProperty] = new Avalonia.Data.Binding("BorderThickness") { Source = owner } }) };
				Canvas.SetLeft(button, p.X); Canvas.SetTop(button, p.Y); AutomationProperties.SetName(button, T(c, "name")); ToolTip.SetTip(button, T(c, "name"));
				button.Click += (_, _) => Select(c);
				// Hover and keyboard focus both use the hovered styling, and each handler
				// re-checks whether this id is currently selected.
				button.PointerEntered += (_, _) => Style(button, id == state.Selected, true); button.PointerExited += (_, _) => Style(button, id == state.Selected, false);
				button.GotFocus += (_, _) => Style(button, id == state.Selected, true); button.LostFocus += (_, _) => Style(button, id == state.Selected, false);
				Style(button, id == state.Selected, false); hotspots[id] = button; canvas.Children.Add(button);
			}
		}

		static void Style(Button button, bool selected, bool hovered)
		{
			// All three colours differ only in their first byte, which Color.Parse reads as alpha
			// in the eight-digit form. Unselected, unhovered buttons are therefore fully
			// transparent but remain clickable. Keyboard focus affects only the border colour and
			// thickness, not the fill.
			button.Background = new SolidColorBrush(Color.Parse(selected ? "#3B1689D4" : hovered ? "#241689D4" : "#001689D4"));
			button.BorderBrush = new SolidColorBrush(Color.Parse(selected || hovered || button.IsKeyboardFocusWithin ? "#FF1689D4" : "#001689D4"));
			button.BorderThickness = new(selected || button.IsKeyboardFocusWithin ? 2 : 1);
		}

		/// <summary>
		/// ToString supplies the control name that the list template displays.
		/// </summary>
		sealed record Item(JsonNode Node) { public override string ToString() => T(Node, "name"); }
	}
}
