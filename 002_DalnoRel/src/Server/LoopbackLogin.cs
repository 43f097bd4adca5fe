using System.Net.Sockets;

namespace DalnoRel.Server;

/// <summary>
/// One interactive login attempt driven over the loopback web flow: at most one is in
/// flight, and starting another supersedes the previous one. The browser sequence is two
/// independently bounded login phases — SignIn (<c>prompt=none</c>) and, only when the
/// platform's answer calls for it, BrowserSetup. The listener, browser, authorize URL,
/// exchange and persistence steps are injected through the hooks.
/// </summary>
internal sealed class LoopbackLogin : IDisposable
{
    private readonly LoopbackLoginHooks _hooks;
    private readonly LoginTimeouts _timeouts;
    private readonly CurrentLoginAttempt _attempt = new();

    public LoopbackLogin(LoopbackLoginHooks hooks, LoginTimeouts timeouts)
    {
        _hooks = hooks;
        _timeouts = timeouts;
    }

    /// <summary>
    /// Run one login attempt end to end. Never throws: completes with
    /// <see cref="LoginAttemptResult.Succeeded"/>, <see cref="LoginAttemptResult.Failed"/>
    /// or <see cref="LoginAttemptResult.Superseded"/>. A cancelled, timed-out or unreadable
    /// phase fails that attempt alone.
    /// </summary>
    public async Task<LoginAttemptResult> RunAsync()
    {
        // Begin supersedes any previous attempt, so a token taken here can later stop being
        // current even if this attempt never fails.
        var ct = _attempt.Begin();
        TcpListener? listener = null;
        var succeeded = false;
        try
        {
            (listener, var port) = _hooks.StartListener();
            var ctx = PkceContext.ForLoopbackPort(port);
            // First step: sign in silently. prompt=none never shows the platform UI.
            _hooks.OpenBrowser(_hooks.BuildAuthorizeUrl(ctx, promptNone: true));

            // The same listener and port serve both phases; the browser-setup phase reuses them
            // rather than binding again.
            succeeded = await RunPhasesAsync(listener, ctx, port, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancel() or a superseding attempt ended this one. Fall through to the
            // result classification below.
        }
        catch (Exception ex)
        {
            // Fail the attempt rather than the process; only the exception type is logged.
            _hooks.LogWarn(new PluginLogEvent("AUTH_PKCE_LOGIN_FAILED", new()
            {
                ["error_type"] = ex.GetType().Name
            }));
        }
        finally
        {
            // Stopping the listener here also abandons any accept still pending, so no later
            // connection reaches a finished attempt.
            StopQuietly(listener);
        }

        // Superseded/cancelled wins over however the attempt happened to end.
        if (!_attempt.IsCurrent(ct))
            return LoginAttemptResult.Superseded;
        // Only an attempt that is still current gets here, so Failed covers timeouts, refused
        // callbacks and logged exceptions alike.
        return succeeded ? LoginAttemptResult.Succeeded : LoginAttemptResult.Failed;
    }

    /// <summary>External cancellation of the current attempt.</summary>
    public void Cancel() => _attempt.Cancel();

    public void Dispose() => _attempt.Dispose();

    /// <summary>
    /// Run the sign-in phase, then — only when it redirected to the platform — one
    /// browser-setup phase bounded by its own <see cref="LoginPhase.BrowserSetup"/> timeout.
    /// Returns whether the attempt succeeded.
    /// </summary>
    private async Task<bool> RunPhasesAsync(
        TcpListener listener, PkceContext ctx, int port, CancellationToken ct)
    {
        var outcome = await RunPhaseAsync(LoginPhase.SignIn, listener, ctx, ct).ConfigureAwait(false);
        // Only a sign-in verdict can be RedirectToPlatform; any other outcome settles the attempt
        // after a single phase.
        if (outcome != LoginStepOutcome.RedirectToPlatform)
            return outcome == LoginStepOutcome.CommitAndSucceed;
        // A cancellation that raced the redirect must not start a phase that has already
        // been decided obsolete.
        ct.ThrowIfCancellationRequested();
        // The browser-setup phase begins.
        _hooks.BrowserSetupStarted(port);
        outcome = await RunPhaseAsync(LoginPhase.BrowserSetup, listener, ctx, ct).ConfigureAwait(false);
        return outcome == LoginStepOutcome.CommitAndSucceed;
    }

    /// <summary>
    /// One bounded login phase: accept its callback, exchange the code, and act on
    /// <see cref="LoginFlow.Decide"/>'s verdict. Inside
    /// <see cref="LoginStepOutcome.CommitAndSucceed"/> the success page is written first,
    /// then the tokens are persisted.
    /// </summary>
    private async Task<LoginStepOutcome> RunPhaseAsync(
        LoginPhase phase, TcpListener listener, PkceContext ctx, CancellationToken ct)
    {
        // A null callback means the phase timed out or ended without a code, and it is still
        // routed through the finally so nothing leaks.
        HeldCallback? callback = await WaitForPhaseCallbackAsync(phase, listener, ctx, ct).ConfigureAwait(false);
        TokenResponse? token = null;
        try
        {
            if (callback is null)
                return LoginStepOutcome.Fail;

            token = await _hooks.ExchangeCodeAsync(callback.Code, ctx, ct).ConfigureAwait(false);
            // Decide sees only whether the exchange produced a token and whether that token has an
            // organization, never the token itself.
            var outcome = LoginFlow.Decide(phase, token is not null, token?.HasOrgId ?? false);
            switch (outcome)
            {
                case LoginStepOutcome.CommitAndSucceed:
                    // The browser is answered before the tokens are committed, so a slow or
                    // failing commit cannot leave the tab waiting on an open connection.
                    await LoopbackResponses.SendSuccessPage(callback.Stream, ct).ConfigureAwait(false);
                    // A cancellation that raced the token endpoint must not start the
                    // persistence step that would publish this attempt's tokens.
                    ct.ThrowIfCancellationRequested();
                    // The token is non-null here because Decide only returns CommitAndSucceed when
                    // the exchange succeeded.
                    _hooks.CommitTokens(token!);
                    break;
                case LoginStepOutcome.RedirectToPlatform:
                    await RedirectToPlatformAsync(callback.Stream, ctx, ct).ConfigureAwait(false);
                    break;
                default:
                    // The default branch covers Fail and any other verdict, so every callback gets
                    // a page before its connection is disposed.
                    await FailLoginAsync(token is not null, callback.Stream, ct).ConfigureAwait(false);
                    break;
            }
            return outcome;
        }
        finally
        {
            // The held connection is closed only after its response is written, whichever branch
            // ran.
            callback?.Dispose();
        }
    }

    /// <summary>
    /// Wait for the current phase's callback under its own timeout; an expired phase is a
    /// failed attempt like any other (null).
    /// </summary>
    private async Task<HeldCallback?> WaitForPhaseCallbackAsync(
        LoginPhase phase, TcpListener listener, PkceContext ctx, CancellationToken ct)
    {
        // Linking to ct lets an external cancel end the wait while the phase timeout stays
        // separate from it.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each phase gets a fresh budget, so time spent in sign-in never shortens browser setup.
        timeoutCts.CancelAfter(_timeouts.For(phase));
        try
        {
            // IsOwnTimeout tells the phase's own timeout apart from cancellation of ct; only the
            // timeout is turned into null here, and anything else propagates.
            return await WaitForCallback(phase, listener, ctx, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (LoginFlow.IsOwnTimeout(
                timeoutCts.IsCancellationRequested, ct.IsCancellationRequested))
        {
            _hooks.LogWarn(new PluginLogEvent(
                "AUTH_LOGIN_TIMEOUT", new() { ["phase"] = LoginFlow.ToLogValue(phase) }));
            return null;
        }
    }

    /// <summary>
    /// The browser-setup second step: the context is refreshed before the platform url is
    /// built, so the new authorize url is the only one a later callback can match.
    /// </summary>
    private Task RedirectToPlatformAsync(Stream stream, PkceContext ctx, CancellationToken ct)
    {
        // Refresh replaces the state, so a callback that still carries the sign-in state is
        // refused in the setup phase.
        ctx.Refresh();
        var location = PlatformUrl.ConnectRhinoUrl(
            _hooks.PlatformBaseUrl(), _hooks.BuildAuthorizeUrl(ctx, promptNone: false));
        return LoopbackResponses.SendRedirect(stream, location, ct);
    }

    /// <summary>
    /// A phase that did not succeed. A failed exchange gets a plain failure page; an
    /// exchange that succeeded without an organization is logged and gets the setup page.
    /// </summary>
    private Task FailLoginAsync(bool exchangeSucceeded, Stream stream, CancellationToken ct)
    {
        if (!exchangeSucceeded)
            return LoopbackResponses.SendErrorPage(
                stream, "Login failed. Return to Rhino and try again.", ct);

        _hooks.LogWarn(new PluginLogEvent("AUTH_SETUP_CODE_MISSING_ORG"));
        return LoopbackResponses.SendErrorPage(
            stream, "Setup did not finish. Return to Rhino and sign in again.", ct);
    }

    /// <summary>
    /// Accept connections until one is the current phase's callback. Each accepted client
    /// is handled to completion — its response fully written — before the next is served.
    /// Returns null when the phase produced no callback (connection finished without one),
    /// throws OperationCanceledException when the token fires.
    /// </summary>
    private async Task<HeldCallback?> WaitForCallback(
        LoginPhase phase, TcpListener listener, PkceContext ctx, CancellationToken ct)
    {
        while (true)
        {
            // Cancelling ct, including the phase timeout, aborts the pending accept with
            // OperationCanceledException.
            var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            bool keepListening;
            string? code;
            try
            {
                (keepListening, code) =
                    await HandleConnectionAsync(client.GetStream(), phase, ctx, ct).ConfigureAwait(false);
            }
            catch
            {
                // A client that throws mid-handling is closed here because ownership never passed
                // to a HeldCallback.
                client.Dispose();
                throw;
            }
            // When a code is returned, ownership of the client moves to HeldCallback so the
            // connection stays open for the exchange.
            if (code is not null)
                return new HeldCallback(client, code);
            client.Dispose();
            // A connection that answered a final page without a code ends the phase; a 404 or idle
            // one keeps it listening.
            if (!keepListening)
                return null;
        }
    }

    /// <summary>
    /// Route one accepted connection: read its request under the idle-read timeout (no
    /// data is a silent close), answer the endpoint its parsed target names, and report
    /// whether listening continues and whether the tab's callback settled the phase
    /// (<c>Code</c> non-null).
    /// </summary>
    private async Task<(bool KeepListening, string? Code)> HandleConnectionAsync(
        NetworkStream stream, LoginPhase phase, PkceContext ctx, CancellationToken ct)
    {
        // A single read that yields no usable request keeps listening rather than failing the
        // phase.
        var request = await ReadRequestAsync(stream, ct).ConfigureAwait(false);
        if (request is null)
            return (KeepListening: true, Code: null);

        // An unparseable request line gets no response at all; the connection is just closed.
        var target = AuthCallbackParsing.ParseRequestTarget(request);
        if (target is null)
            return (KeepListening: true, Code: null);

        var path = target.Value.Path;
        if (IsPath(path, "/callback"))
            return await HandleCallbackAsync(stream, target.Value.Query, ctx, ct).ConfigureAwait(false);
        if (IsPath(path, "/retry"))
            return await HandleRetryAsync(stream, target.Value.Query, phase, ctx, ct).ConfigureAwait(false);
        if (IsPath(path, "/cancel"))
            return await HandleCancelAsync(stream, target.Value.Query, ctx, ct).ConfigureAwait(false);

        await LoopbackResponses.SendNotFound(stream, ct).ConfigureAwait(false);
        return (KeepListening: true, Code: null);
    }

    /// <summary>
    /// Read one request head under the idle-read timeout, bounded by <c>ct</c>. An idle
    /// tab is a silent connection close: this returns null (keep listening), while a
    /// cancellation of <c>ct</c> itself propagates to end the phase.
    /// </summary>
    private async Task<string?> ReadRequestAsync(NetworkStream stream, CancellationToken ct)
    {
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        readCts.CancelAfter(_timeouts.ConnectionRead);
        // Only the first read is taken, up to 4096 bytes; a request head longer than that, or
        // split across packets, is seen only in part.
        var buffer = new byte[4096];
        try
        {
            var bytesRead = await stream.ReadAsync(buffer, readCts.Token).ConfigureAwait(false);
            // A peer that closes without sending gives zero bytes and an empty string, and the
            // parser is left to reject it.
            return System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);
        }
        catch (OperationCanceledException)
            when (LoginFlow.IsOwnTimeout(readCts.IsCancellationRequested, ct.IsCancellationRequested))
        {
            _hooks.LogDebug(new PluginLogEvent("AUTH_LOOPBACK_IDLE_CLOSED"));
            return null;
        }
    }

    /// <summary>
    /// The platform's redirect target. Only a request carrying the current state may
    /// settle the phase; anything else is refused.
    /// </summary>
    private async Task<(bool KeepListening, string? Code)> HandleCallbackAsync(
        NetworkStream stream,
        Dictionary<string, string> query,
        PkceContext ctx,
        CancellationToken ct)
    {
        // A state mismatch keeps listening, so a stale tab cannot end the current phase.
        if (!CarriesCurrentState(query, ctx))
        {
            _hooks.LogWarn(new PluginLogEvent("AUTH_PKCE_STATE_MISMATCH"));
            await LoopbackResponses.SendErrorPage(stream,
                "This sign-in page is out of date. Continue in your newest sign-in tab, or return to Rhino.",
                ct).ConfigureAwait(false);
            return (KeepListening: true, Code: null);
        }

        if (query.TryGetValue("error", out var error))
            return await HandleCallbackErrorAsync(stream, error, query, ctx, ct).ConfigureAwait(false);

        // A present but empty code is treated the same as a missing one.
        if (!query.TryGetValue("code", out var code) || string.IsNullOrEmpty(code))
        {
            _hooks.LogWarn(new PluginLogEvent("AUTH_PKCE_CALLBACK_MISSING_CODE"));
            await LoopbackResponses.SendErrorPage(stream, "Login failed. Please try again.", ct).ConfigureAwait(false);
            // Failed phase; the token exchange is skipped entirely.
            return (KeepListening: false, Code: null);
        }

        // Listening stops here so the phase settles on exactly one code.
        return (KeepListening: false, Code: code);
    }

    /// <summary>
    /// A platform error callback: the unverified-email page when the message names
    /// verification, otherwise a plain failure. The description rides the URL
    /// percent-encoded, so it is decoded before it is shown.
    /// </summary>
    private async Task<(bool KeepListening, string? Code)> HandleCallbackErrorAsync(
        NetworkStream stream,
        string error,
        Dictionary<string, string> query,
        PkceContext ctx,
        CancellationToken ct)
    {
        query.TryGetValue("error_description", out var errorDescription);
        // Unescaping is applied to the parsed query value, so the description is decoded again
        // before it is shown.
        var message = !string.IsNullOrEmpty(errorDescription)
            ? Uri.UnescapeDataString(errorDescription)
            : "Login failed. Please try again.";

        // Log only the error code. Provider descriptions can disclose the account identity.
        _hooks.LogWarn(new PluginLogEvent("AUTH_PKCE_CALLBACK_ERROR", new()
        {
            ["oauth_error_code"] = error
        }));

        // Both conditions are needed: an access_denied without verification wording ends the phase
        // with a plain failure page.
        if (error.Equals("access_denied", StringComparison.OrdinalIgnoreCase)
            && message.Contains("verify", StringComparison.OrdinalIgnoreCase))
        {
            // The page's links carry the current state so a stale visit is refused
            // instead of replayed.
            await LoopbackResponses.SendVerifyEmailPage(stream, message, ctx.State, ct).ConfigureAwait(false);
            // Listening continues so the page's Continue or Cancel link can still reach this
            // phase.
            return (KeepListening: true, Code: null);
        }

        await LoopbackResponses.SendErrorPage(stream, message, ct).ConfigureAwait(false);
        return (KeepListening: false, Code: null);
    }

    /// <summary>
    /// Cancel: the phase ends as a failure (no code, so no exchange), and a stale tab's
    /// click is refused without side effects.
    /// </summary>
    private async Task<(bool KeepListening, string? Code)> HandleCancelAsync(
        NetworkStream stream,
        Dictionary<string, string> query,
        PkceContext ctx,
        CancellationToken ct)
    {
        // A stale tab's cancel is refused with a 404 and leaves the phase running.
        if (!CarriesCurrentState(query, ctx))
            return await RefuseAsync(stream, "AUTH_PKCE_CANCEL_STATE_MISMATCH", ct).ConfigureAwait(false);

        _hooks.LogInfo(new PluginLogEvent("AUTH_PKCE_BROWSER_CANCELLED"));
        await LoopbackResponses.SendCancelPage(stream, ct).ConfigureAwait(false);
        return (KeepListening: false, Code: null);
    }

    /// <summary>
    /// Retry from the unverified-email page: refresh the context and send the browser to a
    /// new authorize url. Only the sign-in phase accepts it.
    /// </summary>
    private async Task<(bool KeepListening, string? Code)> HandleRetryAsync(
        NetworkStream stream,
        Dictionary<string, string> query,
        LoginPhase phase,
        PkceContext ctx,
        CancellationToken ct)
    {
        // The browser-setup step never emits the unverified-email page.
        if (phase == LoginPhase.BrowserSetup)
            return await RefuseAsync(stream, "AUTH_PKCE_RETRY_REFUSED", ct).ConfigureAwait(false);

        // The phase check runs before the state check, so a setup-phase retry is refused even when
        // its state matches.
        if (!CarriesCurrentState(query, ctx))
            return await RefuseAsync(stream, "AUTH_PKCE_RETRY_STATE_MISMATCH", ct).ConfigureAwait(false);

        // Fresh state for the retry; the authorize url is built without prompt=none.
        ctx.Refresh();
        // The redirect is written before the log entry, and listening continues for the callback
        // from the new authorize URL.
        await LoopbackResponses.SendRedirect(
            stream, _hooks.BuildAuthorizeUrl(ctx, promptNone: false), ct).ConfigureAwait(false);
        _hooks.LogInfo(new PluginLogEvent("AUTH_PKCE_EMAIL_RETRY"));
        return (KeepListening: true, Code: null);
    }

    /// <summary>
    /// The loopback's one refusal: answer 404 with no side effect, so a request meant for
    /// neither a known endpoint nor the current state is self-evidently refused rather
    /// than replayed.
    /// </summary>
    private async Task<(bool KeepListening, string? Code)> RefuseAsync(
        NetworkStream stream, string eventCode, CancellationToken ct)
    {
        // Only the event code is logged; the query is never recorded.
        _hooks.LogWarn(new PluginLogEvent(eventCode));
        await LoopbackResponses.SendNotFound(stream, ct).ConfigureAwait(false);
        return (KeepListening: true, Code: null);
    }

    /// <summary>
    /// The state check every state-bearing endpoint runs first: a tab still holding a
    /// superseded phase's state cannot settle the current one.
    /// </summary>
    private static bool CarriesCurrentState(Dictionary<string, string> query, PkceContext ctx)
        => query.TryGetValue("state", out var state) && state == ctx.State;

    /// <summary>Endpoint paths compare ignoring case.</summary>
    private static bool IsPath(string path, string expected)
        => path.Equals(expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A callback whose token exchange still owes the browser its answer once the token
    /// endpoint returns: the connection stays open until the response is fully written.
    /// </summary>
    private sealed class HeldCallback : IDisposable
    {
        /// <summary>
        /// The client is kept so that Dispose closes the socket along with the stream taken from
        /// it.
        /// </summary>
        private readonly TcpClient _client;

        public HeldCallback(TcpClient client, string code)
        {
            _client = client;
            Stream = client.GetStream();
            Code = code;
        }

        public NetworkStream Stream { get; }
        public string Code { get; }

        public void Dispose() => _client.Dispose();
    }

    private static void StopQuietly(TcpListener? listener)
    {
        // Only exceptions raised by Stop itself are swallowed here; failures in the login are
        // logged elsewhere.
        try { listener?.Stop(); } catch { /* already stopped */ }
    }
}
