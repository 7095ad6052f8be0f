// The start: does NinjaTrader's part for the Volume Profile tool and no more. It reads bars in
// NinjaTrader's text export format, builds a chart on them and loads the tool, which the licence
// check refuses; past the check, Draw places the tool between two clicks and prints what it drew.
// Usage: mono VolumeProfileExample.exe BARS_FILE TICK_SIZE "yyyyMMdd HHmmss" "yyyyMMdd HHmmss"
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX.Direct2D1;

public static class Program
{
    /// <summary>
    /// Times must match this exactly; ParseExact throws FormatException otherwise.
    /// </summary>
    private const string timeFormat = "yyyyMMdd HHmmss";
    /// <summary>
    /// Pixels between bars: bar index 3 sits at x = 60.
    /// </summary>
    private const int barDistance = 20;
    private const int panelHeight = 400;

    /// <summary>
    /// Returns 1 when the tool is declined, 0 once it has drawn.
    /// </summary>
    public static int Main(string[] args)
    {
        ChartPanel chartPanel = LoadChart(args[0], double.Parse(args[1], CultureInfo.InvariantCulture));

        CSVolumeProfileDrawingTool tool = new CSVolumeProfileDrawingTool();
        if (tool.VendorNotification != null)
            return 1; // NinjaTrader declines a tool that is not licensed

        Draw(tool, chartPanel, ParseTime(args[2]), ParseTime(args[3]));
        return 0;
    }

    public static DateTime ParseTime(string text)
    {
        return DateTime.ParseExact(text, timeFormat, CultureInfo.InvariantCulture);
    }

    // One bar a line: yyyyMMdd HHmmss;open;high;low;close;volume
    public static ChartPanel LoadChart(string path, double tickSize)
    {
        Bars bars = new Bars(new Instrument { MasterInstrument = new MasterInstrument { TickSize = tickSize } });
        // The scale spans lowest low to highest high: 4749.50 to 4751.00 over 400 pixels makes a
        // 0.25 tick about 67 pixels.
        double lowest = double.MaxValue;
        double highest = double.MinValue;
        foreach (string line in File.ReadLines(path).Where(l => l.Trim().Length > 0))
        {
            string[] fields = line.Split(';');
            double high = double.Parse(fields[2], CultureInfo.InvariantCulture);
            double low = double.Parse(fields[3], CultureInfo.InvariantCulture);
            bars.Add(ParseTime(fields[0]), high, low, long.Parse(fields[5], CultureInfo.InvariantCulture));
            lowest = Math.Min(lowest, low);
            highest = Math.Max(highest, high);
        }

        ChartControl chartControl = new ChartControl(bars, barDistance);
        ChartPanel chartPanel = new ChartPanel(chartControl, new ChartScale(lowest, highest, panelHeight));
        chartControl.ChartPanels.Add(chartPanel);
        return chartPanel;
    }

    // Loads the tool on the chart, draws it from the highest price at start to the lowest at end, renders and prints it
    public static void Draw(CSVolumeProfileDrawingTool tool, ChartPanel chartPanel, DateTime start, DateTime end)
    {
        ChartScale chartScale = chartPanel.ChartScale;
        tool.SetState(State.SetDefaults);
        tool.SetState(State.Configure);
        tool.SetState(State.DataLoaded);
        chartPanel.ChartObjects.Add(tool);
        tool.ChartPanel = chartPanel;
        // Set last: the setter calls OnRenderTargetChanged at once.
        tool.RenderTarget = new RenderTarget();

        // Two clicks, with a move between, from the top price at start to the bottom price at end.
        MouseDown(tool, chartPanel, start, chartScale.MaxValue);
        MouseMove(tool, chartPanel, end, chartScale.MinValue);
        MouseDown(tool, chartPanel, end, chartScale.MinValue);
        tool.ForceRefresh();

        double tickSize = chartPanel.ChartControl.BarsArray[0].Bars.Instrument.MasterInstrument.TickSize;
        Console.WriteLine("VPOC: {0}", Field<double>(tool, "vpocLevel"));
        Console.WriteLine("Value area: high {0}, low {1}", Field<double>(tool, "valueAreaHigh"), Field<double>(tool, "valueAreaLow"));
        foreach (var drawn in tool.RenderTarget.FilledRectangles)
        {
            // Rounded to the nearest tick: centre y 67 gives 4751.00 − 67/400 × 1.5 ≈ 4750.749, so
            // 4750.75.
            double price = Math.Round(chartScale.GetValueByY(drawn.Rectangle.Center.Y) / tickSize) * tickSize;
            Console.WriteLine("Level {0}: length {1:0.##}, colour {2}, opacity {3}", price, drawn.Rectangle.Width, Hex(drawn.Color), drawn.Opacity);
        }
        foreach (var line in tool.RenderTarget.Lines)
        {
            Console.WriteLine("VPOC line: x {0} to {1} at y {2}, colour {3}, opacity {4}, width {5}", line.Start.X, line.End.X, line.Start.Y, Hex(line.Color), line.Opacity, line.StrokeWidth);
        }

        tool.SetState(State.Terminated);
    }

    // NinjaTrader hands the tool the anchor under the mouse; a press also starts a drag from it
    public static void MouseDown(DrawingTool tool, ChartPanel chartPanel, DateTime time, double price)
    {
        // A new anchor on each press starts a new drag, since ChartAnchor.MoveAnchor compares this
        // instance by reference.
        tool.InitialMouseDownAnchor = new ChartAnchor { Time = time, Price = price };
        tool.OnMouseDown(chartPanel.ChartControl, chartPanel, chartPanel.ChartScale, tool.InitialMouseDownAnchor);
    }

    public static void MouseMove(DrawingTool tool, ChartPanel chartPanel, DateTime time, double price)
    {
        tool.OnMouseMove(chartPanel.ChartControl, chartPanel, chartPanel.ChartScale, new ChartAnchor { Time = time, Price = price });
    }

    // What the tool computed and keeps to itself
    public static T Field<T>(CSVolumeProfileDrawingTool tool, string name)
    {
        // Throws NullReferenceException if no private instance field has that name,
        // InvalidCastException if T is wrong.
        return (T)typeof(CSVolumeProfileDrawingTool).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tool);
    }

    private static string Hex(SharpDX.Color4 color)
    {
        // Alpha first, channels scaled from 0..1 to 0..255: DodgerBlue at full opacity gives
        // #FF1E90FF.
        return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", (int)Math.Round(color.Alpha * 255), (int)Math.Round(color.Red * 255), (int)Math.Round(color.Green * 255), (int)Math.Round(color.Blue * 255));
    }
}
