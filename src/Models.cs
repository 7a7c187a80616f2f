using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Atlas.Windows;

public sealed record TaxonomyItem(string Id, string Label, int Count)
{
    /// <summary>
    /// Replaces the record's generated ToString so controls without an item template display only
    /// the label.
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
