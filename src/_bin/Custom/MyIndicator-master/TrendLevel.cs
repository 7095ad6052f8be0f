/*
 * TrendLevel is a drawing tool that declares no members of its own. It inherits all data, drawing
 * and mouse handling from PriceLevel, so on a chart it behaves like PriceLevel while being a
 * separate type.
 */
using System.ComponentModel.DataAnnotations;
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
using Brushes = System.Windows.Media.Brushes;
using Condition = NinjaTrader.NinjaScript.Condition;
using Point = System.Windows.Point;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;

//This namespace holds drawing tools in this folder and is required. Do not change it. 
namespace NinjaTrader.NinjaScript.DrawingTools
{
	public class TrendLevel : PriceLevel
	{
		/// <summary>
		/// The empty constructor adds no setup beyond the implicit base constructor, so all
		/// defaults come from PriceLevel.
		/// </summary>
		public TrendLevel() {}
	}
}
