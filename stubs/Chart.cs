// Plain stand-in for the NinjaTrader 8 host: the chart a script renders on. The host of this
// stand-in has no chart, so a script sees none of these.
using System.Windows.Controls;

namespace NinjaTrader.Gui.Chart
{
    /// <summary>
    /// The chart, a WPF control placed in the chart window's Grid.
    /// </summary>
    public class ChartControl : Control
    {
    }

    public class ChartScale
    {
    }

    /// <summary>
    /// The panel's bounds in pixels.
    /// </summary>
    public class ChartPanel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }
}
