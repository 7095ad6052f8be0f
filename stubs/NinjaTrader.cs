// Stand-in for NinjaTrader 8, the host program that loads this drawing tool: the members that the
// tool calls, plain enough to let it run here, with a chart of evenly spaced bars.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.DrawingTool;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX.Direct2D1;

namespace NinjaTrader.Cbi
{
    public class Instrument
    {
        public MasterInstrument MasterInstrument { get; set; }
    }

    public class MasterInstrument
    {
        public double TickSize { get; set; }
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly DateTime MinDate = DateTime.MinValue;
    }
}

namespace NinjaTrader.Data
{
    public class Bars
    {
        private readonly List<(DateTime Time, double High, double Low, long Volume)> bars = new List<(DateTime, double, double, long)>();

        public Bars(Instrument instrument)
        {
            Instrument = instrument;
        }

        public Instrument Instrument { get; }

        public void Add(DateTime time, double high, double low, long volume)
        {
            bars.Add((time, high, low, volume));
        }

        // The first bar at or after the time; the last bar past the end
        public int GetBar(DateTime time)
        {
            int index = bars.FindIndex(bar => bar.Time >= time);
            return index < 0 ? bars.Count - 1 : index;
        }

        public long GetVolume(int index)
        {
            return bars[index].Volume;
        }

        public double GetLow(int index)
        {
            return bars[index].Low;
        }

        public double GetHigh(int index)
        {
            return bars[index].High;
        }
    }
}

namespace NinjaTrader.Gui
{
    public class PriceLevel
    {
    }
}

namespace NinjaTrader.Gui.Tools
{
    public static class Icons
    {
        public static readonly object DrawVolumeProfile = string.Empty;
    }
}

namespace NinjaTrader.Gui.NinjaScript
{
    public interface IChartObject
    {
        int ZOrder { get; }
    }
}

namespace NinjaTrader.Gui.DrawingTool
{
    public enum DrawingState
    {
        Building,
        Normal,
        Editing,
        Moving
    }

    public enum DrawingToolZOrder
    {
        TopMost,
        BottomMost
    }
}

namespace NinjaTrader.Gui.Chart
{
    public class ChartBars
    {
        public ChartBars(Bars bars)
        {
            Bars = bars;
        }

        public Bars Bars { get; }
    }

    public class ChartControl
    {
        private readonly int barDistance;

        public ChartControl(Bars bars, int barDistance)
        {
            BarsArray = new List<ChartBars> { new ChartBars(bars) };
            this.barDistance = barDistance;
        }

        public List<ChartBars> BarsArray { get; }

        public List<ChartPanel> ChartPanels { get; } = new List<ChartPanel>();

        // The x of the bar at that time, bars evenly spaced
        public int GetXByTime(DateTime time)
        {
            // Here x is only the bar index times a fixed distance, so the first bar is always at x
            // 0; on a NinjaTrader chart, x also shifts with scrolling.
            return BarsArray[0].Bars.GetBar(time) * barDistance;
        }
    }

    public class ChartPanel
    {
        public ChartPanel(ChartControl chartControl, ChartScale chartScale)
        {
            ChartControl = chartControl;
            ChartScale = chartScale;
        }

        public ChartControl ChartControl { get; }

        public ChartScale ChartScale { get; }

        public List<IChartObject> ChartObjects { get; } = new List<IChartObject>();
    }

    // Linear from MaxValue at the top (y = 0) to MinValue at the bottom (y = height)
    public class ChartScale
    {
        private readonly int height;

        public ChartScale(double minValue, double maxValue, int height)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            this.height = height;
        }

        public double MinValue { get; }

        public double MaxValue { get; }

        public int GetYByValue(double value)
        {
            return (int)Math.Round((MaxValue - value) / (MaxValue - MinValue) * height);
        }

        public double GetValueByY(float y)
        {
            return MaxValue - y / height * (MaxValue - MinValue);
        }
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum State
    {
        SetDefaults,
        Configure,
        DataLoaded,
        Terminated
    }

    public enum Condition
    {
        CrossInside,
        CrossOutside
    }

    public class ChartAnchor
    {
        private ChartAnchor moveStartAnchor;
        private DateTime timeAtMoveStart;
        private double priceAtMoveStart;

