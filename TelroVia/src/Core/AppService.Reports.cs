/*
 * Provides the account token and send calls that the report queues use to deliver problem, match
 * and search batches, and wakes the match and search queues together. Tokens are read under
 * _acctLock and are null when no account is set. It also holds the progress state of a
 * server-search run, the rename and launch result types, and a parser for DNS server and IP lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TelroVia.Core;

public sealed partial class AppService
{
    private Task SendProblems(IReadOnlyList<ProblemReport> batch, string token)
        => Api.ReportProblems(token, batch);

    private string? MatchReportToken()
    {
        lock (_acctLock) return _acct?.Token;
    }

    private Task<JsonNode?> SendMatches(JsonObject body, string token)
        => Api.ReportMatches(token, body);

    private string? SearchReportToken()
    {
        lock (_acctLock) return _acct?.Token;
    }

    private Task<JsonNode?> SendSearches(JsonObject body, string token)
        => Api.ReportSearches(token, body);

    private bool ShouldObserve() => Recorder.Live.Active;

    /// <summary>
    /// The argument is ignored, and both the match and search queues are woken on every call.
    /// </summary>
    private void WakeReporters(string _)
    {
        _matchReports.Wake();
        _searches.Wake();
    }

    /// <summary>
    /// Done, Total and Phase are volatile so that progress written by the search run can be read
    /// from another thread.
    /// </summary>
    private sealed class FindRun
    {
        public readonly CancellationTokenSource Cts = new();
        public readonly DateTime StartedAt = DateTime.UtcNow;
        public volatile int Done;
        public volatile int Total;
        public volatile string Phase = "ping";
        public string Net;
    }

    /// <summary>Result of renaming an account (first/last name).</summary>
    public sealed record NameResult(bool Sent, string? Error = null, string? Field = null);
    public sealed record NameChange(bool Saved, bool Closed = false, string? Error = null, string? Field = null);
}

public sealed record DnsIpList(IReadOnlyList<string> Servers, string? Current, IReadOnlyList<string> Ips, int Max)
{
    public static DnsIpList? Parse(JsonNode? r)
    {
        // Returns null unless the response is an object with an "ips" array; a missing "servers"
        // entry yields an empty server list instead.
        if (r is not JsonObject o || o["ips"] is not JsonArray ips) return null;
        List<string> srv = o["servers"] is JsonArray sa
            ? sa.Select(x => x?.ToString() ?? "").Where(AwgConfFormat.IsIPv4).ToList() : [];
        // An entry without "ip" becomes an empty string before the IPv4 filter, and entries that
        // fail the filter are dropped.
        List<string> ll = ips.Select(x => (JsonFile.Str(x, "ip") ?? ""))
            .Where(AwgConfFormat.IsIPv4).ToList();
        // A missing max gives 0; otherwise it is clamped at 0 and truncated, so 3.7 gives 3 and -2
        // gives 0.
        double? mx = JsonFile.Num(o, "max");
        return new DnsIpList(srv, JsonFile.Str(o, "current"), ll,
            mx is { } v ? (int)Math.Max(0, v) : 0);
    }
}
