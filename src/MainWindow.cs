/*
 * Builds the main window: a licence gate comes first, and only after it opens does the window load
 * the catalogue from the payload folder and the per-user library, then lay out a toolbar, a
 * sidebar with counts, a searchable result list and a detail pane. Navigation, filters, search
 * text and sort order all feed Reload, which queries the store and refills the list. OpenTool
 * loads one entry, and RenderDetail rebuilds the detail pane from the current level and chapter.
 * The mutable fields (navigation, filter, level, chapter, detail, history) are shared state that
 * these methods read, and most changes are also saved through the library. Secondary windows go
 * through Dialog, and Diagnostics renders screenshots and writes a check receipt before closing
 * the window.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Atlas.Windows.Licensing;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Atlas.Windows.Licensing.Gumroad;

namespace Atlas.Windows;

/// <summary>Windows application shell over the shared catalogue/content model.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Starts as an unconfigured service so the field is never null; the constructor replaces it
    /// only when the product configuration opens, and only then is disposal on close registered.
    /// </summary>
    private readonly LicenseService licensing = LicenseService.CreateUnconfigured();
    /// <summary>
    /// Folder of the catalogue payload, assigned in InitializeWorkspace and handed to the interface
    /// views and the diagnostics checks.
    /// </summary>
    private string payload = "";
    private readonly bool extendedDiagnostics;
    /// <summary>
    /// Assigned only in InitializeWorkspace, so any method that reads store or library may run only
    /// after the workspace has been built.
    /// </summary>
    private CatalogueStore store = null!;
    private UserLibrary library = null!;
    private readonly TextBox search = new() { MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "Search tools, aliases, problems", FontSize = 13 };
    private readonly ListBox results = new() { HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
    private readonly ContentControl detailHost = new();
    /// <summary>
    /// count shows the number of rows Reload produced, and catalogueTitle shows the label of the
    /// current navigation.
    /// </summary>
    private readonly TextBlock count = UI.Text("", 13), catalogueTitle = UI.Text("All Tools", 14, true);
    /// <summary>
    /// The three dictionaries are keyed by navigation id, such as "all" or "category:&lt;id&gt;";
    /// RefreshNavigation combines them, and an id with no entry in navCounts (for example "home" or
    /// "about") gets no count badge.
    /// </summary>
    private readonly Dictionary<string, Button> navButtons = new();
    private readonly Dictionary<string, string> navLabels = new();
    private readonly Dictionary<string, int> navCounts = new();
    private readonly TextBlock persistenceStatus = UI.Text("", 13);
    private readonly StackPanel nav = new() { Spacing = 3, Margin = new(10) };
    /// <summary>
    /// An all-null filter applies no restriction; Navigate and the Clear filters button reset to
    /// this same value.
    /// </summary>
    private CatalogueFilter filter = new(null, null, null, null, null, null, null, null);
    /// <summary>
    /// Defaults only until InitializeWorkspace restores the stored level, learning section, sort
    /// order and navigation from the library.
    /// </summary>
    private string navigation = "all", level = "beginner", chapter = "understand", sort = "relevance";
    /// <summary>
    /// The entry shown in the detail pane, or null while a directory view or the placeholder is
    /// shown.
    /// </summary>
    private ToolDetail? detail;
    /// <summary>
    /// Ids of previously opened entries; OpenTool pushes the outgoing id when it moves to a
    /// different one, and Back pops and reopens without pushing.
    /// </summary>
    private readonly Stack<string> history = new();
    /// <summary>
    /// True while Reload replaces the list items and selection, so the list's SelectionChanged
    /// handler does not reopen a tool as a side effect.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Anchor that the next RenderDetail scrolls to; it is also passed to the FAQ renderer and
    /// cleared once applied.
    /// </summary>
    private string? pendingAnchor;

    public MainWindow(string[] args)
    {
        Icon = new WindowIcon(Path.Combine(AppContext.BaseDirectory, "SharedUI/AppIcon.ico"));
        // True only when the exact flag is present; Diagnostics uses it to add the UI sweeps and
        // the per-theme screenshots.
        extendedDiagnostics = args.Contains("--extended-diagnostics");
        Title = "AstroProcess Atlas — Windows Preview"; Width = 1380; Height = 880; MinWidth = 1080; MinHeight = 640; FontSize = 13;
        FontFamily = new("Segoe UI, Helvetica Neue, sans-serif");
        Title = "AstroProcess Atlas";
        // Any argument at all shows this notice and returns before licensing, so the workspace is
        // built only for an argument-free launch.
        if (args.Length != 0)
        {
            Content = UI.Pad(UI.Stack(UI.Text("Launch AstroProcess Atlas normally", 24, true), UI.Text("This distribution does not accept development or test launch options.")), 24);
            return;
        }

        // Reads the product configuration from license-product.json beside the executable; any
        // exception leads to the message below instead of the access view.
        try { licensing = GumroadLiveConfiguration.Open(Path.Combine(AppContext.BaseDirectory, "license-product.json")); }
        catch
        {
            Content = UI.Pad(UI.Stack(
                UI.Text("License configuration unavailable", 24, true),
                UI.Text("Extract the complete Windows download into a fresh folder, then reopen AstroProcess Atlas. Your activation and notes have been preserved.")), 24);
            return;
        }
        // The access view decides when to build the workspace through the first callback; the
        // second closes every owned window, enumerating a ToArray copy because closing windows
        // changes OwnedWindows.
        Content = new ProductionAccessView(licensing, () => InitializeWorkspace(args), () => { foreach (var window in OwnedWindows.ToArray()) window.Close(); }, OpenPurchase);
        // Registered only after the configuration opened, so the replaced service is the one
        // disposed.
        Closed += (_, _) => licensing.Dispose();
    }

    /// <summary>
    /// Returns the full workspace control, or an error panel if the store or library cannot be
    /// opened, in which case none of the handlers below are attached.
    /// </summary>
    private Control InitializeWorkspace(string[] args)
    {
        // Preserve an explicit payload selection; normal use reads the immutable payload beside the executable.
        string? argumentAfter(string key)
        {
            // Returns the token after the key, so ["--payload", "x"] gives "x"; a missing key, or
            // a key in the last position, gives null.
            int i = Array.IndexOf(args, key);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
        // Without an explicit choice, the catalogue is read from the PublicPayload folder next to
        // the executable.
        payload = argumentAfter("--payload") ?? Path.Combine(AppContext.BaseDirectory, "PublicPayload");
        try
        {
            store = new CatalogueStore(payload);
            library = new UserLibrary(argumentAfter("--user-data"));
            // The stored navigation may be absent, in which case the workspace opens on "home".
            level = library.LearningLevel; chapter = library.LearningSection; sort = library.SortOrder; navigation = library.Navigation ?? "home";
            // Stored filters are strings: "level" = "2" becomes 2 and "compatibility" = "True"
            // becomes true, while missing or unparsable values become null and impose no
            // restriction.
            filter = new(library.Filters.GetValueOrDefault("kind"), library.Filters.GetValueOrDefault("origin"), library.Filters.GetValueOrDefault("category"), library.Filters.GetValueOrDefault("stage"), int.TryParse(library.Filters.GetValueOrDefault("level"), out var fl) ? fl : null, bool.TryParse(library.Filters.GetValueOrDefault("compatibility"), out var fc) ? fc : null, null, null);
        }
        catch (Exception ex)
        {
            return UI.Pad(UI.Stack(UI.Text("Catalogue could not be opened", 24, true), UI.Text(ex.Message)), 24);
        }
        // Columns are sidebar (220), splitter, result list (290), splitter and detail pane; rows
        // are toolbar, content and the persistence status bar.
        var root = new Grid { ColumnDefinitions = new("220,1,290,1,*"), RowDefinitions = new("Auto,*,Auto") };

        // Flips the sidebar column between 0 and 220; any non-zero width, including one set by
        // dragging a splitter, collapses it.
        var toolbar = UI.Row(UI.IconButton("sidebar", "Toggle sidebar", () =>
            root.ColumnDefinitions[0].Width = root.ColumnDefinitions[0].Width.Value == 0 ? new(220) : new(0)),
            UI.IconButton("back", "Back", () => { if (history.TryPop(out var last)) OpenTool(last, false); }),
            UI.IconButton("home", "Home", () => Navigate("home")), UI.Button("Quick Lookup  Ctrl+K", QuickLookup),
            UI.Button("Appearance", Appearance), UI.Button("License",
                () => Dialog("Windows license", LicenseView.Create(licensing, OpenPurchase))));
        toolbar.Margin = new(10, 4);
        var toolbarRule = UI.Rule(toolbar, new(0));
        // The toolbar spans all five columns, over the splitters as well.
        Grid.SetColumnSpan(toolbarRule, 5);
        root.Children.Add(toolbarRule);

        var sidebar = UI.Scroll(nav);
        // Binding to the resource observable keeps the sidebar background in step with theme
        // changes.
        sidebar.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, sidebar.GetResourceObservable("AtlasSubtleBrush"));
        Grid.SetRow(sidebar, 1); root.Children.Add(sidebar);
        // The array order is the sidebar order, and the group headings are inserted just before
        // "categories" and "favorites".
        foreach (var (title, id) in new[] { ("Home", "home"), ("All Tools", "all"), ("Processes", "processes"), ("Scripts", "scripts"), ("Categories", "categories"), ("Problems", "problems"), ("Favourites", "favorites"), ("Recently Viewed", "recent") })
        {
            if (id == "categories") nav.Children.Add(NavigationHeading("Discover"));
            if (id == "favorites") nav.Children.Add(NavigationHeading("Your Library"));
            NavButton(title, id);
        }
        // These counts come from one unfiltered, empty-search browse at start-up; only the
        // favourites and recent counts are recomputed later, in RefreshNavigation.
        var allRows = store.Browse(null, "", "relevance");
        navCounts["all"] = allRows.Count;
        navCounts["processes"] = allRows.Count(x => x.Kind == "process");
        navCounts["scripts"] = allRows.Count(x => x.Kind == "script");
        navCounts["problems"] = store.Problems.Count;
        nav.Children.Add(NavigationHeading("Categories"));
        // Category navigation ids are "category:" plus the taxonomy id, a prefix that Reload
        // strips to scope the query.
        foreach (var c in store.Taxonomy("category")) { navCounts["category:" + c.Id] = c.Count; NavButton(c.Label, "category:" + c.Id); }
        NavButton("About this knowledge base", "about");

        var browser = new Grid { RowDefinitions = new("Auto,*") };
        var sortPicker = new ComboBox { ItemsSource = new[] { "relevance", "name", "depth" }, SelectedItem = sort, FontSize = 11 };
        // A new sort order is saved to the library and applied immediately; a null selection falls
        // back to "relevance".
        sortPicker.SelectionChanged += (_, _) => { sort = sortPicker.SelectedItem?.ToString() ?? "relevance"; library.SetSortOrder(sort); Reload(); };
        var headerLine = new DockPanel();
        var filterButton = UI.Button("Filters", Filters); DockPanel.SetDock(filterButton, Dock.Right);
        headerLine.Children.Add(filterButton); headerLine.Children.Add(catalogueTitle);
        var searchLine = new Grid { ColumnDefinitions = new("*,Auto") };
        searchLine.Children.Add(search);
        // Clearing the text fires TextChanged, which triggers the Reload.
        var clear = UI.Button("×", () => search.Text = ""); AutomationProperties.SetName(clear, "Clear search"); Grid.SetColumn(clear, 1); searchLine.Children.Add(clear);
        var countLine = new DockPanel(); sortPicker.HorizontalAlignment = HorizontalAlignment.Right; DockPanel.SetDock(sortPicker, Dock.Right);
        countLine.Children.Add(sortPicker); count.Classes.Add("secondary"); count.FontSize = 11; count.VerticalAlignment = VerticalAlignment.Center; countLine.Children.Add(count);
        browser.Children.Add(UI.Rule(UI.Stack(headerLine, searchLine, countLine), new(14, 10)));
        results.Classes.Add("catalogue"); Grid.SetRow(results, 1); browser.Children.Add(results);
        Grid.SetColumn(browser, 2); Grid.SetRow(browser, 1); root.Children.Add(browser);

        // Splitters occupy the one-pixel columns 1 and 3, between the three panes.
        foreach (var col in new[] { 1, 3 })
        {
            var splitter = new GridSplitter { Width = 1, Background = new SolidColorBrush(Color.Parse("#20888888")), ResizeDirection = GridResizeDirection.Columns };
            Grid.SetColumn(splitter, col); Grid.SetRow(splitter, 1); root.Children.Add(splitter);
        }
        Grid.SetColumn(detailHost, 4); Grid.SetRow(detailHost, 1); root.Children.Add(detailHost);

        // The bar holds the library's persistence error text plus actions to retry saving or to
        // back up and recover the store.
        var statusRow = UI.Row(persistenceStatus, UI.Button("Retry save", () => library.RetryPersistence()),
                               UI.Button("Back up and recover", () => library.RecoverCorruptStore()));
        Grid.SetRow(statusRow, 2); Grid.SetColumnSpan(statusRow, 5); root.Children.Add(statusRow);
        // Runs on every library Changed event and once at once, so the bar starts hidden or shown
        // according to the current error.
        Action showPersistence = () => { statusRow.IsVisible = library.PersistenceError != null; persistenceStatus.Text = library.PersistenceError ?? ""; };
        library.Changed += showPersistence;
        showPersistence();

        // Each card asks the store for the entry's detail to show the summary for the current
        // learning level, falling back to the row description when that summary is empty.
        results.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ToolSummary>((t, _) =>
        {
            if (t == null) return UI.Text("");
            var detail = store.Detail(t.Id);
            var summary = UI.T(detail?.Article?["learning_tracks"]?[level], "summary");
            if (summary == "") summary = t.Description ?? "";
            var line = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 6 };
            // A trailing star marks favourites, and the name is trimmed to one line.
            var name = UI.Text(t.Name + (library.Favorites.Contains(t.Id) ? "  ★" : ""), 13, true); name.MaxLines = 1; name.TextTrimming = TextTrimming.CharacterEllipsis;
            line.Children.Add(name);
            if (t.Distribution == "external") { var badge = new Border { Child = UI.Secondary("External", 10), Padding = new(5, 2), CornerRadius = new(4) }; badge.Classes.Add("subtle"); Grid.SetColumn(badge, 1); line.Children.Add(badge); }
            var text = new TextBlock { Text = summary, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis };
            // Joins kind, origin and first category label, skipping empty parts; kind "process",
            // origin "third_party" and a category labelled "Noise" give "Process · Third Party ·
            // Noise".
            var meta = UI.Text(string.Join(" · ", new[] { System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t.Kind), t.Origin == "unknown" ? "Origin unknown" : TitleCase(t.Origin), store.Taxonomy("category").FirstOrDefault(c => c.Id == t.Categories.FirstOrDefault())?.Label }.Where(v => !string.IsNullOrEmpty(v))), 10);
            var card = UI.Stack(line, text, meta); card.Spacing = 5; card.Margin = new(0, 2);
            return card;
        });
        // Ignored while Reload is reselecting rows; otherwise picking a row opens that tool.
        results.SelectionChanged += (_, _) => { if (!updating && results.SelectedItem is ToolSummary t) OpenTool(t.Id); };
        // Non-empty text while a directory view is active switches to all tools; navigation is set
        // directly, so nothing is saved and the sidebar highlight changes through Reload's
        // RefreshNavigation.
        search.TextChanged += (_, _) => { if (!string.IsNullOrEmpty(search.Text) && navigation is "home" or "categories" or "problems" or "about") navigation = "all"; Reload(); };
        search.KeyDown += (_, e) =>
        {
            // Moves the list selection while focus stays in the search box, clamped to 0..count-1,
            // so with no selection (-1) both Down and Up land on the first row.
            if ((e.Key == Avalonia.Input.Key.Down || e.Key == Avalonia.Input.Key.Up) && results.ItemCount > 0)
            { results.SelectedIndex = Math.Clamp(results.SelectedIndex + (e.Key == Avalonia.Input.Key.Down ? 1 : -1), 0, results.ItemCount - 1); e.Handled = true; return; }
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                // Enter opens the selected row, or the first row when nothing is selected.
                if ((results.SelectedItem ?? results.Items.Cast<object>().FirstOrDefault()) is ToolSummary selected) OpenTool(selected.Id);
                e.Handled = true;
            }
        };
        KeyDown += (_, e) =>
        {
            // The Ctrl+F and Ctrl+K shortcuts work only while the licence is active.
            if (licensing.Snapshot.Status != LicenseStatus.Active) return;
            if (!e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)) return;
            if (e.Key == Avalonia.Input.Key.F) { search.Focus(); e.Handled = true; }
            if (e.Key == Avalonia.Input.Key.K) { QuickLookup(); e.Handled = true; }
        };
        var diagnostics = argumentAfter("--diagnostics");
        // The checks start once the window has opened, so they see a shown window.
        if (diagnostics != null) Opened += async (_, _) => await Diagnostics(diagnostics);
        SetAppearance(); Reload();
        // A saved tool is reopened without a history push; otherwise the saved navigation is
        // shown, and each path reloads the list as well.
        if (library.SelectedToolID is { } openIt) OpenTool(openIt, false); else Navigate(navigation);
        Reload();

        return root;
    }

    private static TextBlock NavigationHeading(string title)
    {
        var heading = UI.Secondary(title, 11);
        heading.FontWeight = FontWeight.SemiBold; heading.Margin = new(8, 12, 0, 4);
        return heading;
    }
    /// <summary>
    /// Registers the label and button under the id; the button's content is filled in later by
    /// RefreshNavigation.
    /// </summary>
    private void NavButton(string title, string id)
    {
        navLabels[id] = title;
        var button = UI.Button(title, () => Navigate(id)); navButtons[id] = button;
        button.HorizontalAlignment = HorizontalAlignment.Stretch; button.HorizontalContentAlignment = HorizontalAlignment.Stretch; button.Padding = new(8, 7); nav.Children.Add(button);
    }
    private void RefreshNavigation()
    {
        // The favourites and recent counts are read from the library on every refresh, so the
        // badges follow toggles and visits.
        navCounts["favorites"] = library.Favorites.Count; navCounts["recent"] = library.RecentIDs.Count;
        foreach (var (id, button) in navButtons)
        {
            var line = new Grid { ColumnDefinitions = new("22,*,Auto"), ColumnSpacing = 5 };
            // Every category button shares the "categories" icon; the other ids use an icon named
            // after themselves.
            line.Children.Add(UI.Icon(id.StartsWith("category:") ? "categories" : id, 17));
            var label = new TextBlock { Text = navLabels[id], FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 1); line.Children.Add(label);
            if (navCounts.TryGetValue(id, out var value))
            {
                var badge = UI.Text(value.ToString(), 11); badge.Opacity = 0.6; badge.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(badge, 2); line.Children.Add(badge);
            }
            // Content is rebuilt on every call, and only the button whose id equals the current
            // navigation is marked selected.
            button.Content = line; button.Classes.Set("selected", id == navigation);
        }
    }
    private void Navigate(string id)
    {
        var departing = detail?.Article;
        // Leaving a tool resets the lab session of the article being left.
        if (departing != null) AtlasLabs.ResetSession(UI.T(departing, "lab"));
        navigation = id; foreach (var (key, button) in navButtons) button.Classes.Set("selected", key == id);
        // The saved navigation gets no tool id. Filter, search text and detail are cleared before
        // Reload, so no row stays selected; clearing non-empty search text also fires a Reload
        // through TextChanged.
        library.SaveNavigation(id, null); filter = new(null, null, null, null, null, null, null, null); search.Text = ""; detail = null; Reload();
        // Problem pages and the home, categories, problems and about views go to the directory
        // views; every other id shows the "Choose a tool" placeholder.
        if (id.StartsWith("problem:")) ShowDirectory(id);
        else if (id is "home" or "categories" or "problems" or "about") ShowDirectory(id);
        else detailHost.Content = UI.Pad(UI.Stack(UI.Text("Choose a tool", 24, true), UI.Text("Select an entry to read its guide, parameters and source references.")), 24);
    }
    private void Reload()
    {
        try
        {
            // Only non-empty values are stored, so Kind "script" with Level 2 saves {kind: script,
            // level: 2}.
            library.SetFilters(new Dictionary<string, string> { ["kind"] = filter.Kind ?? "", ["origin"] = filter.Origin ?? "", ["category"] = filter.Category ?? "", ["stage"] = filter.Stage ?? "", ["level"] = filter.Level?.ToString() ?? "", ["compatibility"] = filter.CompatibilityKnown?.ToString() ?? "" }.Where(p => p.Value != "").ToDictionary());
            // Navigation narrows the user's filter: "processes" and "scripts" force the kind, and
            // the "category:", "stage:" and "problem:" prefixes (9, 6 and 8 characters) are
            // stripped to give the id.
            var scoped = filter with { Kind = navigation == "processes" ? "process" : navigation == "scripts" ? "script" : filter.Kind, Category = navigation.StartsWith("category:") ? navigation[9..] : filter.Category, Stage = navigation.StartsWith("stage:") ? navigation[6..] : filter.Stage, Problem = navigation.StartsWith("problem:") ? navigation[8..] : filter.Problem };
            var rows = store.Browse(scoped, search.Text ?? "", sort);
            if (navigation == "favorites") rows = rows.Where(x => library.Favorites.Contains(x.Id)).ToList();
            // Recent rows follow RecentIDs order, and ids not among the browsed rows are dropped.
            if (navigation == "recent") rows = library.RecentIDs.Select(id => rows.FirstOrDefault(x => x.Id == id)).Where(x => x != null).Cast<ToolSummary>().ToList();
            updating = true; results.ItemsSource = rows;
            // Reselects the open tool when it is among the rows; otherwise the selection becomes
            // null.
            results.SelectedItem = rows.FirstOrDefault(x => x.Id == UI.T(detail?.Record, "id"));
            // A stage id is not in navLabels, so its title is looked up in the stage taxonomy,
            // with "All Tools" as the last resort.
            catalogueTitle.Text = navLabels.GetValueOrDefault(navigation, navigation.StartsWith("stage:") ? store.Taxonomy("stage").FirstOrDefault(t => t.Id == navigation[6..])?.Label ?? "All Tools" : "All Tools");
            count.Text = rows.Count + " tools";
            // Scrolls to the selected row, or to the first row when none is selected.
            if (rows.Count > 0) results.ScrollIntoView(results.SelectedItem ?? rows[0]);
            RefreshNavigation(); updating = false;
        }
        catch (Exception e) { Error(e.Message); }
    }
    /// <summary>
    /// Loads an entry, saves it as the current tool and redraws. A missing entry shows an error and
    /// leaves all state unchanged.
    /// </summary>
    private void OpenTool(string id, bool push = true)
    {
        try
        {
            var loaded = store.Detail(id);
            if (loaded == null) { Error("Entry unavailable. Its notes and favourite are retained."); return; }
            // Pushes the outgoing tool only when pushing is wanted and the id really changes, so
            // reopening the same tool adds nothing.
            if (push && detail != null && UI.T(detail.Record, "id") != id) history.Push(UI.T(detail.Record, "id"));
            if (detail?.Id != id)
            {
                // Switching tools resets the lab sessions of both the old and the new article, so
                // the new lab starts fresh.
                var previous = detail?.Article; if (previous != null) AtlasLabs.ResetSession(UI.T(previous, "lab"));
                var replacement = loaded.Article; if (replacement != null) AtlasLabs.ResetSession(UI.T(replacement, "lab"));
            }
            detail = loaded;
            // Records the visit for Recently Viewed and saves the current navigation together with
            // this tool, so the next launch reopens it.
            library.RecordVisit(id); library.SaveNavigation(navigation, id);
            // Reload runs after rendering so the list reselects and scrolls to this tool while the
            // updating flag is set.
            RenderDetail(); Reload();
        } catch (Exception e) { Error(e.Message); }
    }
    /// <summary>
    /// Rebuilds the whole detail pane from detail, level and chapter; level changes, chapter
    /// changes and interface links all call it again.
    /// </summary>
    private void RenderDetail()
    {
        if (detail == null) return;
        var loaded = detail; var a = loaded.Article;
        string id = UI.T(loaded.Record, "id");
        // The object for the current level under learning_tracks, or null when the article has
        // none.
        var track = a?["learning_tracks"]?[level];
        string title = UI.T(a, "title"); if (title == "") title = UI.T(loaded.Record, "name");
        var stack = UI.Stack(); stack.Spacing = 8;
        // Only these three content kinds get a label; an empty label also allows the concept
        // diagram further down.
        var contentKindText = UI.T(a, "content_kind") switch
        {
            "specialist_reference" => "Specialist reference",
            "historical_reference" => "Historical reference",
            "infrastructure_reference" => "Infrastructure reference",
            _ => ""
        }; if (contentKindText != "") stack.Children.Add(UI.Text(contentKindText, 11, true));
        var titleLine = new DockPanel();
        // Declared first so the click handler can update its own glyph and accessible name.
        Button fav = null!;
        fav = UI.Button(library.Favorites.Contains(id) ? "★" : "☆", () =>
        {
            library.ToggleFavorite(id);
            fav.Content = library.Favorites.Contains(id) ? "★" : "☆";
            AutomationProperties.SetName(fav, library.Favorites.Contains(id) ? "Remove Favourite" : "Add Favourite");
            // Reloads so the star in the result list follows the toggle.
            Reload();
        });
        AutomationProperties.SetName(fav, library.Favorites.Contains(id) ? "Remove Favourite" : "Add Favourite");
        DockPanel.SetDock(fav, Dock.Right); titleLine.Children.Add(fav); titleLine.Children.Add(UI.Text(title, 26, true));
        stack.Children.Add(titleLine);
        var provenance = loaded.Provenance; var distribution = UI.T(provenance, "distribution");
        if (distribution == "external") stack.Children.Add(UI.Text("External", 11, true));
        else if (distribution == "unresolved") stack.Children.Add(UI.Text("Distribution unresolved", 11, true));
        // Verified provenance lists each menu location as a path joined with arrows plus its
        // basis; otherwise one line states that there is no entry or that it is unverified.
        if (UI.T(provenance, "menu_status") == "verified") foreach (var location in UI.A(provenance, "menu_locations"))
        {
            stack.Children.Add(UI.Text(string.Join(" → ", UI.A(location, "path").Select(x => x?.ToString())), 12, true));
            stack.Children.Add(UI.Secondary(UI.T(location, "basis") switch
            {
                "installed_interface" => "Verified in installed interface",
                "installed_source" => "Declared in installed source",
                "official_documentation" => "Documented by publisher",
                _ => "Menu basis not established"
            }, 11));
        }
        else stack.Children.Add(UI.Text(UI.T(provenance, "menu_status") == "no_normal_entry" ? "No normal PixInsight menu entry" : "Menu location not verified", 12));
        // The summary falls back from the level track, to the article, to the record description.
        var shortDescription = UI.T(track, "summary"); if (shortDescription == "") shortDescription = UI.T(a, "summary"); if (shortDescription == "") shortDescription = UI.T(loaded.Record, "description");
        stack.Children.Add(UI.Text(shortDescription, 15));
        // Entries without an article show record metadata instead: kind, origin, depth, review
        // status, categories, stages and compatibility.
        if (a == null)
        {
            var badges = new WrapPanel { ItemSpacing = 6, LineSpacing = 5 };
            // Depth indexes the labels after clamping to 0..3, so a level of 5 shows "Deep dive"
            // and -1 shows "Incomplete reference".
            foreach (var value in new[] { TitleCase(UI.T(loaded.Record, "entity_type")), UI.T(loaded.Record, "origin") == "unknown" ? "Origin unknown" : TitleCase(UI.T(loaded.Record, "origin")), new[] { "Incomplete reference", "Reference", "Practical guide", "Deep dive" }[Math.Clamp(loaded.Level, 0, 3)], TitleCase(UI.T(loaded.Record, "review_status")) })
            { var badge = new Border { Child = UI.Secondary(value, 11), Padding = new(7, 3), CornerRadius = new(4) }; badge.Classes.Add("subtle"); badges.Children.Add(badge); }
            stack.Children.Add(badges);
            // Category ids map to taxonomy labels, and an id not in the taxonomy is shown raw.
            var categoryNames = UI.A(loaded.Record, "functional_categories").Select(v => store.Taxonomy("category").FirstOrDefault(t => t.Id == v?.ToString())?.Label ?? v?.ToString()).ToArray();
            if (categoryNames.Length > 0) stack.Children.Add(UI.Secondary(string.Join(" · ", categoryNames), 11));
            var stageNames = UI.A(loaded.Record, "workflow_stages").Select(v => store.Taxonomy("stage").FirstOrDefault(t => t.Id == v?.ToString())?.Label ?? v?.ToString()).ToArray();
            // Requirements count as recorded when either version bound is set or any of the four
            // lists is non-empty.
            var compatibility = loaded.Record["compatibility"]; bool hasCompatibilityRequirements = UI.T(compatibility, "minimum_version") != "" || UI.T(compatibility, "maximum_version") != "" || new[] { "operating_systems", "architectures", "runtime_requirements", "dependencies" }.Any(k => UI.A(compatibility, k).Count > 0);
            stack.Children.Add(UI.Secondary("Stage: " + (stageNames.Length == 0 ? "Unknown" : string.Join(", ", stageNames)) + " · " + (hasCompatibilityRequirements ? "Compatibility requirements recorded" : "Compatibility unknown"), 11));
        }

        var actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 10, LineSpacing = 6 };
        // The level switch appears only when the article has learning tracks or the entry is held.
        if (a?["learning_tracks"] != null || loaded.IsHeld)
        {
            var levels = new Border { Child = UI.Row(LevelButton("BEGINNER", "beginner"), LevelButton("ADVANCED", "advanced")), CornerRadius = new(6) };
            levels.Classes.Add("subtle");
            var levelRow = UI.Row(UI.Text("Learning level", 12), levels);
            ToolTip.SetTip(levelRow, "Beginner introduces purpose, concepts and results. Advanced explains parameters, algorithms and workflows in more depth.");
            actions.Children.Add(levelRow);
        }
        // The Terms button is offered only at beginner level and only when the article has a
        // glossary.
        if (level == "beginner" && UI.A(a, "glossary").Count > 0) actions.Children.Add(UI.Button("Terms", Glossary));
        var notesButton = UI.Button("My notes", Notes); notesButton.Classes.Add("link"); actions.Children.Add(notesButton);
        stack.Children.Add(actions);

        var chapters = new WrapPanel { Orientation = Orientation.Horizontal };
        // Record-only entries get a fixed six-chapter set. Article chapters are kept only when
        // backed by data: an interface guide, a lab id, resources or external distribution, or a
        // stored section with the same id in the track (or the article when no track exists).
        var storedChapters = UI.A(track ?? a, "sections"); var chapterIds = a == null
            ? new[] { ("guide", "Guide"), ("parameters", "Parameters"), ("related", "Related"), ("learn-more", distribution == "external" ? "Learn more" : "Resources"), ("notes", "Notes"), ("sources", "Sources") }
            : new[] { ("understand", "Understand"), ("interface", "Interface"), ("how-to-use", "How to use"), ("troubleshooting", "Tips and Tricks"), ("workflow", "Workflow"), ("learn-more", "Learn more"), ("interactive-lab", "Interactive Lab") }.Where(x => x.Item1 == "interface" ? store.InterfaceGuide(id) != null : x.Item1 == "interactive-lab" ? UI.T(a, "lab") != "" : x.Item1 == "learn-more" ? UI.A(a, "resources").Count > 0 || distribution == "external" : storedChapters.Any(s => UI.T(s, "id") == x.Item1)).ToArray();
        // An unavailable chapter falls back to the first offered one, and to "guide" when none are
        // offered, since the default tuple's Item1 is null.
        if (!chapterIds.Any(x => x.Item1 == chapter)) chapter = chapterIds.FirstOrDefault().Item1 ?? "guide";
        foreach (var (key, label) in chapterIds)
        {
            // Clicking the current chapter does nothing; leaving the lab resets its session, and
            // the new chapter is saved before the pane is rebuilt.
            var button = UI.Button(label, () => { if (key == chapter) return; if (chapter == "interactive-lab" && key != chapter) AtlasLabs.ResetSession(UI.T(a, "lab")); chapter = key; library.SetLearningSection(key); RenderDetail(); });
            button.Classes.Add("section"); button.Classes.Set("selected", key == chapter); chapters.Children.Add(button);
        }
        var full = new Grid { RowDefinitions = new("Auto,Auto,*") };
        full.Children.Add(UI.Rule(stack, new(24, 18, 24, 16)));
        var segmented = UI.Rule(chapters, new(16, 7)); Grid.SetRow(segmented, 1); full.Children.Add(segmented);
        Control body;
        // Held entries always render through the reference views, whatever the chapter.
        if (loaded.IsHeld) body = UI.Scroll(UI.Pad(ReferenceViews.Create(loaded, chapter, store, toolId => OpenTool(toolId), Navigate, OpenLink, level), 24));
        else if (chapter == "interface")
        {
            // The interface view can jump to another section and anchor; the re-render then
            // scrolls to that anchor.
            body = InterfaceView.Create(store.InterfaceGuide(id), payload, level, (interfaceSectionId, anchorId) => { chapter = interfaceSectionId; pendingAnchor = anchorId; RenderDetail(); });
        }
        else if (chapter == "interactive-lab" && a != null) body = LabContent(a);
        else if (chapter == "notes") body = NotesBody(id);
        else if (chapter == "learn-more") body = UI.Scroll(UI.Pad(ResourceViews.Create(loaded, level, store, OpenLink), 24));
        else if (a != null)
        {
            var selected = storedChapters.OfType<JsonObject>().FirstOrDefault(s => UI.T(s, "id") == chapter);
            if (selected == null) body = UI.Text("Section unavailable");
            else
            {
                var article = ArticleRenderer.Section(selected, OpenLink);
                // At beginner level, an unlabelled article's Understand section gets a concept
                // diagram keyed by lab id or tool id, inserted at index 2 (3 with a subtitle) but
                // never past the end, so a subtitle with two children gives index 2.
                if (chapter == "understand" && level == "beginner" && contentKindText == "" && ConceptDiagram.Create(UI.T(a, "lab") == "" ? id : UI.T(a, "lab"), title) is { } diagram && article is StackPanel articlePanel)
                    articlePanel.Children.Insert(Math.Min(UI.T(selected, "subtitle") == "" ? 2 : 3, articlePanel.Children.Count), diagram);
                var chapterContent = UI.Stack(article);
                if (chapter == "workflow") chapterContent.Children.Add(ArticleRenderer.Workflow(UI.A(track ?? a, "workflow_nodes")));
                if (chapter == "troubleshooting") chapterContent.Children.Add(ArticleRenderer.FAQ(UI.A(track, "faq"), pendingAnchor));
                // At advanced level, Workflow lists each relationship's other end as a link, named
                // from the related tools or shown as the raw id.
                if (chapter == "workflow" && level == "advanced" && loaded.Relationships.Count > 0)
                {
                    chapterContent.Children.Add(UI.Text("Continue in the catalogue", 17, true));
                    foreach (var relation in loaded.Relationships)
                    {
                        var other = UI.T(relation, "from_id") == id ? UI.T(relation, "to_id") : UI.T(relation, "from_id");
                        chapterContent.Children.Add(UI.Button(loaded.Related.FirstOrDefault(t => t.Id == other)?.Name ?? other, () => OpenTool(other)));
                        chapterContent.Children.Add(UI.Text(UI.T(relation, "description")));
                    }
                }
                if ((chapter == "understand" || chapter == "workflow") && UI.A(a, "related_tools").Count > 0)
                {
                    chapterContent.Children.Add(UI.Text("Related learning", 17, true));
                    // Each related tool's detail is loaded to decide whether to add the External
                    // suffix.
                    foreach (var r in UI.A(a, "related_tools")) { var relatedId = UI.T(r, "tool_id"); chapterContent.Children.Add(UI.Button(UI.T(r, "title") + (store.Detail(relatedId)?.Provenance?["distribution"]?.ToString() == "external" ? " · External" : ""), () => OpenTool(relatedId))); chapterContent.Children.Add(UI.Text(UI.T(r, "context"))); }
                }
                body = UI.Scroll(UI.Pad(chapterContent, 28));
            }
        }
        else body = UI.Scroll(UI.Pad(ReferenceViews.Create(loaded, chapter, store, toolId => OpenTool(toolId), Navigate, OpenLink, level), 24));
        // The new pane replaces the whole previous content of the detail host.
        Grid.SetRow(body, 2); full.Children.Add(body); detailHost.Content = full;
        // Applied after the body is in place, then cleared so it scrolls only once.
        if (pendingAnchor != null) { ArticleRenderer.BringAnchor(body, pendingAnchor); pendingAnchor = null; }
    }
    private Button LevelButton(string label, string value)
    {
        var b = UI.Button(label, () => ChangeLevel(value)); b.Classes.Set("selected", level == value); return b;
    }
    /// <summary>
    /// Re-renders and reloads because both the detail track and the list summaries depend on the
    /// level; choosing the current level does nothing.
    /// </summary>
    private void ChangeLevel(string v) { if (v == level) return; level = v; library.SetLearningLevel(v); RenderDetail(); Reload(); }
    /// <summary>
    /// Builds the lab lesson inside a holder; full screen moves that same lesson control into a new
    /// window and returns it to the holder on close.
    /// </summary>
    private Control LabContent(JsonObject a)
    {
        var lab = AtlasLabs.Create(a, level);
        var heading = UI.Text("Interactive Lab", 26, true);
        heading.FontFamily = new FontFamily("Georgia");
        var holder = new ContentControl(); var lesson = UI.Stack(); lesson.Spacing = 24; holder.Content = lesson;
        Button full = null!;
        void FullScreen()
        {
            // The lesson is detached from the holder first, because a control can have only one
            // parent.
            holder.Content = null; full.IsVisible = false;
            var w = new Window { Title = UI.T(a, "title") + " — Interactive Lab", WindowState = WindowState.FullScreen, RequestedThemeVariant = RequestedThemeVariant, FontFamily = FontFamily, FontSize = 17 };
            var enlarged = new Dictionary<TextBlock, double>();
            // Records the original size of each TextBlock of 13 or less and raises it to 17; the
            // dictionary ensures each block is recorded only once.
            void Enlarge()
            {
                foreach (var text in lesson.GetLogicalDescendants().OfType<TextBlock>())
                    if (!enlarged.ContainsKey(text) && text.FontSize <= 13) { enlarged[text] = text.FontSize; text.FontSize = 17; }
            }
            Enlarge();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            // Reruns every 100 ms to catch text that the lab adds after opening.
            timer.Tick += (_, _) => Enlarge(); timer.Start();
            var frame = new DockPanel();
            var exit = UI.Button("Exit Full Screen", () => w.Close()); DockPanel.SetDock(exit, Dock.Top); frame.Children.Add(exit);
            var presentationPadding = UI.Pad(lesson, 24);
            var fullScroll = UI.Scroll(presentationPadding);
            frame.Children.Add(fullScroll);
            w.Content = frame;
            w.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { w.Close(); e.Handled = true; } };
            // Restores the sizes and detaches the lesson from the full-screen scroll and padding;
            // the next handler, registered after this one, puts it back in the holder.
            w.Closed += (_, _) => { timer.Stop(); foreach (var (text, size) in enlarged) text.FontSize = size; fullScroll.Content = null; presentationPadding.Child = null; };
            w.Closed += (_, _) => { holder.Content = lesson; full.IsVisible = true; full.Focus(); };
            w.Show(this);
        }
        full = UI.Button("Full Screen", FullScreen);
        var intro = new DockPanel(); DockPanel.SetDock(full, Dock.Right);
        intro.Children.Add(full); intro.Children.Add(heading);
        lesson.Children.Add(intro);
        var trackLesson = a["learning_tracks"]?[level]?["lab_guide"];
        var labKind = UI.T(a, "lab");
        // Newer lessons put the lab first, followed by a collapsed outline that holds the
        // introduction; other lessons show title, introduction and experiment before the lab.
        bool newerScientificLesson = labKind is "background-reference" or "fourier-pair" or "channel-offset-gain" || NewerLabs.Specs.ContainsKey(labKind);
        if (trackLesson != null && UI.T(a, "id") == "process-acdnr")
            lesson.Children.Add(UI.Stack(UI.Text(UI.T(trackLesson, "title"), 20, true), UI.Text(UI.T(trackLesson, "introduction")), UI.Text("This shared classical lesson also appears with NoiseXTerminator. It teaches a common noise/detail trade-off; its controls do not reproduce ACDNR's component filters or native settings.")));
        Control? experiment = null;
        if (trackLesson != null)
        {
            // Steps are numbered from 1 in array order.
            var steps = UI.Stack(); var step = 0; foreach (var node in UI.A(trackLesson, "steps")) steps.Children.Add(UI.Text((++step) + ". " + node));
            steps.Children.Add(UI.Text(UI.T(trackLesson, "takeaway")));
            if (newerScientificLesson) steps.Children.Insert(0, UI.Text(UI.T(trackLesson, "introduction")));
            experiment = new Expander { Header = newerScientificLesson ? "Lesson outline" : "Try this guided experiment", Content = steps };
            if (!newerScientificLesson)
            {
                lesson.Children.Add(UI.Text(UI.T(trackLesson, "title"), 20, true));
                lesson.Children.Add(UI.Text(UI.T(trackLesson, "introduction")));
                lesson.Children.Add(experiment);
            }
        }
        lesson.Children.Add(lab);
        if (newerScientificLesson && experiment != null) lesson.Children.Add(experiment);
        return UI.Scroll(UI.Pad(holder, 24));
    }
    private Control NotesBody(string id)
    {
        // Every keystroke saves the note, and the status line shows any persistence error; Delete
        // note clears the text, which saves an empty note through the same handler.
        var box = new TextBox { Text = library.Notes.GetValueOrDefault(id, ""), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 260 };
        var status = UI.Text("Saved locally", 11);
        box.TextChanged += (_, _) => { library.SetNote(box.Text ?? "", id); status.Text = library.PersistenceError ?? "Saved locally"; };
        return UI.Pad(UI.Stack(UI.Text("Personal notes", 22, true), UI.Text("Private to this device. Your note does not change catalogue documentation."), box, status,
            UI.Button("Delete note", () => box.Text = "")), 24);
    }
    /// <summary>
    /// Opens notes for the current tool, and does nothing when no tool is open.
    /// </summary>
    private void Notes() { if (detail != null) Dialog("My notes", NotesBody(UI.T(detail.Record, "id"))); }
    private void Glossary()
    {
        // When the level track lists no glossary ids, every term is shown.
        var terms = UI.A(detail?.Article, "glossary"); var ids = UI.A(detail?.Article?["learning_tracks"]?[level], "glossary_ids").Select(x => x?.ToString()!).ToHashSet();
        var q = new TextBox { PlaceholderText = "Search terms" }; var body = new StackPanel { Spacing = 12 };
        void Draw()
        {
            body.Children.Clear();
            // The query matches case-insensitively anywhere in the term's whole JSON, so
            // definitions and details match as well as the term itself.
            foreach (var t in terms.Where(t => (ids.Count == 0 || ids.Contains(UI.T(t, "id"))) && t.ToJsonString().Contains(q.Text ?? "", StringComparison.OrdinalIgnoreCase)))
                body.Children.Add(UI.Stack(UI.Text(UI.T(t, "term"), 15, true), UI.Text(UI.T(t, "definition")), UI.Text(UI.T(t, "detail"))));
        }
        q.TextChanged += (_, _) => Draw(); Draw();
        var top = new Grid { RowDefinitions = new("Auto,*"), RowSpacing = 14 }; top.Children.Add(q);
        var scroller = UI.Scroll(body); Grid.SetRow(scroller, 1); top.Children.Add(scroller);
        Dialog("Terms", UI.Pad(top, 24));
    }
    private void Dialog(string title, Control content)
    {
        // Dialogs are owned, non-modal windows centred on the main window, and Escape closes them.
        var w = new Window { Title = title, Width = 650, Height = 650, MinWidth = 440, MinHeight = 350, FontFamily = FontFamily, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = content };
        w.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) w.Close(); };
        w.Show(this);
    }
    private void Error(string s) =>
        Dialog("AstroProcess Atlas", UI.Pad(UI.Text(s), 24));
    private void OpenPurchase(Uri uri)
    {
        try
        {
            // Only an absolute https address without user info is opened; anything else, or a
            // launch failure, shows the same generic message.
            if (!uri.IsAbsoluteUri || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidOperationException("The purchase destination is unavailable.");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { Error("The purchase page could not be opened. Check your connection and try again."); }
    }
    private void OpenLink(string s)
    {
        // Links go through a reference policy built from the store's public references, together
        // with the open tool's id; its exceptions are shown as errors.
        try { new ReferencePolicy(store.PublicReferences).Open(s, detail?.Id); }
        catch (Exception e) { Error(e.Message); }
    }
    private void SetAppearance()
    {
        // Sets both application and window theme, and any stored value other than "dark" or
        // "light" follows the system.
        Avalonia.Application.Current!.RequestedThemeVariant = RequestedThemeVariant = library.Appearance == "dark" ? Avalonia.Styling.ThemeVariant.Dark : library.Appearance == "light" ? Avalonia.Styling.ThemeVariant.Light : Avalonia.Styling.ThemeVariant.Default;
    }
    private void Appearance() => Dialog("Appearance", UI.Pad(UI.Stack(
        UI.Button("System", () => { library.SetAppearance("system"); SetAppearance(); }),
        UI.Button("Light", () => { library.SetAppearance("light"); SetAppearance(); }),
        UI.Button("Dark", () => { library.SetAppearance("dark"); SetAppearance(); })), 24));
    private void QuickLookup()
    {
        var w = new Window { Title = "Quick Lookup", Width = 560, Height = 560 };
        var box = new TextBox { PlaceholderText = "Find a tool" };
        var list = new ListBox { DisplayMemberBinding = new Avalonia.Data.Binding("Name") };
        // Empty input lists up to 12 tools in the priority selection order; otherwise the first 12
        // relevance results. The first row is selected each time.
        void Draw() { list.ItemsSource = string.IsNullOrWhiteSpace(box.Text) ? store.Lookup(UI.A(store.Priorities, "selection_order").Select(x => x!.ToString()).Take(12)) : store.Browse(null, box.Text ?? "", "relevance").Take(12).ToList(); list.SelectedIndex = 0; }
        box.TextChanged += (_, _) => Draw();
        bool closing = false;
        // The closing flag stops a second Enter or double-tap from opening a tool again after the
        // window has begun closing.
        void Choose() { if (closing || list.SelectedItem is not ToolSummary t) return; closing = true; OpenTool(t.Id); w.Close(); }
        // The tunnel routing sees Enter and Escape before the text box or list can handle them.
        w.AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { Choose(); e.Handled = true; } else if (e.Key == Avalonia.Input.Key.Escape) { closing = true; w.Close(); e.Handled = true; } }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        list.DoubleTapped += (_, _) => Choose();
        box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Down) { list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.ItemCount - 1); e.Handled = true; } if (e.Key == Avalonia.Input.Key.Up) { list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); e.Handled = true; } };
        var grid = new Grid { RowDefinitions = new("Auto,*"), RowSpacing = 12 }; grid.Children.Add(box); Grid.SetRow(list, 1); grid.Children.Add(list);
        w.Content = UI.Pad(grid, 24); Draw();
        w.Opened += (_, _) => box.Focus();
        w.Show(this);
    }
    private void Filters()
    {
        var p = UI.Stack(UI.Text("Filter tools", 22, true));
        var picks = new List<ComboBox>();
        void Pick(string label, string[] options, string? current, Action<string?> set)
        {
            // A null or unknown current value gives IndexOf -1, which Math.Max turns into the
            // "All" option at index 0.
            var picker = new ComboBox { ItemsSource = options, SelectedIndex = Math.Max(0, Array.IndexOf(options, current)), MinWidth = 190 };
            picks.Add(picker);
            // Index 0 means no restriction (null), and every change applies at once with a Reload.
            picker.SelectionChanged += (_, _) => { set(picker.SelectedIndex == 0 ? null : picker.SelectedItem?.ToString()); Reload(); };
            var row = new Grid { ColumnDefinitions = new("110,*"), ColumnSpacing = 10 };
            var caption = UI.Text(label); caption.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(caption);
            Grid.SetColumn(picker, 1); picker.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.Children.Add(picker);
            p.Children.Add(row);
        }
        Pick("Kind", new[] { "All kinds", "process", "script" }, filter.Kind, v => filter = filter with { Kind = v });
        Pick("Origin", new[] { "All origins", "native", "third_party", "unknown" }, filter.Origin, v => filter = filter with { Origin = v });
        Pick("Stage", new[] { "All stages" }.Concat(store.Taxonomy("stage").Select(x => x.Id)).ToArray(), filter.Stage, v => filter = filter with { Stage = v });
        // Depth options are numeric strings, so int.Parse receives only "0" to "3".
        Pick("Depth", new[] { "All depths", "0", "1", "2", "3" }, filter.Level?.ToString(), v => filter = filter with { Level = v is null ? null : int.Parse(v) });
        // "Recorded requirements" maps to true, "Unknown requirements" to false and the first
        // option to null.
        Pick("Compatibility", new[] { "All entries", "Recorded requirements", "Unknown requirements" }, filter.CompatibilityKnown is null ? null : filter.CompatibilityKnown.Value ? "Recorded requirements" : "Unknown requirements", v => filter = filter with { CompatibilityKnown = v is null ? null : v == "Recorded requirements" });
        p.Children.Add(UI.Text("Recorded requirements are not a tested compatibility verdict.", 11));
        Pick("Category", new[] { "All categories" }.Concat(store.Taxonomy("category").Select(x => x.Id)).ToArray(), filter.Category, v => filter = filter with { Category = v });
        // Resetting each picker to index 0 also fires its handler, which reloads again with a null
        // value.
        p.Children.Add(UI.Button("Clear filters", () => { filter = new(null, null, null, null, null, null, null, null); foreach (var picker in picks) picker.SelectedIndex = 0; Reload(); }));
        Dialog("Filters", UI.Pad(p, 24));
    }
    private void ShowDirectory(string id)
    {
        detailHost.Content = DiscoveryViews.Create(id, store, library, toolId => OpenTool(toolId), Navigate, OpenLink);
    }
    /// <summary>
    /// Runs the check suites, compares stored reference vectors, optionally drives the UI sweeps,
    /// saves screenshots and writes checks.json; any failure is recorded and sets exit code 1
    /// before the window closes.
    /// </summary>
    private async Task Diagnostics(string directory)
    {
        Directory.CreateDirectory(directory);
        var receipt = new JsonObject
        {
            ["runtime_os"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            ["process_architecture"] = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            ["scope"] = "Disposable Atlas diagnostics only; no other applications, equipment or personal files inspected"
        };
        // The short delay lets the window finish its first layout before the checks run.
        await Task.Delay(800);
        try
        {
            receipt["presentation"] = PresentationChecks.Run(payload);
            receipt["lab_assertions"] = AtlasLabChecks.Run();
            receipt["legacy_a_assertions"] = LegacyAChecks.Run();
            receipt["legacy_b_assertions"] = LegacyBChecks.Run();
            receipt["legacy_a_transitions"] = LegacyAInteractionChecks.Run(payload);
            receipt["newer_golden_assertions"] = NewerLabChecks.Run(Path.Combine(AppContext.BaseDirectory, "DiagnosticsFixtures", "newer.json"));
            receipt["newer_invariants"] = NewerInvariantChecks.Run();
            receipt["legacy_a_golden"] = LegacyAGoldenChecks.Run(Path.Combine(AppContext.BaseDirectory, "DiagnosticsFixtures", "legacy-a.json"));
            var legacyBGold = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DiagnosticsFixtures", "legacy-b.json")))!.AsObject();
            int legacyBGoldens = 0;
            foreach (var (key, expected) in LegacyBChecks.Values())
            {
                var array = legacyBGold[key]!.AsArray();
                if (array.Count != expected.Length) throw new InvalidDataException("LegacyB vector shape mismatch");
                for (int i = 0; i < expected.Length; i++)
                {
                    // Tolerance is relative: 1e-10 times max(1, |expected|), so an expected 5000
                    // allows 5e-7 and an expected 0.2 allows 1e-10.
                    if (Math.Abs(expected[i] - array[i]!.GetValue<double>()) > 1e-10 * Math.Max(1, Math.Abs(expected[i]))) throw new InvalidDataException("LegacyB reference mismatch: " + key);
                    legacyBGoldens++;
                }
            }
            receipt["legacy_b_golden_assertions"] = legacyBGoldens;
            if (extendedDiagnostics)
            {
                var labArticles = store.Rows("SELECT article_json FROM rich_articles").Select(r => JsonNode.Parse(r["article_json"]!)!.AsObject()).ToArray();
                // The UI sweeps run in a separate light-themed host window, which is closed even
                // if a sweep throws.
                var hostWindow = new Window { Title = "Atlas disposable Lab diagnostics", Width = 1000, Height = 760, RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light };
                hostWindow.Show(this);
                try
                {
                    receipt["all_trace_choices"] = TraceChecks.Run(payload, hostWindow);
                    receipt["all_lab_routes"] = JsonSerializer.SerializeToNode(await AtlasLabUiChecks.RunAsync(labArticles, hostWindow));
                    receipt["newer_control_sweeps"] = JsonSerializer.SerializeToNode(await NewerUiChecks.RunAsync(hostWindow, Path.Combine(directory, "newer-labs")));
                }
                finally { hostWindow.Close(); }
            }
            foreach (var (id, shotLevel, shotChapter) in new[] { ("process-acdnr", "beginner", "understand"), ("process-backgroundneutralization", "beginner", "understand"), ("process-backgroundneutralization", "beginner", "interface"), ("process-backgroundneutralization", "beginner", "interactive-lab"), ("script-batchformatconversion", "advanced", "interactive-lab"), ("process-pixelmath", "advanced", "understand") })
            {
                // Level and chapter are set before OpenTool so that RenderDetail uses them; the
                // delay and UpdateLayout let the pane render before capture.
                level = shotLevel; chapter = shotChapter; OpenTool(id, false); await Task.Delay(400); UpdateLayout();
                using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize((int)Bounds.Width, (int)Bounds.Height), new(96, 96));
                // Each screenshot is named from its tool id, level and chapter.
                bitmap.Render(this); bitmap.Save(Path.Combine(directory, id + "-" + level + "-" + chapter + ".png"), new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
            }
            if (extendedDiagnostics) foreach (var theme in new[] { Avalonia.Styling.ThemeVariant.Light, Avalonia.Styling.ThemeVariant.Dark })
            {
                // Each theme is captured at the 1080×720 minimum size on the beginner Understand
                // view of one tool.
                RequestedThemeVariant = theme; Width = 1080; Height = 720; level = "beginner"; chapter = "understand";
                OpenTool("process-acdnr", false); await Task.Delay(300); UpdateLayout();
                using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize((int)Bounds.Width, (int)Bounds.Height), new(96, 96));
                bitmap.Render(this); bitmap.Save(Path.Combine(directory, "compact-" + theme + ".png"), new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
            }
            receipt["status"] = "passed";
        }
        catch (Exception e) { receipt["status"] = "failed"; receipt["error"] = e.ToString(); Environment.ExitCode = 1; }
        // The receipt is written whether the checks passed or failed.
        File.WriteAllText(Path.Combine(directory, "checks.json"), receipt.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Close();
    }
    /// <summary>
    /// Underscores become spaces before invariant title casing, so "third_party" becomes "Third
    /// Party".
    /// </summary>
    internal static string TitleCase(string value) =>
        System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Replace('_', ' '));
}
