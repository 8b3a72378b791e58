/*
 * Builds a chart overlay that scores each closed bar for a long or short entry and marks
 * qualifying bars with an icon and an alert. After the first 50 bars, OnBarUpdate refreshes a set
 * of market readings (speed, strength, heat, trend, volatility, outlook), runs three SuperSmoother
 * filters and a breakout trend gate, scores the bar from 0 to 100, keeps a list of supply and
 * demand zones, and checks every gate before marking a signal. In realtime, OnMarketData keeps a
 * time-limited tape of classified prints that GetBias turns into a buy/sell bias; before realtime
 * the bias comes from price distance to an EMA. OnRender draws a text hub, a bias gauge and
 * bull/bear alignment bars from the fields OnBarUpdate leaves behind, and on first render queues a
 * WPF settings panel whose controls write straight into the properties. The tape and the volume
 * window are shared with the chart thread under locks, and the signal direction, score, zone data
 * and smoothed bias are exposed as public series.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Core;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Settings are plain auto-properties read afresh on each bar or frame. Edits from the settings
    /// panel therefore take effect on the next OnBarUpdate or OnRender without a reload.
    /// </summary>
    public class DrametroHedge : Indicator
    {
        /// <summary>
        /// Recursive low-pass filter with two or three poles. Each Update takes one price and
        /// returns the filtered value, keeping the last three outputs and the direction of the
        /// latest step. Because the coefficients sum to one, a constant input settles at that same
        /// constant.
        /// </summary>
        private class InternalSuperSmoother
        {
            /// <summary>
            /// Value1 is the output before the latest Update, and Value2 and Value3 are the two
            /// before that. Current starts at 0, so the first output is only coeff1 times the input
            /// and the filter ramps up from zero. For example, with 2 poles, period 9 and input
            /// 100, the first output is about 29.75.
            /// </summary>
            public double Value1, Value2, Value3, Current;
            /// <summary>
            /// +1 when the latest output rose above the previous one (Value1), -1 when it fell, and
            /// 0 when it is unchanged.
            /// </summary>
            public int Trend;
            /// <summary>
            /// Filled once by Init on the first Update and fixed afterwards, because poles and
            /// period cannot change after construction.
            /// </summary>
            private double coeff1, coeff2, coeff3, coeff4;
            /// <summary>
            /// recurrentPart caches the feedback term computed on a bar's first tick, so later
            /// calls within the same bar only change the input term.
            /// </summary>
            private double a1, b1, c1, recurrentPart;
            private bool initialized;
            private int poles;
            private int period;

            /// <summary>
            /// Poles are clamped to 2 or 3 and period to at least 1, so a request for 5 poles gives
            /// 3, 1 pole gives 2, and period 0 gives 1.
            /// </summary>
            public InternalSuperSmoother(int poles, int period)
            {
                this.poles = Math.Min(Math.Max(2, poles), 3);
                this.period = Math.Max(1, period);
            }

            /// <summary>
            /// Shifts the output history on every call, recomputes the feedback only when
            /// isFirstTickOfBar is set, adds the weighted input, and sets Trend from the last step.
            /// </summary>
            public double Update(double input, bool isFirstTickOfBar)
            {
                if (!initialized) Init();

                // The history is copied from oldest to newest so that no value is overwritten
                // before it has moved down a slot.
                Value3 = Value2;
                Value2 = Value1;
                Value1 = Current;

                // Calls that do not start a bar reuse the cached feedback, so repeated calls
                // within one bar only re-weight the new input.
                if (isFirstTickOfBar)
                {
                    if (poles == 2)
                        recurrentPart = coeff2 * Value1 + coeff3 * Value2;
                    else
                        recurrentPart = coeff2 * Value1 + coeff3 * Value2 + coeff4 * Value3;
                }

                Current = recurrentPart + coeff1 * input;

                // Trend is reset first so that an unchanged output reports 0 rather than the
                // previous direction.
                Trend = 0;
                if (Current > Value1) Trend = 1;
                else if (Current < Value1) Trend = -1;

                return Current;
            }

            /// <summary>
            /// Runs lazily on the first Update and sets the initialized flag first, so it executes
            /// once per instance.
            /// </summary>
            private void Init()
            {
                initialized = true;
                double sqrt2 = Math.Sqrt(2);
                double sqrt3 = Math.Sqrt(3);

                if (poles == 2)
                {
                    // For 2 poles and period 9: a1 = exp(-1.414·π/9) ≈ 0.610, b1 =
                    // 2·0.610·cos(0.494) ≈ 1.075, coeff3 = -0.610² ≈ -0.373, and coeff1 = 1 -
                    // 1.075 + 0.373 ≈ 0.298.
                    a1 = Math.Exp(-sqrt2 * Math.PI / period);
                    b1 = 2 * a1 * Math.Cos((sqrt2 * Math.PI) / period);
                    coeff2 = b1;
                    coeff3 = -(a1 * a1);
                    // coeff1 takes whatever weight the feedback terms leave, so all coefficients
                    // sum to 1 and a constant input of 100 converges to an output of 100.
                    coeff1 = 1 - coeff2 - coeff3;
                }
                else
                {
                    // The 3-pole form uses c1 = a1² and three feedback weights. coeff1 again
                    // closes the sum to 1.
                    a1 = Math.Exp(-Math.PI / period);
                    b1 = 2 * a1 * Math.Cos((sqrt3 * Math.PI) / period);
                    c1 = (a1 * a1);
                    coeff2 = b1 + c1;
                    coeff3 = -(c1 + b1 * c1);
                    coeff4 = c1 * c1;
                    coeff1 = 1 - coeff2 - coeff3 - coeff4;
                }
            }
        }

        /// <summary>
        /// True once a settings-panel build has been queued. It is cleared when the queued build
        /// throws and when the controls are removed at termination, so a later frame can build the
        /// panel again.
        /// </summary>
        private bool uiBuilt = false;
        /// <summary>
        /// The panel and its toggle button are added as siblings of the chart inside the chart's
        /// parent Grid, so both are removed from that Grid at termination.
        /// </summary>
        private Border settingsPanel;
        private Button toggleButton;
        /// <summary>
        /// Control references are kept so each change handler can read its own control; every
        /// handler writes its value straight into the matching property.
        /// </summary>
        private ComboBox modeCombo;
        private Slider minScoreSlider;
        private TextBlock minScoreValueText;
        private Slider cooldownSlider;
        private CheckBox sessionFilterCheck;
        private Slider tapeBiasSlider;
        private TextBlock tapeBiasValueText;
        private CheckBox alertsCheck;
        private CheckBox zonesCheck;
        private Slider flowImbSlider;
        private TextBlock flowImbValueText;
        private Slider tapeQtySlider;
        private Slider tapeWindowSlider;
        private CheckBox autoOwCheck;
        private Slider breakoutCushionSlider;
        private Slider holdBarsSlider;
        private Slider cooldownFlipSlider;
        private CheckBox hubCheck;
        private CheckBox gaugesCheck;

        /// <summary>
        /// State of the breakout trend gate: _owTrend is +1, -1 or 0. _owPersistCount counts
        /// consecutive breakout bars, positive for up and negative for down.
        /// </summary>
        private int _owTrend = 0;
        private int _owPersistCount = 0;
        /// <summary>
        /// Bars since the last trend flip, raised on every gate call. It starts at 9999 so the very
        /// first flip is never held back by the flip cooldown.
        /// </summary>
        private int _owSinceFlip = 9999;
        /// <summary>
        /// Effective cushion in ticks, refreshed on every gate call from either auto-tuning or the
        /// manual setting. The breakout test on a bar uses the value left by the previous call.
        /// </summary>
        private double _owTickTolEff = 2.0;
        /// <summary>
        /// Effective flip cooldown in bars, compared against _owSinceFlip.
        /// </summary>
        private int _owCooldownEff = 1;
        /// <summary>
        /// Effective number of consecutive breakout bars needed before the trend flips.
        /// </summary>
        private int _owPersistEff = 1;
        /// <summary>
        /// Swing pivots are single bars higher (or lower) than one neighbour on each side, so they
        /// are confirmed one bar after they form.
        /// </summary>
        private const int OW_PIV_LEN = 1;
        /// <summary>
        /// When ATR(3) is at least 0.7 of ATR(14), auto-tuning holds for 2 bars instead of 3.
        /// </summary>
        private const double OW_ATR_RATIO = 0.7;
        /// <summary>
        /// When ADX is at least 16, auto-tuning cools down for 2 bars after a flip instead of 4.
        /// </summary>
        private const int OW_ADX_MIN = 16;

        /// <summary>
        /// Last confirmed swing levels used as breakout references. They stay NaN until the first
        /// gate call seeds them, and a flip resets the opposite one to the flip bar's extreme.
        /// </summary>
        private double _swingHigh = double.NaN;
        private double _swingLow = double.NaN;
        private int _swingHighBar = -1;
        private int _swingLowBar = -1;

        /// <summary>
        /// Mirror _owTrend after each gate call and gate both the signals and the bar colouring.
        /// Both are false while _owTrend is 0, so no signal can fire before the first flip.
        /// </summary>
        private bool canTradeLong, canTradeShort;

        /// <summary>
        /// Periods 9, 35 and 50. ss9 supplies the step direction and ss35 the level that
        /// UpdateAutoTrendGate compares Close against.
        /// </summary>
        private InternalSuperSmoother ss9, ss35, ss50;
        /// <summary>
        /// ATR(14) scales nearly every price threshold in the class, while ATR(3) and ADX feed only
        /// the auto-tuning of the trend gate.
        /// </summary>
        private ATR atr14, atr3;
        private ADX adx;

        /// <summary>
        /// speedSeries and strengthSeries hold raw per-bar readings so that EMA(…, 3) can smooth
        /// them. biasSeries holds the smoothed bias, which is read back as the previous value on
        /// the next bar.
        /// </summary>
        private Series<double> speedSeries, strengthSeries, heatSeries, biasSeries;
        /// <summary>
        /// Exported per-bar outputs. They are reset to 0 on every processed bar and filled only
        /// when a signal fires.
        /// </summary>
        private Series<int> signalDirSeries;
        private Series<double> entryScoreSeries, zoneStrengthSeries;
        private Series<int> zoneTypeSeries;

        private Queue<double> volWindow;
        /// <summary>
        /// Readings carried across bars and read by OnRender. heatScore is an exponential blend of
        /// its past values. activityScore is set at the end of UpdateFeatureModel, so reads earlier
        /// in that method see the previous bar's value.
        /// </summary>
        private double speed = 0, printStrength = 0, heatScore = 0, activityScore = 0, recoConfidence = 0;
        /// <summary>
        /// Displayed gauge percentages. They start at 50 and move a fifth of the way toward each
        /// new target per frame.
        /// </summary>
        private double lastBullPercent = 50, lastBearPercent = 50;

        /// <summary>
        /// Counts consecutive bars whose pattern came out as consolidation. UpdateFeatureModel uses
        /// it to delay showing a new consolidation label.
        /// </summary>
        private int barsInConsol = 0;
        /// <summary>
        /// Direct2D brushes created at the start of each OnRender and disposed at its end, so they
        /// are null between frames.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush textBrush, bgBrush, borderBrush;

        /// <summary>
        /// Prints in arrival order with time, price, size and aggressor (+1 at or above the ask, -1
        /// at or below the bid, 0 between). The list is trimmed to the last TapeWindowSeconds of
        /// print time.
        /// </summary>
        private readonly LinkedList<(DateTime ts, double price, long size, int aggressor)> tape = new LinkedList<(DateTime, double, long, int)>();
        /// <summary>
        /// Running counts of qualifying prints at or through the ask and the bid.
        /// ComputeSignalScore turns their shares into a flow-imbalance bonus.
        /// </summary>
        private int buyCount = 0, sellCount = 0;

        public DrametroHedge()
        {
            base.VendorLicense("AlvalorInc", "DrametroHedge", "www.vendor.example", "sales@vendor.example");
        }

        /// <summary>
        /// Text state written by UpdateFeatureModel and shown in the hub. Other code tests these
        /// strings with Contains("UP"), Contains("DOWN"), Contains("BULL") and similar, so "STRONG
        /// UPTREND" and "UPTREND" both count as up, and changing the wording changes the logic.
        /// </summary>
        string sessionOutlook = "NEUTRAL", volatility = "STABLE", trend = "SIDEWAYS";
        string patternAnalysis = "Mixed / Neutral", recommendation = "NEUTRAL", finalOutlook = "NEUTRAL / BALANCED";
        /// <summary>
        /// Last pattern text shown. It lets a fresh consolidation label be held back for its first
        /// bars.
        /// </summary>
        string lastPattern = "";
        /// <summary>
        /// int.MinValue makes the first cooldown test pass: for any small positive cooldown,
        /// lastSignalBar + cooldown stays far below CurrentBar.
        /// </summary>
        int lastSignalBar = int.MinValue;

        [NinjaScriptProperty]
        [Display(Name = "Trading Mode", GroupName = "01 • Signals", Order = -1)]
        public DrametroHedgeTradingMode Mode { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Min Signal Score (0-100)", GroupName = "01 • Signals", Order = 0)]
        public int MinSignalScore { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cooldown Bars", GroupName = "01 • Signals", Order = 1)]
        public int CooldownBars { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Use Session Filter", GroupName = "01 • Signals", Order = 2)]
        public bool UseSessionFilter { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Min Tape Bias", GroupName = "01 • Signals", Order = 3)]
        public double MinTapeBias { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Enable Alerts", GroupName = "01 • Signals", Order = 4)]
        public bool EnableAlerts { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Hub Font Size", GroupName = "02 • Visuals", Order = 0)]
        public int FontSize { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Vertical Offset Rows", GroupName = "02 • Visuals", Order = 1)]
        public int VerticalOffsetRows { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Hub", GroupName = "02 • Visuals", Order = 2)]
        public bool ShowHub { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Alignment Gauges", GroupName = "02 • Visuals", Order = 3)]
        public bool ShowAlignmentGauges { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Flow Imbalance Threshold (%)", GroupName = "02 • Visuals", Order = 4)]
        public int FlowImbalanceThreshold { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Use Zones (auto)", GroupName = "03 • Zones", Order = 0)]
        public bool UseZones { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Tape Min Print Qty", GroupName = "04 • Tape", Order = 0)]
        public int TapeMinPrintQty { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Tape Window (seconds)", GroupName = "04 • Tape", Order = 1)]
        public int TapeWindowSeconds { get; set; }

        [NinjaScriptProperty]
        [Display(
            Name = "Use Auto Momentum Wave Tuning",
            GroupName = "05 • Trend Engine",
            Order = 0,
            Description = "If ON, breakout cushion / hold-time / cooldown adapt to volatility & trend strength automatically."
        )]
        public bool UseAutoOW { get; set; }

        [NinjaScriptProperty]
        [Range(0, 20)]
        [Display(
            Name = "Breakout cushion (ticks)",
            GroupName = "05 • Trend Engine",
            Order = 1,
            Description = "How far price must break beyond the last swing to count as a real breakout."
        )]
        public int ManualBreakoutCushionTicks { get; set; }

        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(
            Name = "Hold-time after breakout (bars)",
            GroupName = "05 • Trend Engine",
            Order = 2,
            Description = "Bars breakout condition must persist before flipping trend."
        )]
        public int ManualHoldBarsAfterBreakout { get; set; }

        [NinjaScriptProperty]
        [Range(0, 10)]
        [Display(
            Name = "Cooldown after flip (bars)",
            GroupName = "05 • Trend Engine",
            Order = 3,
            Description = "Minimum bars to wait after a flip before allowing the opposite flip."
        )]
        public int ManualCooldownBarsAfterFlip { get; set; }

        /// <summary>
        /// One supply or demand band anchored at a pivot bar, sized from ATR, and redrawn every bar
        /// until it expires or is broken.
        /// </summary>
        private class ZoneInfo
        {
            public bool IsDemand;
            public double High;
            public double Low;
            /// <summary>
            /// Absolute bar index of the pivot that created the zone. Zone age and the drawing's
            /// start bar are measured from it.
            /// </summary>
            public int CreatedBar;
            public int LastTouchedBar;
            public double Score;
            /// <summary>
            /// Draw-object tag keyed on the pivot bar, reused each bar so the same rectangle and
            /// label are updated rather than duplicated.
            /// </summary>
            public string Tag;
            /// <summary>
            /// 2 for demand formed in an uptrend and 1 otherwise; -2 for supply formed in a
            /// downtrend and -1 otherwise.
            /// </summary>
            public int ZoneType;
        }

        private List<ZoneInfo> zones = new List<ZoneInfo>();
        /// <summary>
        /// Initial values only; UpdateZones recomputes both from ATR on every bar it runs past its
        /// guard.
        /// </summary>
        private int dynamicPivotStrength = 3;
        private int dynamicZoneMaxBarsAlive = 120;

        /// <summary>
        /// Latest quotes from OnMarketData. While they are NaN, prints cannot be classified by that
        /// side.
        /// </summary>
        private double lastBid = double.NaN;
        private double lastAsk = double.NaN;

        /// <summary>
        /// SetDefaults assigns the property defaults. DataLoaded creates the series, smoothers and
        /// indicator references once bars exist. Terminated releases the Direct2D brushes and
        /// removes the WPF controls from the chart.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "DrametroHedge";
                // Bars are processed on close, so each OnBarUpdate sees a finished bar.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = true;
                IsSuspendedWhileInactive = true;
                Mode = DrametroHedgeTradingMode.Standard;
                MinSignalScore = 50;
                CooldownBars = 3;
                UseSessionFilter = false;
                MinTapeBias = 0.07;
                EnableAlerts = true;
                FontSize = 12;
                VerticalOffsetRows = 0;
                ShowHub = true;
                ShowAlignmentGauges = true;
                FlowImbalanceThreshold = 30;
                UseZones = true;
                TapeMinPrintQty = 1;
                TapeWindowSeconds = 10;
                UseAutoOW = true;
                ManualBreakoutCushionTicks = 3;
                ManualHoldBarsAfterBreakout = 1;
                ManualCooldownBarsAfterFlip = 1;
            }
            else if (State == State.DataLoaded)
            {
                // Series are created here, after data is loaded, so they are sized to the loaded
                // bars.
                speedSeries = new Series<double>(this);
                strengthSeries = new Series<double>(this);
                heatSeries = new Series<double>(this);
                biasSeries = new Series<double>(this);
                signalDirSeries = new Series<int>(this);
                entryScoreSeries = new Series<double>(this);
                zoneStrengthSeries = new Series<double>(this);
                zoneTypeSeries = new Series<int>(this);

                // Smoothers are created anew on each load, so their filter state starts from zero.
                ss9 = new InternalSuperSmoother(2, 9);
                ss35 = new InternalSuperSmoother(2, 35);
                ss50 = new InternalSuperSmoother(2, 50);

                volWindow = new Queue<double>();

                atr14 = ATR(14);
                atr3 = ATR(3);
                adx = ADX(14);
            }
            else if (State == State.Terminated)
            {
                // Brushes are normally already null after OnRender, so the null-conditional calls
                // cover a terminate that happens during or before a frame.
                textBrush?.Dispose();
                bgBrush?.Dispose();
                borderBrush?.Dispose();

                textBrush = bgBrush = borderBrush = null;

                if (ChartControl != null)
                {
                    // The chart is captured in a local, and the WPF removal is queued on the
                    // chart's dispatcher because those controls belong to the UI thread.
                    var chart = ChartControl;
                    chart.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            if (chart.Parent is System.Windows.Controls.Grid chartContainer)
                            {
                                // Each control is removed only if the Grid still holds it, so a
                                // second termination or a failed build does not throw.
                                if (settingsPanel != null && chartContainer.Children.Contains(settingsPanel))
                                    chartContainer.Children.Remove(settingsPanel);

                                if (toggleButton != null && chartContainer.Children.Contains(toggleButton))
                                    chartContainer.Children.Remove(toggleButton);
                            }

                            // Clearing these lets a new instance on the same chart build its own
                            // panel from scratch.
                            settingsPanel = null;
                            toggleButton = null;
                            uiBuilt = false;
                        }
                        catch { }
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Classifies trades against the latest bid and ask and keeps them on the tape, only while
        /// the indicator runs in realtime.
        /// </summary>
        protected override void OnMarketData(MarketDataEventArgs md)
        {
            if (State != State.Realtime)
                return;

            // Quote updates only refresh the reference prices and return without touching the
            // tape.
            if (md.MarketDataType == MarketDataType.Bid)
            {
                lastBid = md.Price;
                return;
            }
            if (md.MarketDataType == MarketDataType.Ask)
            {
                lastAsk = md.Price;
                return;
            }

            if (md.MarketDataType != MarketDataType.Last)
                return;

            // A print can raise both counters when it is at or above the ask and also at or below
            // the bid. The tape entry below still takes the ask side first.
            if (md.Volume >= TapeMinPrintQty)
            {
                if (!double.IsNaN(lastAsk) && md.Price >= lastAsk)
                    buyCount++;
                if (!double.IsNaN(lastBid) && md.Price <= lastBid)
                    sellCount++;
            }

            // Prints below the size threshold stop here, so they affect neither the counts nor the
            // tape.
            if (md.Volume < TapeMinPrintQty)
                return;

            // Example: with bid 99.75 and ask 100.00, a print at 100.00 gives +1, one at 99.75
            // gives -1, and one at 99.80 stays 0 and adds no volume to either side in GetBias.
            int aggressor = 0;
            if (!double.IsNaN(lastAsk) && md.Price >= lastAsk)
                aggressor = 1;
            else if (!double.IsNaN(lastBid) && md.Price <= lastBid)
                aggressor = -1;

            // The tape is locked because OnRender reads it through GetBias on the chart's thread.
            lock (tape)
            {
                tape.AddLast((md.Time, md.Price, md.Volume, aggressor));

                // Entries are appended in time order, so trimming from the front is enough. With a
                // 10 s window, a print at 75 s drops everything stamped before 65 s.
                var cutoff = md.Time.AddSeconds(-TapeWindowSeconds);
                while (tape.Count > 0 && tape.First.Value.ts < cutoff)
                    tape.RemoveFirst();
            }
        }

        /// <summary>
        /// Runs once per closed bar. It updates shared readings, then the trend gate and bias, then
        /// scores the bar and applies every filter before recording a signal.
        /// </summary>
        protected override void OnBarUpdate()
        {
            // The first 50 bars are skipped so that the 50-bar EMA, the 20-bar slope, Close[5] and
            // the zone pivot look-backs all have history.
            if (CurrentBar < 50)
                return;

            // Rolling window of the last 100 bar volumes, used for average volume in the strength
            // metric and the gauge glow. It is locked because OnRender averages it on the chart's
            // thread.
            lock (volWindow)
            {
                volWindow.Enqueue(Volume[0]);
                if (volWindow.Count > 100)
                    volWindow.Dequeue();
            }

            // Runs before scoring because it sets trend, heat, strength, volatility and session
            // outlook, which the score, zones and signal checks all read on this bar.
            UpdateFeatureModel();

            // All three smoothers must be updated on every bar to keep their histories continuous,
            // even though only ss9 and ss35 feed the gate.
            ss9.Update(Close[0], IsFirstTickOfBar);
            double ss35Value = ss35.Update(Close[0], IsFirstTickOfBar);
            ss50.Update(Close[0], IsFirstTickOfBar);

            // Sets canTradeLong and canTradeShort, which gate both the bar colour below and the
            // signal conditions.
            UpdateAutoTrendGate(ss35Value, ss9.Trend);

            // Only bars inside an active gate direction are recoloured; other bars keep the
            // chart's default colours.
            if (canTradeLong)
            {
                BarBrush = Brushes.Lime;
                CandleOutlineBrush = Brushes.DarkGreen;
            }
            else if (canTradeShort)
            {
                BarBrush = Brushes.Crimson;
                CandleOutlineBrush = Brushes.DarkRed;
            }

            var (rawBias, _) = GetBias();
            // Previous smoothed bias, or 0 before any history exists.
            double prev = CurrentBar > 0 && biasSeries.Count > 0 ? biasSeries[Math.Min(CurrentBar - 1, 1)] : 0.0;
            // Exponential smoothing with weight 0.2 on the new value. For example, prev 0.10 and
            // raw 0.30 give 0.8·0.10 + 0.2·0.30 = 0.14.
            double smoothedBias = 0.8 * prev + 0.2 * rawBias;
            biasSeries[0] = smoothedBias;

            // Fires when the raw bias changes sign against the previous smoothed value and is
            // stronger than 0.25. For example, prev 0.05 and raw -0.30 give the bearish message.
            // The id includes the bar number, so each bar can alert on its own.
            if (EnableAlerts && Math.Sign(rawBias) != Math.Sign(prev) && Math.Abs(rawBias) > 0.25)
                Alert("PRE_REV" + CurrentBar,
                    Priority.Medium,
                    rawBias > 0 ? "⚠\uFE0F Bullish exhaustion – possible reversal" :
                             "⚠\uFE0F Bearish exhaustion – possible reversal",
                    "Alert2.wav",
                    5, Brushes.Black, Brushes.Yellow);

            // Outputs are cleared first so that bars without a signal export zeros.
            signalDirSeries[0] = 0;
            entryScoreSeries[0] = 0.0;
            zoneStrengthSeries[0] = 0.0;
            zoneTypeSeries[0] = 0;

            int score = ComputeSignalScore(smoothedBias);
            entryScoreSeries[0] = score;

            // Zones are updated before the membership test, so a zone created or removed on this
            // bar already counts.
            if (UseZones)
                UpdateZones(smoothedBias);

            // Close must lie inside a zone's band to count. When several zones match, the
            // highest-scoring one per side supplies the exported strength and type; with no match
            // the best score stays double.MinValue and the type stays 0.
            bool inDemandNow = false;
            bool inSupplyNow = false;
            double bestDemandScore = double.MinValue;
            double bestSupplyScore = double.MinValue;
            int bestDemandType = 0;
            int bestSupplyType = 0;

            if (UseZones && zones.Count > 0)
            {
                foreach (var z in zones)
                {
                    if (Close[0] >= z.Low && Close[0] <= z.High)
                    {
                        if (z.IsDemand)
                        {
                            inDemandNow = true;
                            if (z.Score > bestDemandScore)
                            {
                                bestDemandScore = z.Score;
                                bestDemandType = z.ZoneType;
                            }
                        }
                        else
                        {
                            inSupplyNow = true;
                            if (z.Score > bestSupplyScore)
                            {
                                bestSupplyScore = z.Score;
                                bestSupplyType = z.ZoneType;
                            }
                        }
                    }
                }
            }

            var atrVal = atr14[0];

            // Base thresholds: ATR must reach 4 ticks and heat must reach 20. The mode then scales
            // these along with the user settings.
            int minScoreMod = MinSignalScore;
            double biasReq = MinTapeBias;
            bool needZone = UseZones;
            double atrReq = TickSize * 4;
            double heatReq = 20;
            int cooldown = CooldownBars;

            ApplyModeAdjustments(ref minScoreMod, ref biasReq, ref needZone, ref atrReq, ref heatReq, ref cooldown);

            // All comparisons use the mode-adjusted values.
            bool atrOk = atrVal >= atrReq;
            bool heatOk = heatScore >= heatReq;
            bool biasLongOk = smoothedBias > biasReq;
            bool biasShortOk = smoothedBias < -biasReq;
            bool cooldownOk = CurrentBar >= (lastSignalBar + cooldown);

            // Substring tests, so strong and plain trends both qualify.
            bool trendUp = trend.Contains("UP");
            bool trendDown = trend.Contains("DOWN");

            bool greenCandle = Close[0] > Open[0];
            bool redCandle = Close[0] < Open[0];

            // A long needs a green candle and a short a red one, so both can never be true on the
            // same bar and dir below is unambiguous. Aggressive mode skips only the
            // trend-direction test, not the gate.
            bool longSignal =
                score >= minScoreMod && biasLongOk && (trendUp || Mode == DrametroHedgeTradingMode.Aggressive) &&
                greenCandle && atrOk && heatOk && canTradeLong;

            bool shortSignal =
                score >= minScoreMod && biasShortOk && (trendDown || Mode == DrametroHedgeTradingMode.Aggressive) &&
                redCandle && atrOk && heatOk && canTradeShort;

            bool didLongNow = longSignal && cooldownOk;
            bool didShortNow = shortSignal && cooldownOk;

            // In Conservative mode needZone is forced on, and in Aggressive mode it is forced off,
            // whatever UseZones says.
            if (needZone)
            {
                if (didLongNow)
                {
                    // Strong signals may fire outside a zone. In Standard mode with defaults, a
                    // score of 65 and a bias of 0.14 meet 50 + 15 and 2 × 0.07.
                    bool strongOverride = (score >= minScoreMod + 15) && (Math.Abs(smoothedBias) >= biasReq * 2);
                    if (!inDemandNow && !strongOverride)
                        didLongNow = false;
                }
                if (didShortNow)
                {
                    bool strongOverride = (score >= minScoreMod + 15) && (Math.Abs(smoothedBias) >= biasReq * 2);
                    if (!inSupplyNow && !strongOverride)
                        didShortNow = false;
                }
            }

            if (!didLongNow && !didShortNow)
                return;

            int dir = didLongNow ? 1 : -1;
            signalDirSeries[0] = dir;

            // Exports the data of the best matching zone on the signal's side.
            if (dir > 0)
            {
                zoneStrengthSeries[0] = bestDemandScore;
                zoneTypeSeries[0] = bestDemandType;
            }
            else
            {
                zoneStrengthSeries[0] = bestSupplyScore;
                zoneTypeSeries[0] = bestSupplyType;
            }

            string tapeStr = $"{(smoothedBias >= 0 ? "+" : "")}{smoothedBias:0.00}";
            string tag = (dir > 0 ? "BUY_" : "SELL_") + CurrentBar;

            // Icons sit 10 ticks beyond the bar's extreme on the signal side, tagged per bar so
            // that signals never overwrite one another.
            if (dir > 0)
                Draw.Text(this, "BUY_ICON_" + CurrentBar, "🐂", 0, Low[0] - 10 * TickSize, Brushes.Lime);
            else
                Draw.Text(this, "SELL_ICON_" + CurrentBar, "🐻", 0, High[0] + 10 * TickSize, Brushes.Red);

            if (EnableAlerts)
                Alert("MUH_" + tag,
                    Priority.High,
                    $"{(dir > 0 ? "LONG" : "SHORT")} | Score {score} | Bias {tapeStr}",
                    "Alert1.wav",
                    10, Brushes.Black, dir > 0 ? Brushes.Lime : Brushes.Red);

            // Recorded only after a signal is drawn, which starts the cooldown used by the next
            // bars.
            lastSignalBar = CurrentBar;
        }

        /// <summary>
        /// Standard leaves the values unchanged. With the defaults (50, 0.07, 4 ticks, 20, 3),
        /// Conservative gives 60, 0.105, 5.6 ticks, 26, 5 and forces zones on; Aggressive gives 40,
        /// 0.0455, 2.4 ticks, 12, 2 and forces zones off. Aggressive cooldown never drops below 1.
        /// </summary>
        private void ApplyModeAdjustments(ref int minScore, ref double biasReq, ref bool needZone,
                                          ref double atrReq, ref double heatReq, ref int cooldown)
        {
            switch (Mode)
            {
                case DrametroHedgeTradingMode.Conservative:
                    minScore += 10;
                    biasReq *= 1.5;
                    needZone = true;
                    atrReq *= 1.4;
                    heatReq *= 1.3;
                    cooldown += 2;
                    break;

                case DrametroHedgeTradingMode.Aggressive:
                    minScore -= 10;
                    biasReq *= 0.65;
                    needZone = false;
                    atrReq *= 0.6;
                    heatReq *= 0.6;
                    cooldown = Math.Max(1, cooldown - 1);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Returns a bias from -1 to +1 with a label. In realtime with prints on the tape it uses
        /// aggressor volume; otherwise it uses Close's distance from EMA(21). It is also called
        /// from OnRender on the chart thread.
        /// </summary>
        private (double bias, string label) GetBias()
        {
            // Volume-weighted. For example, 300 contracts bought at the ask and 100 sold at the
            // bid give (300 - 100) / 400 = 0.5, "buyers".
            if (State == State.Realtime && tape.Count > 0)
            {
                long buyVol = 0, sellVol = 0;
                lock (tape)
                {
                    foreach (var t in tape)
                    {
                        if (t.aggressor > 0) buyVol += t.size;
                        else if (t.aggressor < 0) sellVol += t.size;
                    }
                }
                // Keeps the denominator at least 1, so a tape holding only neutral prints gives a
                // bias of 0.
                double denom = Math.Max(1, buyVol + sellVol);
                double bias = (buyVol - sellVol) / denom;
                return (bias, bias > 0 ? "buyers" : bias < 0 ? "sellers" : "neutral");
            }

            // Distance in units of two ATRs, clamped to ±1. For example, Close 4 points above
            // EMA(21) with ATR 4 gives 4 / 8 = 0.5.
            double a = (Close[0] - EMA(21)[0]) / Math.Max(0.000001, atr14[0] * 2.0);
            a = Math.Max(-1, Math.Min(1, a));
            return (a, a > 0 ? "buyers" : a < 0 ? "sellers" : "neutral");
        }

        /// <summary>
        /// Computes the per-bar readings that the score, the zones, the hub and the gauges read, in
        /// dependency order: speed and strength, then heat, trend, volatility, outlook,
        /// recommendation, pattern and final outlook, and activity last.
        /// </summary>
        private void UpdateFeatureModel()
        {
            double atr = atr14[0];
            // Raw speed is half the one-bar move in ticks, capped at 10. A 6-tick move gives 3.
            double diff = Math.Abs(Close[0] - Close[1]);
            double tickDiff = diff / TickSize;
            speed = Math.Min(10, tickDiff / 2.0);
            speedSeries[0] = speed;
            // The displayed speed is the 3-bar EMA of the raw values stored in speedSeries.
            speed = EMA(speedSeries, 3)[0];

            // Five-bar net move measured in ATRs.
            double impulse = Math.Abs(Close[0] - Close[5]) / Math.Max(0.000001, atr);
            // Average volume over the rolling window, divided by point value to give normVol.
            double avgVol = volWindow.Count > 0 ? volWindow.Average() : 0;
            double normVol = avgVol / Math.Max(1, Instrument.MasterInstrument.PointValue);
            double bias = Math.Abs(GetBias().bias);
            // A weighted average of impulse (double weight), normVol and the bias scaled to 10.
            // For example, impulse 1, normVol 2 and bias 0.3 give (2 + 2 + 3) / 4 = 1.75, capped
            // at 10 and then smoothed by EMA(3).
            double rawStrength = (impulse * 2 + normVol + Math.Min(10, bias * 10)) / 4.0;
            printStrength = Math.Min(10, rawStrength);
            strengthSeries[0] = printStrength;
            printStrength = EMA(strengthSeries, 3)[0];

            // Moves a fifth of the way toward speed·10 + strength·5 each bar and is clamped to
            // 0–100. From 20, with speed 3 and strength 2 (target 40), the new value is 0.8·20 +
            // 0.2·40 = 24.
            heatScore = 0.8 * heatScore + 0.2 * (speed * 10 + printStrength * 5);
            heatScore = Math.Max(0, Math.Min(100, heatScore));

            double slope = LinRegSlope(Close, 20)[0];
            // The regression slope per bar is expressed in units of 5 ticks. A 0.25-point slope on
            // a 0.25 tick size gives 0.2.
            double slopeScaled = slope / (TickSize * 5);
            bool emaUp = EMA(20)[0] > EMA(50)[0];
            bool emaDown = EMA(20)[0] < EMA(50)[0];

            // The strong labels also need the slope above 0.02 and Close beyond EMA(20). Weaker up
            // or down needs only a slope sign that agrees with the EMA(20)/EMA(50) order; anything
            // else is sideways.
            if (slopeScaled > 0.02 && emaUp && Close[0] > EMA(20)[0])
                trend = "STRONG UPTREND";
            else if (slopeScaled > 0.0 && emaUp)
                trend = "UPTREND";
            else if (slopeScaled < -0.02 && emaDown && Close[0] < EMA(20)[0])
                trend = "STRONG DOWNTREND";
            else if (slopeScaled < 0.0 && emaDown)
                trend = "DOWNTREND";
            else
                trend = "SIDEWAYS";

            // ATR as a percent of 15 ticks. With a 0.25 tick size and ATR 5, 5 / 3.75 × 100 ≈ 133,
            // which gives VOLATILE.
            double volPct = (atr / (TickSize * 15)) * 100;
            if (volPct >= 180) volatility = "EXTREME";
            else if (volPct >= 120) volatility = "VOLATILE";
            else if (volPct >= 80) volatility = "ACTIVE";
            else if (volPct >= 40) volatility = "CALM";
            else volatility = "STABLE";

            double emaSlow = EMA(50)[0];
            // drift measures Close's distance from EMA(50) in ATRs. candleRatio is the signed body
            // in ATRs, which confirms the strong outlooks.
            double drift = (Close[0] - emaSlow) / Math.Max(0.000001, atr);
            double candleRatio = (Close[0] - Open[0]) / Math.Max(0.000001, atr);

            if (drift > 0.2 && candleRatio > 0) sessionOutlook = "STRONGLY BULLISH";
            else if (drift > 0.05) sessionOutlook = "BULLISH";
            else if (drift < -0.2 && candleRatio < 0) sessionOutlook = "STRONGLY BEARISH";
            else if (drift < -0.05) sessionOutlook = "BEARISH";
            else sessionOutlook = "NEUTRAL";

            // The setups read the smoothed bias last stored in biasSeries, which OnBarUpdate
            // writes only after this method returns.
            bool bullishSetup = slope > 0 && emaUp && biasSeries[0] > 0;
            bool bearishSetup = slope < 0 && emaDown && biasSeries[0] < 0;
            // Average of print strength, heat/10 and ATR in units of 3 ticks (capped at 10). For
            // example, 3, 40 and ATR 9 ticks give (3 + 4 + 10) / 3 ≈ 5.67, enough for a 4.5
            // recommendation.
            double confidence = (printStrength + (heatScore / 10) + Math.Min(10, (atr / (TickSize * 15)) * 5)) / 3.0;
            recommendation = bullishSetup && confidence >= 4.5 ? "LONG" :
                             bearishSetup && confidence >= 4.5 ? "SHORT" : "NEUTRAL";

            // The activityScore read here is still the previous bar's, because it is recomputed at
            // the end of this method.
            string flameIndicator = (heatScore >= 70 || activityScore >= 7.0) ? "🔥" :
                                    (heatScore >= 50) ? "⚡" : "";

            // Rises with volatility. An ATR of 20 ticks gives 0.015 + 20/300 ≈ 0.082 in
            // scaled-slope units.
            double dynamicThreshold = 0.015 + (atr / (TickSize * 300));

            bool strongUptrend = slopeScaled > dynamicThreshold && emaUp;
            bool strongDowntrend = slopeScaled < -dynamicThreshold && emaDown;
            bool biasNeutral = Math.Abs(GetBias().bias) < 0.05;

            // The pattern combines the strong-trend test with the recommendation. Without a strong
            // trend, a near-flat slope with a bias under 0.05 is consolidation; otherwise the
            // recommendation decides between pullback, reversal and mixed.
            if (strongUptrend && recommendation.Contains("LONG"))
                patternAnalysis = flameIndicator + " Bullish Flow";
            else if (strongDowntrend && recommendation.Contains("SHORT"))
                patternAnalysis = flameIndicator + " Bearish Flow";
            else if (!strongUptrend && !strongDowntrend)
            {
                if (biasNeutral && Math.Abs(slopeScaled) < 0.01)
                    patternAnalysis = flameIndicator + " Consolidation Zone";
                else if (recommendation.Contains("LONG") && !strongUptrend)
                    patternAnalysis = flameIndicator + " Pullback Phase";
                else if (recommendation.Contains("SHORT") && !strongDowntrend)
                    patternAnalysis = flameIndicator + " Reversal Attempt";
                else
                    patternAnalysis = flameIndicator + " Mixed / Neutral";
            }
            else if (recommendation.Contains("LONG") && strongDowntrend)
                patternAnalysis = flameIndicator + " Reversal Attempt";
            else if (recommendation.Contains("SHORT") && strongUptrend)
                patternAnalysis = flameIndicator + " Pullback Phase";
            else
                patternAnalysis = flameIndicator + " Mixed / Neutral";

            bool isCurrentlyConsolidation = patternAnalysis.Contains("Consolidation");

            if (isCurrentlyConsolidation)
                barsInConsol++;
            else
                barsInConsol = 0;

            // A new consolidation label is held back for its first five bars and the previous
            // pattern is shown instead; on the sixth consecutive bar it appears. lastPattern is
            // not updated while the label is held back.
            if (isCurrentlyConsolidation && barsInConsol < 6 && !string.IsNullOrEmpty(lastPattern))
                patternAnalysis = lastPattern;
            else
                lastPattern = patternAnalysis;

            string oldOutlook = finalOutlook;
            // Uses the previous bar's activityScore, for the same reason as flameIndicator.
            double decisionWeight = (printStrength + (heatScore / 10) + activityScore) / 3.0;

            bool trendIsBullish = trend.Contains("UP");
            bool trendIsBearish = trend.Contains("DOWN");
            bool recoIsBullish = recommendation.Contains("LONG");
            bool recoIsBearish = recommendation.Contains("SHORT");

            // Continuation labels need the recommendation and trend to agree with a weight of at
            // least 5.5. A disagreement gives a watch label regardless of weight.
            if (recoIsBullish && trendIsBullish && decisionWeight >= 5.5)
                finalOutlook = "CONTINUED BULLISH MOMENTUM";
            else if (recoIsBearish && trendIsBearish && decisionWeight >= 5.5)
                finalOutlook = "CONTINUED BEARISH MOMENTUM";
            else if (recoIsBullish && trendIsBearish)
                finalOutlook = "REVERSAL ATTEMPT (WATCH)";
            else if (recoIsBearish && trendIsBullish)
                finalOutlook = "PULLBACK PHASE (WATCH)";
            else
                finalOutlook = "NEUTRAL / BALANCED";

            // Hysteresis: a change of outlook is rejected when the weight is below 4, so weak bars
            // keep the prior outlook.
            if (finalOutlook != oldOutlook && decisionWeight < 4.0)
                finalOutlook = oldOutlook;

            recoConfidence = confidence;

            // Activity averages ATR (in 3-tick units, capped at 10) with heat/10. The next bar's
            // flame, decision weight and gauges read it.
            double atrMetric = Math.Min(10, Math.Max(0, (atr / (TickSize * 15)) * 5));
            double heatMetric = Math.Min(10, heatScore / 10);
            activityScore = (atrMetric + heatMetric) / 2.0;
        }

        /// <summary>
        /// Adds up bias (up to 30), trend agreement (30), print strength (20), volume ratio (20)
        /// and RSI (8), scales the sum by heat and volatility, applies the penalties and the flow
        /// bonus, then rounds and clamps the result to 0–100.
        /// </summary>
        private int ComputeSignalScore(double bias)
        {
            double emaFast = EMA(20)[0];
            double emaSlow = EMA(50)[0];
            double rsi = RSI(14, 3)[0];

            double volSma20 = SMA(Volume, 20)[0];
            // Current volume over its 20-bar average, or 1.0 when that average is 0.
            double volRatio = volSma20 > 0 ? Volume[0] / (volSma20 + 1e-6) : 1.0;

            bool structUp = (emaFast > emaSlow && Close[0] > emaFast);
            bool structDown = (emaFast < emaSlow && Close[0] < emaFast);

            bool trendUp = trend.Contains("UP");
            bool trendDown = trend.Contains("DOWN");
            bool trendAligned = structUp || trendUp;
            bool trendOpposite = structDown || trendDown;

            // MinTapeBias values of 0.01 or less fall back to 0.05 as the band unit.
            double tapeTh = MinTapeBias > 0.01 ? MinTapeBias : 0.05;
            double aBias = Math.Abs(bias);

            double biasScore = 0;
            // With unit 0.07 the band floors are 0.14 for 30, 0.084 for 24, 0.056 for 18, 0.035
            // for 10 and 0.0175 for 5.
            if (aBias >= tapeTh * 2.0) biasScore = 30;
            else if (aBias >= tapeTh * 1.2) biasScore = 24;
            else if (aBias >= tapeTh * 0.8) biasScore = 18;
            else if (aBias >= tapeTh * 0.5) biasScore = 10;
            else if (aBias >= tapeTh * 0.25) biasScore = 5;

            double trendScore = 0;
            // Agreement between the bias and either the EMA structure or the trend label scores
            // 24, or 30 when the label is strong. Disagreement scores 5, and a bias of exactly 0
            // scores nothing.
            if (trendAligned && bias > 0)
                trendScore = trend.Contains("STRONG") ? 30 : 24;
            else if (trendOpposite && bias < 0)
                trendScore = trend.Contains("STRONG") ? 30 : 24;
            else if ((trendAligned && bias < 0) || (trendOpposite && bias > 0))
                trendScore = 5;

            double volCoreScore = 0;
            if (printStrength >= 7.5) volCoreScore = 20;
            else if (printStrength >= 5.0) volCoreScore = 15;
            else if (printStrength >= 2.5) volCoreScore = 10;
            else if (printStrength >= 1.0) volCoreScore = 5;

            double volRatioScore = 0;
            if (volRatio >= 2.5) volRatioScore = 20;
            else if (volRatio >= 1.8) volRatioScore = 16;
            else if (volRatio >= 1.3) volRatioScore = 12;
            else if (volRatio >= 0.9) volRatioScore = 8;
            else if (volRatio >= 0.6) volRatioScore = 4;

            double rsiAdj = 0;
            // RSI beyond 60/40 in the bias direction adds 8, and beyond 55/45 adds 5.
            if (rsi > 60 && bias > 0) rsiAdj = 8;
            else if (rsi < 40 && bias < 0) rsiAdj = 8;
            else if ((rsi > 55 && bias > 0) || (rsi < 45 && bias < 0)) rsiAdj = 5;

            // The raw sum is at most 108 before scaling, so the final clamp to 100 can bite.
            double raw = biasScore + trendScore + volCoreScore + volRatioScore + rsiAdj;

            // The heat factor peaks at 1.05 for heat 70–85 and is lowest, 0.8, below 20. Combined
            // with the volatility factor it ranges from 0.76 to about 1.10.
            double heatFactor = 1.0;
            if (heatScore < 20.0) heatFactor *= 0.8;
            else if (heatScore < 40.0) heatFactor *= 0.9;
            else if (heatScore < 70.0) heatFactor *= 1.0;
            else if (heatScore < 85.0) heatFactor *= 1.05;
            else heatFactor *= 0.95;

            if (volatility == "ACTIVE" || volatility == "VOLATILE") heatFactor *= 1.05;
            else if (volatility == "STABLE") heatFactor *= 0.95;

            raw *= heatFactor;

            if (UseSessionFilter)
            {
                // Both checks can apply if the outlook text contains both words; with the current
                // labels at most one does.
                if (sessionOutlook.Contains("BULL") && bias < 0) raw -= 12;
                if (sessionOutlook.Contains("BEAR") && bias > 0) raw -= 12;
            }

            // A bias against the structure or trend cuts the score by 15%. Both cuts can apply
            // when structure and label disagree with each other.
            if ((structUp || trendUp) && bias < 0) raw *= 0.85;
            if ((structDown || trendDown) && bias > 0) raw *= 0.85;

            // Example: 70 buy prints and 30 sell prints give shares 0.7 and 0.3. With the
            // threshold at 30%, 0.7 ≥ 0.3 + 0.3, so 6 points are added.
            double bPrints = Math.Max(0, buyCount);
            double sPrints = Math.Max(0, sellCount);
            double denomFlow = bPrints + sPrints;
            if (denomFlow > 0)
            {
                double buyShare = bPrints / denomFlow;
                double sellShare = sPrints / denomFlow;
                if ((buyShare >= (sellShare + FlowImbalanceThreshold / 100.0)) || (sellShare >= (buyShare + FlowImbalanceThreshold / 100.0)))
                    raw += 6;
            }

            // Worked example: bias 0.14 (30) + strong aligned trend (30) + strength 5 (15) +
            // volume ratio 1.3 (12) + RSI 62 (8) = 95; heat 50 (×1.0) and ACTIVE (×1.05) give
            // 99.75, which rounds to 100.
            int score = (int)Math.Round(raw);
            score = Math.Max(0, Math.Min(100, score));
            return score;
        }

        /// <summary>
        /// Adapts the pivot strength and zone lifetime to ATR, prunes expired or broken zones,
        /// looks for a new pivot high and low at the centre bar, adds zones whose reaction moves
        /// were large enough, and redraws all live zones.
        /// </summary>
        private void UpdateZones(double bias)
        {
            if (CurrentBar < 30) return;

            double atr = atr14[0];
            double atrTicks = atr / TickSize;

            // Pivot strength is ATR in ticks divided by 8, clamped to 2–6. 24 ticks gives 3; 60
            // ticks gives 7.5, which rounds to 8 and is clamped to 6.
            int newPivot = (int)Math.Round(atrTicks / 8.0);
            newPivot = Math.Max(2, Math.Min(6, newPivot));
            dynamicPivotStrength = newPivot;

            // Lifetime is ATR in ticks times 12, clamped to 60–300 bars. 24 ticks gives 288, 30
            // ticks gives 300, and 4 ticks gives 60.
            int newMaxAge = (int)Math.Round(atrTicks * 12.0);
            newMaxAge = Math.Max(60, Math.Min(300, newMaxAge));
            dynamicZoneMaxBarsAlive = newMaxAge;

            // The loop runs backwards so RemoveAt does not shift zones that are still to be
            // visited.
            for (int i = zones.Count - 1; i >= 0; i--)
            {
                var z = zones[i];
                // A zone is dropped when older than the lifetime or when Close ends more than a
                // quarter ATR past its far edge; otherwise a bar overlapping its band refreshes
                // LastTouchedBar.
                if (CurrentBar - z.CreatedBar > dynamicZoneMaxBarsAlive)
                    zones.RemoveAt(i);
                else if (z.IsDemand && Close[0] < z.Low - (0.25 * atr))
                    zones.RemoveAt(i);
                else if (!z.IsDemand && Close[0] > z.High + (0.25 * atr))
                    zones.RemoveAt(i);
                else if (Low[0] <= z.High && High[0] >= z.Low)
                    z.LastTouchedBar = CurrentBar;

                // A removed zone takes its rectangle and label off the chart.
                if (!zones.Contains(z))
                {
                    RemoveDrawObject(z.Tag);
                    RemoveDrawObject(z.Tag + "_LBL");
                }
            }

            // The centre bar needs pivotStrength bars on each side, plus the pivot bar itself.
            if (CurrentBar < (dynamicPivotStrength * 2 + 2)) return;

            int center = dynamicPivotStrength;

            // The candidate pivot is the bar pivotStrength bars ago, so each zone appears that
            // many bars after its pivot.
            double high = High[center];
            double low = Low[center];

            bool isPivotHigh = true;
            bool isPivotLow = true;

            // Comparisons are strict, so a neighbour with an equal high or low disqualifies the
            // pivot. The loop stops early once neither pivot type is possible.
            for (int offset = 1; offset <= dynamicPivotStrength; offset++)
            {
                if (High[center] <= High[center + offset] || High[center] <= High[center - offset])
                    isPivotHigh = false;

                if (Low[center] >= Low[center + offset] || Low[center] >= Low[center - offset])
                    isPivotLow = false;

                if (!isPivotHigh && !isPivotLow)
                    break;
            }

            int lookback = Math.Min(dynamicPivotStrength, CurrentBar - center);

            if (isPivotLow && lookback > 0)
            {
                double maxMove = 0;
                // Scans the closes after the pivot for the largest rebound from the pivot low.
                for (int i = center - 1; i >= 0 && i >= center - lookback; i--)
                {
                    double move = Close[i] - low;
                    if (move > maxMove) maxMove = move;
                }

                // A zone is created only after a reaction of at least 0.75 ATR.
                if (maxMove >= atr * 0.75)
                {
                    double zoneLow = low;
                    // The demand band spans half an ATR up from the pivot low.
                    double zoneHigh = low + (atr * 0.5);

                    // The score is uncapped. For example, a 1.5 ATR move (60) with heat 40 (20),
                    // strength 2 (6), an uptrend (+15) and a bias above MinTapeBias (+10) gives
                    // 111.
                    double score = (maxMove / atr * 40) + heatScore / 2 + printStrength * 3;
                    if (trend.Contains("UP")) score += 15;
                    if (bias > MinTapeBias) score += 10;

                    // A demand zone whose low lies within a quarter ATR of an existing one is not
                    // added, so nearby pivots do not stack.
                    bool exists = zones.Any(z => z.IsDemand && Math.Abs(z.Low - zoneLow) < atr * 0.25);
                    if (!exists)
                    {
                        int pivotBar = CurrentBar - center;
                        int structType = trend.Contains("UP") ? 2 : 1;
                        zones.Add(new ZoneInfo
                        {
                            IsDemand = true,
                            Low = zoneLow,
                            High = zoneHigh,
                            CreatedBar = pivotBar,
                            LastTouchedBar = CurrentBar,
                            Score = score,
                            Tag = "DMD_" + pivotBar,
                            ZoneType = structType
                        });
                    }
                }
            }

            if (isPivotHigh && lookback > 0)
            {
                double maxMove = 0;
                // Mirrors the demand scan for supply: the largest drop of later closes below the
                // pivot high.
                for (int i = center - 1; i >= 0 && i >= center - lookback; i--)
                {
                    double move = high - Close[i];
                    if (move > maxMove) maxMove = move;
                }

                if (maxMove >= atr * 0.75)
                {
                    double zoneHigh = high;
                    double zoneLow = high - (atr * 0.5);

                    double score = (maxMove / atr * 40) + heatScore / 2 + printStrength * 3;
                    if (trend.Contains("DOWN")) score += 15;
                    if (bias < -MinTapeBias) score += 10;

                    bool exists = zones.Any(z => !z.IsDemand && Math.Abs(z.High - zoneHigh) < atr * 0.25);
                    if (!exists)
                    {
                        int pivotBar = CurrentBar - center;
                        int structType = trend.Contains("DOWN") ? -2 : -1;
                        zones.Add(new ZoneInfo
                        {
                            IsDemand = false,
                            Low = zoneLow,
                            High = zoneHigh,
                            CreatedBar = pivotBar,
                            LastTouchedBar = CurrentBar,
                            Score = score,
                            Tag = "SUP_" + pivotBar,
                            ZoneType = structType
                        });
                    }
                }
            }

            // Every live zone is redrawn on each bar with its fixed tag, stretching from its pivot
            // bar to the current bar.
            foreach (var z in zones)
            {
                int startBarsAgo = CurrentBar - z.CreatedBar;
                int endBarsAgo = 0;

                Brush outlineClr = Brushes.DimGray;

                byte alpha = 45;
                byte R = (byte)(z.IsDemand ? 0 : 200);
                byte G = (byte)(z.IsDemand ? 200 : 0);
                byte B = 0;

                // Freezing the brush makes it immutable so it can be used off the thread that
                // created it.
                var fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, R, G, B));
                fill.Freeze();

                Draw.Rectangle(this, z.Tag, false,
                    startBarsAgo, z.High,
                    endBarsAgo, z.Low,
                    outlineClr, fill, 1);

                string label = (z.IsDemand ? "Demand Zone ↑ " : "Support Zone↓ ") + (int)Math.Round(z.Score);
                // Demand labels sit two ticks above the band and supply labels two ticks below.
                double labelY = z.IsDemand ? z.High + (2 * TickSize) : z.Low - (2 * TickSize);
                Draw.Text(this, z.Tag + "_LBL", label, startBarsAgo, labelY,
                    Brushes.DimGray);
            }
        }

        /// <summary>
        /// Three-bar pivot test: the bar len bars ago must top both direct neighbours, and the
        /// guard ensures bar len+1 exists.
        /// </summary>
        private bool IsPivotHigh(int len = 1)
        {
            if (CurrentBar < len + 2) return false;
            return High[len] > High[len - 1] && High[len] > High[len + 1];
        }

        private bool IsPivotLow(int len = 1)
        {
            if (CurrentBar < len + 2) return false;
            return Low[len] < Low[len - 1] && Low[len] < Low[len + 1];
        }

        /// <summary>
        /// Each confirmed pivot replaces the stored swing level, so the reference is always the
        /// most recent swing rather than the extreme one.
        /// </summary>
        private void UpdateSwings()
        {
            if (IsPivotHigh(OW_PIV_LEN))
            {
                _swingHigh = High[OW_PIV_LEN];
                _swingHighBar = CurrentBar - OW_PIV_LEN;
            }

            if (IsPivotLow(OW_PIV_LEN))
            {
                _swingLow = Low[OW_PIV_LEN];
                _swingLowBar = CurrentBar - OW_PIV_LEN;
            }
        }

        /// <summary>
        /// Seeds any missing swing level with the current bar's extreme, so the first breakout
        /// tests have a reference.
        /// </summary>
        private void SeedSwingsIfNaN()
        {
            if (double.IsNaN(_swingHigh))
            {
                _swingHigh = High[0];
                _swingHighBar = CurrentBar;
            }
            if (double.IsNaN(_swingLow))
            {
                _swingLow = Low[0];
                _swingLowBar = CurrentBar;
            }
        }

        /// <summary>
        /// Breakout trend gate. A direction flips only after Close stays beyond both ss35 and the
        /// last swing level by the cushion, with ss9 rising or falling, for the hold count of
        /// consecutive bars and outside the flip cooldown.
        /// </summary>
        private void UpdateAutoTrendGate(double ss35Value, int ss9Trend)
        {
            SeedSwingsIfNaN();
            UpdateSwings();

            // Raised before the flip test, so a cooldown of 2 allows the next flip on the second
            // bar after a flip.
            _owSinceFlip += 1;

            bool upTrigger = Close[0] > ss35Value && ss9Trend > 0;
            bool dnTrigger = Close[0] < ss35Value && ss9Trend < 0;

            // With a swing high of 100.00, a 3-tick cushion and a 0.25 tick size, Close must
            // exceed 100.75.
            bool breakoutUp = !double.IsNaN(_swingHigh) &&
                              Close[0] > (_swingHigh + _owTickTolEff * TickSize);

            bool breakoutDown = !double.IsNaN(_swingLow) &&
                                Close[0] < (_swingLow - _owTickTolEff * TickSize);

            bool upCond = (upTrigger && breakoutUp);
            bool dnCond = (dnTrigger && breakoutDown);

            if (UseAutoOW)
            {
                double atrNow = atr14[0];
                // The cushion is 0.15 of ATR in ticks, rounded and clamped to 2–6. ATR 20 ticks
                // gives 3, 10 ticks gives 2, and 50 ticks gives 6.
                double cushionTicks = Math.Round(Math.Max(2.0, Math.Min(6.0, 0.15 * (atrNow / TickSize))));

                double atrShort = atr3[0];
                bool volOk = atrShort >= OW_ATR_RATIO * atrNow;
                int holdBars = volOk ? 2 : 3;

                double adxVal = adx[0];
                bool adxOk = adxVal >= OW_ADX_MIN;
                int cdBars = adxOk ? 2 : 4;

                _owTickTolEff = cushionTicks;
                _owPersistEff = holdBars;
                _owCooldownEff = cdBars;
            }
            else
            {
                _owTickTolEff = ManualBreakoutCushionTicks;
                _owPersistEff = ManualHoldBarsAfterBreakout;
                _owCooldownEff = ManualCooldownBarsAfterFlip;
            }

            // A signed run length. Up bars extend a positive run and reset a negative one, down
            // bars do the reverse, and any other bar clears it.
            if (upCond)
                _owPersistCount = Math.Max(0, _owPersistCount) + 1;
            else if (dnCond)
                _owPersistCount = Math.Min(0, _owPersistCount) - 1;
            else
                _owPersistCount = 0;

            int flipTo = 0;
            if (_owPersistCount >= _owPersistEff) flipTo = 1;
            if (_owPersistCount <= -_owPersistEff) flipTo = -1;

            // A flip needs a direction different from the current one, so a run in the current
            // direction does nothing. Flipping resets the run and the cooldown counter.
            if ((flipTo != 0) && (flipTo != _owTrend) && (_owSinceFlip >= _owCooldownEff))
            {
                _owTrend = flipTo;
                _owSinceFlip = 0;
                _owPersistCount = 0;

                // After an up flip the swing low is moved to this bar's low, so a down breakout
                // must clear this bar rather than an older, lower swing; a down flip does the same
                // for the swing high.
                if (_owTrend == 1)
                {
                    _swingLow = Low[0];
                    _swingLowBar = CurrentBar;
                }
                if (_owTrend == -1)
                {
                    _swingHigh = High[0];
                    _swingHighBar = CurrentBar;
                }
            }

            canTradeLong = (_owTrend == 1);
            canTradeShort = (_owTrend == -1);
        }

        /// <summary>
        /// Moves a fifth of the gap per call. From 50 toward 100 the values are 60, then 68, then
        /// 74.4.
        /// </summary>
        private double AnimateTowards(double current, double target, double rate = .2)
        {
            return current + (target - current) * rate;
        }

        /// <summary>
        /// Hub wording thresholds: speed and strength below 1.5 read low, below 3.0 middle, and
        /// above that high.
        /// </summary>
        private string DescribeSpeed(double val) => val < 1.5 ? "SLOW" : (val < 3.0 ? "MODERATE" : "FAST");
        private string DescribePrintStrength(double val) => val < 1.5 ? "WEAK" : (val < 3.0 ? "NORMAL" : "STRONG");

        private string GetHeatScoreExplanation(double score)
        {
            if (score < 30) return "Low activity – quiet market";
            if (score < 60) return "Normal pace – stable market";
            if (score < 85) return "High momentum – faster moves";
            return "Extreme volatility – caution";
        }

        /// <summary>
        /// Queues the settings panel once, then, when the hub is shown, draws the text hub, the
        /// bias gauge and the optional alignment gauges from the fields set by OnBarUpdate.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);

            // uiBuilt is set before queuing, so frames drawn while the build is pending do not
            // queue another; a failed build clears it so a later frame retries.
            if (!uiBuilt && ChartControl != null)
            {
                uiBuilt = true;

                ChartControl.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        BuildSettingsPanel();
                    }
                    catch
                    {
                        uiBuilt = false;
                    }
                });
            }

            if (!ShowHub || CurrentBar < 50)
                return;

            var (biasVal, _) = GetBias();

            string[] lines = {
                "📘  DrametroHedge",
                $"🕒 Session Outlook: {sessionOutlook}",
                $"📎 Market Speed: {DescribeSpeed(speed)}",
                $"💪 Market Strength: {DescribePrintStrength(printStrength)}",
                $"🏷\uFE0F Volatility: {volatility}",
                $"🔥 Heat: {GetHeatScoreExplanation(heatScore)}",
                $"🧭 Trend: {trend}",
                $"🔍 Pattern: {patternAnalysis} ({recoConfidence:F1})",
                $"🧠 Outlook: {finalOutlook}"
            };

            // Width is estimated at 0.6 px per character per font pixel and capped at 520. At
            // FontSize 12, lines are 20 px high, a 40-character line gives 328 px, and nine lines
            // give 189.6 px of height.
            float lineH = FontSize + 8f;
            float left = 20f;
            int maxLen = lines.Max(l => l.Length);
            float charPx = FontSize * 0.6f;
            float w = Math.Min(520f, maxLen * charPx + 40f);
            float h = lines.Length * lineH + FontSize * 0.8f;

            float x0 = ChartPanel.X + left;
            // The hub's bottom sits 90 px above the panel bottom and is raised further by one line
            // height per offset row.
            float y0 = ChartPanel.Y + ChartPanel.H - h - 90 - (VerticalOffsetRows * lineH);

            SharpDX.Color4 bg;
            if (trend == "STRONG UPTREND" || trend == "UPTREND")
                bg = new SharpDX.Color4(0.0f, 0.45f, 0.0f, 1.0f);
            else if (trend == "STRONG DOWNTREND" || trend == "DOWNTREND")
                bg = new SharpDX.Color4(0.6f, 0.0f, 0.0f, 1.0f);
            else
                bg = new SharpDX.Color4(0.25f, 0.25f, 0.25f, 1.0f);

            // Brushes are created per frame against the current RenderTarget and disposed at the
            // end of OnRender.
            textBrush?.Dispose(); bgBrush?.Dispose(); borderBrush?.Dispose();
            textBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(1, 1, 1, 1));
            bgBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, bg);
            borderBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(1, 1, 1, 1));

            var rect = new SharpDX.RectangleF(x0 - 10, y0 - 10, w, h);

            RenderTarget.AntialiasMode = SharpDX.Direct2D1.AntialiasMode.PerPrimitive;
            RenderTarget.TextAntialiasMode = SharpDX.Direct2D1.TextAntialiasMode.Aliased;
            RenderTarget.Transform = SharpDX.Matrix3x2.Identity;

            RenderTarget.FillRectangle(rect, bgBrush);
            RenderTarget.DrawRectangle(rect, borderBrush, 1f);

            // One text format per font size serves every layout of the frame and is disposed when
            // OnRender returns.
            using var textFormat = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", FontSize);
            for (int j = 0; j < lines.Length; j++)
            {
                using (var layout = new SharpDX.DirectWrite.TextLayout(
                    NinjaTrader.Core.Globals.DirectWriteFactory,
                    lines[j],
                    textFormat,
                    w, lineH))
                {
                    RenderTarget.DrawTextLayout(
                        new SharpDX.Vector2(x0, y0 + j * lineH),
                        layout,
                        textBrush
                    );
                }
            }

            // Bias gauge: a 300 × 20 px gradient bar under the hub, from red at -100% to green at
            // +100%.
            float barWidth = 300f, barHeight = 20f;
            float x = x0 - 5f;
            float baseY = y0 + lines.Length * lineH + FontSize * 0.4f;

            // When the window is empty, the current volume stands in, which gives a pulse of about
            // 1.
            double avgVol;
            lock (volWindow)
                avgVol = volWindow.Count > 0 ? volWindow.Average() : Volume[0];
            // Current volume relative to the average, capped at 3.
            double volPulse = Math.Min(3.0, Volume[0] / (avgVol + 1e-6));

            // The glow pulses with the wall clock, about once per second, and only changes when
            // the chart redraws.
            float seconds = (float)DateTime.Now.TimeOfDay.TotalSeconds;
            float glowAlpha = (float)(0.5 + 0.5 * Math.Sin(seconds * 6.0));

            // Maximum glow opacity is 0.25 + 0.25 × pulse, capped at 0.6, so a pulse of 1 gives
            // 0.5 and any pulse from 1.4 up reaches the cap.
            float volGlowMax = (float)Math.Min(0.6, 0.25 + (0.25 * volPulse));
            using (var volGlowBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(1, 1, 1, volGlowMax * glowAlpha)))
            {
                float pad = (float)(4.0 * volPulse);
                RenderTarget.FillRectangle(new SharpDX.RectangleF(x - pad / 2f, baseY - pad / 2f, barWidth + pad, barHeight + pad), volGlowBrush);
            }

            float biasClamped = Math.Max(-1f, Math.Min(1f, (float)biasVal));

            SharpDX.Color4 red = new SharpDX.Color4(0.9f, 0f, 0f, 1f);
            SharpDX.Color4 yellow = new SharpDX.Color4(1f, 0.7f, 0f, 1f);
            SharpDX.Color4 green = new SharpDX.Color4(0f, 0.9f, 0f, 1f);

            var gradientStops = new SharpDX.Direct2D1.GradientStop[]
            {
                new SharpDX.Direct2D1.GradientStop { Color = red,    Position = 0.0f },
                new SharpDX.Direct2D1.GradientStop { Color = yellow, Position = 0.5f },
                new SharpDX.Direct2D1.GradientStop { Color = green,  Position = 1.0f }
            };

            using (var gradCollection = new SharpDX.Direct2D1.GradientStopCollection(RenderTarget, gradientStops))
            using (var biasGradient = new SharpDX.Direct2D1.LinearGradientBrush(
                    RenderTarget,
                    new SharpDX.Direct2D1.LinearGradientBrushProperties
                    {
                        StartPoint = new SharpDX.Vector2(x, baseY),
                        EndPoint = new SharpDX.Vector2(x + barWidth, baseY)
                    },
                    gradCollection))
            {
                RenderTarget.FillRectangle(new SharpDX.RectangleF(x, baseY, barWidth, barHeight), biasGradient);
            }

            float ticksTop = barHeight + 6f;
            float labelTopOffset = barHeight + 18f;

            using var tickFormat = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", FontSize - 2);
            // Nine ticks from -100% to +100% in 25% steps. The centre tick is thickest and the
            // edge ticks are thicker than the rest.
            for (int i = -4; i <= 4; i++)
            {
                float tickVal = i * 0.25f;
                // Maps -1…+1 onto the bar. A value of -0.5 lands at x + 75 and 0 at x + 150.
                float px = x + barWidth * ((tickVal + 1f) / 2f);
                bool isCenter = (i == 0);
                bool isEdge = (i == -4 || i == 4);
                float thickness = isCenter ? 3.5f : (isEdge ? 2.5f : 2f);

                using (var tickBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(1f, 1f, 1f, 1f)))
                {
                    RenderTarget.DrawLine(new SharpDX.Vector2(px, baseY - 3f), new SharpDX.Vector2(px, baseY + ticksTop), tickBrush, thickness);
                }

                float pctVal = tickVal * 100f;
                string labelStr = pctVal.ToString("0") + "%";

                using (var tickLayout = new SharpDX.DirectWrite.TextLayout(
                        NinjaTrader.Core.Globals.DirectWriteFactory,
                        labelStr,
                        tickFormat,
                        50f, 50f))
                {
                    RenderTarget.DrawTextLayout(
                        new SharpDX.Vector2(px - 14f, baseY + labelTopOffset),
                        tickLayout,
                        textBrush
                    );
                }
            }

            // The selector uses the same mapping, so a bias of 0.5 sits at x + 225.
            float selectorX = x + barWidth * ((biasClamped + 1f) / 2f);

            using (var lineBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(0, 0, 1, 1)))
            {
                RenderTarget.DrawLine(
                    new SharpDX.Vector2(selectorX, baseY - 2f),
                    new SharpDX.Vector2(selectorX, baseY + barHeight + 2f),
                    lineBrush, 6f);
            }

            using (var whiteOutline = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(1f, 1f, 1f, 0.25f)))
            {
                RenderTarget.DrawLine(
                    new SharpDX.Vector2(selectorX - 1.5f, baseY - 2f),
                    new SharpDX.Vector2(selectorX - 1.5f, baseY + barHeight + 2f),
                    whiteOutline, 1f);
                RenderTarget.DrawLine(
                    new SharpDX.Vector2(selectorX + 1.5f, baseY - 2f),
                    new SharpDX.Vector2(selectorX + 1.5f, baseY + barHeight + 2f),
                    whiteOutline, 1f);
            }

            using (var borderLineBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(1f, 1f, 1f, 1f)))
            {
                RenderTarget.DrawRectangle(new SharpDX.RectangleF(x, baseY, barWidth, barHeight), borderLineBrush, 1f);
            }

            if (ShowAlignmentGauges)
            {
                // Speed and strength add to both sides. Trend, volatility with trend, heat with
                // trend, recommendation, pattern and bias each add only to their own side.
                int bullSig = 0, bearSig = 0;

                if (speed >= 2.0) { bullSig++; bearSig++; }
                if (printStrength >= 2.5) { bullSig++; bearSig++; }
                if (volatility == "VOLATILE" && trend.Contains("UP")) bullSig++;
                if (volatility == "VOLATILE" && trend.Contains("DOWN")) bearSig++;
                if (heatScore >= 60)
                {
                    if (trend.Contains("UP")) bullSig++;
                    if (trend.Contains("DOWN")) bearSig++;
                }
                if (recommendation == "LONG") bullSig++;
                if (recommendation == "SHORT") bearSig++;
                if (trend.Contains("UP")) bullSig++;
                if (trend.Contains("DOWN")) bearSig++;
                if (patternAnalysis.ToUpperInvariant().Contains("BULLISH")) bullSig++;
                if (patternAnalysis.ToUpperInvariant().Contains("BEARISH")) bearSig++;
                if (biasVal >= MinTapeBias) bullSig++;
                if (biasVal <= -MinTapeBias) bearSig++;

                double activityMul = 1.0;
                if (activityScore >= 7.5) activityMul = 1.25;
                else if (activityScore >= 5.0) activityMul = 1.10;
                else if (activityScore <= 3.0) activityMul = 0.9;

                // Example: 6 signals with activity 8 give 7.5, which Math.Round takes to the even
                // 8; 5 signals with activity 5 give 5.5, which becomes 6.
                bullSig = (int)Math.Round(bullSig * activityMul);
                bearSig = (int)Math.Round(bearSig * activityMul);

                // Each signal is worth 10%, capped at 100.
                int bullPct = Math.Min(100, bullSig * 10);
                int bearPct = Math.Min(100, bearSig * 10);

                // The bars move toward their targets a fifth of the gap per frame rather than
                // jumping.
                lastBullPercent = AnimateTowards(lastBullPercent, bullPct);
                lastBearPercent = AnimateTowards(lastBearPercent, bearPct);

                SharpDX.Color bullConf = (lastBullPercent >= 70) ? SharpDX.Color.DarkGreen :
                                           (lastBullPercent >= 40) ? SharpDX.Color.Blue : SharpDX.Color.DeepSkyBlue;
                SharpDX.Color bearConf = (lastBearPercent >= 70) ? SharpDX.Color.DarkRed :
                                           (lastBearPercent >= 40) ? SharpDX.Color.Orange : SharpDX.Color.DeepPink;

                float confBarWidth = 200f;
                float confBarHeight = 18f;
                float confSpacing = 8f;
                float confX = x0;
                // The bear bar sits 66 px above the hub text origin, with the bull bar 26 px below
                // it, both clear of the hub box, which starts 10 px above the origin.
                float confYBear = y0 - (confBarHeight + confSpacing + 40);
                float confYBull = confYBear + confBarHeight + confSpacing;

                var trackBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, SharpDX.Color.DimGray);
                var labelBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, SharpDX.Color.LightSteelBlue);

                var bullFill = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, bullConf);
                var bearFill = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, bearConf);

                RenderTarget.FillRectangle(new SharpDX.RectangleF(confX, confYBear, confBarWidth, confBarHeight), trackBrush);
                // The fill width follows the animated percentage, so 45% fills 90 px of the 200 px
                // track.
                RenderTarget.FillRectangle(new SharpDX.RectangleF(confX, confYBear, confBarWidth * (float)lastBearPercent / 100f, confBarHeight), bearFill);

                using (var lbl = new SharpDX.DirectWrite.TextLayout(
                    NinjaTrader.Core.Globals.DirectWriteFactory,
                    "🐻 Bears",
                    textFormat,
                    confBarWidth, FontSize + 2))
                {
                    float textY = confYBear + (confBarHeight - FontSize) / 2f;
                    RenderTarget.DrawTextLayout(new SharpDX.Vector2(confX + 4f, textY), lbl, labelBrush);
                }

                RenderTarget.FillRectangle(new SharpDX.RectangleF(confX, confYBull, confBarWidth, confBarHeight), trackBrush);
                RenderTarget.FillRectangle(new SharpDX.RectangleF(confX, confYBull, confBarWidth * (float)lastBullPercent / 100f, confBarHeight), bullFill);

                using (var lbl = new SharpDX.DirectWrite.TextLayout(
                    NinjaTrader.Core.Globals.DirectWriteFactory,
                    "🐂 Bulls",
                    textFormat,
                    confBarWidth, FontSize + 2))
                {
                    float textY = confYBull + (confBarHeight - FontSize) / 2f;
                    RenderTarget.DrawTextLayout(new SharpDX.Vector2(confX + 4f, textY), lbl, labelBrush);
                }

                trackBrush.Dispose(); labelBrush.Dispose(); bullFill.Dispose(); bearFill.Dispose();

                string flowAlert = "";
                // Compares the animated percentages, so 80 against 45 with a threshold of 30 shows
                // buyers dominating.
                if (lastBullPercent >= lastBearPercent + FlowImbalanceThreshold)
                    flowAlert = "📈 BUYERS DOMINATING";
                else if (lastBearPercent >= lastBullPercent + FlowImbalanceThreshold)
                    flowAlert = "📉 SELLERS DOMINATING";

                if (!string.IsNullOrEmpty(flowAlert))
                {
                    float alertX = ChartPanel.X + ChartPanel.W - 240;
                    float alertY = ChartPanel.Y + ChartPanel.H - 40;
                    var bgAlert = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(0f, 0f, 0f, 0.65f));
                    var txtAlert = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, SharpDX.Color.Yellow);
                    var rectAlert = new SharpDX.RectangleF(alertX - 10, alertY - 5, 220, 30);
                    RenderTarget.FillRectangle(rectAlert, bgAlert);

                    using (var format = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", FontSize + 2))
                    using (var layout = new SharpDX.DirectWrite.TextLayout(
                        NinjaTrader.Core.Globals.DirectWriteFactory,
                        flowAlert,
                        format,
                        220, 30))
                    {
                        RenderTarget.DrawTextLayout(new SharpDX.Vector2(alertX, alertY), layout, txtAlert);
                    }

                    bgAlert.Dispose(); txtAlert.Dispose();
                }
            }

            // Ends the frame with the shared brushes disposed and nulled, so Terminated finds
            // nothing left to release.
            textBrush.Dispose();
            bgBrush.Dispose();
            borderBrush.Dispose();
            textBrush = bgBrush = borderBrush = null;
        }

        /// <summary>
        /// The exported series are hidden from the property grid and from XML serialization.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Series<int> SignalDir => signalDirSeries;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> EntryScore => entryScoreSeries;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> ZoneStrength => zoneStrengthSeries;

        [Browsable(false)]
        [XmlIgnore]
        public Series<int> ZoneType => zoneTypeSeries;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> BiasSmoothed => biasSeries;

        public override string DisplayName => Name;

        /// <summary>
        /// Runs on the chart's dispatcher. It places a toggle button and a collapsed panel in the
        /// chart's parent Grid, one section per settings group, with each control writing straight
        /// into its property.
        /// </summary>
        private void BuildSettingsPanel()
        {
            // A panel that already exists ends the build, so a retry after a later frame does not
            // add a second one.
            if (ChartControl == null || settingsPanel != null) return;

            var chart = ChartControl;
            if (chart == null) return;

            // The controls can be hosted only when the chart sits directly in a Grid; otherwise
            // nothing is added.
            if (!(chart.Parent is System.Windows.Controls.Grid chartContainer))
                return;

            // The button and its click handler are created only once, even when the build is
            // retried.
            if (toggleButton == null)
            {
                toggleButton = new Button
                {
                    Content = "⚙ DrametroHedge",
                    FontSize = 12,
                    Padding = new Thickness(8, 3, 8, 3),
                    Background = new SolidColorBrush(Color.FromRgb(20, 20, 40)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0, 180, 255)),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 180, 0)
                };

                toggleButton.Click += (s, e) =>
                {
                    if (settingsPanel != null)
                        settingsPanel.Visibility = (settingsPanel.Visibility == Visibility.Visible)
                            ? Visibility.Collapsed
                            : Visibility.Visible;
                };
            }

            // The button is removed before being added so that it appears in the Grid exactly
            // once.
            if (chartContainer.Children.Contains(toggleButton))
                chartContainer.Children.Remove(toggleButton);

            chartContainer.Children.Add(toggleButton);

            // The panel starts collapsed, and the toggle button shows or hides it.
            settingsPanel = new Border
            {
                Width = 330,
                Background = new SolidColorBrush(Color.FromArgb(220, 10, 10, 18)),
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0, 180, 255)),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 30, 10, 0),
                Visibility = Visibility.Collapsed,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0, 0, 0),
                    BlurRadius = 12,
                    ShadowDepth = 3,
                    Opacity = 0.6
                }
            };

            var mainStack = new StackPanel { Orientation = Orientation.Vertical };
            settingsPanel.Child = mainStack;

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text = "DrametroHedge",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(200, 240, 255))
            };
            Grid.SetColumn(titleText, 0);
            header.Children.Add(titleText);

            var liveText = new TextBlock
            {
                Text = "LIVE CONTROL",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 150)),
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(liveText, 1);
            header.Children.Add(liveText);

            mainStack.Children.Add(header);
            mainStack.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 8), Background = new SolidColorBrush(Color.FromRgb(40, 80, 110)), Height = 1 });

            StackPanel sigStack;
            var sigGroup = CreateSection("Signals / Score Engine", out sigStack);

            var rowMode = CreateLabeledRow("Trading Mode");
            modeCombo = new ComboBox
            {
                ItemsSource = Enum.GetNames(typeof(DrametroHedgeTradingMode)),
                SelectedIndex = (int)Mode,
                Margin = new Thickness(4, 0, 0, 0),
                MinWidth = 120
            };
            // The selected index is cast straight to the enum, so list position and enum value
            // must coincide.
            modeCombo.SelectionChanged += (s, e) => { if (modeCombo.SelectedIndex >= 0) Mode = (DrametroHedgeTradingMode)modeCombo.SelectedIndex; };
            ((StackPanel)rowMode.Children[1]).Children.Add(modeCombo);
            sigStack.Children.Add(rowMode);

            var rowScore = CreateLabeledRow("Min Score");
            // Snaps to steps of 5 across 0–100 and writes the rounded integer to MinSignalScore.
            minScoreSlider = new Slider { Minimum = 0, Maximum = 100, Value = MinSignalScore, TickFrequency = 5, IsSnapToTickEnabled = true, Width = 160 };
            minScoreValueText = new TextBlock { Text = MinSignalScore.ToString(), Foreground = Brushes.LightGray, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            minScoreSlider.ValueChanged += (s, e) =>
            {
                var v = (int)Math.Round(e.NewValue);
                MinSignalScore = v;
                if (minScoreValueText != null) minScoreValueText.Text = v.ToString();
            };
            ((StackPanel)rowScore.Children[1]).Children.Add(minScoreSlider);
            ((StackPanel)rowScore.Children[1]).Children.Add(minScoreValueText);
            sigStack.Children.Add(rowScore);

            var rowCooldown = CreateLabeledRow("Cooldown Bars");
            cooldownSlider = new Slider { Minimum = 0, Maximum = 15, Value = CooldownBars, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 160 };
            cooldownSlider.ValueChanged += (s, e) => CooldownBars = (int)Math.Round(e.NewValue);
            ((StackPanel)rowCooldown.Children[1]).Children.Add(cooldownSlider);
            sigStack.Children.Add(rowCooldown);

            var rowSession = CreateLabeledRow("Use Session Filter");
            sessionFilterCheck = new CheckBox { IsChecked = UseSessionFilter, VerticalAlignment = VerticalAlignment.Center };
            // Uses Click, so only user clicks update the property.
            sessionFilterCheck.Click += (s, e) => UseSessionFilter = sessionFilterCheck.IsChecked == true;
            ((StackPanel)rowSession.Children[1]).Children.Add(sessionFilterCheck);
            sigStack.Children.Add(rowSession);

            var rowBias = CreateLabeledRow("Min Tape Bias");
            // Not snapped; values are rounded to three decimals before being stored and shown with
            // two.
            tapeBiasSlider = new Slider { Minimum = 0.00, Maximum = 0.30, Value = MinTapeBias, TickFrequency = 0.01, IsSnapToTickEnabled = false, Width = 160 };
            tapeBiasValueText = new TextBlock { Text = MinTapeBias.ToString("0.00"), Foreground = Brushes.LightGray, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            tapeBiasSlider.ValueChanged += (s, e) =>
            {
                double v = Math.Round(e.NewValue, 3);
                MinTapeBias = v;
                if (tapeBiasValueText != null) tapeBiasValueText.Text = v.ToString("0.00");
            };
            ((StackPanel)rowBias.Children[1]).Children.Add(tapeBiasSlider);
            ((StackPanel)rowBias.Children[1]).Children.Add(tapeBiasValueText);
            sigStack.Children.Add(rowBias);

            var rowAlerts = CreateLabeledRow("Enable Alerts");
            alertsCheck = new CheckBox { IsChecked = EnableAlerts, VerticalAlignment = VerticalAlignment.Center };
            alertsCheck.Click += (s, e) => EnableAlerts = alertsCheck.IsChecked == true;
            ((StackPanel)rowAlerts.Children[1]).Children.Add(alertsCheck);
            sigStack.Children.Add(rowAlerts);

            mainStack.Children.Add(sigGroup);

            StackPanel zoneStack;
            var zoneGroup = CreateSection("Zones / Flow Edge", out zoneStack);

            var rowZones = CreateLabeledRow("Use Zones (auto)");
            zonesCheck = new CheckBox { IsChecked = UseZones, VerticalAlignment = VerticalAlignment.Center };
            zonesCheck.Click += (s, e) => UseZones = zonesCheck.IsChecked == true;
            ((StackPanel)rowZones.Children[1]).Children.Add(zonesCheck);
            zoneStack.Children.Add(rowZones);

            var rowFlow = CreateLabeledRow("Flow Imbalance %");
            // The slider covers 0–80 in steps of 5.
            flowImbSlider = new Slider { Minimum = 0, Maximum = 80, Value = FlowImbalanceThreshold, TickFrequency = 5, IsSnapToTickEnabled = true, Width = 160 };
            flowImbValueText = new TextBlock { Text = FlowImbalanceThreshold.ToString() + "%", Foreground = Brushes.LightGray, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            flowImbSlider.ValueChanged += (s, e) =>
            {
                int v = (int)Math.Round(e.NewValue);
                FlowImbalanceThreshold = v;
                if (flowImbValueText != null) flowImbValueText.Text = v.ToString() + "%";
            };
            ((StackPanel)rowFlow.Children[1]).Children.Add(flowImbSlider);
            ((StackPanel)rowFlow.Children[1]).Children.Add(flowImbValueText);
            zoneStack.Children.Add(rowFlow);

            mainStack.Children.Add(zoneGroup);

            StackPanel tapeStack;
            var tapeGroup = CreateSection("Tape / Order Flow", out tapeStack);

            var rowQty = CreateLabeledRow("Min Print Qty");
            // Sets the print-size cutoff that OnMarketData applies to later prints.
            tapeQtySlider = new Slider { Minimum = 1, Maximum = 100, Value = TapeMinPrintQty, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 160 };
            tapeQtySlider.ValueChanged += (s, e) => TapeMinPrintQty = (int)Math.Round(e.NewValue);
            ((StackPanel)rowQty.Children[1]).Children.Add(tapeQtySlider);
            tapeStack.Children.Add(rowQty);

            var rowWin = CreateLabeledRow("Window (sec)");
            // The window applies to prints trimmed after the change, since trimming happens when a
            // print arrives.
            tapeWindowSlider = new Slider { Minimum = 2, Maximum = 60, Value = TapeWindowSeconds, TickFrequency = 2, IsSnapToTickEnabled = true, Width = 160 };
            tapeWindowSlider.ValueChanged += (s, e) => TapeWindowSeconds = (int)Math.Round(e.NewValue);
            ((StackPanel)rowWin.Children[1]).Children.Add(tapeWindowSlider);
            tapeStack.Children.Add(rowWin);

            mainStack.Children.Add(tapeGroup);

            StackPanel owStack;
            var owGroup = CreateSection("Trend Engine", out owStack);

            var rowAutoOW = CreateLabeledRow("Auto Tune");
            autoOwCheck = new CheckBox { IsChecked = UseAutoOW, VerticalAlignment = VerticalAlignment.Center };
            autoOwCheck.Click += (s, e) => UseAutoOW = autoOwCheck.IsChecked == true;
            ((StackPanel)rowAutoOW.Children[1]).Children.Add(autoOwCheck);
            owStack.Children.Add(rowAutoOW);

            var rowCush = CreateLabeledRow("Breakout Cushion (ticks)");
            // The manual sliders stay active while auto-tuning is on, but their values are used
            // only once auto-tuning is off.
            breakoutCushionSlider = new Slider { Minimum = 0, Maximum = 20, Value = ManualBreakoutCushionTicks, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 160 };
            breakoutCushionSlider.ValueChanged += (s, e) => ManualBreakoutCushionTicks = (int)Math.Round(e.NewValue);
            ((StackPanel)rowCush.Children[1]).Children.Add(breakoutCushionSlider);
            owStack.Children.Add(rowCush);

            var rowHold = CreateLabeledRow("Hold Bars After Breakout");
            holdBarsSlider = new Slider { Minimum = 1, Maximum = 10, Value = ManualHoldBarsAfterBreakout, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 160 };
            holdBarsSlider.ValueChanged += (s, e) => ManualHoldBarsAfterBreakout = (int)Math.Round(e.NewValue);
            ((StackPanel)rowHold.Children[1]).Children.Add(holdBarsSlider);
            owStack.Children.Add(rowHold);

            var rowCD = CreateLabeledRow("Cooldown After Flip");
            cooldownFlipSlider = new Slider { Minimum = 0, Maximum = 10, Value = ManualCooldownBarsAfterFlip, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 160 };
            cooldownFlipSlider.ValueChanged += (s, e) => ManualCooldownBarsAfterFlip = (int)Math.Round(e.NewValue);
            ((StackPanel)rowCD.Children[1]).Children.Add(cooldownFlipSlider);
            owStack.Children.Add(rowCD);

            mainStack.Children.Add(owGroup);

            StackPanel visStack;
            var visGroup = CreateSection("Visuals / HUD", out visStack);

            var rowHub = CreateLabeledRow("Show HUB");
            hubCheck = new CheckBox { IsChecked = ShowHub, VerticalAlignment = VerticalAlignment.Center };
            hubCheck.Click += (s, e) => ShowHub = hubCheck.IsChecked == true;
            ((StackPanel)rowHub.Children[1]).Children.Add(hubCheck);
            visStack.Children.Add(rowHub);

            var rowGauges = CreateLabeledRow("Show Alignment Gauges");
            gaugesCheck = new CheckBox { IsChecked = ShowAlignmentGauges, VerticalAlignment = VerticalAlignment.Center };
            gaugesCheck.Click += (s, e) => ShowAlignmentGauges = gaugesCheck.IsChecked == true;
            ((StackPanel)rowGauges.Children[1]).Children.Add(gaugesCheck);
            visStack.Children.Add(rowGauges);

            mainStack.Children.Add(visGroup);

            // The panel is added after the toggle button, so it is drawn above the button where
            // they overlap.
            chartContainer.Children.Add(settingsPanel);
        }

        /// <summary>
        /// Returns a titled GroupBox and passes out the vertical stack inside it that callers fill
        /// with rows.
        /// </summary>
        private GroupBox CreateSection(string title, out StackPanel contentStack)
        {
            var header = new TextBlock
            {
                Text = title,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(190, 220, 255))
            };

            var group = new GroupBox
            {
                Header = header,
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(6),
                BorderThickness = new Thickness(0.6),
                BorderBrush = new SolidColorBrush(Color.FromRgb(50, 90, 130)),
                Background = new SolidColorBrush(Color.FromArgb(80, 8, 14, 25))
            };

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            group.Content = stack;
            contentStack = stack;

            return group;
        }

        /// <summary>
        /// Builds a two-column row: the label on the left and a right-aligned horizontal StackPanel
        /// as Children[1], which callers cast and fill, so the child order must stay as it is.
        /// </summary>
        private Grid CreateLabeledRow(string label)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });

            var lbl = new TextBlock
            {
                Text = label,
                Foreground = Brushes.Gainsboro,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(lbl, 0);
            row.Children.Add(lbl);

            var inner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(inner, 1);
            row.Children.Add(inner);

            return row;
        }
    }
}
