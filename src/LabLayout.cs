using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace Atlas.Windows;

/// <summary>Same slider band as other labs — avoids StackPanel children stretching the track to full (narrow) bands.</summary>
public static class LabLayout
{
    public static void SliderTrack(Slider slider, Control content)
    {
        slider.Width = 400;
        slider.MaxWidth = 560;
        slider.HorizontalAlignment = HorizontalAlignment.Left;
        content.SizeChanged += (_, _) => Resize();
        slider.AttachedToVisualTree += (_, _) => Resize();
        // Content 300 wide gives a 300 slider; 800 wide gives 560.
        void Resize()
        {
            // Zero width means no layout yet; skip it so the slider keeps 400 instead of
            // collapsing.
            if (content.Bounds.Width > 0)
                slider.Width = System.Math.Min(560, content.Bounds.Width);
        }
    }
}
