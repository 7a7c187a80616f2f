/*
 * Runs a UI-thread self-test of the presentation layer, and also holds the desktop entry point,
 * app setup and small control helpers. PresentationChecks.Run checks InterfaceGeometry against
 * fixed numbers and renders inline article and Markdown samples through ArticleRenderer. It then
 * replays the hotspot regions from the interface catalogue and the sections stored in the
 * knowledge database, and returns the counts as JSON. Program starts AtlasApp, which loads the
 * styles and opens MainWindow. UI builds the shared controls and reads JSON fields with empty
 * fallbacks.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Atlas.Windows;

public static class PresentationChecks
{
    /// <summary>
    /// The first failed check throws InvalidOperationException, so a returned object always reads
    /// "passed"; the directory must hold interface-catalogue.json and knowledge.sqlite.
    /// </summary>
    public static JsonObject Run(string payloadDirectory)
    {
        // VerifyAccess throws unless the caller is on the UI thread, which building controls
        // requires.
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        int assertions = 0;
        // The counter goes up before each test, so checks made inside loops add to the reported
        // total.
        void Check(bool condition, string message) { assertions++; if (!condition) throw new InvalidOperationException("Presentation check: " + message); }
        // An absolute tolerance of 1e-8 absorbs floating-point rounding in the scaled values.
        void Near(double actual, double expected, string message) => Check(Math.Abs(actual - expected) < .00000001, message);

        int renderedSections = 0, blocks = 0, hotspotRegions = 0;
        var viewport = new Size(1000, 500);
        // A 600 by 400 image in a 1000 by 500 viewport at zoom 1 is expected to fit to 600 by 300.
        var fitOne = InterfaceGeometry.Fit(viewport, new Size(600, 400), 1);
        Near(fitOne.Width, 600, "aspect fit width"); Near(fitOne.Height, 300, "aspect fit height");
        // The normalized rectangle is scaled by the fitted size: .1×600=60, .2×300=60, .3×600=180,
        // .4×300=120.
        var projected = InterfaceGeometry.Project(new Rect(.1, .2, .3, .4), fitOne);
        Near(projected.X, 60, "normalized x"); Near(projected.Y, 60, "normalized y");
        Near(projected.Width, 180, "normalized width"); Near(projected.Height, 120, "normalized height");
        // The expected 300 and 600 match a 3000 by 1500 fit, five times the zoom-1 size.
        var fiveX = InterfaceGeometry.Project(new Rect(.1, .2, .3, .4), InterfaceGeometry.Fit(viewport, new Size(600, 400), 5));
        Near(fiveX.X, 300, "5x x"); Near(fiveX.Height, 600, "5x height");
        // x .9 plus width .3 reaches 1.2, past the right edge, which must raise
        // ArgumentOutOfRangeException.
        bool rejected = false; try { InterfaceGeometry.Project(new Rect(.9, .2, .3, .4), fitOne); } catch (ArgumentOutOfRangeException) { rejected = true; }
        Check(rejected, "out-of-image region rejected");
        rejected = false; try { InterfaceGeometry.Fit(viewport, new Size(double.NaN, 400), 1); } catch (ArgumentOutOfRangeException) { rejected = true; }
        Check(rejected, "nonfinite viewport rejected");

        // The link callback throws, so building fails if it opens a link; the table's first row
        // repeats its column names.
        var section = ArticleRenderer.Section(JsonNode.Parse("""
            {"id":"understand","title":"Understand","blocks":[
              {"id":"table-case","kind":"table","title":"Table","columns":["Control","Meaning"],"rows":[["Control","Meaning"],["Reference","Sample sky"]]},
              {"id":"code-case","kind":"example","code":"A < B && C > D","example":{"inputs":["Input"],"assumptions":["Assumption"],"instructions":["Step"],"expected":"Result","mistakes":["Mistake"]}},
              {"id":"warning","kind":"callout","title":"Limitation","text":"**Bold** and `literal` text."}
            ]}
            """)!.AsObject(), _ => throw new InvalidOperationException("Rendering must not open links"))!;
        var text = Descendants(section).OfType<TextBlock>().Select(Plain).ToArray();
        // No TextBlock may read exactly "Control", so the repeated header row must have been
        // dropped.
        Check(text.Count(x => x == "Reference") == 1, "table preserves one data row");
        Check(!text.Contains("Control"), "repeated rich-table header removed");
        Check(text.Contains("A < B && C > D"), "code preserved literally");
        Check(text.Contains("Result") && text.Contains("Mistake"), "example expected result and mistakes retained");
        Check(Descendants(section).OfType<Button>().Any(b => Equals(b.Content, "Copy")), "copy affordance present");
        Check(ArticleRenderer.BringAnchor(section, "warning"), "callout anchor navigable");
        // An unknown anchor id must return false.
        Check(!ArticleRenderer.BringAnchor(section, "absent"), "missing anchor does not invent a destination");
        // The desired width must stay within 430 plus .01 of slack, and the height must be finite.
        section.Measure(new Size(430, double.PositiveInfinity));
        Check(section.DesiredSize is { Width: <= 430.01, Height: var height } && double.IsFinite(height), "complex narrow article measures within viewport");
        var popup = ArticleRenderer.Markdown("# Heading\n\n3. Third\n4. Fourth\n\n| A | B |\n|---|---|\n| left | right |\n\n![photo](https://example.invalid/image.png)\n\n<!-- visible comment -->", _ => throw new InvalidOperationException("Render opened link"));
        text = Descendants(popup).OfType<TextBlock>().Select(Plain).ToArray();
        // Keeping 3 and 4 shows that the list keeps its source numbering.
        Check(text.Contains("3.") && text.Contains("4."), "ordered list starting number retained");
        // Image syntax and the HTML comment must stay visible as literal text.
        Check(text.Any(x => x.Contains("![photo]")), "remote image remains literal");
        Check(text.Any(x => x.Contains("visible comment")), "arbitrary HTML retained literally");
        Check(!Descendants(popup).OfType<Image>().Any(), "Markdown creates no remote image control");

        var interfaceCatalog = JsonNode.Parse(File.ReadAllText(Path.Combine(payloadDirectory, "interface-catalogue.json")))!;
        foreach (var guide in interfaceCatalog["guides"]!.AsArray())
            foreach (var hotspot in ArticleRenderer.Items(guide?["controls"]))
            {
                // A missing region or coordinate ends the run with an exception.
                var region = hotspot!["region"]!;
                var bounds = new Rect(region["x"]!.GetValue<double>(), region["y"]!.GetValue<double>(),
                    region["width"]!.GetValue<double>(), region["height"]!.GetValue<double>());
                foreach (var zoom in new double[] { 1, 5 })
                {
                    // Each region must stay inside a 640 by 480 image and its fivefold
                    // enlargement, with .01 of slack.
                    var shown = InterfaceGeometry.Project(bounds, new Size(640 * zoom, 480 * zoom));
                    Check(shown.Right <= 640 * zoom + .01 && shown.Bottom <= 480 * zoom + .01, "real hotspot remains on image");
                }
                // Counted once per region, not once per zoom.
                hotspotRegions++;
            }

        // Opened read-only, so the checks cannot write to the database.
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(payloadDirectory, "knowledge.sqlite"),
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT article_json FROM rich_articles";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var root = JsonNode.Parse(reader.GetString(0))!;
            var sections = ArticleRenderer.Items(root["sections"]);
            // Adds the sections of the beginner and advanced learning tracks to the top-level
            // ones.
            foreach (var track in new[] { "beginner", "advanced" })
                sections = sections.Concat(ArticleRenderer.Items(root["learning_tracks"]?[track]?["sections"]));
            // OfType skips entries that are not JSON objects.
            foreach (var renderedSection in sections.OfType<JsonObject>())
            {
                Check(ArticleRenderer.Section(renderedSection, _ => throw new InvalidOperationException("Content loading opened link")) is not null, "real section builds");
                renderedSections++;
                blocks += ArticleRenderer.Items(renderedSection["blocks"]).Count();
            }
        }

        return new JsonObject
        {
            ["status"] = "passed",
            ["assertions"] = assertions,
            ["rendered_sections"] = renderedSections,
            ["rendered_blocks"] = blocks,
            ["real_hotspot_regions"] = hotspotRegions,
            ["scope"] = "UI-thread construction, narrow measurement, Markdown/content contracts and geometry; not Windows execution, pointer interaction or visual acceptance"
        };

        // Yields the root first, so text set on the root is also checked.
        static System.Collections.Generic.IEnumerable<Control> Descendants(Control root) => new[] { root }.Concat(root.GetLogicalDescendants().OfType<Control>());
        // Prefers Inlines, since runs may leave Text unset; otherwise it uses Text or "".
        static string Plain(TextBlock block) => block.Inlines is { Count: > 0 } inlines ? string.Concat(inlines.Select(InlineText)) : block.Text ?? "";
        // Flattens nested spans recursively and reads the labels of inline buttons; other inlines
        // add nothing.
        static string InlineText(Avalonia.Controls.Documents.Inline inline) => inline switch
        {
            Avalonia.Controls.Documents.Run run => run.Text ?? "",
            Avalonia.Controls.Documents.Span span => string.Concat(span.Inlines.Select(InlineText)),
            Avalonia.Controls.Documents.InlineUIContainer { Child: Button { Content: var content } } => content?.ToString() ?? "",
            _ => ""
        };
    }
}

internal static class Program
{
    /// <summary>
    /// Windows desktop UI features expect the main thread to be a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<AtlasApp>().UsePlatformDetect().LogToTrace();
}

public sealed class AtlasApp : Application
{
    public override void Initialize()
    {
        Name = "BelveLia Atlas";
        Styles.Add(new FluentTheme());
        // Added after FluentTheme, so the app's own styles win where both set a property.
        Styles.Add(new StyleInclude(new Uri("avares://Atlas.Windows/"))
        {
            Source = new Uri("avares://Atlas.Windows/AtlasStyles.axaml")
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(desktop.Args ?? Array.Empty<string>());
        base.OnFrameworkInitializationCompleted();
    }
}

public static class UI
{
    /// <summary>
    /// Line height is 1.45 times the font size, and text always wraps.
    /// </summary>
    public static TextBlock Text(string s, double size = 13, bool bold = false) => new()
    { Text = s, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.45 };

    public static Button Button(string text, Action action)
    {
        var b = new Button { Content = text };
        b.Classes.Add("quiet");
        b.Click += (_, _) => action();
        // The label stays as the automation name even when IconButton replaces the content.
        AutomationProperties.SetName(b, text);
        return b;
    }

    public static TextBlock Secondary(string s, double size = 12)
    { var t = Text(s, size); t.Classes.Add("secondary"); return t; }

    public static Border Rule(Control c, Thickness padding)
        => new() { Child = c, Padding = padding, Classes = { "rule" } };

    public static Control Icon(string name, double size = 17)
    {
        // Shapes use coordinates up to 18 and are scaled uniformly to size; unknown names get the
        // last shape.
        var d = name switch
        {
            "home" => "M2,10 L10,3 L18,10 M4,9 L4,18 L8,18 L8,12 L12,12 L12,18 L16,18 L16,9",
            "all" or "categories" => "M3,3 H8 V8 H3 Z M12,3 H17 V8 H12 Z M3,12 H8 V17 H3 Z M12,12 H17 V17 H12 Z",
            "processes" => "M2,5 H18 M2,10 H18 M2,15 H18 M6,3 V7 M13,8 V12 M8,13 V17",
            "scripts" => "M7,3 H5 V8 L3,10 L5,12 V17 H7 M13,3 H15 V8 L17,10 L15,12 V17 H13",
            "favorites" => "M10,2 L12.5,7 L18,8 L14,12 L15,18 L10,15 L5,18 L6,12 L2,8 L7.5,7 Z",
            "recent" => "M10,2 A8,8 0 1 1 2,10 A8,8 0 0 1 10,2 M10,5 V10 H6",
            "back" => "M12,4 L6,10 L12,16",
            "sidebar" => "M2,3 H18 V17 H2 Z M7,3 V17",
            "search" => "M14,8 A6,6 0 1 1 2,8 A6,6 0 1 1 14,8 M12,12 L18,18",
            "problems" => "M10,2 A8,8 0 1 1 2,10 A8,8 0 0 1 10,2 M10,6 V11 M10,14 V15",
            _ => "M10,2 A8,8 0 1 1 2,10 A8,8 0 0 1 10,2 M10,9 V15 M10,5 V6"
        };
        var p = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(d), StrokeThickness = 1.5,
            Width = size, Height = size, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        // Binding to the resource observable makes the stroke follow changes to AtlasAccentBrush.
        p.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, p.GetResourceObservable("AtlasAccentBrush"));
        return p;
    }

    public static Button IconButton(string icon, string label, Action action)
    {
        // The label stays as the tooltip, so the icon-only button remains identifiable.
        var b = Button(label, action); b.Content = Icon(icon); ToolTip.SetTip(b, label); return b;
    }

    public static StackPanel Stack(params Control[] c)
    { var s = new StackPanel { Spacing = 10 }; foreach (var x in c) s.Children.Add(x); return s; }
    /// <summary>
    /// Reuses Stack, then turns it horizontal and narrows the spacing from 10 to 7.
    /// </summary>
    public static StackPanel Row(params Control[] c) { var s = Stack(c); s.Orientation = Orientation.Horizontal; s.Spacing = 7; return s; }
    /// <summary>
    /// Turning off horizontal scrolling makes wrapping text fit the viewport width.
    /// </summary>
    public static ScrollViewer Scroll(Control c) => new() { Content = c, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    public static Border Pad(Control c, double pad = 24)
    { return new Border { Child = c, Padding = new Thickness(pad) }; }
    /// <summary>
    /// Gives "" for a null node or a missing key.
    /// </summary>
    public static string T(JsonNode? n, string k) => n?[k]?.ToString() ?? "";
    /// <summary>
    /// A missing or non-array value yields a new empty array that is not attached to n.
    /// </summary>
    public static JsonArray A(JsonNode? n, string k) => n?[k] as JsonArray ?? new JsonArray();
}
