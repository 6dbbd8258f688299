/*
 * Holds the shared constants and constructor of the web-service client, which hands the base URL
 * and an optional HTTP handler to JsonApi, the base that every endpoint method in the other parts
 * sends through. DefaultBase chooses the service root from assembly metadata stamped at build
 * time.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed partial class ClientApi : JsonApi
{
    /// <summary>این پیکربندی برای کدام سکو ساخته شده</summary>
    public const string Platform = "windows";

    /// <summary>
    /// One MiB cap, reused as the download limit for avatars as well as ticket images.
    /// </summary>
    public const long TicketImageMaxBytes = 1024 * 1024;

    public ClientApi(string baseUrl, HttpMessageHandler? handler = null) : base(baseUrl, handler) { }
    /// <summary>مسیر تازه فهرست سرورها: گزینه‌هایی که سایت اجازهٔ انتخابشان داده،
    /// همراه فلگ‌های قفل. سرور قدیمی این مسیر را ندارد و به <see cref="OldServers"/> می‌افتد.</summary>
    public const string LocationsPath = "/api/v1/client/locations?locked=1";

    public static string DefaultBase()
    {
        // assembly metadata stamped at build time; falls back to default for dev/private deploys.
        var stamped = Stamped("ApiBase");
        // A stamped value is used only if it holds non-whitespace text, and trailing slashes are
        // trimmed so that relative paths beginning with '/' join without a double slash.
        if (!string.IsNullOrWhiteSpace(stamped)) return stamped.TrimEnd('/');
        return "https://api.example";
    }

    /// <summary>The value a build stamped into the assembly metadata under key, or null.</summary>
    public static string? Stamped(string key) => System.Reflection.Assembly.GetExecutingAssembly()
        .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key)?.Value is { } v && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>An address the code itself connects to or pings; a build's "ProbeAddress" points
    /// them all at the address it names (127.0.0.1 for runs and tests on one machine).</summary>
    public static string Probe(string address) => Stamped("ProbeAddress") ?? address;

}
