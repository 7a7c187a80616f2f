/*
 * UI tests drive MainWindow in headless Avalonia. Open skips the licence screen: it calls the
 * private InitializeWorkspace through reflection with --payload and --user-data, puts the result
 * in a shown window and settles it. Helpers find buttons by automation name, raise click and key
 * events directly, and run queued dispatcher jobs so handlers and bindings finish before each
 * assertion. Every test gets its own user folder; tests on remembered state open a second window
 * on the same folder or read it back through UserLibrary.
 */
using System.Reflection;
using Atlas.Windows.Licensing;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace Atlas.Windows.Tests;

/// <summary>
/// The workspace as MainWindow builds it behind the licence screen: its InitializeWorkspace, reached
/// through reflection, on the built payload and a user folder of the test's own, in a shown window.
/// </summary>
public class WorkspaceTests
{
    static readonly string Payload = Path.Combine(AppContext.BaseDirectory, "PublicPayload");
    /// <summary>
    /// A fresh folder per call, so no test sees another's favourites, notes or settings.
    /// </summary>
    static string NewFolder() => Directory.CreateTempSubdirectory("atlas-user-").FullName;

    static MainWindow Open(string user)
    {
        var window = new MainWindow([]);
        var workspace = typeof(MainWindow).GetMethod("InitializeWorkspace", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The arguments go in as one string[] parameter; the returned workspace replaces the
        // licence view as the window's content.
        window.Content = workspace.Invoke(window, [new[] { "--payload", Payload, "--user-data", user }]);
        window.Show(); Settle(window);
        return window;
    }
    /// <summary>
    /// Runs queued dispatcher jobs, then forces layout, so content built by handlers is present
    /// before it is searched.
    /// </summary>
    static void Settle(Window window) { Dispatcher.UIThread.RunJobs(); window.UpdateLayout(); }
    static IEnumerable<Control> All(Control root) => root.GetLogicalDescendants().OfType<Control>();
    /// <summary>
    /// Joins the Run pieces of a TextBlock with inlines and drops other inline kinds; otherwise
    /// uses Text, or "" when Text is null.
    /// </summary>
    static string Plain(TextBlock t) => t.Inlines is { Count: > 0 } inlines ? string.Concat(inlines.OfType<Run>().Select(r => r.Text)) : t.Text ?? "";
    static List<string> Texts(Control root) => All(root).OfType<TextBlock>().Select(Plain).ToList();
    /// <summary>
    /// First throws when no button has that name; Has is for checking that a button is absent.
    /// </summary>
    static Button Find(Control root, string name) => All(root).OfType<Button>().First(b => AutomationProperties.GetName(b) == name);
    static bool Has(Control root, string name) => All(root).OfType<Button>().Any(b => AutomationProperties.GetName(b) == name);
    static void Click(Control root, string name)
    {
        // Raises the click routed event on the button instead of simulating pointer input, then
        // runs the jobs it queued.
        Find(root, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
    /// <summary>
    /// A KeyDown with only the key set and no modifiers.
    /// </summary>
    static void Key(Control target, Key key) { target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key }); Dispatcher.UIThread.RunJobs(); }
    /// <summary>
    /// The result list is the ListBox with the "catalogue" style class; the start test uses the
    /// same class to show that no workspace is built.
    /// </summary>
    static ListBox Results(Window w) => All(w).OfType<ListBox>().First(l => l.Classes.Contains("catalogue"));
    static List<ToolSummary> Rows(Window w) => Results(w).ItemsSource!.Cast<ToolSummary>().ToList();
    static TextBox Search(Window w) => All(w).OfType<TextBox>().First(t => t.PlaceholderText == "Search tools, aliases, problems");
    /// <summary>
    /// Last picks the most recently opened owned window with that title.
    /// </summary>
    static Window Owned(Window w, string title) => w.OwnedWindows.Last(x => x.Title == title);
    /// <summary>
    /// An owned window that carries the main window's own title counts as an error report, so any
    /// such window fails the test.
    /// </summary>
    static void NoError(Window w) => Assert.DoesNotContain(w.OwnedWindows, x => x.Title == w.Title);
    /// <summary>Opens a tool through the search box and Enter, as a reader does.</summary>
    static void OpenTool(Window w, string name)
    {
        // Enter in the search box opens the matching tool; its name must then appear and no error
        // window may be open.
        Search(w).Text = name; Dispatcher.UIThread.RunJobs(); Key(Search(w), Avalonia.Input.Key.Enter); Settle(w);
        Assert.Contains(name, Texts(w)); NoError(w);
    }
    static CatalogueStore Store() => new(Payload);
    /// <summary>
    /// The tool title is taken as the first TextBlock at font size 26.
    /// </summary>
    static string Title(Window w) => All(w).OfType<TextBlock>().First(t => t.FontSize == 26).Text!;

    [AvaloniaFact]
    public void StartShowsTheLicenceScreenAndAnyArgumentOnlyTheNotice()
    {
        var window = new MainWindow([]); window.Show(); Settle(window);
        Assert.IsType<ProductionAccessView>(window.Content);
        Assert.Contains(Texts(window), t => t.StartsWith("Activate your Windows license to open the app."));
        // Activation stays disabled until a key is typed.
        Assert.False(Find(window, "Activate license").IsEnabled);
        All(window).OfType<TextBox>().First().Text = "KEY-1234"; Dispatcher.UIThread.RunJobs();
        Assert.True(Find(window, "Activate license").IsEnabled);
        Assert.DoesNotContain(All(window), c => c.Classes.Contains("catalogue"));
        window.Close();
        // Any launch argument gives only the notice; this window is never shown.
        var notice = new MainWindow(["--payload", Payload]);
        Assert.Contains("This distribution does not accept development or test launch options.", Texts(notice));
        Assert.IsNotType<ProductionAccessView>(notice.Content);
    }

    [AvaloniaFact]
    public void SidebarSectionsShowTheirRowsAndCounts()
    {
        // Expected rows come from a separate store with an empty query and relevance order.
        var w = Open(NewFolder()); var store = Store(); var all = store.Browse(null, "", "relevance");
        Assert.Contains("The independent PixInsight knowledge companion", Texts(w));
        foreach (var (name, rows) in new[] { ("All Tools", all), ("Processes", all.Where(x => x.Kind == "process").ToList()), ("Scripts", all.Where(x => x.Kind == "script").ToList()) })
        {
            Click(w, name);
            // The lists are compared after sorting, so only membership is checked here.
            Assert.Equal(rows.Select(x => x.Id).Order(), Rows(w).Select(x => x.Id).Order());
            // Each count must appear both as "N tools" in the list header and inside the sidebar
            // button.
            Assert.Contains(rows.Count + " tools", Texts(w)); Assert.Contains(rows.Count.ToString(), Texts(Find(w, name)));
        }
        var category = store.Taxonomy("category").First(c => c.Count > 0);
        Click(w, category.Label);
        Assert.Equal(category.Count, Rows(w).Count); Assert.All(Rows(w), t => Assert.Contains(category.Id, t.Categories));
        // The category page lists the label and count separated by four spaces.
        Click(w, "Categories"); Assert.Contains(category.Label + "    " + category.Count + " tools", Texts(w));
        Click(w, "Problems"); Assert.Contains("Explore by problem", Texts(w)); Assert.Contains(store.Problems.Count.ToString(), Texts(Find(w, "Problems")));
        // A new user folder has no favourites and no recent views.
        Click(w, "Favourites"); Assert.Empty(Rows(w));
        Click(w, "Recently Viewed"); Assert.Empty(Rows(w));
        Click(w, "About this knowledge base");
        Assert.Contains(Texts(w), t => t.StartsWith($"This bundled catalogue contains {all.Count(x => x.Kind == "process")} processes, {all.Count(x => x.Kind == "script")} scripts"));
        NoError(w);
    }

    [AvaloniaFact]
    public void SearchMovesWithDownOpensWithEnterAndClears()
    {
        var w = Open(NewFolder()); var total = Store().Browse(null, "", "relevance").Count;
        // The abbreviation BN must rank BackgroundNeutralization first.
        Search(w).Text = "BN"; Dispatcher.UIThread.RunJobs();
        Assert.Equal("process-backgroundneutralization", Rows(w)[0].Id);
        Search(w).Text = "Star"; Dispatcher.UIThread.RunJobs();
        // Typing a query moves the sidebar selection to All Tools.
        Assert.True(Rows(w).Count > 1); Assert.Contains("selected", Find(w, "All Tools").Classes);
        // After two Down presses the selected index is 1, and the selected row's name is shown.
        Key(Search(w), Avalonia.Input.Key.Down); Key(Search(w), Avalonia.Input.Key.Down);
        Assert.Equal(1, Results(w).SelectedIndex); Assert.Contains(Rows(w)[1].Name, Texts(w));
        Key(Search(w), Avalonia.Input.Key.Enter); Settle(w); Assert.Contains(Rows(w)[1].Name, Texts(w));
        Click(w, "Clear search");
        Assert.Equal("", Search(w).Text); Assert.Equal(total, Rows(w).Count);
    }

    [AvaloniaFact]
    public void SortOrdersTheListAndIsRemembered()
    {
        var user = NewFolder(); var w = Open(user);
        // The sort box is the ComboBox whose items include "depth".
        var sort = All(w).OfType<ComboBox>().First(c => c.Items.Contains("depth"));
        sort.SelectedItem = "name"; Dispatcher.UIThread.RunJobs();
        // "name" sorts case-insensitively ascending; "depth" sorts by Level, highest first, and is
        // saved to the user library.
        Assert.Equal(Rows(w).Select(x => x.Name).Order(StringComparer.OrdinalIgnoreCase), Rows(w).Select(x => x.Name));
        sort.SelectedItem = "depth"; Dispatcher.UIThread.RunJobs();
        Assert.Equal(Rows(w).Select(x => x.Level).OrderDescending(), Rows(w).Select(x => x.Level));
        Assert.Equal("depth", new UserLibrary(user).SortOrder);
    }

    [AvaloniaFact]
    public void FiltersNarrowTheListAndClearFiltersRestoresIt()
    {
        var w = Open(NewFolder()); Click(w, "All Tools"); var total = Rows(w).Count;
        // Filters opens an owned dialog whose kind box narrows the main list immediately.
        Click(w, "Filters"); var dialog = Owned(w, "Filters");
        All(dialog).OfType<ComboBox>().First(c => c.Items.Contains("script")).SelectedItem = "script"; Dispatcher.UIThread.RunJobs();
        Assert.NotEmpty(Rows(w)); Assert.All(Rows(w), t => Assert.Equal("script", t.Kind));
        Click(dialog, "Clear filters");
        Assert.Equal(total, Rows(w).Count);
    }

    [AvaloniaFact]
    public void AnArticleToolOpensOnEveryChapterItOffers()
    {
        var w = Open(NewFolder()); OpenTool(w, "BackgroundNeutralization");
        // Each pair names a chapter and a text or automation name that must appear once that
        // chapter is open.
        foreach (var (chapter, expected) in new[] { ("Understand", "Related learning"), ("Interface", "Screenshot zoom"), ("How to use", "How to use"), ("Tips and Tricks", "Tips and Tricks"), ("Workflow", "Related learning"), ("Learn more", "PixInsight Forum"), ("Interactive Lab", "Interactive Lab") })
        {
            Click(w, chapter); Settle(w); NoError(w);
            Assert.Contains("selected", Find(w, chapter).Classes);
            // The chapter name is passed as the failure message.
            Assert.True(Texts(w).Contains(expected) || All(w).Any(c => AutomationProperties.GetName(c) == expected), chapter);
        }
    }

    [AvaloniaFact]
    public void AReferenceEntryOpensOnEachChapter()
    {
        // StarMask opens as a reference entry with its own set of chapters.
        var w = Open(NewFolder()); OpenTool(w, "StarMask");
        foreach (var (chapter, expected) in new[] { ("Guide", "StarMask"), ("Parameters", "Parameter reference"), ("Related", "Related"), ("Resources", "Resources"), ("Notes", "Notes"), ("Sources", "Sources") })
        {
            Click(w, chapter); Settle(w); NoError(w);
            Assert.Contains("selected", Find(w, chapter).Classes);
            Assert.Contains(Texts(w), t => t.Contains(expected));
        }
        Click(w, "Sources"); Assert.Contains(Texts(w), t => t.StartsWith("Historical source citation"));
    }

    [AvaloniaFact]
    public void AHeldEntryShowsItsNoticeAndLeadsOn()
    {
        var w = Open(NewFolder()); OpenTool(w, "PhotometricColorCalibration");
        Assert.Contains("Usage guide awaiting verification", Texts(w)); Assert.Contains("Why the recipe is on hold", Texts(w));
        // The hold notice stays at the advanced level, and its link opens the replacement tool.
        Click(w, "ADVANCED"); Assert.Contains("Usage guide awaiting verification", Texts(w));
        Click(w, "Open SpectrophotometricColorCalibration"); Settle(w);
        Assert.Contains("SpectrophotometricColorCalibration", Texts(w)); NoError(w);
    }

    [AvaloniaFact]
    public void TheLevelSwitchChangesTheTrackAndTermsFollowIt()
    {
        var user = NewFolder(); var w = Open(user); OpenTool(w, "BackgroundNeutralization");
        Assert.Contains("Makes the sky background neutral grey by matching the three colour channels.", Texts(w));
        // Terms opens an owned window listing the beginner terms.
        Click(w, "Terms"); var terms = Texts(Owned(w, "Terms"));
        Assert.Contains("Linear image", terms); Assert.Contains("Background reference", terms); Assert.DoesNotContain("Target background", terms);
        Click(w, "ADVANCED");
        // The advanced level removes the Terms button and the beginner summary, and is saved as
        // "advanced".
        Assert.Contains("selected", Find(w, "ADVANCED").Classes); Assert.False(Has(w, "Terms"));
        Assert.DoesNotContain("Makes the sky background neutral grey by matching the three colour channels.", Texts(w));
        Assert.Equal("advanced", new UserLibrary(user).LearningLevel);
    }

    [AvaloniaFact]
    public void NotesAreKeptForANewWindowOnTheSameUserFolder()
    {
        var user = NewFolder(); var w = Open(user); OpenTool(w, "PixelMath");
        // Typing in the notes box saves without a button press; "Saved locally" confirms it.
        Click(w, "My notes"); All(Owned(w, "My notes")).OfType<TextBox>().Single().Text = "Try a lower amount"; Dispatcher.UIThread.RunJobs();
        Assert.Contains("Saved locally", Texts(Owned(w, "My notes"))); w.Close();
        // A second window on the same folder reads the note back.
        var again = Open(user); Click(again, "My notes");
        Assert.Equal("Try a lower amount", All(Owned(again, "My notes")).OfType<TextBox>().Single().Text);
    }

    [AvaloniaFact]
    public void FavouritesAreMarkedCountedAndListed()
    {
        var w = Open(NewFolder()); OpenTool(w, "PixelMath");
        Click(w, "Add Favourite");
        // A favourite shows its name followed by two spaces and a star.
        Assert.True(Has(w, "Remove Favourite")); Assert.Contains("PixelMath  ★", Texts(w));
        Click(w, "Favourites"); Assert.Equal(["process-pixelmath"], Rows(w).Select(x => x.Id)); Assert.Contains("1", Texts(Find(w, "Favourites")));
    }

    [AvaloniaFact]
    public void RecentlyViewedIsNewestFirstAndHomeContinuesReading()
    {
        var w = Open(NewFolder()); OpenTool(w, "PixelMath"); OpenTool(w, "StarMask");
        // The most recently opened tool comes first.
        Click(w, "Recently Viewed"); Assert.Equal(["process-starmask", "process-pixelmath"], Rows(w).Select(x => x.Id));
        Click(w, "Home");
        var texts = Texts(w); var heading = texts.IndexOf("Continue reading");
        // The first text after the "Continue reading" heading must be the latest tool.
        Assert.True(heading >= 0); Assert.Equal("StarMask", texts[heading + 1]);
    }

    [AvaloniaFact]
    public void BackReturnsToThePreviousTool()
    {
        var w = Open(NewFolder()); OpenTool(w, "PixelMath"); OpenTool(w, "StarMask");
        // Back returns to PixelMath. A second Back leaves PixelMath open, because no earlier tool
        // was opened.
        Click(w, "Back"); Settle(w); Assert.Equal("PixelMath", Title(w));
        Click(w, "Back"); Assert.Equal("PixelMath", Title(w));
    }

    [AvaloniaFact]
    public void QuickLookupFindsAndOpensATool()
    {
        var w = Open(NewFolder());
        // The button's automation name includes its shortcut text.
        Click(w, "Quick Lookup  Ctrl+K"); var lookup = Owned(w, "Quick Lookup");
        var list = All(lookup).OfType<ListBox>().Single();
        Assert.Equal("script-weightedbatchpreprocessing", ((ToolSummary)list.SelectedItem!).Id);
        All(lookup).OfType<TextBox>().Single().Text = "PixelMath"; Dispatcher.UIThread.RunJobs();
        // Enter in the lookup window closes it and selects the tool in the main result list.
        Key(lookup, Avalonia.Input.Key.Enter); Settle(w);
        Assert.DoesNotContain(lookup, w.OwnedWindows); Assert.Equal("process-pixelmath", ((ToolSummary)Results(w).SelectedItem!).Id);
    }

    [AvaloniaFact]
    public void AppearanceSetsTheThemeAndIsRemembered()
    {
        var user = NewFolder(); var w = Open(user);
        try
        {
            Click(w, "Appearance"); var dialog = Owned(w, "Appearance");
            Click(dialog, "Dark"); Assert.Equal(ThemeVariant.Dark, w.ActualThemeVariant); Assert.Equal("dark", new UserLibrary(user).Appearance);
            Click(dialog, "Light"); Assert.Equal(ThemeVariant.Light, w.ActualThemeVariant);
        }
        finally { Click(Owned(w, "Appearance"), "System"); }
        Assert.Equal("system", new UserLibrary(user).Appearance);
    }

    [AvaloniaFact]
    public void TheInterfaceChapterShowsTheScreenshotAndItsControls()
    {
        var w = Open(NewFolder()); OpenTool(w, "BackgroundNeutralization");
        Click(w, "Interface"); Settle(w); NoError(w);
        var guide = Store().InterfaceGuide("process-backgroundneutralization")!;
        // The control names are searched in the visual tree.
        var names = w.GetVisualDescendants().Select(AutomationProperties.GetName).ToList();
        foreach (var control in J.Array(guide, "controls")) Assert.Contains(J.Text(control, "name"), names);
    }

    [AvaloniaFact]
    public void LearnMoreListsResourcesAndAnExternalToolsLinks()
    {
        var w = Open(NewFolder()); OpenTool(w, "BackgroundNeutralization");
        Click(w, "Learn more"); Assert.Contains("PixInsight official website", Texts(w));
        // A second entry, EZ Soft Stretch, must show external tool links under Learn more.
        OpenTool(w, "EZ Soft Stretch");
        Click(w, "Learn more"); NoError(w);
        Assert.Contains(Texts(w), t => t.Contains("External"));
    }

    [AvaloniaFact]
    public void AProblemPageListsItsToolsAndOpensThem()
    {
        var w = Open(NewFolder()); var problem = Store().Problems[0]!;
        Click(w, "Problems"); Click(w, J.Text(problem, "name"));
        var tool = J.Text(J.Array(problem, "tools")[0], "tool_id"); var name = Store().Detail(tool)!.Name;
        // The problem page shows the problem's description and exactly one row per tool it lists.
        Assert.Contains(J.Text(problem, "description"), Texts(w)); Assert.Equal(J.Array(problem, "tools").Count, Rows(w).Count);
        Click(w, name); Settle(w);
        Assert.Equal(tool, ((ToolSummary)Results(w).SelectedItem!).Id);
    }

    [AvaloniaFact]
    public void TheInteractiveLabOpensFullScreenAndComesBack()
    {
        var w = Open(NewFolder()); OpenTool(w, "PixelMath");
        Click(w, "Interactive Lab"); Settle(w); NoError(w);
        // TextBlocks are counted before full screen. The count drops while the lab sits in its own
        // window and comes back to this number after Escape.
        var button = Find(w, "Full Screen"); var lesson = All(w).OfType<TextBlock>().Count();
        Click(w, "Full Screen");
        // The full-screen window's title ends in "— Interactive Lab".
        var full = w.OwnedWindows.Single(x => x.Title!.EndsWith("— Interactive Lab"));
        Assert.Equal(WindowState.FullScreen, full.WindowState); Assert.False(button.IsVisible);
        Assert.Contains("Exit Full Screen", All(full).OfType<Button>().Select(b => AutomationProperties.GetName(b))); Assert.True(All(w).OfType<TextBlock>().Count() < lesson);
        Key(full, Avalonia.Input.Key.Escape);
        Assert.True(button.IsVisible); Assert.DoesNotContain(full, w.OwnedWindows); Assert.Equal(lesson, All(w).OfType<TextBlock>().Count());
    }

    [AvaloniaFact]
    public void ThePersistenceRowRetriesAndRecovers()
    {
        // A broken library file must show the retry row at start.
        var user = NewFolder(); File.WriteAllText(Path.Combine(user, "user-library.json"), "{ broken");
        var w = Open(user); var retry = Find(w, "Retry save");
        Assert.True(((Control)retry.Parent!).IsVisible);
        // Backing up leaves exactly one .bak file and hides the row.
        Click(w, "Back up and recover");
        Assert.False(((Control)retry.Parent!).IsVisible); Assert.Single(Directory.GetFiles(user, "*.bak"));
        // A file at the folder's path makes the next save fail when a tool is opened.
        Directory.Delete(user, true); File.WriteAllText(user, "in the way");
        OpenTool(w, "PixelMath"); Assert.True(((Control)retry.Parent!).IsVisible);
        // Once the file is removed, Retry save writes the state, including the selected tool.
        File.Delete(user); Click(w, "Retry save");
        Assert.False(((Control)retry.Parent!).IsVisible); Assert.Equal("process-pixelmath", new UserLibrary(user).SelectedToolID);
    }

    [AvaloniaFact]
    public void ANewWindowReopensTheRememberedToolLevelAndChapter()
    {
        var user = NewFolder(); var w = Open(user); OpenTool(w, "BackgroundNeutralization");
        // The advanced level and the Workflow chapter are chosen before closing, so the new window
        // must restore the tool, the level and the chapter.
        Click(w, "ADVANCED"); Click(w, "Workflow"); w.Close();
        var again = Open(user);
        Assert.Equal("process-backgroundneutralization", ((ToolSummary)Results(again).SelectedItem!).Id);
        Assert.Contains("selected", Find(again, "ADVANCED").Classes); Assert.Contains("selected", Find(again, "Workflow").Classes);
    }
}
