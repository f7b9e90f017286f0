/*
 * Defines four touch phases for a canvas: press, move, release, cancel.
 */
namespace pl.elmetix.MyDeskViewerA
{
    public enum CanvasTouchKind
    {
        Pressed,
        Moved,
        Released,
        Cancelled
    }
}
