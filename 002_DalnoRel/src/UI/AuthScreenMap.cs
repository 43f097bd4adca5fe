using System;
using DalnoRel.Server;

namespace DalnoRel.UI;

/// <summary>
/// The auth-screen ID rendered for an <see cref="AuthState"/>, or <c>null</c> when the
/// restored session is authenticated (the caller shows the Q&amp;A view). The host ships
/// only the literal ID; the IDs are shell-defined.
/// </summary>
internal static class AuthScreenMap
{
    public static string? ForState(AuthState state)
    {
        // Both NotAuthenticated and SessionExpired lead back to the welcome screen.
        return state switch
        {
            AuthState.Authenticated => null,
            AuthState.NotAuthenticated or AuthState.SessionExpired => "welcome",
            AuthState.Restoring => "restoring",
            AuthState.Authenticating => "login_progress",
            AuthState.AwaitingBrowserSetup => "browser_setup",
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown auth state"),
        };
    }
}
