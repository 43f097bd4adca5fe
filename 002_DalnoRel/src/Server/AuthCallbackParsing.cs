using System;
using System.Collections.Generic;

namespace DalnoRel.Server;

/// <summary>
/// Parses the HTTP/1.1 request line of the auth callback listener and its query string.
/// Only the request line is read: the callback carries its data in the query, so headers and
/// body are irrelevant.
/// </summary>
internal readonly struct RequestTarget
{
    public RequestTarget(string path, Dictionary<string, string> query)
    {
        Path = path;
        Query = query;
    }

    public string Path { get; }

    // Query keys and values are unescaped with `+` left literal.
    public Dictionary<string, string> Query { get; }
}

internal static class AuthCallbackParsing
{
    /// <summary>
    /// Null when the first line has fewer than two space-separated parts. A query inside the target
    /// is optional; an empty query yields empty parameters.
    /// </summary>
    public static RequestTarget? ParseRequestTarget(string request)
    {
        // Only '\n' is split on. A trailing '\r' stays in the last part; for "GET /cb\r\n" the
        // target becomes "/cb\r".
        var firstLine = request.Split('\n')[0];
        var parts = firstLine.Split(' ');
        if (parts.Length < 2)
            return null;

        var rawTarget = parts[1];
        var queryStart = rawTarget.IndexOf('?');
        var path = queryStart >= 0 ? rawTarget[..queryStart] : rawTarget;
        // A trailing '?' yields an empty query and no parameters.
        var queryString = queryStart >= 0 ? rawTarget[(queryStart + 1)..] : "";
        return new RequestTarget(path, ParseQueryString(queryString));
    }

    public static Dictionary<string, string> ParseQueryString(string queryString)
    {
        // Keys match case-insensitively; with a duplicate key, the last occurrence wins.
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(queryString))
            return parameters;

        foreach (var pair in queryString.Split('&'))
        {
            // At most two segments: a `=` inside the value must not shift the split (`a=b=c` reads
            // as `a` = `b=c`, not as the pair being dropped for having three segments).
            var kv = pair.Split('=', 2);
            // A pair without '=', such as "flag", is dropped.
            if (kv.Length == 2)
                parameters[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1]);
        }
        return parameters;
    }
}
