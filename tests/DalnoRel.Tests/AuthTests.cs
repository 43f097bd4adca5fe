/*
 * Runs sign-in end to end: each test builds a new DalnoRelPlugin, uses ChooseAccount to pick the
 * account the services return, and drives AuthManager through StartLogin, InitializeAsync,
 * InvalidateAccessToken, CancelLogin and Logout. It then checks State, Profile and the lines the
 * services print. The services come from the shared "services" collection fixture, so their
 * printed lines and stored sessions carry over between tests. That is why helpers clear the line
 * buffer before waiting on a line, and why each logout waits for the services' logout line. The
 * Core API tests call CorePlatformApi and the tab presenters with a live, revoked or unreachable
 * session.
 */
using DalnoRel.Server;

namespace DalnoRel.Tests;

/// <summary>Sign-in through AuthManager against the services stand-in (browser stand-in on PATH,
/// loopback callback, refresh token kept by WindowsCredentialStore over the DPAPI stand-in), and the
/// Core API through CorePlatformApi as DalnoRelPlugin builds them.</summary>
[Collection("services")]
public sealed class AuthTests
{
    private const string Mira = "mira@harbor.example";   // org, grant:read:any
    private const string Tomas = "tomas@harbor.example"; // org, no permissions
    private const string Noor = "noor@solo.example";     // no org
    private readonly ServicesFixture _services;

    public AuthTests(ServicesFixture services) => _services = services;

    /// <summary>A plug-in as Rhino creates it: its settings are read from the settings file on first use.</summary>
    private static DalnoRelPlugin NewPlugin() => TestHost.Ui(() => new DalnoRelPlugin());

    /// <summary>
    /// Called before each StartLogin, so the sign-in started next returns this account.
    /// </summary>
    private void ChooseAccount(string email) => _services.ChooseAccount(email);

    /// <summary>
    /// Builds a new plug-in and signs it in. The test fails unless the login task ends within 20 s
    /// in the Authenticated state. The caller then holds a live session and must log it out.
    /// </summary>
    private DalnoRelPlugin LogIn(string email)
    {
        var plugin = NewPlugin();
        ChooseAccount(email);
        // Wait returns false on timeout, so the message marks a login that hung apart from one
        // that ended in another state.
        Assert.True(plugin.AuthManager.StartLogin().Wait(20000), "login did not finish");
        Assert.Equal(AuthState.Authenticated, plugin.AuthManager.State);
        return plugin;
    }

    /// <summary>Signs in as the account, runs the body with the plug-in and logs out however the
    /// body ends.</summary>
    private void SignedIn(string email, Action<DalnoRelPlugin> body)
    {
        var plugin = LogIn(email);
        // The finally ends the session even when an assertion in the body throws, so the next test
        // never starts signed in.
        try { body(plugin); }
        finally { LogOut(plugin.AuthManager); }
    }

    /// <summary>Logs out and waits until the services have ended the session, so a late revoke
    /// can't end the next test's session.</summary>
    private void LogOut(AuthManager auth)
    {
        // Clearing first makes WaitForLine match only the logout line this call causes, not one
        // left over from an earlier test.
        _services.ClearLines();
        auth.Logout();
        Assert.True(_services.WaitForLine(l => l.StartsWith("[auth] logout")));
    }

    /// <summary>Ends the browser's session at the sign-in service, as signing out elsewhere does:
    /// the refresh tokens of the account are revoked while the plug-in still holds one.</summary>
    private void RevokeAtService()
    {
        _services.ClearLines();
        using var http = new HttpClient();
        // Calls the sign-in service's logout endpoint directly with the client id. The plug-in is
        // not told, so its stored refresh token goes invalid only at the service.
        http.GetAsync($"{Config.AuthBaseUrl}/v2/logout?client_id={Config.Auth0ClientId}").Wait();
        Assert.True(_services.WaitForLine(l => l.Contains("refresh token(s) revoked")));
    }

    /// <summary>
    /// Acts as a restart: a new plug-in runs InitializeAsync, which works from the stored refresh
    /// token. The new plug-in is handed back so the caller can inspect its Profile.
    /// </summary>
    internal static AuthState Restore(out DalnoRelPlugin plugin)
    {
        plugin = NewPlugin();
        Assert.True(plugin.AuthManager.InitializeAsync().Wait(20000), "restore did not finish");
        return plugin.AuthManager.State;
    }

    /// <summary>
    /// The variable is process-wide. The old value is put back in the finally, even when it was
    /// null, so a redirected URL never outlasts the body.
    /// </summary>
    private static void WithEnv(string name, string value, Action body)
    {
        var saved = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try { body(); }
        finally { Environment.SetEnvironmentVariable(name, saved); }
    }

