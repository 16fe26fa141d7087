using System.Windows;

namespace PdfG.Core;

/// <summary>
/// Keeps a signature's rectangle inside the overlay over the page while it is moved or resized.
/// </summary>
public static class SignatureGeometry
{
    const double MinimumWidth = 24;

    public static Rect Move(Rect rect, double dx, double dy, Size bounds)
        => new(Math.Clamp(rect.X + dx, 0, Math.Max(0, bounds.Width - rect.Width)),
            Math.Clamp(rect.Y + dy, 0, Math.Max(0, bounds.Height - rect.Height)), rect.Width, rect.Height);

    /// <summary>
    /// Sets the width from the same top-left corner and the height by the aspect ratio, no wider
    /// than fits right of the corner and no taller than fits below it.
    /// </summary>
    public static Rect Resize(Rect rect, double width, Size bounds)
    {
        double ratio = rect.Height / rect.Width;
        double largest = Math.Max(0, Math.Min(bounds.Width - rect.X, (bounds.Height - rect.Y) / ratio));
        width = Math.Clamp(width, Math.Min(MinimumWidth, largest), largest);
        return new(rect.X, rect.Y, width, width * ratio);
    }
}
