namespace DalnoRel.Server;

/// <summary>
/// Hub egress credential view over AuthManager: the single source of truth for the
/// logged-in session and org claim, never a copy of token material.
/// </summary>
internal sealed class AuthManagerTokenProvider : IAuthTokenProvider
{
    private readonly AuthManager _auth;

    public AuthManagerTokenProvider(AuthManager auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Restoring, SessionExpired and login states all count as having a session; only
    /// NotAuthenticated does not.
    /// </summary>
    public bool HasSession => _auth.State != AuthState.NotAuthenticated;

    public string? Zone => _auth.Profile?.Zone;

    /// <summary>
    /// Every call goes to the manager, so this class holds no token of its own.
    /// </summary>
    public Task<string?> GetAccessTokenAsync() => _auth.GetAccessToken();

    public void InvalidateAccessToken() => _auth.InvalidateAccessToken();
}
