/*
 * Runs a loopback-only HTTP/1.x relay whose listener starts lazily, the first time a URL is
 * requested, and streams site video responses to a local player. UrlFor builds a URL that puts a
 * random secret before the site path. Accept hands each incoming connection to Serve, which reads
 * the head with ReadHead and validates it through ParseHead and SitePathOf. Serve then calls the
 * supplied open delegate with the site path and any plain range, and writes ResponseHead followed
 * by the body. Port and Dispose share one lock around the listener and the stop token, so no
 * listener is started once Dispose has cancelled.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace TelroVia.Core;

/// <summary>Сайттағы видеоларды ойнатқышқа loopback арқылы беретін жергілікті релей.</summary>
public sealed partial class VideoRelay : IDisposable
{
  /// <summary>Сайт жолы мен Range мәні бойынша сайттан жауап ашады.</summary>
  private Func<string, string?, CancellationToken, Task<HttpResponseMessage>> _open;

  /// <summary>Сұрау тақырыбының ең үлкен өлшемі.</summary>
  private const int MaxHead = 16 * 1024;

  /// <summary>
  /// Holds 32 lowercase hex characters made from 16 random bytes; every accepted request target
  /// must begin with a slash and this value.
  /// </summary>
  private readonly string _secret;
  private readonly CancellationTokenSource _stop = new();
  private readonly Lock _lock = new();
  private TcpListener? _listener;

  public VideoRelay(Func<string, string?, CancellationToken, Task<HttpResponseMessage>> open)
  {
    _open = open;
    // Кездейсоқ құпия жол басқа процестердің релейді пайдалануына жол бермейді.
    _secret = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
  }

  /// <summary>
  /// Both UrlFor and SitePathOf use this pattern, so incoming paths must have the same shape the
  /// relay hands out: 36 lowercase hex digits or hyphens, then .mp4 or .webm.
  /// </summary>
  [GeneratedRegex("^/media/videos/[0-9a-f-]{36}\\.(mp4|webm)$")]
  private static partial Regex VideoPath();

  // Тек қарапайым бір диапазонды Range өткізіледі.
  [GeneratedRegex(@"^bytes=\d*-\d*$")]
  private static partial Regex PlainRange();

  /// <summary>Сайт жолынан ойнатқышқа берілетін жергілікті URL жасайды; релей іске қосылмаса — null.</summary>
  public string? UrlFor(string? sitePath)
  {
    if (sitePath is null || !VideoPath().IsMatch(sitePath)) return null;
    // Port may start the listener as a side effect; it yields null after Dispose or when the
    // socket cannot be opened.
    if (Port() is not { } port) return null;
    return $"http://127.0.0.1:{port}/{_secret}{sitePath}";
  }

  /// <summary>Жергілікті сұрау жолынан сайт жолын алады; құпия сәйкес келмесе — null.</summary>
  public string? SitePathOf(string target)
  {
    var marker = "/" + _secret;
    // Requiring a slash after the secret rejects targets such as "/<secret>x/…". The remainder
    // keeps its leading slash, so "/<secret>/media/videos/<id>.mp4" yields
    // "/media/videos/<id>.mp4".
    if (!target.StartsWith(marker + "/", StringComparison.Ordinal)) return null;
    var rest = target[marker.Length..];
    return VideoPath().IsMatch(rest) ? rest : null;
  }

  /// <summary>HTTP сұрау тақырыбын талдайды: (әдіс, сайт жолы, Range); жарамсыз болса — null.</summary>
  public static (string Method, string SitePath, string? Range)? ParseHead(string head)
  {
    var lines = head.Split("\r\n");
    // Exactly three space-separated parts are required, so "GET /p HTTP/1.1" passes and a target
    // containing a space fails.
    var first = lines[0].Split(' ');
    if (first.Length != 3 || first[0] is not ("GET" or "HEAD") ||
        !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return null;
    string? range = null;
    foreach (var line in lines.Skip(1))
    {
      var colon = line.IndexOf(':');
      // A colon at position 0 or no colon at all skips the line; if Range appears more than once,
      // the last one wins.
      if (colon > 0 && line[..colon].Trim().Equals("Range", StringComparison.OrdinalIgnoreCase))
        range = line[(colon + 1)..].Trim();
    }
    // An unsupported range is dropped rather than failing the request, so the open delegate
    // receives null for it.
    return (first[0], first[1], range != null && PlainRange().IsMatch(range) ? range : null);
  }

  /// <summary>Сайт жауабынан клиентке берілетін HTTP жауап тақырыбын құрады.</summary>
  public static string ResponseHead(HttpResponseMessage r)
  {
    var code = (int)r.StatusCode;
    var ok = r.IsSuccessStatusCode;
    var sb = new StringBuilder().Append("HTTP/1.1 ").Append(code).Append(' ');
    sb.Append(code switch { 200 => "OK", 206 => "Partial Content", 404 => "Not Found",
      416 => "Range Not Satisfiable", _ => "Error" }).Append("\r\n");
    var headers = r.Content.Headers;
    if (ok && headers.ContentType is { } type)
      sb.Append("Content-Type: ").Append(type.MediaType).Append("\r\n");
    // Failed responses advertise zero length because Serve sends no body for them.
    if (!ok || headers.ContentLength is not null)
      sb.Append("Content-Length: ").Append(ok ? headers.ContentLength ?? 0 : 0).Append("\r\n");
    if (headers.ContentRange is { } range)
      sb.Append("Content-Range: ").Append(range).Append("\r\n");
    // Connection: close matches Serve, which handles one request per connection.
    sb.Append("Accept-Ranges: bytes\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
    return sb.ToString();
  }

  /// <summary>Тыңдаушы портын қайтарады, қажет болса оны іске қосады; қате болса — null.</summary>
  private int? Port()
  {
    using var scope = _lock.EnterScope();
    if (_stop.IsCancellationRequested) return null;
    if (_listener is null)
    {
      try
      {
        // Кез келген бос порт.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _listener = listener;
        // The accept loop is not awaited; it runs until the stop token is cancelled or the
        // listener is stopped.
        _ = Accept(listener);
      }
      catch (SocketException)
      {
        return null;
      }
    }
    return ((IPEndPoint)_listener.LocalEndpoint).Port;
  }

  private async Task Accept(TcpListener l)
  {
    while (!_stop.IsCancellationRequested)
    {
      TcpClient client;
      // Cancellation or the Stop call in Dispose surfaces here as one of the caught exceptions and
      // ends the loop.
      try { client = await l.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
      catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException
        or SocketException or InvalidOperationException)
      { break; }
      // Each client is served without awaiting, so accepting continues while earlier connections
      // stream.
      _ = Serve(client);
    }
  }

  /// <summary>Бір қосылымға қызмет етеді: тек GET/HEAD видео сұраулары.</summary>
  private async Task Serve(TcpClient c)
  {
    using (c)
    {
      try
      {
        c.NoDelay = true;
        var s = c.GetStream();
        // Тақырып 10 секундта келмесе, қосылым жабылады.
        using var headTime = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        headTime.CancelAfter(TimeSpan.FromSeconds(10));
        var head = await ReadHead(s, headTime.Token).ConfigureAwait(false);
        var req = head is null ? null : ParseHead(head);
        var sitePath = req is null ? null : SitePathOf(req.Value.SitePath);
        // A malformed head, a wrong secret and a non-video path all get the same empty 404.
        if (req is null || sitePath is null)
        {
          await Write(s, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
            .ConfigureAwait(false);
          return;
        }
        using var up = await _open(sitePath, req.Value.Range, _stop.Token).ConfigureAwait(false);
        // The open delegate may return null; the client then gets an empty 502.
        if (up is null)
        {
          await Write(s, "HTTP/1.1 502 Error\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
            .ConfigureAwait(false);
          return;
        }
        await Write(s, ResponseHead(up)).ConfigureAwait(false);
        // HEAD және сәтсіз жауаптарда дене жіберілмейді.
        if (req.Value.Method != "GET" || !up.IsSuccessStatusCode) return;
        var body = await up.Content.ReadAsStreamAsync(_stop.Token).ConfigureAwait(false);
        try { await body.CopyToAsync(s, 81920, _stop.Token).ConfigureAwait(false); }
        finally { await body.DisposeAsync(); }
      }
      catch (Exception e) when (e is IOException or SocketException or HttpRequestException
        or OperationCanceledException or ObjectDisposedException)
      {
        // Network and cancellation failures simply drop the connection; the using block closes the
        // client.
        return;
      }
    }
  }

  private static async Task<string?> ReadHead(NetworkStream s, CancellationToken ct)
  {
    // The head must fit in MaxHead bytes. The text before the first blank line is returned, and
    // bytes after it are ignored.
    var buf = new byte[MaxHead];
    var n = 0;
    while (n < buf.Length)
    {
      var read = await s.ReadAsync(buf.AsMemory(n), ct).ConfigureAwait(false);
      if (read == 0) return null;
      n += read;
      // The whole filled span is searched on each pass, so a terminator split across two reads is
      // still found.
      var end = buf.AsSpan(0, n).IndexOf("\r\n\r\n"u8);
      if (end >= 0) return Encoding.ASCII.GetString(buf, 0, end);
    }
    // The buffer filled without a terminator, so the head is treated as too large.
    return null;
  }

  private static Task Write(NetworkStream s, string text) =>
    s.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

  public void Dispose()
  {
    using var scope = _lock.EnterScope();
    // Taking the lock here keeps Port from starting a new listener while stopping is under way.
    _stop.Cancel();
    _listener?.Stop();
  }
}
