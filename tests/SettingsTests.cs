/*
 * Checks the tool's settings and helper code away from a chart. It covers the licence refusal and
 * how the example's Main answers it. It also covers the round trip of the three colours through
 * their serializable strings onto a tool that never ran SetDefaults. Last come the brush helpers
 * that turn a WPF brush into a Direct2D brush or a string.
 */
using System;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX.Direct2D1;
using Xunit;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

public class SettingsTests
{
    /// <summary>
    /// Alpha 0x80 is 128 of 255, so the round trips below must keep a colour about half
    /// see-through, not only its red, green and blue.
    /// </summary>
    private static readonly SolidColorBrush halfSeeThrough = new SolidColorBrush(Color.FromArgb(0x80, 0x12, 0x34, 0x56));

    [Fact]
    public void CreatingTheToolIsRefusedByTheLicenceCheck()
    {
        string notification = new CSVolumeProfileDrawingTool().VendorNotification;

        Assert.Contains("GalveVan", notification);
        Assert.Contains("VolumeProfileDrawing", notification);
        Assert.Contains("www.GalveVan.example", notification);
        Assert.Contains("support@GalveVan.example", notification);

        // The example, as NinjaTrader, declines the tool
        Assert.Equal(1, Program.Main(new[] { "bars.txt", "0.25", "20240102 093000", "20240102 093400" }));
    }

    [Fact]
    public void SerializedColoursRestoreTheSameColoursOnAnotherTool()
    {
        CSVolumeProfileDrawingTool saved = new CSVolumeProfileDrawingTool();
        // SetDefaults gives the saved tool its default colours, dodger blue and red, and the
        // assertions expect the same colours back on the other tool.
        saved.SetState(State.SetDefaults);
        saved.ValueAreaColor = halfSeeThrough;

        // The restored tool skips SetDefaults, so its colours can come only from the strings.
        CSVolumeProfileDrawingTool restored = new CSVolumeProfileDrawingTool
        {
            ProfileColorSerializable = saved.ProfileColorSerializable,
            VPOCLineColorSerializable = saved.VPOCLineColorSerializable,
            ValueAreaColorSerializable = saved.ValueAreaColorSerializable
        };

        Assert.Equal(Brushes.DodgerBlue.Color, ((SolidColorBrush)restored.ProfileColor).Color);
        Assert.Equal(Brushes.Red.Color, ((SolidColorBrush)restored.VPOCLineColor).Color);
        Assert.Equal(halfSeeThrough.Color, ((SolidColorBrush)restored.ValueAreaColor).Color);

        restored.ProfileColorSerializable = "";
        Assert.Null(restored.ProfileColor);
    }

    [Fact]
    public void BrushHelpersTurnASolidBrushIntoItsColourAndRefuseOthers()
    {
        var dxBrush = (SharpDX.Direct2D1.SolidColorBrush)halfSeeThrough.ToDxBrushDT(new RenderTarget());
        // Each byte becomes its share of 255 as a float, and alpha moves from first in WPF's ARGB
        // to last in Color4's RGBA order: 0x80 gives about 0.502.
        Assert.Equal(new SharpDX.Color4(0x12 / 255f, 0x34 / 255f, 0x56 / 255f, 0x80 / 255f), dxBrush.Color);

        // Both helpers refuse any brush that is not solid with NotImplementedException.
        Brush notSolid = new NotSolidBrush();
        Assert.Throws<NotImplementedException>(() => notSolid.ToDxBrushDT(new RenderTarget()));
        Assert.Throws<NotImplementedException>(() => SerializeBrushDT.BrushToString(notSolid));
    }

    /// <summary>
    /// Brush is abstract, so a bare subclass is the brush that is not solid; its Clone only fills
    /// the abstract member.
    /// </summary>
    private class NotSolidBrush : Brush
    {
        public override Brush Clone()
        {
            return this;
        }
    }
}
