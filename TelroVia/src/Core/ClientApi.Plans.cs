/*
 * Handles plan purchases: a price quote, starting a payment, the terms text and a payment's
 * status. The optional discount code travels as a query parameter in PayQuote and as a body field
 * in PayStart, and is left out when it is null or empty.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public partial class ClientApi
{
    /// <summary>
    /// Longer timeout given to SendLong for large uploads, namely avatar images and ticket messages
    /// that carry images.
    /// </summary>
    private static readonly TimeSpan ImagesTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// For example, planId "p 1" with code "X" requests "?planId=p%201&amp;code=X". A null quote
    /// becomes a 502 bad_response error.
    /// </summary>
    public async Task<PayQuote> PayQuote(string token, string planId, CancellationToken ct = default, string? code = null) =>
        TelroVia.Core.PayQuote.Parse(await Send(HttpMethod.Get, "/api/v1/client/pay/quote?planId=" + Uri.EscapeDataString(planId)
            + (string.IsNullOrEmpty(code) ? "" : "&code=" + Uri.EscapeDataString(code)), null, token, ct).ConfigureAwait(false))
        ?? throw new ApiException(502, "bad_response", Ui.L.T("پیش\u200Cفاکتور از سایت کامل نرسید؛ دوباره امتحان کن"));

    public async Task<PayStarted> PayStart(string token, string planId, int? termsVersion = null,
        CancellationToken ct = default, string? code = null) =>
        PayStarted.Parse(await Send(HttpMethod.Post, "/api/v1/client/pay/start", PayStartBody(planId, termsVersion, code),
            token, ct).ConfigureAwait(false))
        ?? throw new ApiException(502, "bad_response", Ui.L.T("درگاه پرداخت جواب درستی نداد؛ دوباره امتحان کن"));

    /// <summary>
    /// A termsVersion of 0 is still sent; only null omits the key.
    /// </summary>
    public static JsonObject PayStartBody(string planId, int? termsVersion, string? code = null)
    {
        var body = new JsonObject { ["planId"] = planId };
        if (termsVersion is int version) body["termsVersion"] = version;
        if (!string.IsNullOrEmpty(code)) body["code"] = code;
        return body;
    }

    /// <summary>
    /// Service errors, network and I/O errors, and cancellation through ct all return null instead
    /// of throwing.
    /// </summary>
    public async Task<TermsInfo?> Terms(CancellationToken ct = default)
    {
        try
        {
            return TermsInfo.Parse(await Send(HttpMethod.Get, "/api/v1/terms", ct: ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is ApiException or OperationCanceledException or HttpRequestException or IOException)
        {
            return null;
        }
    }

    public async Task<PaymentInfo> Payment(string token, string paymentId, CancellationToken ct = default) =>
        PaymentInfo.Parse(await Send(HttpMethod.Get, "/api/v1/client/pay/" + Uri.EscapeDataString(paymentId), null,
            token, ct).ConfigureAwait(false))
        ?? throw new ApiException(502, "bad_response", Ui.L.T("پاسخ سایت ناقص بود؛ دوباره امتحان کن"));
}
