/*
 * Counts how many bytes each game process sends and receives, using a real-time ETW session on a
 * kernel network provider. Start opens the session and enables the provider, then runs
 * ProcessTrace on a background thread; that thread calls OnEvent for each event. OnEvent keeps
 * only events whose process id is in GamePids and adds their byte counts into FlowMap, keyed by
 * local address, protocol and port. Flows prunes FlowMap and returns recent entries, so it only
 * has data after Start has succeeded. Lock serialises Start and Stop, and FlowMap is locked on its
 * own because the ETW thread writes it.
 */
using System.Runtime.InteropServices;

namespace TelroVia.Core;

/// <summary>
/// شمارش ترافیک شبکه پردازه‌های بازی از راه رویدادهای ETW.
/// </summary>
public static class EtwNet
{
    /// <summary>
    /// Provider enabled on the session in Start; its events are the ones decoded in OnEvent.
    /// </summary>
    private static readonly Guid KernelNetwork = new("7dd42a49-5329-4832-8dfd-43d979153a88");
    /// <summary>
    /// Must match across StartTraceW, ControlTraceW and OpenTraceW, because the session is stopped
    /// and opened by this name.
    /// </summary>
    private const string SessionName = "TelroVia-Net";
    /// <summary>
    /// Written as the logger-name offset in Props, inside the 2168-byte buffer.
    /// </summary>
    private const int PropsSize = 120;
    private const int LogfileSize = 448;

    /// <summary>
    /// Set to 0 by StopSession. In _trace, 0 means no trace and ulong.MaxValue means OpenTraceW
    /// failed; Stop closes neither.
    /// </summary>
    private static ulong _session;
    private static ulong _trace;
    /// <summary>
    /// Unmanaged copy of SessionName handed to OpenTraceW; it is freed only in Stop.
    /// </summary>
    private static nint _loggerName;
    private static Thread? _thread;

    private static readonly object Lock = new();
    /// <summary>
    /// The setter swaps in a whole new array, so OnEvent on the ETW thread always reads a complete
    /// snapshot without taking a lock.
    /// </summary>
    private static volatile int[] _pids = [];
    public static bool Running { get; private set; }

    public static IEnumerable<int> GamePids
    {
        set => _pids = value.ToArray();
    }

    // (نشانی، پروتکل، گوشدر) ← (جمع بایت، مهر زمانی)
    private static readonly Dictionary<(string, string, int), (long, double)> FlowMap = new();

