/*
 * Turns a WPF solid-color brush into a Direct2D brush tied to the given render target; any other
 * brush type throws.
 */
using SharpDX.Direct2D1;
using System;
using System.Windows.Media;

public static class BrushExtensionsDT
{
    public static SharpDX.Direct2D1.Brush ToDxBrushDT(this System.Windows.Media.Brush brush, RenderTarget renderTarget)
    {
        if (brush is System.Windows.Media.SolidColorBrush scb)
        {
            System.Windows.Media.Color c = scb.Color;
            // Each byte channel is scaled to a 0–1 float, so 128 becomes about 0.502.
            return new SharpDX.Direct2D1.SolidColorBrush(
                renderTarget,
                new SharpDX.Color4(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f));
        }

        throw new NotImplementedException("Brush type not supported");
    }
}
