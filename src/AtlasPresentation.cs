/*
 * Small presentation helpers: a dynamic resource binding that re-resolves when resources change, a
 * helper that applies the secondary foreground brush, and a thin translucent divider with vertical
 * margins.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Atlas.Windows;

public static class AtlasPresentation
{
    public static void Resource(AvaloniaObject target, AvaloniaProperty property, string key) => target.Bind(property, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key));
    /// <summary>
    /// Returns the same text block, so it can wrap a constructor inline.
    /// </summary>
    public static T Secondary<T>(T text) where T : TextBlock { Resource(text, TextBlock.ForegroundProperty, "AtlasSecondaryBrush"); return text; }
    public static Border Rule() => new() { Height = 1, Background = new SolidColorBrush(Color.Parse("#30888888")), Margin = new Thickness(0, 4) };
}
