using System.Text.Json.Nodes;
using Avalonia.Controls;

namespace Atlas.Windows;

/// <summary>Building blocks of the directory and reference pages.</summary>
public static class DirectoryUI
{
    public static StackPanel Panel(string? heading = null) { var p = ArticleRenderer.Stack(); if (heading != null) Heading(p, heading); return p; }
    public static void Heading(StackPanel panel, string text) { var h = ArticleRenderer.Label(text, 17, true); h.Margin = new(0, 10, 0, 0); panel.Children.Add(h); }
    public static void Field(StackPanel panel, string label, string value) { var s = ArticleRenderer.Stack(2); s.Children.Add(ArticleRenderer.Label(label, 11, true)); s.Children.Add(ArticleRenderer.Label(value)); panel.Children.Add(s); }
    /// <summary>Fields with nothing recorded are left out.</summary>
    public static void Fields(StackPanel panel, JsonNode? node, params (string Key, string Label)[] fields) { foreach (var (key, label) in fields) if (Display(node?[key]) is { Length: > 0 } value) Field(panel, label, value); }
    public static Button Link(string text, Action action) { var b = UI.Button(text, action); b.Classes.Add("link"); return b; }
    public static string Readable(string value) => MainWindow.TitleCase(value);
    /// <summary>Arrays are joined with commas; a missing node or an empty array gives "".</summary>
    public static string Display(JsonNode? node) => node is JsonArray a ? string.Join(", ", a.Where(x => x != null).Select(x => x!.ToString())) : node?.ToString() ?? "";
    public static Control Document(Control content) => UI.Scroll(UI.Pad(content, 24));
}
