/*
 * A layered overlay for the drag preview, owned by the given window; all behaviour comes from the
 * base class.
 */
using System.Drawing.Drawing2D;

namespace BentoBox;

sealed class DragPreviewWindow : ClickThroughLayeredWindow
{
    public DragPreviewWindow(nint owner) : base(owner, "BentoBox drag preview") { }
}
