// Plain stand-in for the NinjaTrader 8 host: the instrument a script runs on.
namespace NinjaTrader.Cbi
{
    public class Instrument
    {
        public MasterInstrument MasterInstrument { get; set; }
    }

    public class MasterInstrument
    {
        public double TickSize { get; set; }
        /// <summary>
        /// Currency value of a full point of price.
        /// </summary>
        public double PointValue { get; set; }
    }
}
