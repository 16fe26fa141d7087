using System.Windows;
using System.Windows.Controls.Primitives;
using PdfG.Core;

namespace PdfG;

public partial class MainWindow
{
    private sealed partial class SignaturePlacement
    {
        internal void OnMoveDragDelta(object sender, DragDeltaEventArgs e)
        {
            // The thumb moves with the rectangle and reports each change from where it is now, so
            // the offset from the drag start is the thumb's offset plus this change; it is applied
            // to the original rectangle, not to the last result.
            dx = current.X - original.X + e.HorizontalChange;
            dy = current.Y - original.Y + e.VerticalChange;
            current = SignatureGeometry.Move(original, dx, dy,
                new Size(window.Overlay.Width, window.Overlay.Height));
            PlaceParts();
        }

        internal void OnResizeDragDelta(object sender, DragDeltaEventArgs e)
        {
            // The corner thumb moves with the rectangle's bottom-right corner.
            dx = current.Width - original.Width + e.HorizontalChange;
            dy = current.Height - original.Height + e.VerticalChange;
            // Dragging along the dominant axis sets the width directly; a mostly vertical drag is
            // scaled by the original aspect ratio, so a 200x100 signature dragged down 30 grows 60
            // wide.
            double width = original.Width + (Math.Abs(dx) >= Math.Abs(dy) ? dx : dy * original.Width / original.Height);
            current = SignatureGeometry.Resize(original, width,
                new Size(window.Overlay.Width, window.Overlay.Height));
            PlaceParts();
        }
    }
}