    // ---------------------------------------------------------------- sign-in

    [Fact]
    public void LogIn_ExchangesTheCallbackCode_ProfileFromTokenClaims()
    {
        var plugin = NewPlugin();
        var states = new List<AuthState>();
        // The list is locked because the event can be raised on a thread other than the test's.
        plugin.AuthManager.AuthStateChanged += s => { lock (states) states.Add(s); };
        ChooseAccount(Mira);
        Assert.True(plugin.AuthManager.StartLogin().Wait(20000));
        try
        {
            // Exactly these two states, in this order: no other transition happens during a
            // successful login.
            Assert.Equal(new[] { AuthState.Authenticating, AuthState.Authenticated }, states);
            var p = plugin.AuthManager.Profile!;
            // All five profile fields are compared as one tuple, so a failure shows every field at
            // once.
            Assert.Equal((Mira, "Mira Holm", "org_harbor", "eu", true), (p.Email, p.DisplayName, p.OrgId, p.Zone, p.CanReadGrants));
            Assert.True(_services.WaitForLine(l => l == $"[auth] token (authorization_code) issued to {Mira}"));
            Assert.False(string.IsNullOrEmpty(plugin.AuthManager.GetAccessToken().Result));
        }
        finally { LogOut(plugin.AuthManager); }
    }

    [Fact]
    public void StaleAccessToken_IsRefreshedWithTheStoredRefreshToken() => SignedIn(Tomas, plugin =>
    {
        var auth = plugin.AuthManager;
        _services.ClearLines();
        // Drops the cached access token so that GetAccessToken has to use the stored refresh
        // token. The refresh_token grant line below proves that it did.
        auth.InvalidateAccessToken();
        Assert.False(string.IsNullOrEmpty(auth.GetAccessToken().Result));
        Assert.True(_services.WaitForLine(l => l == $"[auth] token (refresh_token) issued to {Tomas}"));
        Assert.Equal(AuthState.Authenticated, auth.State);
    });

    [Fact]
    public void RestartedPlugin_RestoresSessionFromStoredRefreshToken() => SignedIn(Tomas, _ =>
    {
        // The first plug-in is still signed in, and the second restores the same account from the
        // refresh token the first one stored.
        Assert.Equal(AuthState.Authenticated, Restore(out var second));
        Assert.Equal(Tomas, second.AuthManager.Profile!.Email);
    });

    [Fact]
    public void Restore_WithRefreshTokenRevokedAtService_SignsOutAndForgetsIt() => SignedIn(Mira, _ =>
    {
        RevokeAtService();
        // The service refuses the refresh, so the restore ends NotAuthenticated rather than
        // SessionExpired.
        Assert.Equal(AuthState.NotAuthenticated, Restore(out var second));
        // invalid_grant cleared the stored token: a later restart has nothing to restore.
        _services.ClearLines();
        Assert.Equal(AuthState.NotAuthenticated, Restore(out _));
        // 500 ms with no token line shows that the third restore made no token request at all.
        Assert.False(_services.WaitForLine(l => l.StartsWith("[auth] token"), 500));
    });

    [Fact]
    public void Restore_WithSignInServiceDown_ExpiresSessionButKeepsToken() => SignedIn(Tomas, _ =>
    {
        // With the sign-in URL pointed at a local port the test expects to be unreachable, the
        // refresh cannot reach the service. The state is SessionExpired, and the token is kept.
        WithEnv("DALNOREL_AUTH_URL", "http://127.0.0.1:10009",
            () => Assert.Equal(AuthState.SessionExpired, Restore(out _)));
        // Once the variable is put back, the kept token restores the session.
        Assert.Equal(AuthState.Authenticated, Restore(out _));
    });

    [Fact]
    public void LogIn_AccountWithoutOrg_WaitsForBrowserSetupWithoutSession()
    {
        var auth = NewPlugin().AuthManager;
        ChooseAccount(Noor);
        var login = auth.StartLogin();
        try
        {
            // The account has no org, so the login stops at AwaitingBrowserSetup even though a
            // code was exchanged for tokens.
            Assert.True(TestHost.WaitUntil(() => auth.State == AuthState.AwaitingBrowserSetup), $"state {auth.State}");
            Assert.True(_services.WaitForLine(l => l == $"[auth] token (authorization_code) issued to {Noor}"));
            Assert.Null(auth.Profile);
            Assert.Null(auth.GetAccessToken().Result);
        }
        finally
        {
            // The login task is still waiting on browser setup. It is cancelled and awaited so
            // that its callback listener is free for the next test.
            auth.CancelLogin();
            login.Wait(10000);
        }
    }

