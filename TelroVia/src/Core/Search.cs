/*
 * Turns per-window flow byte counts and results-dialog events into finished match searches, with a
 * second rule for flagging busy UDP flows. SearchFlows compares each STUN or sweep flow's byte
 * count with the previous window and reports whether either kind moved. That (Stun, Sweep) pair
 * has the shape of SearchWatch.Tick's inputs, which count rounds and sweeps and time out quiet
 * searches. MatchOpened, MatchKept and MatchClosed move a search through its pending state.
 * BusyFlows uses the same Begin, See per flow, End window cycle as SearchFlows and shares its
 * sweep-port test.
 */
using System;
using System.Collections.Generic;

namespace TelroVia.Core;

/// <summary>The pure rules for spotting a player searching for an online match
/// from STUN rounds, port sweeps and the results dialog, so they can be unit
/// tested without the network or the overlay.</summary>
public sealed class SearchWatch
{
   /// <summary>A gap of this long or longer after a round begins a new one.</summary>
   public const double RoundGap = 20;

   /// <summary>Two sweeps separated by at least this are counted apart.</summary>
   public const double SweepGap = 15;

   /// <summary>A search with no activity for this long, while the results
   /// dialog is closed, is cancelled.</summary>
   public const double QuietEnd = 45;

   /// <summary>A dialog closed without a match hands the search back to
   /// searching if it was active this recently.</summary>
   public const double StunRecent = 60;

   /// <summary>Searches shorter than this are not reported.</summary>
   public const int MinSeconds = 5;

   /// <summary>
   /// Idle means no search; Searching counts rounds and can time out; Pending means the dialog
   /// opened mid-search and waits for a keep or close.
   /// </summary>
   private enum Phase { Idle, Searching, Pending }

   private Phase _phase;
   private double _start;
   private double _matchAt;       // the results dialog opened at this instant
   /// <summary>
   /// Negative infinity makes "never" infinitely old in LastActivity; Reset leaves these times
   /// untouched.
   /// </summary>
   private double _lastStun = double.NegativeInfinity;
   private double _lastSweep = double.NegativeInfinity;
   private int _rounds;
   private int _sweeps;           // distinct sweeps in the run
   private bool _open;            // the results dialog is open
   private bool _openKept;        // a match taken while it was open — later ones cancel
   /// <summary>The results dialog was already open when this search's first
   /// round fired.</summary>
   private bool _openBefore;

   public bool Active  => _phase != Phase.Idle;
   public bool Pending => _phase == Phase.Pending;
   public double Start => _start;

   /// <summary>Rounds counted in the current search, or the one just ended
   /// while <see cref="Pending"/> or a <see cref="SearchResult"/> is out.</summary>
   public int StunRounds => _rounds;
   public int Sweeps => _sweeps;

   /// <summary>Feed one sample; returns the search that just ended, if any.</summary>
   /// <param name="sweep">A datagram arrived on a sweep port since the last call.</param>
   public SearchResult? Tick(double now, bool stun, bool sweep)
   {
      if (stun)
      {
         if (_phase == Phase.Idle)
         {
            // While a dialog whose match was already kept stays open, STUN traffic starts no
            // search, though _lastStun still advances.
            if (!_open || !_openKept)
            {
               _phase = Phase.Searching;
               _start = now;
               _rounds = 1;
               _sweeps = 0;
               _openBefore = _open;
            }
         }
         else if (now - _lastStun >= RoundGap) _rounds++;
         // Gaps are measured from the previous STUN sample, not the round's start: samples at 0, 5
         // and 30 give 1, 1, 2 rounds (30−5=25 ≥ 20), while STUN every 10 s stays one round.
         _lastStun = now;
      }

      if (sweep)
      {
         // Sweeps outside a search only move _lastSweep; the first sweep inside one always counts.
         if (_phase != Phase.Idle && (_sweeps == 0 || now - _lastSweep >= SweepGap)) _sweeps++;
         _lastSweep = now;
      }

      // Pending searches never time out here, and the duration stops at the last activity, not
      // now: start 100, last STUN 112, now 157 gives a 12-second cancel.
      if (_phase == Phase.Searching && !_open && now - LastActivity >= QuietEnd)
         return End("cancelled", LastActivity);

      return null;
   }

   /// <summary>The most recent thing the gathering did.</summary>
   private double LastActivity => Math.Max(_lastStun, _lastSweep >= _start ? _lastSweep : double.NegativeInfinity);

   /// <summary>The results dialog opened at this scene time.</summary>
   public void MatchOpened(double start)
   {
      _open = true;
      _openKept = false;
      _openBefore = false;
      // With no search running, or one already pending, opening only records the dialog state.
      if (_phase != Phase.Searching) return;
      _phase = Phase.Pending;
      // A found search's duration ends here, at the dialog's opening.
      _matchAt = start;
   }

   /// <summary>The match is kept; a search pending on the open dialog ends as found.</summary>
   public SearchResult? MatchKept()
   {
      if (!_open || _openKept) return null;   // only once per open dialog
      _openKept = true;
      // A dialog that was open before the search began is not credited to it.
      if (_openBefore) { _openBefore = false; Reset(); return null; }
      // Only a Pending search ends as found.
      return _phase != Phase.Pending ? null : End("found", _matchAt);
   }

