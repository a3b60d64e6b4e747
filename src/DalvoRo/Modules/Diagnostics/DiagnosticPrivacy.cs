/*
 * Removes credentials, personal identifiers and user paths from diagnostic text. Redact applies a
 * fixed chain of regex replacements to free text. RedactStructured first tries JSON, rewriting
 * values by key name through WriteSafe, then falls back to handling each line as JSON or text.
 * Correlation turns an identifier into a short keyed hash, so equal values can be matched within
 * one process run without showing them.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalvoRo.Modules.Diagnostics;

internal static class DiagnosticPrivacy {
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Generated per process, so Correlation output matches only within the same run.
    /// </summary>
    private static readonly byte[] SessionKey = RandomNumberGenerator.GetBytes(32);
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Group 1 keeps the key and separator. A quoted value, or an unquoted one up to whitespace,
    /// comma, brace, semicolon or ampersand, becomes "[REDACTED]".
    /// </summary>
    private static readonly Regex Credentials = new(
        """(?<![A-Za-z0-9_])(["']?(?:access[_-]?token|refresh[_-]?token|session[_-]?token|auth[_-]?token|token|password|passwd|secret|authorization|api[_-]?key|cookie|patreon[_-]?token)["']?\s*[:=]\s*)(?:"(?:\\.|[^"\\])*"|'(?:\\.|[^'\\])*'|[^\s,};&]+)""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex PrivateFields = new(
        """(?<![A-Za-z0-9_])(["']?(?:account[_-]?(?:id|name)|device[_-]?id|steam[_-]?id|platform[_-]?id|email|username|display[_-]?name)["']?\s*[:=]\s*)(?:"(?:\\.|[^"\\])*"|'(?:\\.|[^'\\])*'|[^\s,};&]+)""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Bearer = new(@"\bBearer\s+[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Url = new(@"https?://[^\s\""'<>]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Email = new(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>
    /// Runs of 15–20 digits not bordered by letters or digits. A longer run does not match at any
    /// position.
    /// </summary>
    private static readonly Regex PersistentNumber = new(@"(?<![A-Za-z0-9])\d{15,20}(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>
    /// Matches only numbers that follow a colon and precede a comma, brace or bracket.
    /// </summary>
    private static readonly Regex JsonNumber = new(@"(:\s*)\d{15,20}(?=\s*[,}\]])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Jwt = new(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>
    /// Example: C:\Users\someone\AppData becomes C:\Users\[user]\AppData.
    /// </summary>
    private static readonly Regex WindowsUser = new(@"(?<root>[A-Z]:[\\/]users[\\/])[^\\/\r\n:]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex UnixUser = new(@"(?<root>/(?:home|Users)/)[^/\r\n:]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>
    /// Matched against property names after underscores and hyphens are removed, ignoring case.
    /// </summary>
    private static readonly HashSet<string> PrivateKeys = new(StringComparer.OrdinalIgnoreCase) {
        "accountid", "accountname", "deviceid", "steamid", "platformid", "adminplatformid", "email", "username", "displayname"
    };
    private static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase) {
        "accesstoken", "refreshtoken", "sessiontoken", "authtoken", "token", "password", "passwd", "secret",
        "authorization", "apikey", "cookie", "patreontoken"
    };

    /// <summary>
    /// Returns "ref-" plus the first 16 lowercase hex characters of HMAC-SHA256 under SessionKey.
    /// Blank or null input returns "none".
    /// </summary>
    internal static string Correlation(string value) {
        if (string.IsNullOrWhiteSpace(value)) return "none";
        using var hmac = new HMACSHA256(SessionKey);
        return "ref-" + Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(value)))[..16].ToLowerInvariant();
    }

    internal static string Redact(string value) {
        if (string.IsNullOrEmpty(value)) return value ?? "";
        // If any single pattern exceeds the 100 ms timeout, the whole value is replaced by the
        // omission message rather than returned half-redacted.
        try {
            // Runs before Credentials so the token after Bearer is removed whichever way the
            // header is written.
            value = Bearer.Replace(value, "Bearer [REDACTED]");
            value = Credentials.Replace(value, "$1\"[REDACTED]\"");
            value = PrivateFields.Replace(value, "$1\"[REDACTED]\"");
            value = Jwt.Replace(value, "[REDACTED-JWT]");
            value = Url.Replace(value, match => {
                if (!Uri.TryCreate(match.Value, UriKind.Absolute, out Uri uri)) return "[REDACTED-URL]";
                string query = string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) ? "" : "?[REDACTED]";
                return uri.GetLeftPart(UriPartial.Authority).Replace(uri.UserInfo + "@", "") + uri.AbsolutePath + query;
            });
            value = Email.Replace(value, "[REDACTED-EMAIL]");
            // Numbers matching JsonNumber become 0 before the correlation step runs. Only long
            // digit runs outside that pattern receive a ref- hash.
            value = JsonNumber.Replace(value, "${1}0");
            value = PersistentNumber.Replace(value, match => Correlation(match.Value));
            value = WindowsUser.Replace(value, "${root}[user]");
            return UnixUser.Replace(value, "${root}[user]");
        } catch (RegexMatchTimeoutException) { return "[diagnostic redaction exceeded budget; content omitted]"; }
    }

    /// <summary>
    /// A whole JSON document is rewritten in one pass. Text that fails to parse, such as JSON
    /// Lines, is split on newlines, and each line is treated as JSON if it parses or as plain text
    /// otherwise.
    /// </summary>
    internal static string RedactStructured(string text) {
        if (TryRedactJson(text, out string safe)) return safe;
        var builder = new StringBuilder(text?.Length ?? 0);
        var lines = (text ?? "").Split('\n');
        for (int index = 0; index < lines.Length; index++) {
            if (builder.Length > 0) builder.Append('\n');
            builder.Append(TryRedactJson(lines[index], out safe) ? safe : Redact(lines[index]));
        }
        return builder.ToString();
    }

    private static bool TryRedactJson(string value, out string redacted) {
        try {
            // Null or empty input throws JsonException here and reports false.
            using var document = JsonDocument.Parse(value ?? "");
            using var stream = new System.IO.MemoryStream();
            using (var writer = new Utf8JsonWriter(stream)) WriteSafe(writer, document.RootElement, false);
            redacted = Encoding.UTF8.GetString(stream.ToArray());
            return true;
        } catch (JsonException) { redacted = null; return false; }
    }

    /// <summary>
    /// Copies a JSON element while redacting it. privateCollection is set once an ancestor property
    /// is named blacklist, flagged, devWhitelist or roster, and it then holds for everything
    /// beneath.
    /// </summary>
    private static void WriteSafe(Utf8JsonWriter writer, JsonElement value, bool privateCollection) {
        switch (value.ValueKind) {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in value.EnumerateObject()) {
                    writer.WritePropertyName(property.Name);
                    // Removes separators so account_id and account-id both match accountid. The
                    // devWhitelist check is case-sensitive while the set lookups are not.
                    string normalized = property.Name.Replace("_", "").Replace("-", "");
                    if (SecretKeys.Contains(normalized) || PrivateKeys.Contains(normalized) ||
                        (privateCollection && (normalized.Equals("name", StringComparison.OrdinalIgnoreCase) || normalized.Equals("reason", StringComparison.OrdinalIgnoreCase)))) {
                        // Matched keys keep their JSON shape where possible: numbers become 0 and
                        // null stays null. Any other value, objects and arrays included, becomes
                        // the string [REDACTED].
                        if (property.Value.ValueKind == JsonValueKind.Number) writer.WriteNumberValue(0);
                        else if (property.Value.ValueKind == JsonValueKind.Null) writer.WriteNullValue();
                        else writer.WriteStringValue("[REDACTED]");
                    } else WriteSafe(writer, property.Value, privateCollection || normalized is "blacklist" or "flagged" or "devWhitelist" or "roster");
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var child in value.EnumerateArray()) WriteSafe(writer, child, privateCollection);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                // Every string value, including ones under unlisted keys, still passes through the
                // text redaction chain.
                writer.WriteStringValue(Redact(value.GetString()));
                break;
            // A number whose raw text holds a 15–20 digit run is written as 0. Other numbers,
            // booleans and null are copied unchanged.
            case JsonValueKind.Number when PersistentNumber.IsMatch(value.GetRawText()):
                writer.WriteNumberValue(0);
                break;
            default:
                value.WriteTo(writer);
                break;
        }
    }
}
