// Plain stand-in for the NinjaTrader 8 host: the built-in indicators the script calls, with the
// textbook formulas. A value at a bar uses only the bars up to it. Values are computed in bar
// order up to the owner's current bar when read, so a series written at [0] before the read is
// included.
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.Indicators
{
    public abstract class BuiltInIndicator
    {
        protected readonly Indicator Owner;
        protected readonly Series<double> Input;
        protected readonly int Period;
        private readonly List<double> values = new List<double>();

        protected BuiltInIndicator(Indicator owner, Series<double> input, int period)
        {
            Owner = owner;
            Input = input;
            Period = period;
        }

        public double this[int barsAgo]
        {
            get
            {
                while (values.Count <= Owner.CurrentBar)
                    values.Add(Compute(values.Count));
                return values[Owner.CurrentBar - barsAgo];
            }
        }

        /// <summary>
        /// The value at a bar. Bars are computed in order, so Previous(bar) is ready.
        /// </summary>
        protected abstract double Compute(int bar);

        protected double Previous(int bar) => values[bar - 1];

        /// <summary>
        /// Wilder's smoothing over Period bars, as a plain running mean while fewer bars exist.
        /// </summary>
        protected double Smooth(double previous, double input, int bar)
        {
            return previous + (input - previous) / Math.Min(bar + 1, Period);
        }

        protected double TrueRange(int bar)
        {
            double high = Owner.High.GetValueAt(bar), low = Owner.Low.GetValueAt(bar);
            if (bar == 0)
                return high - low;
            double prevClose = Owner.Close.GetValueAt(bar - 1);
            return Math.Max(high - low, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose)));
        }
    }

    /// <summary>
    /// Average true range, Wilder-smoothed.
    /// </summary>
    public class ATR : BuiltInIndicator
    {
        internal ATR(Indicator owner, int period) : base(owner, owner.Close, period)
        {
        }

        protected override double Compute(int bar)
        {
            return Smooth(bar == 0 ? 0 : Previous(bar), TrueRange(bar), bar);
        }
    }

    /// <summary>
    /// Wilder's average directional index, 0..100.
    /// </summary>
    public class ADX : BuiltInIndicator
    {
        private double trueRange, plusMove, minusMove;

        internal ADX(Indicator owner, int period) : base(owner, owner.Close, period)
        {
        }

        protected override double Compute(int bar)
        {
            double up = 0, down = 0;
            if (bar > 0)
            {
                up = Owner.High.GetValueAt(bar) - Owner.High.GetValueAt(bar - 1);
                down = Owner.Low.GetValueAt(bar - 1) - Owner.Low.GetValueAt(bar);
            }
            trueRange = Smooth(trueRange, TrueRange(bar), bar);
            plusMove = Smooth(plusMove, up > down && up > 0 ? up : 0, bar);
            minusMove = Smooth(minusMove, down > up && down > 0 ? down : 0, bar);

            double plusDi = trueRange > 0 ? 100 * plusMove / trueRange : 0;
            double minusDi = trueRange > 0 ? 100 * minusMove / trueRange : 0;
            double dx = plusDi + minusDi > 0 ? 100 * Math.Abs(plusDi - minusDi) / (plusDi + minusDi) : 0;
            return Smooth(bar == 0 ? 0 : Previous(bar), dx, bar);
        }
    }

    /// <summary>
    /// Exponential moving average with weight 2 / (Period + 1), starting at the first input.
    /// </summary>
    public class EMA : BuiltInIndicator
    {
        internal EMA(Indicator owner, Series<double> input, int period) : base(owner, input, period)
        {
        }

        protected override double Compute(int bar)
        {
            double value = Input.GetValueAt(bar);
            return bar == 0 ? value : Previous(bar) + 2.0 / (Period + 1) * (value - Previous(bar));
        }
    }

    /// <summary>
    /// Simple moving average over the last Period bars, or all bars while fewer exist.
    /// </summary>
    public class SMA : BuiltInIndicator
    {
        internal SMA(Indicator owner, Series<double> input, int period) : base(owner, input, period)
        {
        }

        protected override double Compute(int bar)
        {
            int count = Math.Min(Period, bar + 1);
            double sum = 0;
            for (int i = bar - count + 1; i <= bar; i++)
                sum += Input.GetValueAt(i);
            return sum / count;
        }
    }

    /// <summary>
    /// Wilder's relative strength index, 0..100, and 50 while the input has not moved. The host's
    /// smooth parameter only shapes a signal line, which the script does not read.
    /// </summary>
    public class RSI : BuiltInIndicator
    {
        private double gain, loss;

        internal RSI(Indicator owner, Series<double> input, int period) : base(owner, input, period)
        {
        }

        protected override double Compute(int bar)
        {
            if (bar > 0)
            {
                double change = Input.GetValueAt(bar) - Input.GetValueAt(bar - 1);
                gain = Smooth(gain, Math.Max(0, change), bar - 1);
                loss = Smooth(loss, Math.Max(0, -change), bar - 1);
            }
            // 100 - 100 / (1 + gain / loss), written so that no loss gives 100.
            return gain + loss > 0 ? 100 * gain / (gain + loss) : 50;
        }
    }

    /// <summary>
    /// Slope of the least-squares line through the last Period inputs, per bar.
    /// </summary>
    public class LinRegSlope : BuiltInIndicator
    {
        internal LinRegSlope(Indicator owner, Series<double> input, int period) : base(owner, input, period)
        {
        }

        protected override double Compute(int bar)
        {
            int count = Math.Min(Period, bar + 1);
            if (count < 2)
                return 0;
            double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
            for (int x = 0; x < count; x++)
            {
                double y = Input.GetValueAt(bar - count + 1 + x);
                sumX += x;
                sumY += y;
                sumXY += x * y;
                sumXX += x * x;
            }
            return (count * sumXY - sumX * sumY) / (count * sumXX - sumX * sumX);
        }
    }
}
