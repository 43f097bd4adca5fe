namespace DalnoRel.Server;

/// <summary>
/// Pure decision table for plugin-startup session restore.
/// Kept free of network and credential I/O.
/// </summary>
internal static class AuthRestorePolicy
{
    /// <summary>
    /// Whether plugin startup may begin a restore. Only from NotAuthenticated; an attempt
    /// already in flight is never started twice.
    /// </summary>
    public static bool CanStartRestore(AuthState current) => current == AuthState.NotAuthenticated;

    /// <summary>
    /// Maps a refresh-token load to the post-load state: a readable token proceeds to a refresh
    /// (Restoring), an unavailable store expires the session, and anything else is a clean
    /// signed-out start.
    /// </summary>
    public static AuthState StateAfterLoad(CredentialLoadResult? result) => result switch
    {
        { Outcome: CredentialLoadOutcome.Found, Value: { Length: > 0 } } => AuthState.Restoring,
        { Outcome: CredentialLoadOutcome.Unavailable } => AuthState.SessionExpired,
        _ => AuthState.NotAuthenticated,
    };

    /// <summary>
    /// Maps the refresh outcome to the settled state. Only Success restores a session;
    /// an invalid grant or missing org returns the user to a clean sign-in, while any other
    /// outcome leaves the session expired.
    /// </summary>
    public static AuthState StateAfterRefresh(TokenRefreshOutcome outcome)
    {
        // TransientFailure at startup gives SessionExpired rather than signing out, so the stored
        // token is kept for a later retry.
        return outcome switch
        {
            TokenRefreshOutcome.Success => AuthState.Authenticated,
            TokenRefreshOutcome.InvalidGrant or TokenRefreshOutcome.MissingOrg => AuthState.NotAuthenticated,
            _ => AuthState.SessionExpired,
        };
    }

    /// <summary>
    /// State to settle on when the restore attempt faults: only a restore that had actually found
    /// a stored token should land in SessionExpired; otherwise the caller is signed out.
    /// </summary>
    public static AuthState StateAfterFault(bool hadStoredToken) =>
        hadStoredToken ? AuthState.SessionExpired : AuthState.NotAuthenticated;

    /// <summary>The restore may settle only while still Restoring; a login or sign-out owns any other state.</summary>
    public static bool ShouldApplyRestoreResult(AuthState current) => current == AuthState.Restoring;

    /// <summary>True while interactive login is still running and owns sign-out/cancel.</summary>
    public static bool IsLoginInProgress(AuthState current) =>
        current is AuthState.Authenticating or AuthState.AwaitingBrowserSetup;

    /// <summary>
    /// Whether a new interactive login may start. Never while login is in progress or a restore owns
    /// the shared refresh gate.
    /// </summary>
    public static bool CanStartLogin(AuthState current) =>
        !IsLoginInProgress(current) && current != AuthState.Restoring;

    /// <summary>Cancel never applies to a background restore.</summary>
    public static bool CanCancelLogin(AuthState current) => current != AuthState.Restoring;
}
