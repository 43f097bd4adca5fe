/*
 * Writes each loopback reply as a complete HTTP/1.1 response, head and body, in one UTF-8 write to
 * the accepted connection's stream. The page builders HTML-encode any caller text, place it in a
 * fixed dark page and pass it to WriteHtml, which adds a 200 head. Redirects and 404s go straight
 * to WriteRaw with no body. Every head says Connection: close and has no Content-Length, so the
 * browser treats the body as ending when the caller closes the connection.
 */
namespace DalnoRel.Server;

/// <summary>
/// The browser pages and raw responses the loopback login sends back over its accepted
/// connections.
/// </summary>
internal static class LoopbackResponses
{
    public static Task SendSuccessPage(Stream stream, CancellationToken ct)
    {
        // The countdown starts at 5 and ticks once a second, showing 4, 3, 2 and 1. On the fifth
        // tick n reaches 0, the timer stops, and the tab tries to close itself, then navigates to
        // about:blank.
        var html = """
            <!DOCTYPE html><html><head><meta charset="utf-8"><style>
            body{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif;
              display:flex;flex-direction:column;align-items:center;justify-content:center;
              height:100vh;margin:0;background:#1e1e1e;color:#ccc;gap:12px}
            .check{width:48px;height:48px;color:#4ade80}
            .sub{color:#888;font-size:13px;margin:0}
            </style></head><body>
            <svg class="check" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2">
              <path d="M20 6L9 17l-5-5" stroke-linecap="round" stroke-linejoin="round"/>
            </svg>
            <p style="margin:0;font-size:16px">Login successful</p>
            <p class="sub">Return to Rhino &mdash; this tab will close in <span id="s">5</span>s</p>
            <script>
            var n=5,e=document.getElementById('s');
            var t=setInterval(function(){n--;if(n<=0){clearInterval(t);window.close();
            location.replace('about:blank')}else{e.textContent=n}},1000);
            </script>
            </body></html>
            """;
        return WriteHtml(stream, html, ct);
    }

    public static Task SendVerifyEmailPage(Stream stream, string message, string state, CancellationToken ct)
    {
        // The message is HTML-encoded before it is inserted, so a platform description that
        // contains markup shows as plain text.
        var encoded = HtmlEncode(message);
        // The login state rides every endpoint this page links to so a stale page cannot
        // act on a newer attempt.
        var query = "?state=" + Uri.EscapeDataString(state);
        // The state is percent-escaped for the URL first, and then the whole path is HTML-encoded
        // for the href attribute. For example, a state of a&b becomes ?state=a%26b.
        var retryPath = HtmlEncode("/retry" + query);
        var cancelPath = HtmlEncode("/cancel" + query);
        // The $$ raw string interpolates only inside double braces, so the single braces of the
        // CSS rules stay literal.
        var html = $$"""
            <!DOCTYPE html><html><head><meta charset="utf-8"><style>
            body{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif;
              display:flex;flex-direction:column;align-items:center;justify-content:center;
              height:100vh;margin:0;background:#1e1e1e;color:#ccc;gap:16px;text-align:center;padding:0 24px}
            .icon{width:48px;height:48px;color:#60a5fa}
            p{margin:0;font-size:15px;max-width:420px;line-height:1.5}
            .hint{color:#888;font-size:13px;max-width:420px}
            .btn{margin-top:8px;padding:10px 24px;background:#3b82f6;color:#fff;border:none;
              border-radius:6px;font-size:14px;cursor:pointer;text-decoration:none}
            .btn:hover{background:#2563eb}
            .cancel{color:#666;font-size:12px;text-decoration:underline;cursor:pointer}
            </style></head><body>
            <svg class="icon" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2">
              <path d="M3 8l7.89 5.26a2 2 0 002.22 0L21 8M5 19h14a2 2 0 002-2V7a2 2 0 00-2-2H5a2 2 0 00-2 2v10a2 2 0 002 2z"
                stroke-linecap="round" stroke-linejoin="round"/>
            </svg>
            <p>{{encoded}}</p>
            <p class="hint">Click the link in your email, then click Continue below.</p>
            <a class="btn" href="{{retryPath}}">Continue</a>
            <a class="cancel" href="{{cancelPath}}">Cancel</a>
            </body></html>
            """;
        return WriteHtml(stream, html, ct);
    }

    public static Task SendCancelPage(Stream stream, CancellationToken ct)
    {
        // No caller text goes into this page, so it is a constant with no encoding step.
        const string html = """
            <!DOCTYPE html><html><head><meta charset="utf-8"><style>
            body{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif;
              display:flex;align-items:center;justify-content:center;
              height:100vh;margin:0;background:#1e1e1e;color:#888}
            </style></head><body><p>Login cancelled. Return to Rhino.</p></body></html>
            """;
        return WriteHtml(stream, html, ct);
    }

    public static Task SendErrorPage(Stream stream, string message, CancellationToken ct)
    {
        var encoded = HtmlEncode(message);
        var html = $$"""
            <!DOCTYPE html><html><head><meta charset="utf-8"><style>
            body{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif;
              display:flex;align-items:center;justify-content:center;
              height:100vh;margin:0;background:#1e1e1e;color:#ccc}
            </style></head><body><p>{{encoded}}</p></body></html>
            """;
        return WriteHtml(stream, html, ct);
    }

    /// <summary>
    /// A 302 with no body, and the location goes into the header exactly as given.
    /// </summary>
    public static Task SendRedirect(Stream stream, string location, CancellationToken ct) =>
        WriteRaw(stream,
            $"HTTP/1.1 302 Found\r\nLocation: {location}\r\nConnection: close\r\n\r\n", ct);

    public static Task SendNotFound(Stream stream, CancellationToken ct) =>
        WriteRaw(stream, "HTTP/1.1 404 Not Found\r\nConnection: close\r\n\r\n", ct);

    private static Task WriteHtml(Stream stream, string html, CancellationToken ct)
        => WriteRaw(stream,
            "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nConnection: close\r\n\r\n" + html,
            ct);

    /// <summary>
    /// Encodes the full response as UTF-8 and writes it in one call. The stream is left open,
    /// because the caller owns the connection and closes it.
    /// </summary>
    private static async Task WriteRaw(Stream stream, string response, CancellationToken ct)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(response);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The ampersand is replaced first so that the &amp; of the entities added afterwards is not
    /// encoded a second time; for example, &lt;a&amp;b&gt; becomes &amp;lt;a&amp;amp;b&amp;gt;.
    /// </summary>
    private static string HtmlEncode(string text)
        => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
