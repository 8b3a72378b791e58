// Plain stand-in for the NinjaTrader 8 host: the market data a script receives.
using System;

namespace NinjaTrader.Data
{
    public enum MarketDataType
    {
        Ask,
        Bid,
        Last
    }

    /// <summary>
    /// One quote or trade print: its kind, price, size and exchange time.
    /// </summary>
    public class MarketDataEventArgs : EventArgs
    {
        public MarketDataType MarketDataType { get; set; }
        public double Price { get; set; }
        public long Volume { get; set; }
        public DateTime Time { get; set; }
    }
}
