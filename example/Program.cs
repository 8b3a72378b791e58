// Does NinjaTrader's part for the DrametroHedge indicator over a CSV file of historical bars
// followed by realtime quotes, prints and bars, on an ES future (tick 0.25, $50 a point).
// Rows: "time,open,high,low,close,volume" for a bar, "time,Bid|Ask|Last,price,volume" for market
// data. The first market data row starts the realtime part.
using System;
using System.Globalization;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: example <bars.csv>");
            return 2;
        }
        string[] rows = File.ReadAllLines(args[0]);

        DrametroHedge indicator;
        try
        {
            // Made by its constructor, as the host does; the constructor checks the vendor licence.
            indicator = new DrametroHedge();
        }
        catch (UnauthorizedAccessException refusal)
        {
            Console.Error.WriteLine(refusal.Message);
            return 1;
        }

        indicator.Instrument = new Instrument { MasterInstrument = new MasterInstrument { TickSize = 0.25, PointValue = 50 } };
        indicator.SetState(State.SetDefaults);
        indicator.SetState(State.DataLoaded);

        foreach (string row in rows)
        {
            string[] f = row.Split(',');
            DateTime time = DateTime.Parse(f[0], CultureInfo.InvariantCulture);
            if (Enum.TryParse(f[1], out MarketDataType type))
            {
                if (indicator.State != State.Realtime)
                    indicator.SetState(State.Realtime);
                indicator.AddMarketData(new MarketDataEventArgs
                {
                    MarketDataType = type,
                    Price = Number(f[2]),
                    Volume = long.Parse(f[3], CultureInfo.InvariantCulture),
                    Time = time
                });
                continue;
            }

            indicator.AddBar(Number(f[1]), Number(f[2]), Number(f[3]), Number(f[4]), Number(f[5]));
            if (indicator.SignalDir[0] != 0)
                Console.WriteLine($"{time:yyyy-MM-dd HH:mm} SignalDir {indicator.SignalDir[0]} EntryScore {indicator.EntryScore[0]} " +
                    $"ZoneStrength {indicator.ZoneStrength[0]:0.##} ZoneType {indicator.ZoneType[0]} BiasSmoothed {indicator.BiasSmoothed[0]:0.000}");
        }

        indicator.SetState(State.Terminated);
        foreach (var alert in indicator.RaisedAlerts)
            Console.WriteLine($"alert {alert.Id} {alert.Priority}: {alert.Message}");
        return 0;
    }

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
}
