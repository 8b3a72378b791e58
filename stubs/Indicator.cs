// Plain stand-in for the NinjaTrader 8 host: the Indicator base class, and the host's part in
// running a script. This host has no chart, so ChartControl, ChartPanel and RenderTarget are null
// and OnRender is never called.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript.Indicators
{
    public class Indicator
    {
        private readonly Dictionary<object, BuiltInIndicator> builtIns = new Dictionary<object, BuiltInIndicator>();
        internal readonly Dictionary<string, object> DrawObjects = new Dictionary<string, object>();

        public Indicator()
        {
            Open = new Series<double>(this);
            High = new Series<double>(this);
            Low = new Series<double>(this);
            Close = new Series<double>(this);
            Volume = new Series<double>(this);
        }

        public string Name { get; set; }
        public virtual string DisplayName => Name;
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public State State { get; private set; }

        /// <summary>
        /// Index of the bar being processed, -1 before the first.
        /// </summary>
        public int CurrentBar { get; private set; } = -1;
        public bool IsFirstTickOfBar { get; private set; }
        public Instrument Instrument { get; set; }
        public double TickSize => Instrument.MasterInstrument.TickSize;

        public Series<double> Open { get; }
        public Series<double> High { get; }
        public Series<double> Low { get; }
        public Series<double> Close { get; }
        public Series<double> Volume { get; }
        public Brush BarBrush { get; set; }
        public Brush CandleOutlineBrush { get; set; }

        public ChartControl ChartControl { get; }
        public ChartPanel ChartPanel { get; }
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; }

        /// <summary>
        /// Alerts raised so far, oldest first.
        /// </summary>
        public List<(string Id, Priority Priority, string Message)> RaisedAlerts { get; } = new List<(string, Priority, string)>();

        /// <summary>
        /// Asks the licence server for the vendor's product and stops the script when it refuses.
        /// </summary>
        protected void VendorLicense(string vendor, string product, string url, string email)
        {
            if (!VendorLicenseServer.IsLicensed(vendor, product))
                throw new UnauthorizedAccessException(
                    $"{vendor} {product}: this machine holds no licence for the product. Contact {url} or {email}.");
        }

        protected virtual void OnStateChange() { }
        protected virtual void OnBarUpdate() { }
        protected virtual void OnMarketData(MarketDataEventArgs marketDataUpdate) { }
        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }

        public void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds,
            Brush backBrush, Brush foreBrush)
        {
            RaisedAlerts.Add((id, priority, message));
        }

        public void RemoveDrawObject(string tag) => DrawObjects.Remove(tag);

        public ATR ATR(int period) => BuiltIn(("ATR", period), () => new ATR(this, period));
        public ADX ADX(int period) => BuiltIn(("ADX", period), () => new ADX(this, period));
        public EMA EMA(int period) => EMA(Close, period);
        public EMA EMA(Series<double> input, int period) => BuiltIn(("EMA", input, period), () => new EMA(this, input, period));
        public SMA SMA(Series<double> input, int period) => BuiltIn(("SMA", input, period), () => new SMA(this, input, period));
        public RSI RSI(int period, int smooth) => BuiltIn(("RSI", period, smooth), () => new RSI(this, Close, period));
        public LinRegSlope LinRegSlope(Series<double> input, int period) => BuiltIn(("LinRegSlope", input, period), () => new LinRegSlope(this, input, period));

        /// <summary>
        /// The same call again returns the same indicator.
        /// </summary>
        private T BuiltIn<T>(object key, Func<T> create) where T : BuiltInIndicator
        {
            if (!builtIns.TryGetValue(key, out var found))
                builtIns[key] = found = create();
            return (T)found;
        }

        /// <summary>
        /// Host's part: moves the script to a state and lets it handle the change.
        /// </summary>
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        /// <summary>
        /// Host's part: a closed bar. With OnBarClose every update is a bar's first tick.
        /// </summary>
        public void AddBar(double open, double high, double low, double close, double volume)
        {
            CurrentBar++;
            Open[0] = open;
            High[0] = high;
            Low[0] = low;
            Close[0] = close;
            Volume[0] = volume;
            IsFirstTickOfBar = true;
            OnBarUpdate();
        }

        /// <summary>
        /// Host's part: a realtime quote or trade print.
        /// </summary>
        public void AddMarketData(MarketDataEventArgs marketData)
        {
            OnMarketData(marketData);
        }
    }
}
