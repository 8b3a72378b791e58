// Plain stand-in for the NinjaTrader 8 host: the NinjaScript names the indicator uses.
using System;
using System.Collections.Generic;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript
{
    /// <summary>
    /// Marks a property as a parameter of the script.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute
    {
    }

    public enum State
    {
        SetDefaults,
        DataLoaded,
        Realtime,
        Terminated
    }

    public enum Calculate
    {
        OnBarClose
    }

    public enum Priority
    {
        High,
        Medium
    }

    /// <summary>
    /// One value per bar of the owning script, indexed by bars ago from its current bar. A bar
    /// that was never written reads as the type's default.
    /// </summary>
    public class Series<T>
    {
        private readonly Indicator owner;
        private readonly List<T> values = new List<T>();

        public Series(Indicator owner)
        {
            this.owner = owner;
        }

        public T this[int barsAgo]
        {
            get { return GetValueAt(owner.CurrentBar - barsAgo); }
            set
            {
                int bar = owner.CurrentBar - barsAgo;
                if (bar < 0 || bar > owner.CurrentBar)
                    throw new ArgumentOutOfRangeException(nameof(barsAgo));
                while (values.Count <= bar)
                    values.Add(default(T));
                values[bar] = value;
            }
        }

        /// <summary>
        /// The value at an absolute bar index, 0 being the first bar.
        /// </summary>
        public T GetValueAt(int barIndex)
        {
            if (barIndex < 0 || barIndex > owner.CurrentBar)
                throw new ArgumentOutOfRangeException(nameof(barIndex));
            return barIndex < values.Count ? values[barIndex] : default(T);
        }

        /// <summary>
        /// Bars of the owning script so far.
        /// </summary>
        public int Count => owner.CurrentBar + 1;
    }
}
