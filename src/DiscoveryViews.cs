/*
 * Builds the Avalonia control tree for a directory page picked by the destination string: the
 * category list, the problem list, one problem's tool references, the about page, or, for any
 * other value, the home page with live search. Every branch fills the single panel made by
 * DirectoryUI.Panel, which DirectoryUI.Document wraps at the end. The page leaves through three
 * callbacks: openTool takes a tool id, navigate takes a prefixed route such as "problem:" plus an
 * id, and openLink takes a web address. An unfiltered relevance browse runs first so that later
 * branches can map ids to names and skip entries the browse does not return.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Input;

namespace Atlas.Windows;

public static class DiscoveryViews {
  /// <summary>
  /// Destination matching is exact and case-sensitive. Any value that matches none of the four
  /// named cases, including an empty string, renders the home page.
  /// </summary>
  public static Control Create(string destination, CatalogueStore store, UserLibrary library, Action<string> openTool, Action<string> navigate, Action<string> openLink) {
    var root = DirectoryUI.Panel();
    // An empty query with no filter returns the whole browsable catalogue. ToDictionary throws if
    // two entries share an Id, and the names map also serves as the membership test for the
    // coverage and editorial queries further down.
    var all = store.Browse(null, "", "relevance");
    var names = all.ToDictionary(x => x.Id, x => x.Name);
    if (destination == "categories") {
      DirectoryUI.Heading(root, "Categories");
      root.Children.Add(ArticleRenderer.Label("A tool can belong to several categories. Entries without a supported classification remain available under All Tools.", 13));
      // Every taxonomy entry is listed here, including those with a zero count. The home page's
      // category list hides zero-count entries.
      foreach (var c in store.Taxonomy("category")) root.Children.Add(DirectoryUI.Link($"{c.Label}    {c.Count} tools", () => navigate("category:" + c.Id)));
    } else if (destination == "problems") {
      DirectoryUI.Heading(root, "Explore by problem");
      root.Children.Add(ArticleRenderer.Label("Compare the evidence-associated methods for a specific task. Shared purpose does not mean equivalent algorithms.", 13));
      foreach (var p in store.Problems) {
        // The id is copied into a per-iteration local so that each link's lambda navigates to its
        // own problem.
        var id = J.Text(p, "id");
        root.Children.Add(DirectoryUI.Link(J.Text(p, "name"), () => navigate("problem:" + id)));
        root.Children.Add(ArticleRenderer.Label(J.Text(p, "description"), 13));
        root.Children.Add(ArticleRenderer.Label($"{J.Array(p, "tools").Count} tool references", 11));
        root.Children.Add(new Separator());
      }
    } else if (destination.StartsWith("problem:")) {
      // The slice drops the eight characters of "problem:", so "problem:noise" looks up id
      // "noise". With no match the branch adds nothing, and the page is an empty document.
      var problem = store.Problems.FirstOrDefault(x => J.Text(x, "id") == destination[8..]);
      if (problem != null) {
        DirectoryUI.Heading(root, J.Text(problem, "name"));
        root.Children.Add(ArticleRenderer.Label(J.Text(problem, "description"), 15));
        // Stages are joined with " · " and the review status is appended, giving "stageA · stageB
        // · status". With no stages the line begins with " · ".
        root.Children.Add(ArticleRenderer.Label(string.Join(" · ", J.Strings(problem, "workflow_stages").Select(DirectoryUI.Readable)) + " · " + DirectoryUI.Readable(J.Text(problem, "review_status")), 11));
        foreach (var item in J.Array(problem, "tools")) {
          var id = J.Text(item, "tool_id");
          // A tool missing from the browse shows its raw id as the label. The External suffix
          // depends only on the provenance record's distribution field.
          root.Children.Add(DirectoryUI.Link(names.GetValueOrDefault(id, id) + (J.Text(store.Provenance(id), "distribution") == "external" ? " · External" : ""), () => openTool(id)));
          root.Children.Add(ArticleRenderer.Label(J.Text(item, "selection_guidance"), 13));
          // Each tool row shows the count of its own evidence array, but claim_type comes from the
          // problem, so every row on the page shows the same claim type.
          root.Children.Add(ArticleRenderer.Label($"{J.Array(item, "evidence").Count} source associations · {DirectoryUI.Readable(J.Text(problem, "claim_type"))}", 11));
          root.Children.Add(new Separator());
        }
      }
    } else if (destination == "about") {
      root.Children.Add(ArticleRenderer.Label("About this knowledge base", 26, true));
      root.Children.Add(ArticleRenderer.Label("AstroProcess Atlas is an independent reference for PixInsight. It is not an official PixInsight product and does not control the application or process images.", 15));
      // Parameter counts come from the length of each stored record's parameters array. Rows are
      // then limited to ids in the browse, so the figures describe only entries the user can
      // reach.
      var coverage = store.Rows("SELECT id,guide,json_array_length(record_json,'$.parameters') parameters FROM entities WHERE entity_type IN ('process','script')").Where(x => names.ContainsKey(x["id"])).ToList();
      DirectoryUI.Heading(root, "Coverage");
      // A row counts as a guide when its guide value is non-empty, and a missing value is read as
      // empty. Missing parameter counts are read as "0", so rows with "3" and "5" sum to 8.
      // int.Parse throws on any non-numeric text.
      root.Children.Add(ArticleRenderer.Label($"This bundled catalogue contains {all.Count(x => x.Kind == "process")} processes, {all.Count(x => x.Kind == "script")} scripts, {coverage.Count(x => x.GetValueOrDefault("guide", "").Length > 0)} guides and {coverage.Sum(x => int.Parse(x.GetValueOrDefault("parameters", "0")))} structured parameters. Many entries are still incomplete.", 13));
      root.Children.Add(ArticleRenderer.Label("The catalogue and original guides come from the existing knowledge repository. No technical answers are generated in the app.", 13));
      DirectoryUI.Heading(root, "Depth is separate from approval");
      root.Children.Add(ArticleRenderer.Label("Reference, Practical guide and Deep dive describe documented depth. Incomplete reference means at least one basic criterion is missing; it may still contain useful material.", 13));
      root.Children.Add(ArticleRenderer.Label("Draft means human technical approval is pending. Partially verified may refer to an identity or source observation; it does not approve all instructions. Installed files do not prove runtime compatibility.", 13));
      DirectoryUI.Heading(root, "Sources and unknowns");
      root.Children.Add(ArticleRenderer.Label("Guides contain original summaries associated with exact source locators, observation dates and file hashes. These associations aid review; they are not a guarantee that every interpretation is correct. Missing compatibility, defaults, ranges and video-review information remain unknown.", 13));
      root.Children.Add(ArticleRenderer.Label("Local source references are unavailable in this edition. Full guides are bundled for offline reading; external websites and media are not bundled.", 13));
      DirectoryUI.Heading(root, "Your private library");
      root.Children.Add(ArticleRenderer.Label("Favourites, recent history and notes are saved locally, separately from the read-only catalogue. Notes never change the repository. The app has no accounts, telemetry, cloud service or automatic update downloads.", 13));
      DirectoryUI.Heading(root, "Support and privacy");
      // Both links hand a fixed address to openLink; this page opens nothing itself.
      root.Children.Add(UI.Row(
        DirectoryUI.Link("Support", () => openLink("https://support.example/apps/astroprocess/")),
        DirectoryUI.Link("Privacy Policy", () => openLink("https://support.example/apps/astroprocess/privacy/"))));
      root.Children.Add(ArticleRenderer.Label("help@support.example", 13));
      root.Children.Add(ArticleRenderer.Label("Opens in your default browser. An internet connection is needed for these pages.", 11));
      DirectoryUI.Heading(root, "Quick Lookup");
      root.Children.Add(ArticleRenderer.Label("Press Ctrl+K while Atlas is active for Quick Lookup. Use the arrow keys, Return and Escape. A system-wide shortcut is not installed.", 13));
      root.Children.Add(ArticleRenderer.Label("External references retain their creators’ rights. Original application code is licensed under the repository’s MIT licence.", 11));
      // Each file is read in full from the payload directory and placed in a collapsed Expander. A
      // file that does not exist is skipped without a message.
      foreach (var f in new[] { "LICENSE", "NOTICE" }) {
        var p = Path.Combine(store.PayloadDirectory, f); if (File.Exists(p)) root.Children.Add(new Expander { Header = f, Content = ArticleRenderer.Label(File.ReadAllText(p), 11), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch });
      }
    } else {
      root.Children.Add(ArticleRenderer.Label("AstroProcess Atlas", 28, true));
      root.Children.Add(ArticleRenderer.Label("The independent PixInsight knowledge companion", 17));
      var search = new TextBox { PlaceholderText = "Find a process, script or solution", FontSize = 13 };
      var results = DirectoryUI.Panel();
      // Each keystroke clears the results and runs a new query, keeping the first twelve hits.
      // Blank or whitespace text leaves the list empty. Add is a local function declared further
      // down, which C# allows.
      search.TextChanged += delegate { results.Children.Clear(); if (!string.IsNullOrWhiteSpace(search.Text)) foreach (var item in store.Browse(null, search.Text, "relevance").Take(12)) Add(item, results); };
      // Return opens the top relevance match from a fresh query, not a button from the list shown.
      // Nothing opens when there is no match or the box is blank.
      search.KeyDown += delegate (object? _, KeyEventArgs e) { if (e.Key == Key.Return && !string.IsNullOrWhiteSpace(search.Text)) { var first = store.Browse(null, search.Text ?? "", "relevance").FirstOrDefault(); if (first != null) openTool(first.Id); } };
      root.Children.Add(search); root.Children.Add(results);
      root.Children.Add(ArticleRenderer.Label("Browse offline. Follow source links when you need the original reference.", 12));
      // The button is built with the tool name, then its content is replaced by a stack of the
      // name, an optional External marker and the description. Stretch and left alignment make the
      // rows fill the width.
      void Add(ToolSummary t, StackPanel target) {
        var content = UI.Stack(ArticleRenderer.Label(t.Name + (t.Distribution == "external" ? "  · External" : ""), 13, true), ArticleRenderer.Label(t.Description, 12));
        var b = UI.Button(t.Name, () => openTool(t.Id)); b.Content = content; b.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch; b.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left; target.Children.Add(b);
      }
      // Takes at most the three ids that RecentIDs yields first. The heading appears only when the
      // lookup returns at least one tool.
      var recent = store.Lookup(library.RecentIDs.Take(3));
      if (recent.Count > 0) {
        DirectoryUI.Heading(root, "Continue reading");
        foreach (var t in recent) Add(t, root);
      }
      // Five named entity ids sort first, in the order listed, and all others follow, ordered by
      // entity_id. Rows not in the browse are dropped, and each article_json is parsed into a JSON
      // object.
      var editorial = store.Rows("SELECT entity_id,article_json FROM rich_articles ORDER BY CASE entity_id WHEN 'script-weightedbatchpreprocessing' THEN 0 WHEN 'process-dynamicbackgroundextraction' THEN 1 WHEN 'process-spectrophotometriccolorcalibration' THEN 2 WHEN 'process-generalizedhyperbolicstretch' THEN 3 WHEN 'process-pixelmath' THEN 4 ELSE 5 END,entity_id").Where(x => names.ContainsKey(x["entity_id"])).Select(x => J.Object(x["article_json"])).ToList();
      // Two passes over the same articles. The reference pass takes the specialist, historical and
      // infrastructure kinds, and the workflow pass takes every other kind, so each article
      // appears in exactly one section.
      foreach (var (title, reference) in new[] { ("Learn the workflow", false), ("Reference library", true) }) {
        DirectoryUI.Heading(root, title); root.Children.Add(ArticleRenderer.Label(reference ? "Context for specialist tools, historical methods and application utilities." : "Understand the decisions behind calibration, background modelling, colour, stretching and image mathematics.", 12));
        foreach (var item in editorial.Where(a => (J.Text(a, "content_kind") is "specialist_reference" or "historical_reference" or "infrastructure_reference") == reference)) {
          var id = J.Text(item, "id"); var displayTitle = J.Text(item, "title") + (J.Text(store.Provenance(id), "distribution") == "external" ? " · External" : "");
          // The summary is taken from the learning track keyed by the user's LearningLevel, with
          // the article's own summary passed as the fallback.
          var button = UI.Button(displayTitle, () => openTool(id)); button.Content = UI.Stack(ArticleRenderer.Label(displayTitle, 13, true), ArticleRenderer.Label(J.Text(item["learning_tracks"]?[library.LearningLevel], "summary", J.Text(item, "summary")), 12)); button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch; button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left; root.Children.Add(button);
        }
      }
      DirectoryUI.Heading(root, "Explore a problem");
      foreach (var p in store.Problems) { var id = J.Text(p, "id"); root.Children.Add(DirectoryUI.Link(J.Text(p, "name"), () => navigate("problem:" + id))); }
      DirectoryUI.Heading(root, "Browse by category");
      // Categories with a zero count are hidden here, unlike on the categories page.
      foreach (var c in store.Taxonomy("category").Where(x => x.Count > 0)) root.Children.Add(DirectoryUI.Link($"{c.Label}  {c.Count}", () => navigate("category:" + c.Id)));
      DirectoryUI.Heading(root, "Browse by processing stage");
      foreach (var s in store.Taxonomy("stage")) root.Children.Add(DirectoryUI.Link(s.Label, () => navigate("stage:" + s.Id)));
      DirectoryUI.Heading(root, "Selected workflow references");
      root.Children.Add(ArticleRenderer.Label("Essential tools selected by the knowledge base’s editorial priority manifest.", 12));
      // Shows the first six ids in the priority manifest's selection_order, resolved through the
      // store's Lookup.
      foreach (var t in store.Lookup(J.Strings(store.Priorities, "selection_order").Take(6))) Add(t, root);
    }
    // All branches share this single exit, so even an unmatched problem id returns a valid, empty
    // document.
    return DirectoryUI.Document(root);
  }
}
