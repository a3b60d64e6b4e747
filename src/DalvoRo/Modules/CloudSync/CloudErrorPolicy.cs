using System;
using System.Text.Json;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// Reads the website's error bodies, {"code":"...","message":"..."} (or the same fields inside
/// an "error" object), and decides which authentication failures end a pairing.
/// </summary>
internal static class CloudErrorPolicy
{
    /// <summary>
    /// The message of a JSON error body, otherwise the body itself, flattened and capped at 160
    /// characters.
    /// </summary>
    internal static string Summary(string body)
    {
        string message = Field(body, "message");
        if (string.IsNullOrWhiteSpace(message)) message = Field(body, "error");
        if (string.IsNullOrWhiteSpace(message)) message = body;
        if (string.IsNullOrWhiteSpace(message)) return "no details";
        message = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return message.Length > 160 ? message.Substring(0, 160) + "..." : message;
    }

    /// <summary>
    /// The machine error code of a JSON error body, or "" when there is none.
    /// </summary>
    internal static string Code(string body) => Field(body, "code") ?? "";

    /// <summary>
    /// A 401 means the device token is no longer accepted, unless the server says it never saw
    /// the token. A 403 is a permission failure and ends the pairing only when its code says the
    /// device itself was revoked or its token is invalid.
    /// </summary>
    internal static bool ClearsPairing(int status, string code)
    {
        code ??= "";
        if (code == "AUTH_TOKEN_MISSING") return false;
        if (status == 401) return true;
        return status == 403 && (code == "DEVICE_REVOKED" || code == "AUTH_TOKEN_INVALID");
    }

    /// <summary>
    /// A string field of the top-level object, or of its "error" object. Anything that is not a
    /// JSON object yields null.
    /// </summary>
    private static string Field(string body, string name)
    {
        if (string.IsNullOrWhiteSpace(body) || body.Length > 65536) return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object &&
                error.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
