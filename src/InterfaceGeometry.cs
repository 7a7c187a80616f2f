/*
 * Sizing and placement math for captured screenshots. Fit scales an image to a viewport with extra
 * zoom, and Project maps a hotspot rectangle given as fractions of the image onto that displayed
 * size. Both throw on non-finite or non-positive input.
 */
using Avalonia;

namespace Atlas.Windows;

public static class InterfaceGeometry
{
    public static Size Fit(Size image, Size viewport, double zoom = 1)
    {
        if (!Valid(image.Width) || !Valid(image.Height) || !Valid(viewport.Width) || !Valid(viewport.Height) || !double.IsFinite(zoom) || zoom is < 1 or > 5)
            throw new ArgumentOutOfRangeException(nameof(image), "Image, viewport and zoom must be finite and within supported bounds.");
        // The smaller ratio keeps the aspect ratio. For example, an 800×400 image in a 400×400
        // viewport at zoom 2 gives min(0.5, 1) × 2 = 1, so 800×400.
        var factor = Math.Min(viewport.Width / image.Width, viewport.Height / image.Height) * zoom;
        return new Size(image.Width * factor, image.Height * factor);
    }
    public static Rect Project(Rect normalized, Size displayed)
    {
        // Right and Bottom may exceed 1 by 0.000001 to absorb rounding in the stored fractions.
        if (!Valid(displayed.Width) || !Valid(displayed.Height) || !double.IsFinite(normalized.X) || !double.IsFinite(normalized.Y) || !Valid(normalized.Width) || !Valid(normalized.Height) || normalized.X < 0 || normalized.Y < 0 || normalized.Right > 1.000001 || normalized.Bottom > 1.000001)
            throw new ArgumentOutOfRangeException(nameof(normalized), "A hotspot must fit inside its captured image.");
        return new Rect(normalized.X * displayed.Width, normalized.Y * displayed.Height, normalized.Width * displayed.Width, normalized.Height * displayed.Height);
    }
    private static bool Valid(double value) => double.IsFinite(value) && value > 0;
}
