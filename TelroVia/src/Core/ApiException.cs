/*
 * An error from the site: the HTTP status (0 when the site could not be reached), the error code
 * and message of the reply, and the whole reply body for the extra members some callers read.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed class ApiException(int status, string code, string message, JsonNode? body = null) : Exception(message)
{
    public int Status => status;
    public string Code => code;
    public JsonNode? Body => body;
    public bool IsNetwork => status == 0;
    public string? Field => JsonFile.Str(body, "field");
    public int? RetryAfter => JsonFile.Num(body, "retryAfter") is { } s ? (int)s : null;
}
