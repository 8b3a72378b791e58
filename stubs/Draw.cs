// Plain stand-in for the NinjaTrader 8 host: drawing on the chart. Drawn objects stay on their
// owner by tag until RemoveDrawObject takes them off, and a tag drawn again replaces its object.
using System.Windows.Media;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public class Text
    {
        public string Tag;
        public string DisplayText;
        public int Bar;
        public double Y;
        public Brush TextBrush;
    }

    public class Rectangle
    {
        public string Tag;
        public bool IsAutoScale;
        public int StartBar;
        public double StartY;
        public int EndBar;
        public double EndY;
        public Brush OutlineBrush;
        public Brush AreaBrush;
        public int AreaOpacity;
    }

    public static class Draw
    {
        /// <summary>
        /// The stub only stores the object under its tag in the owner's DrawObjects and renders
        /// nothing, unlike NinjaTrader, which draws the text on the chart.
        /// </summary>
        public static Text Text(Indicator owner, string tag, string text, int barsAgo, double y, Brush brush)
        {
            var drawn = new Text { Tag = tag, DisplayText = text, Bar = owner.CurrentBar - barsAgo, Y = y, TextBrush = brush };
            owner.DrawObjects[tag] = drawn;
            return drawn;
        }

        public static Rectangle Rectangle(Indicator owner, string tag, bool isAutoScale, int startBarsAgo, double startY,
            int endBarsAgo, double endY, Brush outlineBrush, Brush areaBrush, int areaOpacity)
        {
            var drawn = new Rectangle
            {
                Tag = tag,
                IsAutoScale = isAutoScale,
                StartBar = owner.CurrentBar - startBarsAgo,
                StartY = startY,
                EndBar = owner.CurrentBar - endBarsAgo,
                EndY = endY,
                OutlineBrush = outlineBrush,
                AreaBrush = areaBrush,
                AreaOpacity = areaOpacity
            };
            owner.DrawObjects[tag] = drawn;
            return drawn;
        }
    }
}
