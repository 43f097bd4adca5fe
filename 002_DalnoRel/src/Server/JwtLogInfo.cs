/*
 * Builds a log summary of a token: its dot-separated segment count, its length and, only when
 * there are exactly three segments, a string "iss" read from the base64url-decoded JSON of the
 * middle segment.
 */
using System;
using System.Text;
using System.Text.Json;

namespace DalnoRel.Server;

/// <summary>Log-safe summary of a JWT: segment count, length and issuer only.</summary>
internal readonly record struct JwtLogInfo(int Segments, int Length, string? Iss)
{
    public static JwtLogInfo Describe(string? token)
    {
        if (string.IsNullOrEmpty(token)) return new JwtLogInfo(0, 0, null);
        var parts = token!.Split('.');
        var iss = parts.Length == 3 ? TryDecodeIssuer(parts[1]) : null;
        return new JwtLogInfo(parts.Length, token!.Length, iss);
    }

    private static string? TryDecodeIssuer(string payloadSegment)
    {
        try
        {
            using var doc = JsonDocument.Parse(Base64UrlDecode(payloadSegment));
            return doc.RootElement.TryGetProperty("iss", out var prop) && prop.ValueKind == JsonValueKind.String
                ? prop.GetString()
                : null;
        }
        catch
        {
            // Any bad base64, non-UTF-8 or non-JSON payload gives no issuer instead of throwing
            // out of Describe.
            return null;
        }
    }

    private static string Base64UrlDecode(string base64Url)
    {
        var padded = base64Url.Replace('-', '+').Replace('_', '/');
        // Base64url drops padding, so remainder 2 gets "==" and 3 gets "=", e.g. 6 chars become 8;
        // remainder 1 stays invalid and throws.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Encoding.UTF8.GetString(Convert.FromBase64String(padded));
    }
}
