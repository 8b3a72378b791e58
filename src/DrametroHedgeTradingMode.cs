namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Trading mode of DrametroHedge. The settings panel lists these names in declaration order
    /// and maps the combo's index to the value, so the order matters.
    /// </summary>
    public enum DrametroHedgeTradingMode
    {
        Standard,
        Conservative,
        Aggressive
    }
}
