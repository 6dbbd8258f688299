/*
 * Holds one finished search's timing and counts. Found and Cancelled match the outcomes FromJson
 * accepts.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed record SearchResult(double Start, int Seconds, string Outcome, int StunRounds, int Sweeps)
{
    public const string Found = "found", Cancelled = "cancelled";
}
