// Stand-in for Direct2D (SharpDX.Direct2D1), the Windows renderer that NinjaTrader hands its tools:
// a render target that records each rectangle filled and each line drawn, with its brush's colour
// and opacity, so that what was drawn can be read back.
using System;
using System.Collections.Generic;

namespace SharpDX.Direct2D1
{
    public class RenderTarget
    {
        public List<(RectangleF Rectangle, Color4 Color, float Opacity)> FilledRectangles { get; } = new List<(RectangleF, Color4, float)>();

        public List<(Vector2 Start, Vector2 End, Color4 Color, float Opacity, float StrokeWidth)> Lines { get; } = new List<(Vector2, Vector2, Color4, float, float)>();

        // A new frame: nothing drawn yet
        public void Clear()
        {
            FilledRectangles.Clear();
            Lines.Clear();
        }

        public void FillRectangle(RectangleF rectangle, Brush brush)
        {
            FilledRectangles.Add((rectangle, ((SolidColorBrush)brush).Color, brush.Opacity));
        }

        public void DrawLine(Vector2 point0, Vector2 point1, Brush brush, float strokeWidth)
        {
            Lines.Add((point0, point1, ((SolidColorBrush)brush).Color, brush.Opacity, strokeWidth));
        }
    }

    public abstract class Brush : IDisposable
    {
        public float Opacity { get; set; } = 1;

        // No device resource stands behind a brush here
        public void Dispose()
        {
        }
    }

    public class SolidColorBrush : Brush
    {
        /// <summary>
        /// The render target is ignored here; SharpDX creates the brush on it.
        /// </summary>
        public SolidColorBrush(RenderTarget renderTarget, Color4 color)
        {
            Color = color;
        }

        public Color4 Color { get; }
    }
}
