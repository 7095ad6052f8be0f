/*
 * Draws a volume profile between two chart anchors. Each bar between the anchor times has its
 * volume spread evenly over every tick in its high–low range, and the per-price totals are drawn
 * as horizontal bars starting at the left anchor. The highest-volume price (VPOC) and a value area
 * around it are highlighted. Mouse handlers move the anchors through the Building, Normal, Editing
 * and Moving states and rebuild the profile as the anchors change. Property setters only flag
 * needsRecalculation and request a refresh, and OnRender does any pending rebuild before drawing.
 * Direct2D brushes depend on the current RenderTarget, so they are recreated when it or a color
 * changes and disposed on termination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Data;
using NinjaTrader.Core;
using NinjaTrader.Gui.Tools;
using DrawingTool = NinjaTrader.NinjaScript.DrawingTools.DrawingTool;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using NinjaTrader.Gui.DrawingTool;
using SharpDX;
using SharpDX.Direct2D1;
using Brush = System.Windows.Media.Brush;
using DesignerProperties = System.ComponentModel.DesignerProperties;
using Brushes = System.Windows.Media.Brushes;
using Condition = NinjaTrader.NinjaScript.Condition;
using Point = System.Windows.Point;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    [DisplayName("Volume Profile")]
    public class CSVolumeProfileDrawingTool : DrawingTool
    {
        /// <summary>
        /// Price of the level with the most volume. It is reset to 0 before each rebuild, and
        /// OnRender skips the VPOC line while it is 0.
        /// </summary>
        private double vpocLevel;
        /// <summary>
        /// Tick size of the first chart series' instrument, read on the first rebuild and then
        /// reused. It is both the bucket width of volumeProfile and the step DistributeVolume walks
        /// by.
        /// </summary>
        private double priceTickSize;
        /// <summary>
        /// Direct2D brushes made from ProfileColor and ValueAreaColor. They belong to the current
        /// RenderTarget, so they are recreated when it changes and disposed when the tool
        /// terminates.
        /// </summary>
        private SharpDX.Direct2D1.Brush volumeProfileBrush;
        private SharpDX.Direct2D1.Brush valueAreaBrush;
        private double processedBarVolume;
        /// <summary>
        /// Maps each tick-rounded price to the volume assigned to it; CalculateVolumeProfile clears
        /// and refills it.
        /// </summary>
        private Dictionary<double, double> volumeProfile = new Dictionary<double, double>();
        /// <summary>
        /// Set once OnRender has pushed a user-drawn tool below the other chart objects, so that
        /// reordering happens only on the first render.
        /// </summary>
        private bool hasSetZOrder;
        /// <summary>
        /// Anchor grabbed by the mouse in Normal state. OnMouseMove copies the cursor position into
        /// it while Editing, and OnMouseUp clears it.
        /// </summary>
        private ChartAnchor editingAnchor;
        /// <summary>
        /// Hit-test distance in pixels, used for the anchor, line and bounding-box checks.
        /// </summary>
        private const double cursorSensitivity = 15;
        /// <summary>
        /// Set by property setters and by DataLoaded; OnRender rebuilds the profile and clears the
        /// flag before drawing.
        /// </summary>
        private bool needsRecalculation = false;
        /// <summary>
        /// Upper and lower prices of the value area found by CalculateValueArea. A level is drawn
        /// with the value-area brush when its price lies between them, bounds included.
        /// </summary>
        private double valueAreaHigh;
        private double valueAreaLow;
        private ChartAnchor startAnchor;
        private ChartAnchor endAnchor;

        public CSVolumeProfileDrawingTool() {
            VendorLicense("GalveVan", "VolumeProfileDrawing", "www.GalveVan.example", "support@GalveVan.example", null);
        }

        public override IEnumerable<ChartAnchor> Anchors
        {
            get { return new[] { StartAnchor, EndAnchor }; }
        }

        public override object Icon
        {
            get { return Gui.Tools.Icons.DrawVolumeProfile; }
        }

        [Display(Order = 1, Name = "Start")]
        public ChartAnchor StartAnchor { get => startAnchor; set => startAnchor = value; }

        [Display(Order = 2, Name = "End")]
        public ChartAnchor EndAnchor { get => endAnchor; set => endAnchor = value; }

        private System.Windows.Media.Brush profileColor;
        /// <summary>
        /// Returns a frozen copy of a WPF brush, or the same brush when it is already frozen, so
        /// the stored color cannot be changed later through the caller's reference. A null brush
        /// passes through as null.
        /// </summary>
        private static Brush CloneAndFreezeBrush(Brush brush)
        {
            if (brush == null)
                return null;

            if (brush.IsFrozen)
                return brush;

            Brush b = brush.Clone();
            if (b.CanFreeze)
                b.Freeze();

            return b;
        }

        [XmlIgnore]
        [Display(Name = "Profile Color", GroupName = "Plot Configuration", Order = 3)]
        public Brush ProfileColor
        {
            get
            {
                return profileColor;
            }
            set
            {
                // The equality test compares references, so an unfrozen brush, which is cloned
                // into a new object, always counts as a change.
                Brush  newProfileColor  = CloneAndFreezeBrush(value);
                if(profileColor == newProfileColor)
                    return;
                        
                profileColor = newProfileColor;
                // The old Direct2D brush is disposed and rebuilt only if a RenderTarget exists.
                // Otherwise it stays null, and OnRender draws nothing until Configure or
                // OnRenderTargetChanged builds it.
                volumeProfileBrush?.Dispose();
                volumeProfileBrush = null; 
                                
                if (RenderTarget != null && profileColor != null)
                {
                    volumeProfileBrush  = ProfileColor.ToDxBrushDT(RenderTarget);
                    volumeProfileBrush.Opacity = (float)ProfileOpacity;    
                                                
                }
                
                needsRecalculation = true;
                ForceRefresh();
            }
        }

        [Browsable(false)]
        public string ProfileColorSerializable
        {
            // String form of ProfileColor used for saving, since the brush property itself is
            // XmlIgnore. Setting it goes through the ProfileColor setter, so it has the same side
            // effects.
            get { return SerializeBrushDT.BrushToString(ProfileColor); }
            set { ProfileColor = SerializeBrushDT.StringToBrush(value); }
        }

        private double profileOpacity;
        
        [Range(0, 100)]
        [Display(Name = "Profile Opacity (%)", GroupName = "Plot Configuration", Order = 4)]
        public int ProfileOpacityPercentage
        {
            // Shows the 0–1 opacity as a whole percentage, cut down to an integer by the cast. The
            // setter divides by 100, so 50 becomes 0.5, and it also updates the live brush
            // directly.
            get { return (int)(ProfileOpacity * 100); }
            set
            {
                double newOpacity = value / 100.0; // Convert to a 0-1 range
                if (profileOpacity != newOpacity)
                {
                    profileOpacity = newOpacity;
                    if (volumeProfileBrush != null)
                    {
                        volumeProfileBrush.Opacity = (float)profileOpacity;
                    }
                    needsRecalculation = true;
                    ForceRefresh();
                }
            }
        }

        [Browsable(false)]
        public double ProfileOpacity
        {
            // Raw 0–1 opacity accessor, hidden from the property grid. Unlike the percentage
            // setter, it does not touch the brush or request a refresh, so SetDefaults can set it
            // before any brush exists.
            get { return profileOpacity; }
            set { profileOpacity = value; }
        }

        private System.Windows.Media.Brush vpocLineColor;

        [XmlIgnore]
        [Display(Name = "VPOC Line Color", GroupName = "Plot Configuration", Order = 5)]
        public Brush VPOCLineColor
        {
            get
            {
                return vpocLineColor;
            }
            set
            {
                // No Direct2D brush is kept for the VPOC line because OnRender builds one from
                // this color on each draw. Setting the flag and refreshing is therefore enough
                // here.
                Brush newVPOCLineColor = CloneAndFreezeBrush(value);
                if (vpocLineColor == newVPOCLineColor)
                    return;

                vpocLineColor = newVPOCLineColor;
                needsRecalculation = true;
                ForceRefresh();
            }
        }

        [Browsable(false)]
        public string VPOCLineColorSerializable
        {
            get { return SerializeBrushDT.BrushToString(VPOCLineColor); }
            set { VPOCLineColor = SerializeBrushDT.StringToBrush(value); }
        }

        private double vpocLineOpacity;

        [Range(0, 100)]
        [Display(Name = "VPOC Line Opacity (%)", GroupName = "Plot Configuration", Order = 6)]
        public int VPOCLineOpacityPercentage
        {
            // Same percentage mapping as ProfileOpacityPercentage. OnRender reads the 0–1 value
            // each time it builds the VPOC brush.
            get { return (int)(VPOCLineOpacity * 100); }
            set
            {
                double newOpacity = value / 100.0;
                if (vpocLineOpacity != newOpacity)
                {
                    vpocLineOpacity = newOpacity;
                    needsRecalculation = true;
                    ForceRefresh();
                }
            }
        }

        [Browsable(false)]
        public double VPOCLineOpacity
        {
            get { return vpocLineOpacity; }
            set { vpocLineOpacity = value; }
        }

        private float vpocLineWidth;

        [Range(1, 10)]
        [Display(Name = "VPOC Line Width", GroupName = "Plot Configuration", Order = 7)]
        public float VPOCLineWidth {
            get { return vpocLineWidth; }
            set
            {
                if (vpocLineWidth != value)
                {
                    vpocLineWidth = value;
                    needsRecalculation = true;
                    ForceRefresh();
                }
            }
        }

        private bool enableVPOC;

        [Display(Name = "Enable VPOC (Volume Point of Control)", GroupName = "Enable/Disable Levels", Order = 8)]
        public bool EnableVPOC {
            get { return enableVPOC; }
            set 
            {
                if (enableVPOC != value)
                {
                    enableVPOC = value;
                    needsRecalculation = true;
                    ForceRefresh();
                }
            }
        }

        private double scaleFactor;

        [Range(1, 100)]
        [Display(Name = "Volume Profile Size", GroupName = "Display", Order = 9)]
        public double ScaleFactor {
            get { return scaleFactor; }
            set
            {
                if (scaleFactor != value)
                {
                    scaleFactor = value;
                    needsRecalculation = true;
                    ForceRefresh();
                }
            }
        }

        private System.Windows.Media.Brush valueAreaColor;

        [XmlIgnore]
        [Display(Name = "Value Area Color", GroupName = "Plot Configuration", Order = 10)]
        public Brush ValueAreaColor
        {
            get
            {
                return valueAreaColor;
            }
            set
            {
                Brush newValueAreaColor = CloneAndFreezeBrush(value);
                if (valueAreaColor == newValueAreaColor)
                    return;

                valueAreaColor = newValueAreaColor;
                valueAreaBrush?.Dispose();
                valueAreaBrush = null;

                if (RenderTarget != null && valueAreaColor != null)
                {
                    valueAreaBrush  = ValueAreaColor.ToDxBrushDT(RenderTarget);
                    valueAreaBrush.Opacity = (float)ValueAreaOpacity;

                }

                needsRecalculation = true;
                ForceRefresh();
            }
        }

        [Browsable(false)]
        public string ValueAreaColorSerializable
        {
            get { return SerializeBrushDT.BrushToString(ValueAreaColor); }
            set { ValueAreaColor = SerializeBrushDT.StringToBrush(value); }
        }

        private double valueAreaOpacity;

        [Range(0, 100)]
        [Display(Name = "Value Area Opacity (%)", GroupName = "Plot Configuration", Order = 11)]
        public int ValueAreaOpacityPercentage
        {
            get { return (int)(ValueAreaOpacity * 100); }
            set
            {
                double newOpacity = value / 100.0; // Convert to a 0-1 range
                if (valueAreaOpacity != newOpacity)
                {
                    valueAreaOpacity = newOpacity;
                    if (valueAreaBrush != null)
                    {
                        valueAreaBrush.Opacity = (float)valueAreaOpacity;
                    }
                    needsRecalculation = true;
                    ForceRefresh();
                }
            }
        }

        [Browsable(false)]
        public double ValueAreaOpacity
        {
            get { return valueAreaOpacity; }
            set { valueAreaOpacity = value; }
        }

        private bool enableValueArea;

        [Display(Name = "Enable Value Area", GroupName = "Enable/Disable Levels", Order = 12)]
        public bool EnableValueArea {
            get { return enableValueArea; }
            set {
                if (enableValueArea != value)
                {
                    enableValueArea = value;
                    needsRecalculation = true;
                    ForceRefresh();
                }
            }
        }

        private double valueAreaPercentage;

        [Range(1, 100)]
        [Display(Name = "Value Area Percentage", GroupName = "Enable/Disable Levels", Order = 13)]
        public double ValueAreaPercentage {
            get { return valueAreaPercentage; }
            set {
                if (valueAreaPercentage != value)
                {
                    valueAreaPercentage = value;
                    needsRecalculation = true;
                    ForceRefresh();
                }
            }
        }

            /// <summary>
            /// SetDefaults writes through the public setters, so most of them also flag a rebuild
            /// and call ForceRefresh. The anchors start in editing mode and show only their time
            /// fields in the property grid.
            /// </summary>
            protected override void OnStateChange() {
            if (State == State.SetDefaults) {
                Description = @"Draw a Volume Profile between two points on the chart.";
                Name = "Volume Profile Drawing Tool"; 
                ProfileColor = Brushes.DodgerBlue;
                ProfileOpacity = 0.5; // Ensure this is not set to 0
                VPOCLineColor = Brushes.Red;
                VPOCLineOpacity = 0.8;
                VPOCLineWidth = 2;
                EnableVPOC = true;
                ScaleFactor = 2;
                ValueAreaColor = Brushes.DodgerBlue;
                ValueAreaOpacity = 0.8; // Ensure this is not set to 0
                EnableValueArea = true;
                ValueAreaPercentage = 68;
                // Both anchors start with IsEditing set. OnMouseDown clears StartAnchor's flag on
                // the first click and EndAnchor's on the second.
                StartAnchor = new ChartAnchor { IsEditing = true, DrawingTool = this };
                EndAnchor = new ChartAnchor { IsEditing = true, DrawingTool = this };
                DrawingState = DrawingState.Building;
                ZOrderType = DrawingToolZOrder.TopMost;
                StartAnchor.IsYPropertyVisible = false;
                EndAnchor.IsYPropertyVisible = false;
                StartAnchor.IsXPropertiesVisible = true;
                EndAnchor.IsXPropertiesVisible = true;
                StartAnchor.DisplayName = "Start";
                EndAnchor.DisplayName = "End";
            }
            else if (State == State.Configure) {

                // Brushes are built here only when a RenderTarget already exists; otherwise
                // OnRenderTargetChanged builds them later.
                if (RenderTarget != null) {
                    volumeProfileBrush = ProfileColor.ToDxBrushDT(RenderTarget);
                    volumeProfileBrush.Opacity = (float)ProfileOpacity;

                    valueAreaBrush = ValueAreaColor.ToDxBrushDT(RenderTarget);
                    valueAreaBrush.Opacity = (float)ValueAreaOpacity;
                }   
            }
            else if (State == State.DataLoaded) {
                           
                // Bars are available from this state on, so the next OnRender rebuilds the profile
                // from them.
                needsRecalculation = true;
                ForceRefresh();
            }
            else if (State == State.Terminated) {
                // Releases both Direct2D brushes and nulls them so that later renders skip
                // drawing.
                volumeProfileBrush?.Dispose();
                volumeProfileBrush = null;
                valueAreaBrush?.Dispose();
                valueAreaBrush = null;
            }
        }

        public override void OnCalculateMinMax() {
            // Provide chart scale y axis range, defined from a Low and High value

            // a) First, we set a min and max value that can be easily beaten in the loop
            // Example below are the lowest and highest possible double values
            MinValue = double.MaxValue;
            MaxValue = double.MinValue; 
            // If your drawing is not visible, this whole method will be skipped and min max values will NOT be considered
            if (!IsVisible) 
                return;
            // b) Loop through your anchors and replace min and max values if any anchor surpass it
            foreach (ChartAnchor anchor in Anchors)
            {
                // The range is the lower and higher of the two anchor prices. The chart's y axis
                // is fitted to the anchors only, not to the profile's price levels.
                MinValue	= Math.Min(anchor.Price, MinValue);
                MaxValue	= Math.Max(anchor.Price, MaxValue);
            }
        }

        public override IEnumerable<Condition> GetValidAlertConditions()
        {
            // Alerts can test for price crossing into or out of the drawing.
            yield return Condition.CrossInside;
            yield return Condition.CrossOutside;
        }

        public override void OnRenderTargetChanged()
        {
            // Direct2D brushes are tied to the render target that created them, so both are
            // disposed and recreated for the new one.
            volumeProfileBrush?.Dispose();
            valueAreaBrush?.Dispose();
            if (RenderTarget != null)
            {
                volumeProfileBrush = ProfileColor.ToDxBrushDT(RenderTarget);
                volumeProfileBrush.Opacity = (float)ProfileOpacity;

                valueAreaBrush = ValueAreaColor.ToDxBrushDT(RenderTarget);
                valueAreaBrush.Opacity = (float)ValueAreaOpacity;
            }
        }

        public override void OnRender(ChartControl chartControl, ChartScale chartScale) {
            // For a tool drawn by the user rather than by a script, the first render switches it
            // to bottom-most. It also sets its ZOrder one below the lowest object in the panel,
            // placing the profile behind bars and other drawings.
            if (!hasSetZOrder && !StartAnchor.IsNinjaScriptDrawn) {                
                ZOrderType = DrawingToolZOrder.BottomMost;
                ZOrder = ChartPanel.ChartObjects.Min(z => z.ZOrder) - 1;
                hasSetZOrder = true;                          
            }

            // Any pending property or data change rebuilds the profile here, before anything is
            // drawn.
            if (needsRecalculation) {
               
                CalculateVolumeProfile(chartControl);
                needsRecalculation = false;
            }

            if (volumeProfile == null || volumeProfile.Count == 0)
            {
                return;
            }

            if(volumeProfileBrush == null)
            {
                return;
            }

            // Pixel x of each anchor's time. The distance between them sets the horizontal scale,
            // whichever anchor is on the left.
            double startX = chartControl.GetXByTime(StartAnchor.Time);
            double endX = chartControl.GetXByTime(EndAnchor.Time);
            double profileWidth = Math.Abs(endX - startX);
            double maxVolume = volumeProfile.Values.Max();
            // The largest level maps to width × ScaleFactor/10 pixels. With a 200 px span,
            // maxVolume 5000 and ScaleFactor 2, scaleX is 200/5000 × 0.2 = 0.008, so that level is
            // 40 px long and a 2500-volume level is 20 px.
            if (maxVolume == 0) return;  // Prevent division by zero

            // Adjust the scaling factor to better fit the specified profile width
            double scaleX = profileWidth / maxVolume * (ScaleFactor / 10); // Scale factor reduced for visibility

            foreach (var kvp in volumeProfile)
            {
                double price = kvp.Key;
                double volume = kvp.Value;
                // Each level is drawn as a bar one tick tall, centred on its price's y and
                // starting at the left anchor's x.
                double y = chartScale.GetYByValue(price);
                float x = (float)(volume * scaleX);
                
                // Ensure the x-bar does not exceed the specified profile width
                x = Math.Min(x, (float)profileWidth);

                // Calculate the height of the bar based on the difference between the y-coordinates of adjacent prices
                float barHeight = Math.Abs(chartScale.GetYByValue(price + priceTickSize) - chartScale.GetYByValue(price));

                // Draw the horizontal bar graph of the volume profile
                float rectX = (float)Math.Min(startX, endX);

                //Draw Value Area if enabled
                SharpDX.Direct2D1.Brush barBrush = volumeProfileBrush;
                // Levels inside the value area, bounds included, use the value-area brush instead
                // of the profile brush.
                if (EnableValueArea && valueAreaBrush != null && price >= valueAreaLow && price <= valueAreaHigh)
                {
                    barBrush = valueAreaBrush;
                }

                //Draw volume profile
                RenderTarget.FillRectangle(
                    new RectangleF(rectX, (float)y - barHeight / 2, x, barHeight),
                    barBrush
                );
            }

            // Render VPOC level if enabled
            if (EnableVPOC && vpocLevel != 0) {
                // Skipped when vpocLevel is 0, its reset value. The brush is created from the WPF
                // color on each render and disposed right after the line is drawn, so none is kept
                // between frames.
                SharpDX.Direct2D1.Brush vpocBrush = VPOCLineColor.ToDxBrushDT(RenderTarget);
                vpocBrush.Opacity = (float)(VPOCLineOpacity);
                double vpocY = chartScale.GetYByValue(vpocLevel);

                // Extend the VPOC line across the entire drawing length
                float vpocStartX = (float)Math.Min(startX, endX);
                float vpocEndX = (float)Math.Max(startX, endX);

                RenderTarget.DrawLine(new Vector2(vpocStartX, (float)vpocY), new Vector2(vpocEndX, (float)vpocY), vpocBrush, VPOCLineWidth);
                vpocBrush.Dispose();
            }
        }

        /// <summary>
        /// While Building, the first click fixes StartAnchor and hands editing to EndAnchor. The
        /// second click fixes EndAnchor, ends building, deselects the tool and computes the profile
        /// at once. In Normal state, an anchor within cursorSensitivity starts Editing that anchor;
        /// otherwise a SizeAll cursor starts Moving, and a null cursor deselects.
        /// </summary>
        public override void OnMouseDown(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint) {
            switch (DrawingState)
            {
                case DrawingState.Building:
                    
                    if (StartAnchor.IsEditing)
                    {
                        dataPoint.CopyDataValues(StartAnchor);
                        StartAnchor.IsEditing = false;
                        EndAnchor.IsEditing = true;                        
                    }
                    else if (EndAnchor.IsEditing)
                    {
                        dataPoint.CopyDataValues(EndAnchor);                       
                        EndAnchor.IsEditing = false;
                        DrawingState = DrawingState.Normal;
                        IsSelected = false;

                        CalculateVolumeProfile(chartControl);

                    }
                    break;
                case DrawingState.Normal:
                    Point point = dataPoint.GetPoint(chartControl, chartPanel, chartScale);

                    editingAnchor = GetClosestAnchor(chartControl, chartPanel, chartScale, cursorSensitivity, point);
                    if (editingAnchor != null)
                    {
                        editingAnchor.IsEditing = true;
                        DrawingState = DrawingState.Editing;
                    }
                    else if (GetCursor(chartControl, chartPanel, chartScale, point) == Cursors.SizeAll)
                    {
                        DrawingState = DrawingState.Moving;
                    }
                    else if (GetCursor(chartControl, chartPanel, chartScale, point) == Cursors.SizeWE || GetCursor(chartControl, chartPanel, chartScale, point) == Cursors.SizeNS)
                    {
                        DrawingState = DrawingState.Editing;
                    }
                    else if (GetCursor(chartControl, chartPanel, chartScale, point) == null)
                    {
                        IsSelected = false;
                    }
                    break;
            }
        }

        public override void OnMouseMove(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint)
        {
            // A locked tool ignores drags once it is built; while Building, movement still
            // positions the end anchor.
            if (IsLocked && DrawingState != DrawingState.Building)
            {
                return;
            }

            // Each branch copies the cursor position into the affected anchor or anchors and
            // rebuilds the profile immediately, so the profile follows the drag.
            if (DrawingState == DrawingState.Building && EndAnchor.IsEditing)
            {
                dataPoint.CopyDataValues(EndAnchor);
                CalculateVolumeProfile(chartControl);
                ForceRefresh();
            }
            else if (DrawingState == DrawingState.Editing && editingAnchor != null)
            {
                dataPoint.CopyDataValues(editingAnchor);
                CalculateVolumeProfile(chartControl);
                ForceRefresh();
            }
            else if (DrawingState == DrawingState.Moving)
            {
                foreach (ChartAnchor anchor in Anchors)
                {
                    // Each anchor is moved relative to InitialMouseDownAnchor and the current
                    // point, so both shift together and keep their spacing.
                    anchor.MoveAnchor(InitialMouseDownAnchor, dataPoint, chartControl, chartPanel, chartScale, this);
                }
                CalculateVolumeProfile(chartControl);
                ForceRefresh();
            }
        }

        public override void OnMouseUp(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint)
        {
            // Mouse-up between the two building clicks is ignored, so building continues until the
            // second click.
            if (DrawingState == DrawingState.Building) return;

            // Any edit or move ends here. The state returns to Normal, the grabbed anchor is
            // released and the profile is rebuilt for the final anchor positions.
            DrawingState = DrawingState.Normal;
            editingAnchor = null;
            CalculateVolumeProfile(chartControl);
            ForceRefresh();
        }

        public override Cursor GetCursor(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, Point point)
        {
            // In Normal state the checks run from most to least specific: near an anchor, near the
            // line joining the anchors, then inside their bounding box grown by cursorSensitivity
            // on every side. Null means the point is off the tool, and locked tools show Arrow
            // instead of SizeAll.
            switch (DrawingState)
            {
                case DrawingState.Building:
                    return Cursors.Pen;
                case DrawingState.Editing:
                    return IsLocked ? Cursors.No : Cursors.SizeAll;
                case DrawingState.Moving:
                    return IsLocked ? Cursors.No : Cursors.SizeAll;
                default:
                    Point startPoint = StartAnchor.GetPoint(chartControl, chartPanel, chartScale);

                    if (GetClosestAnchor(chartControl, chartPanel, chartScale, cursorSensitivity, point) != null)
                        return IsLocked ? Cursors.Arrow : Cursors.SizeAll;

                    Point endPoint = EndAnchor.GetPoint(chartControl, chartPanel, chartScale);
                    System.Windows.Vector v = endPoint - startPoint;

                    if (DrawingTool.MathHelper.IsPointAlongVector(point, startPoint, v, cursorSensitivity))
                        return IsLocked ? Cursors.Arrow : Cursors.SizeAll;

                    System.Windows.Rect rect = new System.Windows.Rect(startPoint, endPoint);
                    rect.Inflate(cursorSensitivity, cursorSensitivity);
                    if (rect.Contains(point))
                    {
                        return IsLocked ? Cursors.Arrow : Cursors.SizeAll;
                    }
                    return null;
            }
        }

        public override Point[] GetSelectionPoints(ChartControl chartControl, ChartScale chartScale) {
            // The selection handles are the two anchors and the point midway between them.
            ChartPanel p = chartControl.ChartPanels[PanelIndex];
            Point start = StartAnchor.GetPoint(chartControl, p, chartScale);
            Point end = EndAnchor.GetPoint(chartControl, p, chartScale);
            Point middle = new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);

            return new[] { start, middle, end };
        }

        /// <summary>
        /// Rebuilds the profile from the bars of the chart's first series between the anchor times.
        /// It returns early and keeps the previous profile when an anchor is missing or unset
        /// (MinDate), or when both anchors share one time.
        /// </summary>
        private void CalculateVolumeProfile(ChartControl chartControl) {
            if (StartAnchor == null || EndAnchor == null)
                return;
            if (chartControl == null)
                return;

            if (StartAnchor.Time == Core.Globals.MinDate || EndAnchor.Time == Core.Globals.MinDate)
                return;

            if (StartAnchor.Time == EndAnchor.Time)
                return;
            

            // Tick size is read once and cached, so later rebuilds reuse it.
            if (priceTickSize == 0) {
                priceTickSize = chartControl.BarsArray[0].Bars.Instrument.MasterInstrument.TickSize;
            }

            Bars bars = chartControl.BarsArray[0].Bars;

            int startBarIndex = bars.GetBar(StartAnchor.Time);
            int endBarIndex = bars.GetBar(EndAnchor.Time);

            // The swap lets the end anchor sit left of the start anchor; the loop below always
            // runs forward and includes both end bars.
            if (startBarIndex > endBarIndex)
            {
                int temp = startBarIndex;
                startBarIndex = endBarIndex;
                endBarIndex = temp;
            }

            // All results are reset before refilling, so nothing from a previous anchor range
            // survives.
            volumeProfile.Clear();
            vpocLevel = 0;
            processedBarVolume = 0;
            valueAreaHigh = 0;
            valueAreaLow = 0;

            for (int i = startBarIndex; i <= endBarIndex; i++)
            {
                double barVolume = bars.GetVolume(i);
                double barLow = bars.GetLow(i);
                double barHigh = bars.GetHigh(i);
                DistributeVolume(barVolume, barLow, barHigh);
            }


            // Calculate the VPOC level
            CalculateVPOC();
        }

        /// <summary>
        /// Spreads one bar's volume evenly over every tick from low to high. For example, low 100,
        /// high 101 and tick 0.25 give numTicks 5, so a 1000-volume bar adds 200 to each of 100,
        /// 100.25, 100.5, 100.75 and 101.
        /// </summary>
        private void DistributeVolume(double volume, double low, double high) {
            if(priceTickSize == 0)
            { return;}

            double numTicks = (high - low) / priceTickSize + 1; // The levels that the loop below fills
            if (numTicks == 0)
            {
                numTicks = 1; // Avoid division by zero if high and low are the same
            }
            double volumePerTick = volume / numTicks;

            double currentPrice = low;
            while (currentPrice <= high)
            {
                // Rounding to a tick multiple keeps the keys aligned, so prices reached by
                // repeated floating-point additions of priceTickSize map to the same dictionary
                // keys across bars.
                double roundedPrice = Math.Round(currentPrice / priceTickSize) * priceTickSize; // Round to the nearest price tick
                if (!volumeProfile.ContainsKey(roundedPrice))
                {
                    volumeProfile[roundedPrice] = 0;
                }
                volumeProfile[roundedPrice] += volumePerTick;
                currentPrice += priceTickSize;
            }
        }

        private void CalculateVPOC() {
            if (volumeProfile.Count > 0)
            {
                // The VPOC is the key of the first entry after sorting by volume in descending
                // order, which is the price with the most volume. The value area is then built
                // around it.
                vpocLevel = volumeProfile.OrderByDescending(v => v.Value).FirstOrDefault().Key;
                CalculateValueArea();
            }
        }

        // Calculate the Value Area based on the specified percentage
        private void CalculateValueArea() {
            // Levels are taken in order of distance from the VPOC, starting with the VPOC itself,
            // and their volume is summed until it reaches ValueAreaPercentage of the total. For
            // example, a total of 1000 at 68% gives a target of 680, and the value area spans the
            // lowest and highest prices taken.
            if (volumeProfile.Count == 0)
                return;

            double totalVolume = volumeProfile.Values.Sum();
            double targetVolume = totalVolume * (ValueAreaPercentage / 100);

            // Create a list of the volume profile dictionary and sort it by price proximity to VPOC
            List<KeyValuePair<double, double>> sortedVolumeProfile = volumeProfile.ToList();
            sortedVolumeProfile.Sort((a, b) =>
            {
                double distanceA = Math.Abs(a.Key - vpocLevel);
                double distanceB = Math.Abs(b.Key - vpocLevel);
                // Levels at equal distance above and below the VPOC are ordered by price, so the
                // lower one is added first.
                return distanceA == distanceB ? a.Key.CompareTo(b.Key) : distanceA.CompareTo(distanceB);
            });

            double accumulatedVolume = 0;
            double highPrice = vpocLevel;
            double lowPrice = vpocLevel;

            foreach (var kvp in sortedVolumeProfile)
            {
                accumulatedVolume += kvp.Value;

                if (kvp.Key > highPrice)
                {
                    highPrice = kvp.Key;
                }
                if (kvp.Key < lowPrice)
                {
                    lowPrice = kvp.Key;
                }

                // The loop stops at the first level that brings the running sum to the target, so
                // farther levels are left outside the area.
                if (accumulatedVolume >= targetVolume)
                {
                    break;
                }
            }

            valueAreaHigh = highPrice;
            valueAreaLow = lowPrice;
        }
    }
    
}
