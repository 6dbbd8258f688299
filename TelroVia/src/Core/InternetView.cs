/*
 * Pairs a connection state with a Wi-Fi flag; Ok is the no-problem default.
 */
namespace TelroVia.Core;

/// <summary>وضعِ اینترنتی که صفحه نشان می‌دهد.</summary>
public sealed record InternetView(InternetState.Kind Kind, bool Wifi)
{
    public static readonly InternetView Ok = new(InternetState.Kind.Ok, false);
}