    /// <summary>
    /// The static field keeps the delegate reachable, so the function pointer given to native code
    /// in Start is not garbage-collected.
    /// </summary>
    private static readonly EventRecordCallback Callback = OnEvent;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void EventRecordCallback(nint record);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint StartTraceW(out ulong handle, string name, nint properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ControlTraceW(ulong handle, string name, nint properties, uint code);

    [DllImport("advapi32.dll")]
    private static extern uint EnableTraceEx2(ulong handle, in Guid provider, uint control,
        byte level, ulong matchAny, ulong matchAll, uint timeout, nint parameters);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern ulong OpenTraceW(nint logfile);

    [DllImport("advapi32.dll")]
    private static extern uint ProcessTrace(ulong[] handles, uint count, nint start, nint end);

    [DllImport("advapi32.dll")]
    private static extern uint CloseTrace(ulong handle);

    /// <summary>
    /// Returns true at once if already running, and false in a 32-bit process, where the 8-byte
    /// pointer writes below would not apply.
    /// </summary>
    public static bool Start(Action<string> log)
    {
        lock (Lock)
        {
            if (Running) return true;
            if (nint.Size != 8) return false;

            // Clears handles and stops any session still registered under SessionName before a new
            // one is started.
            Stop();
            var props = Props();
            try
            {
                uint error = StartTraceW(out _session, SessionName, props);
                if (error != 0) { log($"ETW: StartTrace خطای {error}"); return false; }
                error = EnableTraceEx2(_session, KernelNetwork, 1 /*EVENT_CONTROL*/,
                    5 /*VERBOSE*/, 0, 0, 0, 0);
                // The session is stopped on enable failure so it is not left running without a
                // consumer.
                if (error != 0) { log($"ETW: EnableTrace خطای {error}"); StopSession(); return false; }
            }
            finally { Marshal.FreeHGlobal(props); }

            // Freed right after OpenTraceW, while _loggerName stays allocated until Stop.
            var logfile = Marshal.AllocHGlobal(LogfileSize);
            try
            {
                Zero(logfile, LogfileSize);
                _loggerName = Marshal.StringToHGlobalUni(SessionName);
                Marshal.WriteIntPtr(logfile, 8, _loggerName);
                Marshal.WriteInt32(logfile, /*offset*/ 28, 0x10000100);
                Marshal.WriteIntPtr(logfile, 424, Marshal.GetFunctionPointerForDelegate(Callback));

                _trace = OpenTraceW(logfile);
            }
            finally { Marshal.FreeHGlobal(logfile); }

            // ulong.MaxValue is the invalid handle OpenTraceW returns on failure.
            if (_trace == ulong.MaxValue)
            {
                log($"ETW: OpenTrace خطای {Marshal.GetLastWin32Error()}");
                StopSession();
                return false;
            }

            // Copied to a local so the thread does not read _trace, which Stop later resets to 0.
            var handle = _trace;
            // ProcessTrace blocks and delivers events to OnEvent until the trace is closed. As a
            // background thread it does not keep the process alive.
            _thread = new Thread(() => ProcessTrace([handle], 1, 0, 0))
            {
                IsBackground = true,
                Name = "etw-net",
            };
            _thread.Start();
            // Drops byte totals from an earlier run so counts start fresh.
            lock (FlowMap) FlowMap.Clear();
            Running = true;
            return true;
        }
    }

    /// <summary>
    /// Safe to call when nothing is running, since zero handles are skipped. The order matters:
    /// stopping the session and closing the trace lets ProcessTrace return, then Join waits up to 3
    /// s before giving up on the thread.
    /// </summary>
    public static void Stop()
    {
        lock (Lock)
        {
            StopSession();
            if (_trace != 0 && _trace != ulong.MaxValue) CloseTrace(_trace);
            _trace = 0;
            _thread?.Join(3000);
            _thread = null;
            if (_loggerName != 0) Marshal.FreeHGlobal(_loggerName);
            _loggerName = 0;
            Running = false;
        }
    }

    /// <summary>(نشانی، پروتکل، گوشدر، جمع بایت، مهر زمانی) جریان‌هایی که در maxAge ثانیه اخیر دیده شده‌اند</summary>
    public static List<(string Host, string Proto, int Port, long Bytes, double At)> Flows(double maxAge)
    {
        // Entries idle for more than 120 s are removed whatever maxAge is. Example with now=1000
        // and maxAge=30: an entry stamped 950 stays in the map but is not returned, and one
        // stamped 870 is deleted.
        double now = Now();
        lock (FlowMap)
        {
            foreach (var key in FlowMap.Where(kv => now - kv.Value.Item2 > 120.0).Select(kv => kv.Key).ToList())
                FlowMap.Remove(key);
            return FlowMap.Where(kv => now - kv.Value.Item2 <= maxAge)
                .Select(kv => (kv.Key.Item1, kv.Key.Item2, kv.Key.Item3, kv.Value.Item1, kv.Value.Item2)).ToList();
        }
    }

    /// <summary>
    /// Unix time in seconds with millisecond fraction, the same clock OnEvent stamps.
    /// </summary>
    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    private static void StopSession()
    {
        var props = Props();
        try { ControlTraceW(0, SessionName, props, /*EVENT_TRACE_CONTROL_STOP*/ 1); }
        finally { Marshal.FreeHGlobal(props); }
        _session = 0;
    }

    /// <summary>
    /// Caller owns the returned buffer and must free it. Each call writes a fresh GUID.
    /// </summary>
    private static nint Props()
    {
        const int total = 2168;
        var props = Marshal.AllocHGlobal(total);
        Zero(props, total);
        Marshal.WriteInt32(props, 0, total); // BufferSize
        Marshal.Copy(Guid.NewGuid().ToByteArray(), 0, props + 24, 16);
        Marshal.WriteInt32(props, 40, /*ClientContext*/ 1);
        Marshal.WriteInt32(props, 44, 0x0002_0000); // Wnode.Flags: WNODE_FLAG_TRACED_GUID
        Marshal.WriteInt32(props, 48, /*BufferSize*/ 64);
        Marshal.WriteInt32(props, 64, /*EVENT_TRACE_REAL_TIME_MODE*/ 0x100); // LogFileMode
        Marshal.WriteInt32(props, 68, /*FlushTimer*/ 1);
        Marshal.WriteInt32(props, 116, PropsSize); // LoggerNameOffset
        return props;
    }

    /// <summary>
    /// Writes 4 bytes at a time, so size is expected to be a multiple of 4, as 2168 and 448 are.
    /// </summary>
    private static void Zero(nint p, int size)
    {
        for (int i = 0; i < size; i += 4) Marshal.WriteInt32(p, i, 0);
    }

    /// <summary>
    /// Runs on the ETW thread. The final catch swallows every exception so none propagates back
    /// into native code.
    /// </summary>
    private static void OnEvent(nint rec)
    {
        try
        {
            int id = (ushort)Marshal.ReadInt16(rec, 40);
            bool v6;
            bool udp;
            switch (id)
            {
                case 10 or 11: v6 = false; udp = false; break; // TCPv4
                case 26 or 27: v6 = true; udp = false; break;  // TCPv6
                case 42 or 43: v6 = false; udp = true; break;  // UDPv4
                case 58 or 59: v6 = true; udp = true; break;   // UDPv6
                default: return;
            }
            nint data = Marshal.ReadIntPtr(rec, 96);
            int length = (ushort)Marshal.ReadInt16(rec, 86);
            int addr = v6 ? 16 : 4;
            // Payload must hold pid and size (8 bytes), two addresses and two ports: 20 bytes for
            // IPv4 and 44 for IPv6.
            if (data == 0 || length < 8 + 2 * addr + 4) return;
            int pid = Marshal.ReadInt32(data, 0);
            if (Array.IndexOf(_pids, pid) < 0) return;

            int size = Marshal.ReadInt32(data, 4);
            // Both ports are read big-endian, right after the two addresses.
            int s1 = Port(data, 8 + 2 * addr);
            int s2 = Port(data, 8 + 2 * addr + 2);
            bool recvV2 = id is 10 or 26 or 42 or 58;
            // Chooses which endpoint names the flow. s1=5731 gives the first address and s1.
            // s1=443 with s2=5733 gives the second address and s2. With s1=443, s2=50000, id 10
            // picks the first endpoint and id 11 picks the second.
            bool fromMatch = InMatchRange(s1) || (!InMatchRange(s2) && recvV2);
            var local = new byte[addr];
            Marshal.Copy(data + (fromMatch ? 8 : 8 + addr), local, 0, addr);
            var key = (new System.Net.IPAddress(local).ToString(), udp ? "udp" : "tcp",
                       fromMatch ? s1 : s2);
            double now = Now();
            lock (FlowMap)
                FlowMap[key] = (FlowMap.TryGetValue(key, out var cur) ? cur.Item1 + size : size, now);
        }
        catch { }
    }

    /// <summary>
    /// Inclusive range, 5730 to 5739.
    /// </summary>
    private static bool InMatchRange(int port) => port is >= Engine.MatchPortMin and <= Engine.MatchPortMax;

    /// <summary>
    /// Combines two bytes high-first; bytes 0x16 0x62 give 5730.
    /// </summary>
    private static int Port(nint data, int off) =>
        (Marshal.ReadByte(data, off) << 8) | Marshal.ReadByte(data, off + 1);
}
