/*
 * Builds the Avalonia view for one chapter of a tool's reference page from a ToolDetail and its
 * JSON record fields, read through the J helpers. Create first diverts held entries to a fixed
 * holding guide, then switches on the chapter name to build the parameters, related, sources or
 * default guide view, or hands resource chapters to ResourceViews. The openTool, navigate and
 * openLink callbacks are only attached to links and run when a user clicks. Evidence renders one
 * evidence node as a collapsible panel and is shared by the parameters and sources chapters. Both
 * filter boxes rebuild their rows from scratch on every text change.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Atlas.Windows;

public static class ReferenceViews {
    /// <summary>
    /// Chapter names are matched case-insensitively, and any unrecognised name falls through to the
    /// default guide view. The level string picks the held-guide subnode and is passed on to
    /// ResourceViews.
    /// </summary>
    public static Control Create(ToolDetail d, string chapter, CatalogueStore store, Action<string> openTool, Action<string> navigate, Action<string> openLink, string level = "beginner") {
        var content = DirectoryUI.Panel();
        // One policy is built per call and shared by every link helper below, so all links on the
        // page are judged against the same store.PublicReferences.
        var policy = new ReferencePolicy(store.PublicReferences);
        // Held entries ignore the chapter, so every chapter shows the same holding guide. If
        // HeldGuide returns null, node is null too and goes to J.Text unchecked.
        if (d.IsHeld) {
            var guide = store.HeldGuide(d.Id); var node = guide?[level];
            content.Children.Add(ArticleRenderer.Label("Usage guide awaiting verification", 12, true));
            content.Children.Add(ArticleRenderer.Label(J.Text(node, "summary"), 15, false));
            // Each tuple pairs a guide key with its heading, and sections appear in this fixed
            // order.
            foreach (var heading in new[] { ("purpose", "Purpose and scope"), ("limitation", "Why the recipe is on hold"), ("next", "A useful next step") }) {
                var (key, title) = heading;
                DirectoryUI.Heading(content, title);
                content.Children.Add(ArticleRenderer.Label(J.Text(node, key), 13, false));
            }
            // The id is read once into a local so the click handler opens that captured id.
            var id = J.Text(guide, "related_id");
            content.Children.Add(DirectoryUI.Link(J.Text(guide, "related_title"), () => openTool(id)));
            content.Children.Add(ResourceViews.OfficialLinks(d, policy, openLink));
            return content;
        }
        switch (chapter.ToLowerInvariant()) {
        case "parameters":
            DirectoryUI.Heading(content, "Parameter reference");
            var parameters = J.Array(d.Record, "parameters");
            // An empty list breaks out before the filter box is created, so only the message is
            // shown.
            if (parameters.Count == 0) { content.Children.Add(ArticleRenderer.Label("Structured parameters have not yet been documented.", 13, false)); break; }
            var rows = DirectoryUI.Panel(); var query = new TextBox { PlaceholderText = "Filter parameters", FontSize = 13 };
            // Refresh clears rows and rebuilds every matching parameter. It matches a
            // case-insensitive substring of name, description and effect joined by spaces, and an
            // empty or null filter matches all. The inclusive flags default to "true", so only an
            // explicit "false" gives an exclusive label. The evidence header counts the listed
            // ids, not the matched evidence entries, so the two can differ.
            void Refresh() { rows.Children.Clear(); foreach (var p in parameters.Where(x => x is not null)) { var haystack = J.Text(p, "name") + " " + J.Text(p, "description") + " " + J.Text(p, "effect"); if (haystack.Contains(query.Text ?? "", StringComparison.OrdinalIgnoreCase)) { var panel = DirectoryUI.Panel(); DirectoryUI.Fields(panel, p, ("description", "Description"), ("data_type", "Type"), ("default", "Default")); var range = p?["valid_range"]; if (range is not null) DirectoryUI.Fields(panel, range, ("minimum", J.Text(range, "minimum_inclusive", "true") == "false" ? "Minimum (exclusive)" : "Minimum (inclusive)"), ("maximum", J.Text(range, "maximum_inclusive", "true") == "false" ? "Maximum (exclusive)" : "Maximum (inclusive)"), ("allowed_values", "Allowed values"), ("unit", "Unit")); DirectoryUI.Fields(panel, p, ("effect", "Effect"), ("interactions", "Interactions"), ("recommendation", "Recommendation"), ("starting_point", "Starting point"), ("scope", "Source / version scope"), ("status", "Verification")); var ids = J.Strings(p, "evidence_ids"); if (ids.Count > 0) { var evidence = DirectoryUI.Panel(); foreach (var e in J.Array(d.Record, "evidence").Where(x => ids.Contains(J.Text(x, "id")))) evidence.Children.Add(Evidence(e)); panel.Children.Add(new Expander { Header = $"Inspect {ids.Count} source associations", Content = evidence, HorizontalAlignment = HorizontalAlignment.Left }); } rows.Children.Add(new Expander { Header = J.Text(p, "name"), Content = panel, HorizontalAlignment = HorizontalAlignment.Left }); rows.Children.Add(new Separator()); }}}
            // Refresh runs once right away so the list is filled before any typing.
            query.TextChanged += (_, _) => Refresh(); Refresh(); content.Children.Add(query); content.Children.Add(ArticleRenderer.Label("Only recorded fields are shown. Defaults describe the cited version; they are not recommendations.", 12, false)); content.Children.Add(rows); break;
        case "related":
            DirectoryUI.Heading(content, "Related tools");
            if (d.Related.Count == 0 && d.Relationships.Count == 0) content.Children.Add(ArticleRenderer.Label("Tool relationships have not yet been documented.", 13, false));
            foreach (var rel in d.Relationships) {
                // The relation counts as outgoing when from_id is this tool, and the other end is
                // then to_id. For example, a "requires" relation from A to B, viewed on B, reads
                // "Required by" and links to A.
                var outgoing = J.Text(rel, "from_id") == d.Id; var related = J.Text(rel, outgoing ? "to_id" : "from_id"); var type = J.Text(rel, "relation");
                // Unknown relation types fall back to their readable name without any direction
                // flip.
                var label = type switch { "often_precedes" => outgoing ? "Often precedes" : "Often follows", "often_follows" => outgoing ? "Often follows" : "Often precedes", "requires" => outgoing ? "Requires" : "Required by", "included_in_workflow" => outgoing ? "Included in workflow" : "Workflow includes", "implements" => outgoing ? "Implements" : "Implemented by", _ => DirectoryUI.Readable(type) };
                // The link shows the matching Related tool's name if there is one, otherwise the
                // raw id.
                content.Children.Add(ArticleRenderer.Label(label, 11, true)); content.Children.Add(DirectoryUI.Link(d.Related.FirstOrDefault(x => x.Id == related)?.Name ?? related, () => openTool(related))); content.Children.Add(ArticleRenderer.Label(J.Text(rel, "description"), 12, false)); content.Children.Add(ArticleRenderer.Label($"{DirectoryUI.Readable(J.Text(rel, "claim_type"))} · {DirectoryUI.Readable(J.Text(rel, "review_status"))} · {J.Array(rel, "evidence").Count} source associations", 11, false)); }
            // Related tools that appear at either end of a relationship are skipped here, so each
            // tool is listed only once.
            foreach (var t in d.Related.Where(t => !d.Relationships.Any(e => J.Text(e, "from_id") == t.Id || J.Text(e, "to_id") == t.Id))) content.Children.Add(DirectoryUI.Link(t.Name, () => openTool(t.Id)));
            if (d.Problems.Count > 0) { DirectoryUI.Heading(content, "Problems this tool may address"); foreach (var p in d.Problems) { var id = J.Text(p, "id"); content.Children.Add(DirectoryUI.Link(J.Text(p, "name"), () => navigate("problem:" + id))); }}
            break;
        case "sources":
            DirectoryUI.Heading(content, "Documentation status");
            // Only levels 0 to 2 have their own names; every other value, including a negative
            // one, reads "Deep dive".
            DirectoryUI.Field(content, "Content depth", d.Level switch { 0 => "Incomplete reference", 1 => "Reference", 2 => "Practical guide", _ => "Deep dive" });
            DirectoryUI.Fields(content, d.Record, ("review_status", "Human review"), ("verification_status", "Technical verification"), ("discovery_status", "Discovery"), ("last_modified", "Record updated"), ("reviewer", "Reviewer"), ("last_verified", "Last verified"));
            content.Children.Add(ArticleRenderer.Label(J.Text(d.Assessment, "note"), 12, false));
            // Gaps are looked up under the next level as a string, capped at 3: Level 1 reads key
            // "2", and Level 3 or higher reads "3".
            var gaps = DirectoryUI.Panel(); var levelGaps = J.Strings(d.Assessment["gaps"], Math.Min(d.Level + 1, 3).ToString());
            // Record unknowns come first, then resource gaps, then the level gaps, each as a
            // bullet.
            foreach (var g in J.Strings(d.Record, "unknowns").Concat(J.Strings(d.Assessment, "resource_gaps")).Concat(levelGaps)) gaps.Children.Add(ArticleRenderer.Label("• " + g, 12, false));
            content.Children.Add(new Expander { Header = "Unknowns and remaining gaps", Content = gaps, HorizontalAlignment = HorizontalAlignment.Left });
            DirectoryUI.Heading(content, "Source registry");
            // A source with status "link_withdrawn" gets a note in place of its link, and
            // licensing follows either one.
            foreach (var s in d.Sources) { var panel = DirectoryUI.Panel(); DirectoryUI.Fields(panel, s, ("authority", "Authority"), ("collection_method", "Collection method"), ("collection_status", "Collection status"), ("last_checked", "Last checked")); if (J.Text(s, "collection_status") == "link_withdrawn") panel.Children.Add(ArticleRenderer.Label("Historical source citation; outgoing link withdrawn.", 11, false)); else panel.Children.Add(ResourceViews.Link(J.Text(s, "url"), J.Text(s, "url"), d.Id, policy, openLink)); DirectoryUI.Fields(panel, s, ("licensing", "Licensing")); content.Children.Add(new Expander { Header = J.Text(s, "name"), Content = panel, HorizontalAlignment = HorizontalAlignment.Left }); }
            // The heading count is the total number of evidence entries and does not follow the
            // filter below.
            DirectoryUI.Heading(content, $"Field-level evidence ({J.Array(d.Record, "evidence").Count})");
            content.Children.Add(ArticleRenderer.Label("Source associations support inspection, not automatic approval. Original observations and interpretations are retained separately.", 12, false));
            var evidenceRows = DirectoryUI.Panel(); var evidenceQuery = new TextBox { PlaceholderText = "Filter by field, source or evidence ID", FontSize = 13 };
            // The filter checks claim, id and source_id; as with parameters, an empty query shows
            // everything.
            void RefreshEvidence() { evidenceRows.Children.Clear(); foreach (var e in J.Array(d.Record, "evidence").Where(x => (J.Text(x, "claim") + " " + J.Text(x, "id") + " " + J.Text(x, "source_id")).Contains(evidenceQuery.Text ?? "", StringComparison.OrdinalIgnoreCase))) evidenceRows.Children.Add(Evidence(e)); }
            evidenceQuery.TextChanged += (_, _) => RefreshEvidence(); RefreshEvidence(); content.Children.Add(evidenceQuery); content.Children.Add(evidenceRows);
            break;
        case "resources":
        case "learn-more":
        case "learn more":
            // All three aliases return the ResourceViews control, so the content panel built above
            // is dropped.
            return ResourceViews.Create(d, level, store, openLink);
        default:
            // A guide that starts with exactly "# " plus the tool name and "\n" has that line cut
            // off so the title isn't repeated. For example, Name "Grep" and guide "# Grep\nText"
            // render "Text".
            if (d.Guide.Length > 0) { var intro = "# " + d.Name + "\n"; content.Children.Add(ArticleRenderer.Markdown(d.Guide.StartsWith(intro) ? d.Guide[intro.Length..] : d.Guide, openLink)); }
            else { DirectoryUI.Heading(content, "Overview"); content.Children.Add(ArticleRenderer.Label(J.Text(d.Record, "purpose", J.Text(d.Record, "description")), 13, false)); content.Children.Add(ArticleRenderer.Label("A practical guide has not yet been documented for this entry.", 12, false));
                // Description is shown separately only when it differs from the overview text that
                // was already printed.
                if (J.Text(d.Record, "description") != J.Text(d.Record, "purpose", J.Text(d.Record, "description"))) DirectoryUI.Field(content, "Description", J.Text(d.Record, "description"));
                // A section appears only when its array is non-empty, and each item is rendered as
                // a Markdown bullet. "How to use" appears only for non-empty usage text.
                foreach (var (key, title) in new[] { ("use_cases", "When to use"), ("prerequisites", "Prerequisites"), ("recommended_settings", "Recorded recommendations"), ("tips", "Practical tips"), ("mistakes", "Common mistakes"), ("limitations", "Limitations") }) if (J.Array(d.Record, key).Count > 0) { DirectoryUI.Heading(content, title); foreach (var item in J.Strings(d.Record, key)) content.Children.Add(ArticleRenderer.Markdown("- " + item, openLink)); } if (J.Text(d.Record, "usage").Length > 0) { DirectoryUI.Heading(content, "How to use"); content.Children.Add(ArticleRenderer.Markdown(J.Text(d.Record, "usage"), openLink)); }
            }
            // The compatibility block is added after either the guide or the fallback overview.
            content.Children.Add(ResourceViews.Compatibility(d)); break;
        }
        return content;
    }

    /// <summary>
    /// The expander header joins the claim with its readable claim type, and its body lists the
    /// recorded fields.
    /// </summary>
    static Control Evidence(JsonNode e) {
        var panel = DirectoryUI.Panel();
        DirectoryUI.Field(panel, "Value", DirectoryUI.Display(e["value"]));
        DirectoryUI.Fields(panel, e, ("observed_at", "Observed"), ("method", "Method"), ("authority", "Authority"), ("source_id", "Source"), ("sha256", "SHA-256"), ("note", "Note"), ("id", "Evidence ID"));
        var locator = J.Text(e, "locator");
        // Locators that ReferencePolicy flags as unavailable are replaced by a notice rather than
        // shown.
        DirectoryUI.Field(panel, "Source locator", ReferencePolicy.IsUnavailable(locator) ? "This source is a local reference and isn’t available to open in this edition." : locator);
        return new Expander { Header = J.Text(e, "claim") + " · " + DirectoryUI.Readable(J.Text(e, "claim_type")), Content = panel, HorizontalAlignment = HorizontalAlignment.Left };
    }
}
