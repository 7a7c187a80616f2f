using Avalonia.Controls;
using Avalonia.Layout;

namespace Atlas.Windows;

/// <summary>A small figure for an article: a lab's default result images in one row, under one caption.</summary>
public static class ConceptDiagram
{
    /// <summary>
    /// The id is a lab id or a tool id. Only the labs in NewerLabs.Specs have images to draw, so any
    /// other id returns null and no figure is shown.
    /// </summary>
    public static Control? Create(string id, string title)
    {
        if (!NewerLabs.Specs.TryGetValue(id, out var spec)) return null;
        var images = spec.Compute(NewerLabs.Defaults(spec)).Images;
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var image in images) row.Children.Add(new NewerRasterView(image, 120) { Margin = new(0, 0, 8, 8) });
        var figure = new StackPanel { Spacing = 4 };
        figure.Children.Add(row);
        figure.Children.Add(AtlasPresentation.Secondary(AtlasLabs.Text(title + " · " + string.Join(" · ", images.Select(i => i.Title)), 11)));
        return figure;
    }
}