        public DateTime Time { get; set; } = Globals.MinDate;
        public double Price { get; set; }
        public bool IsEditing { get; set; }
        public DrawingTool DrawingTool { get; set; }
        public string DisplayName { get; set; }
        public bool IsYPropertyVisible { get; set; }
        public bool IsXPropertiesVisible { get; set; }
        public bool IsNinjaScriptDrawn { get; set; }

        public void CopyDataValues(ChartAnchor to)
        {
            to.Time = Time;
            to.Price = Price;
        }

        public Point GetPoint(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale)
        {
            return new Point(chartControl.GetXByTime(Time), chartScale.GetYByValue(Price));
        }

        // A drag from the mouse-down anchor to the current one, over any number of moves, shifts this anchor by the difference
        public void MoveAnchor(ChartAnchor initialMouseDownAnchor, ChartAnchor currentAnchor, ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, DrawingTool drawingTool)
        {
            if (moveStartAnchor != initialMouseDownAnchor)
            {
                moveStartAnchor = initialMouseDownAnchor;
                timeAtMoveStart = Time;
                priceAtMoveStart = Price;
            }
            Time = timeAtMoveStart + (currentAnchor.Time - initialMouseDownAnchor.Time);
            Price = priceAtMoveStart + (currentAnchor.Price - initialMouseDownAnchor.Price);
        }
    }
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public abstract class DrawingTool : IChartObject
    {
        private RenderTarget renderTarget;

        public abstract IEnumerable<ChartAnchor> Anchors { get; }
        public abstract object Icon { get; }
        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; private set; }
        public DrawingState DrawingState { get; set; }
        public DrawingToolZOrder ZOrderType { get; set; }
        public int ZOrder { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsSelected { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public ChartPanel ChartPanel { get; set; }
        public int PanelIndex { get; set; }
        public ChartAnchor InitialMouseDownAnchor { get; set; }

        // The licence server's refusal as NinjaTrader's vendor notification: the host declines a tool that has one
        public string VendorNotification { get; private set; }

        // Handing the tool a render target lets it make its brushes on it, as NinjaTrader does
        public RenderTarget RenderTarget
        {
            get { return renderTarget; }
            set
            {
                renderTarget = value;
                OnRenderTargetChanged();
            }
        }

        // The host moves the tool on to a state and tells it
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        protected abstract void OnStateChange();
        public abstract void OnCalculateMinMax();
        public abstract IEnumerable<Condition> GetValidAlertConditions();
        public abstract void OnRenderTargetChanged();
        public abstract void OnRender(ChartControl chartControl, ChartScale chartScale);
        public abstract void OnMouseDown(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint);
        public abstract void OnMouseMove(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint);
        public abstract void OnMouseUp(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint);
        public abstract Cursor GetCursor(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, Point point);
        public abstract Point[] GetSelectionPoints(ChartControl chartControl, ChartScale chartScale);

        protected void VendorLicense(string vendor, string product, string site, string email, string moreInfo)
        {
            if (LicenseServer.IsLicensed(vendor, product))
                return;

            VendorNotification = string.Format("{0} by {1} is not licensed on this machine. For a licence, visit {2} or write to {3}.", product, vendor, site, email);
            Console.WriteLine(VendorNotification);
        }

        // The chart renders the tool again, on a new frame
        public void ForceRefresh()
        {
            if (ChartPanel == null || RenderTarget == null)
                return;

            RenderTarget.Clear();
            OnRender(ChartPanel.ChartControl, ChartPanel.ChartScale);
        }

        // The anchor whose point lies within maxDistance pixels of the point, the closest first
        public ChartAnchor GetClosestAnchor(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, double maxDistance, Point point)
        {
            return Anchors
                .Select(anchor => new { Anchor = anchor, Distance = (anchor.GetPoint(chartControl, chartPanel, chartScale) - point).Length })
                .Where(candidate => candidate.Distance <= maxDistance)
                .OrderBy(candidate => candidate.Distance)
                .Select(candidate => candidate.Anchor)
                .FirstOrDefault();
        }

        public static class MathHelper
        {
            // Whether the point lies within the distance of the segment from startPoint along the vector
            public static bool IsPointAlongVector(Point point, Point startPoint, Vector vector, double distance)
            {
                double along = vector.LengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, (point - startPoint) * vector / vector.LengthSquared));
                return (point - (startPoint + along * vector)).Length <= distance;
            }
        }
    }
}
