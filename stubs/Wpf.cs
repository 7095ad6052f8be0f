// Stand-ins for the WPF types that Mono lacks (PresentationCore and PresentationFramework):
// brushes and colours, cursors, and the two types that exist here only for the tool's using aliases.
using System.Globalization;

namespace System.Windows.Media
{
    public abstract class Brush
    {
        public bool IsFrozen { get; private set; }

        public bool CanFreeze
        {
            get { return true; }
        }

        public void Freeze()
        {
            IsFrozen = true;
        }

        public abstract Brush Clone();
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        /// <summary>
        /// Read-only here; in WPF this Color can be set until the brush is frozen.
        /// </summary>
        public Color Color { get; }

        public override Brush Clone()
        {
            return new SolidColorBrush(Color);
        }
    }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class ColorConverter
    {
        // Reads the #AARRGGBB and #RRGGBB forms
        public static object ConvertFromString(string value)
        {
            // Only hex is read here, so a named colour such as Red throws a FormatException,
            // whereas WPF's ColorConverter accepts it.
            uint argb = uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber);
            if (value.Length == 7)
                argb |= 0xFF000000;
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }

    public static class Brushes
    {
        public static SolidColorBrush DodgerBlue { get; } = Frozen(0x1E, 0x90, 0xFF);
        public static SolidColorBrush Red { get; } = Frozen(0xFF, 0x00, 0x00);

        private static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(0xFF, r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}

namespace System.Windows.Input
{
    public class Cursor
    {
    }

    public static class Cursors
    {
        public static Cursor Pen { get; } = new Cursor();
        public static Cursor SizeAll { get; } = new Cursor();
        public static Cursor SizeWE { get; } = new Cursor();
        public static Cursor SizeNS { get; } = new Cursor();
        public static Cursor No { get; } = new Cursor();
        public static Cursor Arrow { get; } = new Cursor();
    }

    public class MouseEventArgs
    {
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
    }
}
