/*
 * Converts WPF brushes to and from strings: a solid color becomes its color text, and text parses
 * back into a frozen solid brush, with null or blank input giving null.
 */
using System;
using System.Windows.Media;

public static class SerializeBrushDT
{
    public static string BrushToString(Brush brush)
    {
        if (brush == null)
        {
            return null;
        }

        if (brush is SolidColorBrush scb)
        {
            return scb.Color.ToString();
        }

        throw new NotImplementedException("Brush type not supported");
    }

    public static Brush StringToBrush(string brushString)
    {
        if (string.IsNullOrWhiteSpace(brushString))
        {
            return null;
        }

        // Text that the converter cannot read as a color throws here instead of returning null.
        var clr = (Color)ColorConverter.ConvertFromString(brushString);
        var brush = new SolidColorBrush(clr);
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }
}
