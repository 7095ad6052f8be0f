/*
 * Runs the tool on a chart built from bars.txt. Each test loads the chart with a 0.25 tick and
 * drives the tool through the example's states and clicks. It then reads back the recorded
 * rectangles and lines, private fields, anchors, cursors or scale. A drag is a MouseDown, one or
 * more MouseMove calls and a MouseUp, each handed straight to the tool's handlers. The panel is
 * 400 pixels high and spans 4749.50 to 4751.00, with 20 pixels a bar, so a drawing from start to
 * end covers x 20 to 60 and y 0 to 400.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.DrawingTool;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using Color4 = SharpDX.Color4;
using SharpDX.Direct2D1;
using Xunit;
using Cursors = System.Windows.Input.Cursors;

// Each test draws the tool through the example's host method, behind the licence check, on the
// shipped bars.txt, whose bars from 09:31 to 09:33 are 4750.00-4750.50 with 300, 4750.25-4750.75
// with 600 and 4750.50 alone with 50; its lowest low is 4749.50 and its highest high 4751.00.
public class ChartTests
{
    private static readonly DateTime start = Program.ParseTime("20240102 093100");
    private static readonly DateTime end = Program.ParseTime("20240102 093300");
    private static readonly Color4 dodgerBlue = new Color4(0x1E / 255f, 0x90 / 255f, 1, 1);

    /// <summary>
    /// Each call reads bars.txt from the working directory and builds a fresh chart and tool. The
    /// press is at the top of the scale at the first time and the release at the bottom at the
    /// second, so the anchors begin at 4751.00 and 4749.50.
    /// </summary>
    private static CSVolumeProfileDrawingTool Draw(DateTime from, DateTime to, out ChartPanel chartPanel)
    {
        chartPanel = Program.LoadChart("bars.txt", 0.25);
        CSVolumeProfileDrawingTool tool = new CSVolumeProfileDrawingTool();
        Program.Draw(tool, chartPanel, from, to);
        return tool;
    }

    /// <summary>
    /// The anchor passed is blank, with Time at Globals.MinDate and Price 0; the press and moves
    /// before it have already placed the anchors.
    /// </summary>
    private static void MouseUp(DrawingTool tool, ChartPanel chartPanel)
    {
        tool.OnMouseUp(chartPanel.ChartControl, chartPanel, chartPanel.ChartScale, new ChartAnchor());
    }

    [Fact]
    public void DrawingSpreadsEachBarsVolumeOverItsTicksAndFindsTheVpocAndValueArea()
    {
        CSVolumeProfileDrawingTool tool = Draw(start, end, out _);

        // Worked: the 09:31 bar spreads its 300 over 4750.00, .25 and .50 at 100 each, and the 600
        // over .25 to .75 at 200 each; the 50 sits at .50. So 4750.50 holds 100 + 200 + 50 = 350,
        // the largest level and so the VPOC, and 4750.25 holds 300.
        Dictionary<double, double> profile = Program.Field<Dictionary<double, double>>(tool, "volumeProfile");
        Assert.Equal(new Dictionary<double, double> { [4750.00] = 100, [4750.25] = 300, [4750.50] = 350, [4750.75] = 200 }, profile);
        // The sum shows that the 09:33 bar under the end anchor counts and that spreading loses no
        // volume.
        Assert.Equal(300 + 600 + 50, profile.Values.Sum());
        Assert.Equal(4750.50, Program.Field<double>(tool, "vpocLevel"));
        Assert.Equal(4750.50, Program.Field<double>(tool, "valueAreaHigh"));
        Assert.Equal(4750.25, Program.Field<double>(tool, "valueAreaLow"));

        // With both anchors at 09:33 both x values are 60, and nothing at all is rendered.
        CSVolumeProfileDrawingTool oneTime = Draw(end, end, out _);
        Assert.Empty(oneTime.RenderTarget.FilledRectangles);
        Assert.Empty(oneTime.RenderTarget.Lines);
    }

    [Fact]
    public void RenderingDrawsEachLevelTheValueAreaInItsOpacityAndTheVpocLineUnlessTurnedOff()
    {
        CSVolumeProfileDrawingTool tool = Draw(start, end, out ChartPanel chartPanel);

        // From the top: 4750.75, the value area 4750.50 and 4750.25, then 4750.00
        var rectangles = tool.RenderTarget.FilledRectangles.OrderBy(drawn => drawn.Rectangle.Y).ToList();
        Assert.Equal(new[] { 0.5f, 0.8f, 0.8f, 0.5f }, rectangles.Select(drawn => drawn.Opacity));
        Assert.All(rectangles, drawn => Assert.Equal(dodgerBlue, drawn.Color));
        var line = Assert.Single(tool.RenderTarget.Lines);
        // The VPOC line sits at y = round(0.50 / 1.50 * 400) = 133 and spans the anchors' x, 20 to
        // 60.
        Assert.Equal(chartPanel.ChartScale.GetYByValue(4750.50), line.Start.Y);
        Assert.Equal((20f, 60f), (line.Start.X, line.End.X));
        Assert.Equal((new Color4(1, 0, 0, 1), 0.8f, 2f), (line.Color, line.Opacity, line.StrokeWidth));

        // The host unloaded the tool: a new render target gives it its brushes again
        tool.RenderTarget = new RenderTarget();
        // No ForceRefresh follows, so the checks below expect these settings to render the tool
        // again onto the fresh target.
        tool.EnableValueArea = false;
        tool.EnableVPOC = false;
        Assert.Equal(4, tool.RenderTarget.FilledRectangles.Count);
        Assert.All(tool.RenderTarget.FilledRectangles, drawn => Assert.Equal(0.5f, drawn.Opacity));
        Assert.Empty(tool.RenderTarget.Lines);
    }

    [Fact]
    public void GrabbingAnAnchorMovesItAloneTheBodyMovesBothAndALockedToolStays()
    {
        CSVolumeProfileDrawingTool tool = Draw(start, end, out ChartPanel chartPanel);
        DateTime later = end.AddMinutes(1);

        // The press lands on the end anchor at (60, 400), so only that anchor follows the drag to
        // one minute later and 4750.00.
        Program.MouseDown(tool, chartPanel, end, 4749.50);
        Program.MouseMove(tool, chartPanel, later, 4750.00);
        MouseUp(tool, chartPanel);
        Assert.Equal((start, 4751.00), (tool.StartAnchor.Time, tool.StartAnchor.Price));
        Assert.Equal((later, 4750.00), (tool.EndAnchor.Time, tool.EndAnchor.Price));

        // Inside the drawing, away from both anchors; dragged in two moves
        Program.MouseDown(tool, chartPanel, end, 4750.50);
        Assert.Equal(DrawingState.Moving, tool.DrawingState);
        Program.MouseMove(tool, chartPanel, end, 4750.75);
        // MoveAnchor measures every move from the press, not from the previous move. The first
        // move gives +0.25; the second gives +1 minute and +0.50 in its place. So the start ends
        // at 4751.00 + 0.50 and the end at 4750.00 + 0.50.
        Program.MouseMove(tool, chartPanel, later, 4751.00);
        MouseUp(tool, chartPanel);
        Assert.Equal((start.AddMinutes(1), 4751.50), (tool.StartAnchor.Time, tool.StartAnchor.Price));
        Assert.Equal((later.AddMinutes(1), 4750.50), (tool.EndAnchor.Time, tool.EndAnchor.Price));

        // Once locked, the same kind of press and drag leaves both anchors where they were.
        tool.IsLocked = true;
        Program.MouseDown(tool, chartPanel, later, 4751.00);
        Program.MouseMove(tool, chartPanel, start, 4749.50);
        Assert.Equal((start.AddMinutes(1), 4751.50), (tool.StartAnchor.Time, tool.StartAnchor.Price));
        Assert.Equal((later.AddMinutes(1), 4750.50), (tool.EndAnchor.Time, tool.EndAnchor.Price));
    }

    [Fact]
    public void TheCursorIsAPenWhileBuildingAndSizeAllOnlyNearTheDrawing()
    {
        // Only SetDefaults has run and there is no chart, yet the Pen cursor comes back even with
        // null chart arguments.
        CSVolumeProfileDrawingTool building = new CSVolumeProfileDrawingTool();
        building.SetState(State.SetDefaults);
        Assert.Same(Cursors.Pen, building.GetCursor(null, null, null, new Point()));

        // The drawing runs from (20, 0) to (60, 400)
        CSVolumeProfileDrawingTool tool = Draw(start, end, out ChartPanel chartPanel);
        Assert.Same(Cursors.SizeAll, tool.GetCursor(chartPanel.ChartControl, chartPanel, chartPanel.ChartScale, new Point(40, 200)));
        // x 80 lies 20 pixels right of the drawing, which gives null instead of a cursor.
        Assert.Null(tool.GetCursor(chartPanel.ChartControl, chartPanel, chartPanel.ChartScale, new Point(80, 200)));
    }

    [Fact]
    public void TheChartScaleSpansTheAnchorsUnlessHiddenAndAlertsCrossInsideOrOutside()
    {
        CSVolumeProfileDrawingTool tool = Draw(start, end, out _);

        // The anchors' prices, 4751.00 and 4749.50, bound the scale.
        tool.OnCalculateMinMax();
        Assert.Equal((4749.50, 4751.00), (tool.MinValue, tool.MaxValue));
        tool.IsVisible = false;
        tool.OnCalculateMinMax();
        // A hidden tool reports an inverted range, so a min or max taken with any other price
        // keeps that price.
        Assert.Equal((double.MaxValue, double.MinValue), (tool.MinValue, tool.MaxValue));

        Assert.Equal(new[] { Condition.CrossInside, Condition.CrossOutside }, tool.GetValidAlertConditions().ToArray());
    }
}
