/*
 * Holds immutable records for catalogue data (taxonomy entries, tool summaries, full tool details
 * and filter criteria) and a static helper J that reads members from parsed JSON. ToolDetail takes
 * its Id and Name from Record through J.Text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Atlas.Windows;

public sealed record TaxonomyItem(string Id, string Label, int Count)
{
    /// <summary>
    /// Returning Label makes list controls that show items by their string form display the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>A tool in full — the record, the guide, the assessment, and what it connects to.</summary>
public sealed record ToolDetail(JsonObject Record, string Guide, int Level, JsonObject? Assessment, List<ToolSummary> Related,
    JsonArray Relationships, JsonArray Sources, JsonArray Problems, JsonObject? Article, bool IsHeld, JsonObject? Provenance)
{
    public string Id => J.Text(Record, "id", "");
    public string Name => J.Text(Record, "name", "");
}

public sealed record ToolSummary(string Id, string Name, string Kind, string Origin, string Description, int Level, string ReviewStatus,
    string VerificationStatus, List<string> Categories, List<string> Stages, string Distribution, string MatchReason, string Excerpt);

public sealed record CatalogueFilter(string? Kind, string? Origin, string? Category, string? Stage, int? Level, bool? CompatibilityKnown,
    string? Problem, string? Review);

/// <summary>Reads the payload's JSON documents; a missing or mistyped member gives the fallback.</summary>
public static class J
{
    /// <summary>
    /// A member holding JSON null gives the fallback, because the indexer returns null. Any other
    /// value, such as a number or object, comes back as its ToString text.
    /// </summary>
    public static string Text(JsonNode? node, string key, string fallback = "") => node is JsonObject o && o[key] is { } value ? value.ToString() : fallback;
    /// <summary>
    /// Null input, or JSON whose root is not an object, gives a new empty JsonObject. Malformed
    /// JSON throws from Parse.
    /// </summary>
    public static JsonObject Object(string? json) => (json == null ? null : JsonNode.Parse(json)) as JsonObject ?? new JsonObject();
    public static JsonArray Array(JsonNode? node, string key) => UI.A(node, key);
    /// <summary>
    /// Null array elements are dropped rather than turned into strings.
    /// </summary>
    public static List<string> Strings(JsonNode? node, string key) => Array(node, key).Where(x => x != null).Select(x => x!.ToString()).ToList();
}