   /// <summary>The results window closed. Without a kept match, a search that was
   /// active recently goes on searching; otherwise it is cancelled.</summary>
   public SearchResult? MatchClosed(double now, bool kept)
   {
      if (!_open) return null;

      // The match is credited before the flags below are cleared; a second keep on the same dialog
      // yields null.
      SearchResult? found = kept ? MatchKept() : null;

      _open = false;
      _openKept = false;
      _openBefore = false;
      if (kept || _phase != Phase.Pending) return found;

      // Within 60 s of the last activity the search returns to Searching, where the 45 s quiet
      // rule can still end it; older ones are cancelled, dated at that activity.
      if (now - LastActivity <= StunRecent)
      {
         _phase = Phase.Searching;
         return null;
      }

      return End("cancelled", LastActivity);
   }

   /// <summary>Forget the current search.</summary>
   public void Discard() => Reset();

   /// <summary>End the search; below <see cref="MinSeconds"/> nothing is reported.</summary>
   private SearchResult? End(string outcome, double endAt)
   {
      // Seconds are rounded: start 100 and end 104.4 give 4, below MinSeconds, so the state is
      // reset but null returned.
      SearchResult result = new(_start, (int)Math.Round(endAt - _start), outcome, _rounds, _sweeps);
      Reset();
      return result.Seconds >= MinSeconds ? result : null;
   }

   /// <summary>
   /// _start and the last-activity times survive; LastActivity ignores any sweep older than the
   /// next search's start.
   /// </summary>
   private void Reset()
   {
      _phase = Phase.Idle;
      _rounds = 0;
      _sweeps = 0;
   }
}

/// <summary>The pure rule for marking busy UDP flows: flows that grow by at
/// least <see cref="Bytes"/> per window for <see cref="Seconds"/> windows in a row.</summary>
public sealed class BusyFlows
{
   /// <summary>The growth per window that continues a flow's run.</summary>
   public const long Bytes = 500;
   public const int Seconds = 3;

   /// <summary>The growth in one window that keeps a flow.</summary>
   public const long KeepBytes = 150;

   /// <summary>UDP flows outside the sweep ports and the DNS, NTP and HTTPS ports.</summary>
   public static bool Counts(string network, int port) =>
      network == "udp" && !SearchFlows.IsSweep(port)
         && port is not (53 or 123 or 443);

   /// <summary>
   /// _last holds the previous window's total and run per flow id, _now this window's; swapping at
   /// End drops flows not seen this window.
   /// </summary>
   private Dictionary<string, (long Total, int Run)> _last = new();
   private Dictionary<string, (long Total, int Run)> _now = new();

   /// <summary>
   /// Each window is Begin, then See for every flow, then End.
   /// </summary>
   public void Begin() => _now.Clear();

   /// <param name="mark">The flow grew by at least <see cref="Bytes"/> in each of
   /// the last <see cref="Seconds"/> windows.</param>
   /// <param name="keep">The flow grew by at least <see cref="KeepBytes"/> in
   /// this window.</param>
   public (bool Mark, bool Keep) See(string id, string network, int port, long total)
   {
      if (!Counts(network, port)) return (false, false);

      static long Add((long Total, int Run) last, long total) =>
         total - last.Total;

      // A flow missing from the last window gets delta 0 and run 0, so _last[id] is only read when
      // it exists; a shrinking total also resets the run.
      long delta = _last.TryGetValue(id, out (long Total, int Run) last) ? Add(last, total) : 0;
      int run = delta >= Bytes ? _last[id].Run + 1 : 0;
      _now[id] = (total, run);
      // Totals 0, 600, 1200, 1800 give runs 0, 1, 2, 3, marking the flow in the fourth window;
      // Keep is judged on this window's growth alone.
      return (run >= Seconds, delta >= KeepBytes);
   }

   public void End()
   {
      (_last, _now) = (_now, _last);
   }
}

/// <summary>The pure rules for telling, window by window, whether any STUN or
/// sweep flow carried new bytes, so they can be unit tested without Sockets.</summary>
public sealed class SearchFlows
{
   /// <summary>
   /// Previous and current byte counts per flow id, swapped at End so only flows seen this window
   /// remain.
   /// </summary>
   private Dictionary<string, long> _last = new();
   private Dictionary<string, long> _now = new();
   private bool _stun, _sweep;

   /// <summary>The sweep ports.</summary>
   public static bool IsSweep(int port) =>
      port == 5521 || port == 10000;

   /// <summary>The STUN ports (3478 and 3479).</summary>
   public static bool IsStun(int port) => port is 3478 or 3479;

   public void Begin()
   {
      _now.Clear();
      _stun = _sweep = false;
   }

   /// <summary>A flow's byte count for this window; a STUN or sweep flow whose
   /// count changed since the last window marks it.</summary>
   public void See(string id, int port, long bytes)
   {
      bool stun = IsStun(port);
      if (!stun && !IsSweep(port)) return;

      _now[id] = bytes;
      // An unchanged count raises nothing, but a flow absent last window raises its flag at once,
      // so after Reset every STUN or sweep flow flags in the first window.
      if (_last.TryGetValue(id, out long previous) && previous == bytes) return;

      if (stun) { _stun = true; return; }
      _sweep = true;
   }

   public (bool Stun, bool Sweep) End()
   {
      (_last, _now) = (_now, _last);
      // The flags stay set until the next Begin.
      return (_stun, _sweep);
   }

   /// <summary>Forget the last snapshot.</summary>
   public void Reset()
   {
      _last.Clear();
      _now.Clear();
      _stun = _sweep = false;
   }
}



/// <summary>A device on the network: its address, MAC, host name and kind.</summary>
public sealed record SharedDevice(string Address, string Mac, string Host, string Kind)
{
    /// <summary>The entry is this computer.</summary>
    public bool Self { get; init; }
}
