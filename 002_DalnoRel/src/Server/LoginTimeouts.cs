using System;

namespace DalnoRel.Server;

/// <summary>Per-phase timeouts for the login flow. Init-only record so individual phases can be overridden via <c>with</c>.</summary>
internal sealed record LoginTimeouts(
    TimeSpan SignIn,
    TimeSpan BrowserSetup,
    TimeSpan ConnectionRead)
{
    /// <summary>
    /// Browser setup gets 15 minutes against 5 for sign-in; connection reads get 5 seconds.
    /// </summary>
    public static readonly LoginTimeouts Default = new(
        SignIn: TimeSpan.FromMinutes(5),
        BrowserSetup: TimeSpan.FromMinutes(15),
        ConnectionRead: TimeSpan.FromSeconds(5));

    /// <summary>
    /// ConnectionRead has no phase here; an unknown phase throws.
    /// </summary>
    public TimeSpan For(LoginPhase phase) => phase switch
    {
        LoginPhase.SignIn => SignIn,
        LoginPhase.BrowserSetup => BrowserSetup,
        _ => throw new ArgumentOutOfRangeException(nameof(phase), phase, "Unknown login phase"),
    };
}
