/*
 * This computer's traffic today and this month, counted from the network adapters' byte counters
 * (the tunnels' and virtual adapters' left out, as MultiLink leaves them) on each tick and kept
 * in Data/usage.json across runs.
 */
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed record UsageInfo(long Today, long Month, long MonthRx, long MonthTx);

public sealed class Usage
{
    static string File => Path.Combine(Paths.Data, "usage.json");
    readonly object _lock = new();
    string _day, _month;
    long _today, _rx, _tx;
    (long Rx, long Tx)? _last;

    public Usage()
    {
        var j = JsonFile.Read(File);
        _day = JsonFile.Str(j, "day") ?? "";
        _month = JsonFile.Str(j, "month") ?? "";
        _today = (long)(JsonFile.Num(j, "today") ?? 0);
        _rx = (long)(JsonFile.Num(j, "rx") ?? 0);
        _tx = (long)(JsonFile.Num(j, "tx") ?? 0);
    }

    public UsageInfo Info { get { lock (_lock) return new(_today, _rx + _tx, _rx, _tx); } }

    /// <summary>Adds what the adapters moved since the last tick; a new day or month starts its count at zero.</summary>
    public void Tick()
    {
        long rx = 0, tx = 0;
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                if (n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && !MultiLink.Virtual.IsMatch(n.Description) && !MultiLink.Virtual.IsMatch(n.Name))
                { var s = n.GetIPStatistics(); rx += s.BytesReceived; tx += s.BytesSent; }
        }
        catch (NetworkInformationException) { return; }
        lock (_lock)
        {
            var now = DateTime.Now;
            string day = now.ToString("yyyy-MM-dd"), month = now.ToString("yyyy-MM");
            if (month != _month) { _month = month; _rx = _tx = 0; }
            if (day != _day) { _day = day; _today = 0; }
            // Counters that went down (an adapter left or restarted) start a new base.
            if (_last is { } l && rx >= l.Rx && tx >= l.Tx)
            { _rx += rx - l.Rx; _tx += tx - l.Tx; _today += rx - l.Rx + tx - l.Tx; }
            _last = (rx, tx);
        }
    }

    public void Save()
    {
        lock (_lock)
            JsonFile.Write(File, new JsonObject { ["day"] = _day, ["month"] = _month, ["today"] = _today, ["rx"] = _rx, ["tx"] = _tx });
    }
}
