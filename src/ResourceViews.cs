/*
 * Builds a tool's "Learn more" panel: official homepage and repository links for external tools, a
 * searchable, filterable list of learning resources, and a compatibility section for tools without
 * an article. Create builds one ReferencePolicy and passes it to every link, so eligibility and
 * access labels are decided in one place. Resources are filtered once by eligibility. A local
 * refresh function then rebuilds the visible rows whenever the search text, topic or level control
 * changes.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Atlas.Windows;

public static class ResourceViews
{
    /// <summary>
    /// Audience falls back to difficulty, then to "unknown". Level "all" accepts everything,
    /// "beginner" accepts beginner or all, and any other level accepts intermediate, advanced or
    /// all. So an intermediate resource fits "advanced", while an "unknown" one fits only "all".
    /// </summary>
    public static bool Fits(JsonNode item, string level)
    {
        if (level == "all") return true;
        var audience = J.Text(item, "audience", J.Text(item, "difficulty", "unknown"));
        return (level == "beginner" ? new[] { "beginner", "all" } : new[] { "intermediate", "advanced", "all" }).Contains(audience);
    }
    /// <summary>
    /// An unavailable message from the policy takes precedence. Only an eligible locator becomes a
    /// clickable link calling openLink; any other reference keeps its title as plain text with a
    /// note.
    /// </summary>
    public static Control Link(string title, string locator, string id, ReferencePolicy policy, Action<string> openLink)
    {
        var p = DirectoryUI.Panel();
        var unavailable = policy.UnavailableMessage(locator, id);
        if (unavailable != null)
        {
            p.Children.Add(ArticleRenderer.Label(title, 13, true));
            p.Children.Add(ArticleRenderer.Label(unavailable, 11));
        }
        else if (policy.Eligible(locator, id, title))
        {
            p.Children.Add(DirectoryUI.Link(title, () => openLink(locator)));
            if (policy.AccessLabel(locator, id) is { } access) p.Children.Add(ArticleRenderer.Label(access, 11));
        }
        else
        {
            p.Children.Add(ArticleRenderer.Label(title, 13, true));
            p.Children.Add(ArticleRenderer.Label("Source reference retained; no browser destination is available.", 11));
        }
        return p;
    }

    public static Control OfficialLinks(ToolDetail d, ReferencePolicy policy, Action<string> openLink)
    {
        var p = DirectoryUI.Panel();
        // Only externally distributed tools get official links; all others get an empty panel.
        if (J.Text(d.Provenance, "distribution") != "external") return p;
        // Homepage and repository entries are dropped when absent or ineligible, and the heading
        // appears only if at least one remains.
        var links = (new[] { d.Provenance["homepage"], d.Provenance["repository"] }).Where(n => n != null && policy.Eligible(J.Text(n, "url"), d.Id, J.Text(n, "label"))).ToList();
        if (links.Count > 0)
        {
            DirectoryUI.Heading(p, "Official links for this external tool");
            foreach (var n in links) p.Children.Add(Link(J.Text(n, "label"), J.Text(n, "url"), d.Id, policy, openLink));
        }
        return p;
    }

    public static Control Compatibility(ToolDetail d)
    {
        var p = DirectoryUI.Panel("Compatibility and installation");
        var compatibility = d.Record["compatibility"];
        var labels = new[] { ("minimum_version", "Minimum version"), ("maximum_version", "Maximum version"), ("operating_systems", "Operating systems"), ("architectures", "Architectures"), ("runtime_requirements", "Runtime requirements"), ("dependencies", "Dependencies") };
        // The fields and their caveat appear only if at least one of the six keys has displayable
        // text; otherwise a single not-established message stands in their place.
        if (labels.Any(k => DirectoryUI.Display(compatibility?[k.Item1]).Length > 0))
        {
            DirectoryUI.Fields(p, compatibility, labels);
            p.Children.Add(ArticleRenderer.Label("Recorded requirements are scoped observations, not a successful runtime test.", 11));
        }
        else p.Children.Add(ArticleRenderer.Label("Current compatibility has not been established."));
        // Installation, authors, versions and licence are listed whether or not compatibility is
        // known.
        DirectoryUI.Fields(p, d.Record, ("installation_methods", "Installation"), ("authors", "Author / developer"), ("versions", "Recorded versions"), ("licence", "Licence"));
        return p;
    }

    public static Control Create(ToolDetail d, string level, CatalogueStore store, Action<string> openLink)
    {
        var p = DirectoryUI.Panel("Learn more");
        var policy = new ReferencePolicy(store.PublicReferences);
        p.Children.Add(OfficialLinks(d, policy, openLink));
        bool isArticle = d.Article != null;
        var sourceList = isArticle ? J.Array(d.Article, "sources") : d.Sources;
        var resources = isArticle ? J.Array(d.Article, "resources") : J.Array(d.Record, "resources");
        // Null entries are dropped first. Each resource must then pass the policy together with
        // its matching source's status, read from "status" for articles and "collection_status"
        // otherwise, with "unsupported_identity" as the fallback.
        var eligible = resources.Where(x => x != null).Select(x => x!).Where(item => policy.Eligible(J.Text(item, "url"), d.Id, J.Text(item, "title"), J.Text(sourceList.FirstOrDefault(s => J.Text(s, "id") == J.Text(item, "source_id")), isArticle ? "status" : "collection_status", "unsupported_identity"))).ToList();
        var search = new TextBox { PlaceholderText = "Search titles, creators and topics", FontSize = 13 };
        // Topic choices come only from eligible resources, made distinct and sorted, after an "All
        // topics" entry.
        var topics = new ComboBox { ItemsSource = new[] { "All topics" }.Concat(eligible.SelectMany(x => J.Strings(x, "topics")).Distinct().Order()).ToArray(), SelectedIndex = 0, MinWidth = 180 };
        var depth = new ComboBox { ItemsSource = new[] { "All levels", "Beginner", "Advanced" }, SelectedIndex = 0, MinWidth = 150 };
        var rows = DirectoryUI.Panel();
        var count = ArticleRenderer.Label("", 11);
        void refresh()
        {
            rows.Children.Clear();
            var q = search.Text ?? ""; var topic = topics.SelectedItem?.ToString() ?? "All topics";
            // Index 1 maps to beginner, 2 to advanced, and anything else to all. Through Fits,
            // choosing Advanced therefore also lists intermediate resources.
            var difficulty = depth.SelectedIndex == 1 ? "beginner" : depth.SelectedIndex == 2 ? "advanced" : "all";
            // Search matches case-insensitively across title, creator, description and topics.
            // Sorting puts View into Space videos first, then resources fitting the learner's
            // level, then ascending editorial_order. A missing or non-numeric order sorts last as
            // int.MaxValue, and LINQ ordering is stable, so ties keep list order.
            var filtered = eligible.Where(x => (q.Length == 0 || (J.Text(x, "title") + " " + J.Text(x, "creator") + " " + J.Text(x, "description") + " " + string.Join(" ", J.Strings(x, "topics"))).Contains(q, StringComparison.OrdinalIgnoreCase)) && (topic == "All topics" || J.Strings(x, "topics").Contains(topic)) && Fits(x, difficulty))
                .OrderBy(x => J.Text(x, "kind") == "video" && J.Text(x, "creator").Trim().Equals("view into space", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(x => Fits(x, level) ? 0 : 1)
                .ThenBy(x => int.TryParse(J.Text(x, "editorial_order"), out var n) ? n : int.MaxValue).ToList();
            // For example, 3 matches out of 10 eligible resources reads "3 of 10 resources".
            count.Text = $"{filtered.Count} of {eligible.Count} resources";
            if (filtered.Count == 0)
            {
                rows.Children.Add(ArticleRenderer.Label("No resources match these filters."));
                rows.Children.Add(DirectoryUI.Link("Clear filters", () => { search.Text = ""; topics.SelectedIndex = 0; depth.SelectedIndex = 0; refresh(); }));
            }
            // Articles group by a fixed list of kinds in a set order. Records group by each
            // distinct resource_type left after filtering, sorted, each with a readable heading.
            var kinds = isArticle
                ? new[] { ("video", "Video tutorials"), ("written", "Written tutorials"), ("official", "Official documentation"), ("developer", "Developer resources"), ("discussion", "Technical discussions") }
                : filtered.Select(x => J.Text(x, "resource_type", "")).Distinct().Order().Select(x => (x, DirectoryUI.Readable(x))).ToArray();
            foreach (var (kind, heading) in kinds)
            {
                var group = filtered.Where(x => J.Text(x, isArticle ? "kind" : "resource_type") == kind).ToList();
                if (group.Count == 0) continue;
                DirectoryUI.Heading(rows, heading);
                foreach (var x in group)
                {
                    rows.Children.Add(Link(J.Text(x, "title"), J.Text(x, "url"), d.Id, policy, openLink));
                    // Creator falls back to website, and audience or difficulty is omitted when
                    // unknown. Empty parts are dropped before joining with " · ".
                    var meta = new[] { J.Text(x, "creator", J.Text(x, "website", "")), J.Text(x, "duration"), J.Text(x, "published_date"), J.Text(x, "language"), J.Text(x, "audience", J.Text(x, "difficulty", "unknown")) == "unknown" ? "" : J.Text(x, "audience", J.Text(x, "difficulty", "unknown")) }.Where(v => v.Length > 0);
                    rows.Children.Add(ArticleRenderer.Label(string.Join(" · ", meta), 11));
                    if (J.Text(x, "description").Length > 0) rows.Children.Add(ArticleRenderer.Label(J.Text(x, "description"), 12));
                    if (J.Array(x, "topics").Count > 0) rows.Children.Add(ArticleRenderer.Label(string.Join(" · ", J.Strings(x, "topics")), 11));
                    // Access text is trimmed and lowercased, then matched by prefix. Paid or
                    // subscription wording adds a paid label, restricted or login wording adds a
                    // restricted label, and anything else adds nothing.
                    var access = J.Text(x, "access").Trim().ToLowerInvariant();
                    if (access.StartsWith("paid") || access.StartsWith("subscription required")) rows.Children.Add(ArticleRenderer.Label("Paid access", 11));
                    else if (access.StartsWith("restricted access:") || access.StartsWith("login required")) rows.Children.Add(ArticleRenderer.Label("Restricted access", 11));
                    rows.Children.Add(new Separator());
                }
            }
        }
        if (eligible.Count == 0)
        {
            // The "none" message appears only when no official link is shown either, and only
            // external tools show them.
            if (J.Text(d.Provenance, "distribution") != "external" || !(new[] { d.Provenance["homepage"], d.Provenance["repository"] }).Any(n => n != null && policy.Eligible(J.Text(n, "url"), d.Id, J.Text(n, "label")))) p.Children.Add(ArticleRenderer.Label("No external resources listed."));
        }
        else
        {
            if (isArticle) p.Children.Add(ArticleRenderer.Label("Explore lessons for this tool. View into Space videos come first; other resources follow your learning level. Choose All levels to see every resource."));
            p.Children.Add(search); p.Children.Add(UI.Row(topics, depth)); p.Children.Add(count); p.Children.Add(rows);
            // Handlers are attached only when there are resources to filter, and the first refresh
            // fills the rows right away.
            search.TextChanged += (_, _) => refresh(); topics.SelectionChanged += (_, _) => refresh(); depth.SelectionChanged += (_, _) => refresh();
            refresh();
        }
        // Compatibility is shown only for tools without an article.
        if (!isArticle) p.Children.Add(Compatibility(d));
        return p;
    }
}
