/*
 * Paints an arrow pointer into whatever rectangle it is given by scaling a 32 by 44 unit design to
 * fit. It draws the outline offset by 1.5 units as a translucent black shadow, then the white
 * arrow with a black stroke, then two faint highlight lines, all inside a saved canvas state.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace pl.elmetix.MyDeskViewerA
{
    internal sealed class MouseCursorDrawable : IDrawable
    {
        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            canvas.SaveState();

            // For example, a 16 by 22 rectangle gives a scale of 0.5 on each axis, which halves
            // every coordinate drawn below.
            float scaleX = dirtyRect.Width / 32f;
            float scaleY = dirtyRect.Height / 44f;
            canvas.Scale(scaleX, scaleY);

            // Stín kurzoru
            PathF shadowPath = BuildCursorPath(1.5f, 1.5f);
            canvas.FillColor = Colors.Black.WithAlpha(0.35f);
            canvas.FillPath(shadowPath);

            // Tvar myši
            PathF path = BuildCursorPath(0, 0);
            canvas.FillColor = Colors.White;
            canvas.StrokeColor = Colors.Black;
            canvas.StrokeSize = 1.8f;
            canvas.FillPath(path);
            canvas.DrawPath(path);

            // Vnitřní highlight
            canvas.StrokeColor = Colors.White.WithAlpha(0.85f);
            canvas.StrokeSize = 1f;
            canvas.DrawLine(4, 4, 4, 28);
            canvas.DrawLine(4, 4, 22, 22);

            // Restoring drops the scale, colors and stroke size, so later drawing on the same
            // canvas is unaffected.
            canvas.RestoreState();
        }

        private static PathF BuildCursorPath(float ox, float oy)
        {
            PathF path = new PathF();
            path.MoveTo(3 + ox, 2 + oy);
            path.LineTo(3 + ox, 31 + oy);
            path.LineTo(11 + ox, 24 + oy);
            path.LineTo(16 + ox, 38 + oy);
            path.LineTo(22 + ox, 36 + oy);
            path.LineTo(17 + ox, 22 + oy);
            path.LineTo(27 + ox, 22 + oy);
            path.Close();
            return path;
        }
    }
}