    [Fact]
    public void CancelLogin_EndsAttemptAndFreesTheCallbackListener()
    {
        var auth = NewPlugin().AuthManager;
        ChooseAccount(Noor);
        var login = auth.StartLogin();
        Assert.True(TestHost.WaitUntil(() => auth.State == AuthState.AwaitingBrowserSetup));
        auth.CancelLogin();
        // Cancelling must end the task within 5 s and leave the manager signed out.
        Assert.True(login.Wait(5000), "cancelled login still running");
        Assert.Equal(AuthState.NotAuthenticated, auth.State);
        // The next login binds the same loopback port and completes.
        ChooseAccount(Mira);
        Assert.True(auth.StartLogin().Wait(20000));
        Assert.Equal(AuthState.Authenticated, auth.State);
        // This call is what ends the session the second login opened.
        LogOut(auth);
    }

    [Fact]
    public void LogOut_DuringLogin_SupersedesTheAttempt()
    {
        var auth = NewPlugin().AuthManager;
        ChooseAccount(Noor);
        var login = auth.StartLogin();
        Assert.True(TestHost.WaitUntil(() => auth.State == AuthState.AwaitingBrowserSetup));
        LogOut(auth);
        // The Log Out button is there during a login; the attempt must not live on to sign in later.
        var ended = login.Wait(5000);
        // If the attempt outlived the logout, it is cancelled before the assertion so that it
        // doesn't keep the callback listener bound for later tests.
        if (!ended) auth.CancelLogin();
        Assert.True(ended, "login still running after log out");
        Assert.Equal(AuthState.NotAuthenticated, auth.State);
    }

    // ---------------------------------------------------------------- Core API

    [Fact]
    public void OrgGrants_WithoutGrantPermission_Forbidden_AndHiddenInUsageTab() => SignedIn(Tomas, plugin =>
    {
        // The account has no permissions, so the grants call is Forbidden. The usage tab then
        // hides the org section but marks it Ready, not Error, and the personal tiles still load.
        Assert.Equal(PlatformFetchStatus.Forbidden, plugin.CorePlatformApi.GetOrgGrantsAsync().Result.Status);
        var view = new UsageTabPresenter(plugin.CorePlatformApi).LoadAsync(includeOrg: true).Result;
        Assert.Equal((false, SectionStatus.Ready), (view.Org.Visible, view.Org.Status));
        Assert.Equal(SectionStatus.Ready, view.MyUsage.TilesStatus);
    });

    [Fact]
    public void SettingsTab_LoadsUserSettingsAndOrgCard() => SignedIn(Tomas, plugin =>
    {
        var view = new SettingsTabPresenter(plugin.CorePlatformApi).LoadAsync().Result;
        // The records are compared by value, so each served setting and org field has to match.
        Assert.Equal(new SettingsGroup(SectionStatus.Ready, new SettingsValues("de", true)), view.Settings);
        Assert.Equal(new OrgGroup(SectionStatus.Ready, new OrgInfo("Harbor Works", "3", "eu", true)), view.Org);
    });

    [Theory]
    [InlineData("never signed in")]
    [InlineData("revoked elsewhere")]
    public void CoreApi_WithoutLiveSession_IsUnauthorized(string how)
    {
        DalnoRelPlugin plugin;
        if (how == "never signed in")
        {
            plugin = NewPlugin();
        }
        else
        {
            plugin = LogIn(Mira);
            RevokeAtService();
            plugin.AuthManager.InvalidateAccessToken(); // as after the access token expires
        }
        // Both paths end the same way: the call is Unauthorized and the manager is left
        // NotAuthenticated. In the revoked case, the refresh after the dropped access token is
        // refused.
        Assert.Equal(PlatformFetchStatus.Unauthorized, plugin.CorePlatformApi.GetSettingsAsync().Result.Status);
        Assert.Equal(AuthState.NotAuthenticated, plugin.AuthManager.State);
        // Only the signed-in path has a login whose logout line can be waited for.
        if (how == "revoked elsewhere") LogOut(plugin.AuthManager);
    }

    [Fact]
    public void CoreApi_ServiceDown_IsUnavailable() => SignedIn(Tomas, plugin =>
        WithEnv("DALNOREL_CORE_API_URL", "http://127.0.0.1:10009", () =>
        {
            // An unreachable Core API is reported as Unavailable, not Unauthorized. The settings
            // presenter marks both of its groups as Error.
            Assert.Equal(PlatformFetchStatus.Unavailable, plugin.CorePlatformApi.GetMyUsageAsync().Result.Status);
            var view = new SettingsTabPresenter(plugin.CorePlatformApi).LoadAsync().Result;
            Assert.Equal((SectionStatus.Error, SectionStatus.Error), (view.Settings.Status, view.Org.Status));
        }));
}
