// Plain stand-in for the NinjaTrader 8 host: the Core names the indicator uses.
namespace NinjaTrader.Core
{
    public static class Globals
    {
        /// <summary>
        /// The DirectWrite factory that chart text is laid out with. It is made on first use,
        /// which needs DirectWrite, so only on Windows.
        /// </summary>
        public static readonly SharpDX.DirectWrite.Factory DirectWriteFactory = new SharpDX.DirectWrite.Factory();
    }
}

namespace NinjaTrader.Core.FloatingPoint
{
    /// <summary>
    /// Holds the namespace that the indicator imports; it calls nothing from it.
    /// </summary>
    public static class FloatingPointExtensions
    {
    }
}
