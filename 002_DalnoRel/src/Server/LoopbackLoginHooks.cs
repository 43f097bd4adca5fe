/*
 * Bundles, as required delegates, the outside actions a loopback login flow uses: starting a TCP
 * listener with its port, building the authorize URL, opening the browser, exchanging a code for
 * tokens, committing tokens and logging.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRel.Server;

internal delegate string AuthorizeUrlBuilder(PkceContext ctx, bool promptNone);

/// <summary>Collaborators seam for the loopback login flow.</summary>
internal sealed class LoopbackLoginHooks
{
    public required Func<(TcpListener Listener, int Port)> StartListener { get; init; }
    public required AuthorizeUrlBuilder BuildAuthorizeUrl { get; init; }
    public required Func<string> PlatformBaseUrl { get; init; }
    public required Action<string> OpenBrowser { get; init; }
    /// <summary>
    /// The result is nullable, so callers must handle an exchange that returns no tokens.
    /// </summary>
    public required Func<string, PkceContext, CancellationToken, Task<TokenResponse?>> ExchangeCodeAsync { get; init; }
    public required Action<TokenResponse> CommitTokens { get; init; }
    public required Action<int> BrowserSetupStarted { get; init; }
    public required Action<PluginLogEvent> LogDebug { get; init; }
    public required Action<PluginLogEvent> LogInfo { get; init; }
    public required Action<PluginLogEvent> LogWarn { get; init; }
}
