/*
 * Unit tests for the plug-in's pure decision and parsing functions, each called directly with
 * fixed inputs and no document, panel or services. The cases cover reconnect and rate-limit
 * timing, version and input gates, sign-in states, callback and token parsing, start and shutdown
 * decisions, batch rollback, transform reading, rounding and placement numbers, page references,
 * images, snapshots and Core API bodies. FixedRandom pins every random draw and Jwt builds tokens
 * with chosen claims, so each expectation is an exact value worked out from its inputs.
 */
using System.Text;
using System.Text.Json;
using DalnoRel.Server;
using DalnoRel.Server.Models;
using DalnoRel.Server.Ops;
using DalnoRel.UI;
using Rhino.Geometry;

namespace DalnoRel.Tests;

/// <summary>The pure rules the jobs rest on: reconnect and sign-in decisions, batch rollback,
/// scene transform reading, page input, image and snapshot handling, Core API parsing and the
/// numeric rules of op results.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// A Random whose NextDouble always returns the given value, so jitter becomes repeatable. Only
    /// NextDouble is overridden; Random's other methods are left as they are.
    /// </summary>
    private sealed class FixedRandom(double value) : Random
    {
        /// <summary>
        /// Returns the fixed value on every call.
        /// </summary>
        public override double NextDouble() => value;
    }

    /// <summary>
    /// Builds a three-part token with a fixed header and a fixed signature text around the chosen
    /// payload. The payload is base64url without padding: + becomes -, / becomes _, and trailing =
    /// are cut. This lets tests set claims directly.
    /// </summary>
    private static string Jwt(string payloadJson) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    // ── Connection (job 9-11) ──────────────────────────────────────────────

    [Theory]
    [InlineData(-1, 1)]
    [InlineData(4, 16)]
    [InlineData(5, 30)]
    [InlineData(1000, 30)]
    public void Reconnect_DelayDoublesFromOneSecondCappedAtThirty(int attempt, double seconds) =>
        Assert.Equal(TimeSpan.FromSeconds(seconds), ReconnectPolicy.NextDelay(attempt));

    [Fact]
    public void Reconnect_JitterStaysWithinTwentyPercent()
    {
        var tenSeconds = TimeSpan.FromSeconds(10);
        // With a 10 s delay, a draw of 0 gives 8 s and 0.5 gives 10 s, so jitter spans 0.8 to 1.2
        // times the delay. A draw just under 1 stays below 12 s. Seconds compare to 9 decimal
        // places.
        Assert.Equal(8, ReconnectPolicy.ApplyJitter(tenSeconds, new FixedRandom(0)).TotalSeconds, 9);
        Assert.Equal(10, ReconnectPolicy.ApplyJitter(tenSeconds, new FixedRandom(0.5)).TotalSeconds, 9);
        Assert.True(ReconnectPolicy.ApplyJitter(tenSeconds, new FixedRandom(0.9999999)).TotalSeconds < 12);
    }

    [Fact]
    public void Reconnect_OnlyStableSessionsResetBackoff_AndTerminalStatesStayDown()
    {
        // Backoff resets only when the flag is true and the session lasted at least 20 s. 19 s
        // isn't enough, and a false flag never resets, even after 5 minutes.
        Assert.True(ReconnectPolicy.ShouldResetBackoff(true, TimeSpan.FromSeconds(20)));
        Assert.False(ReconnectPolicy.ShouldResetBackoff(true, TimeSpan.FromSeconds(19)));
        Assert.False(ReconnectPolicy.ShouldResetBackoff(false, TimeSpan.FromMinutes(5)));

        // These four states must never reconnect by themselves. Every other enum value must, and
        // the loop checks all values, so any state added later is covered too.
        var stayDown = new[] { ConnectionStateKind.Rejected, ConnectionStateKind.BusyElsewhere, ConnectionStateKind.Displaced, ConnectionStateKind.PendingActivation };
        foreach (var kind in Enum.GetValues<ConnectionStateKind>())
            Assert.Equal(!stayDown.Contains(kind), ReconnectPolicy.ShouldAutoReconnect(kind));
    }

    [Theory]
    [InlineData(1, null, "Wait", 1.0, true)]     // ladder: first 429 waits 1 s and drops the token
    [InlineData(3, null, "Wait", 4.0, false)]    // ladder: third waits 4 s
    [InlineData(5, 2500L, "Wait", 2.5, false)]   // the server's hint wins, the fifth still waits
    [InlineData(2, 0L, "Wait", 0.0, false)]      // a zero hint retries at once
    [InlineData(6, null, "GiveUp", 0.0, false)]  // past five in a row
    [InlineData(1, 120001L, "GiveUp", 0.0, true)] // a hint above two minutes
    public void RateLimit_Decision(int count, long? retryAfterMs, string action, double seconds, bool invalidate)
    {
        // A fixed draw of 0.5 makes each decision repeatable, so delays compare exactly to 9
        // decimal places.
        var d = RateLimitRetryPolicy.Decide(count, retryAfterMs, new FixedRandom(0.5));
        Assert.Equal(Enum.Parse<RateLimitAction>(action), d.Action);
        Assert.Equal(seconds, d.Delay.TotalSeconds, 9);
        Assert.Equal(invalidate, d.InvalidateToken);
    }

    [Theory]
    [InlineData("1.0.0", "1.2.0", "UpdateRequired", true)]
    [InlineData("1.2.0", "1.2.0", "UpToDate", false)]
    [InlineData("1.0.0", null, "NoRequirement", false)]
    [InlineData("dev", "1.0.0", "PluginVersionUnparsable", false)]
    [InlineData("1.0.0", "soon", "RequiredVersionUnparsable", false)]
    public void VersionGate_EachOutcomeSetsTheGate(string plugin, string? required, string status, bool blocked)
    {
        // The gate reads the plug-in's version through a delegate, so each case supplies its own
        // version text.
        var gate = new VersionGate(() => plugin);
        gate.Check("999.0"); // a prior requirement the new verdict must replace
        var outcome = gate.Check(required);
        Assert.Equal(Enum.Parse<VersionCheckStatus>(status), outcome.Status);
        // Only UpdateRequired leaves the gate blocked with the required version kept; every other
        // outcome clears both the block and the version left by the earlier check.
        Assert.Equal(blocked, gate.IsUpdateRequired);
        Assert.Equal(blocked ? required : null, gate.RequiredVersion);
    }

    [Theory]
    [InlineData("send_message", true, true, null)]
    [InlineData("voice_audio", true, true, "PLUGIN_UPDATE_REQUIRED")]
    [InlineData("compact_context", false, false, null)]
    [InlineData("stop", true, false, null)]
    public void UpdateGate_BlocksOnlyNewUserInputWhileUpdateRequired(string cmd, bool updateRequired, bool blocked, string? voiceCode)
    {
        // Blocked commands also show the update screen, and a blocked voice_audio additionally
        // carries the PLUGIN_UPDATE_REQUIRED code. stop passes even while an update is required,
        // and nothing is blocked when none is.
        var outcome = UserInputGate.OutcomeFor(cmd, updateRequired);
        Assert.Equal(blocked, outcome.IsBlocked);
        Assert.Equal(blocked, outcome.ShowUpdateScreen);
        Assert.Equal(voiceCode, outcome.VoiceErrorCode);
    }

    // ── Sign-in (jobs 4-8) ─────────────────────────────────────────────────

    [Theory]
    [InlineData("""{"error":"invalid_grant","error_description":"revoked"}""", true)]
    [InlineData("""{"error":"invalid_request"}""", false)]
    [InlineData("""{"error":5}""", false)]
    [InlineData("<html>bad gateway</html>", false)]
    [InlineData("", false)]
    public void Refresh_OnlyInvalidGrantBodyRevokesTheSession(string body, bool invalidGrant) =>
        Assert.Equal(invalidGrant, AuthRefreshClassifier.IsInvalidGrantResponse(body));

    [Fact]
    public void Refresh_ParsedTokenWithoutOrgIsMissingOrg_UnparsedIsTransient()
    {
        // A token that parsed and has an org is Success, and one that parsed without an org is
        // MissingOrg. One that didn't parse is TransientFailure whatever the second flag says.
        Assert.Equal(TokenRefreshOutcome.Success, AuthRefreshClassifier.ClassifyRefreshedToken(true, true));
        Assert.Equal(TokenRefreshOutcome.MissingOrg, AuthRefreshClassifier.ClassifyRefreshedToken(true, false));
        Assert.Equal(TokenRefreshOutcome.TransientFailure, AuthRefreshClassifier.ClassifyRefreshedToken(false, true));
    }

    [Fact]
    public void Restore_StateAfterLoadAndRefresh()
    {
        // A stored non-empty refresh token leads to Restoring. An empty one, none found or a null
        // result all mean signed out, while an unavailable store gives SessionExpired instead.
        Assert.Equal(AuthState.Restoring, AuthRestorePolicy.StateAfterLoad(CredentialLoadResult.Found("rt")));
        Assert.Equal(AuthState.NotAuthenticated, AuthRestorePolicy.StateAfterLoad(CredentialLoadResult.Found("")));
        Assert.Equal(AuthState.NotAuthenticated, AuthRestorePolicy.StateAfterLoad(CredentialLoadResult.NotFound));
        Assert.Equal(AuthState.NotAuthenticated, AuthRestorePolicy.StateAfterLoad(null));
        Assert.Equal(AuthState.SessionExpired, AuthRestorePolicy.StateAfterLoad(CredentialLoadResult.Unavailable));

        // After a refresh, only a transient failure keeps the session as expired. Invalid grant
        // and missing org both sign out.
        Assert.Equal(AuthState.Authenticated, AuthRestorePolicy.StateAfterRefresh(TokenRefreshOutcome.Success));
        Assert.Equal(AuthState.NotAuthenticated, AuthRestorePolicy.StateAfterRefresh(TokenRefreshOutcome.InvalidGrant));
        Assert.Equal(AuthState.NotAuthenticated, AuthRestorePolicy.StateAfterRefresh(TokenRefreshOutcome.MissingOrg));
        Assert.Equal(AuthState.SessionExpired, AuthRestorePolicy.StateAfterRefresh(TokenRefreshOutcome.TransientFailure));
    }

    [Theory]
    [InlineData("NotAuthenticated", true, true)]
    [InlineData("Authenticating", false, true)]
    [InlineData("AwaitingBrowserSetup", false, true)]
    [InlineData("Restoring", false, false)]
    public void Login_StartAndCancelByState(string state, bool canStart, bool canCancel)
    {
        // Login can start only from NotAuthenticated among these states. Cancel is allowed
        // everywhere except Restoring.
        var s = Enum.Parse<AuthState>(state);
        Assert.Equal(canStart, AuthRestorePolicy.CanStartLogin(s));
        Assert.Equal(canCancel, AuthRestorePolicy.CanCancelLogin(s));
    }

    [Theory]
    [InlineData("SessionExpired", "welcome")]
    [InlineData("Restoring", "restoring")]
    [InlineData("Authenticating", "login_progress")]
    [InlineData("AwaitingBrowserSetup", "browser_setup")]
    [InlineData("Authenticated", null)]
    public void AuthScreen_ForEachState(string state, string? screen) =>
        Assert.Equal(screen, AuthScreenMap.ForState(Enum.Parse<AuthState>(state)));

    [Fact]
    public void Callback_RequestLineIsParsedIntoPathAndQuery()
    {
        // The key Code is found as code, and a%2Fb is percent-decoded to a/b. Only the first =
        // splits a pair, so state=x=y gives x=y, and a bare key with no = is dropped.
        var target = AuthCallbackParsing.ParseRequestTarget("GET /callback?Code=a%2Fb&state=x=y&flag HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n")!.Value;
        Assert.Equal("/callback", target.Path);
        Assert.Equal("a/b", target.Query["code"]);
        Assert.Equal("x=y", target.Query["state"]);
        Assert.False(target.Query.ContainsKey("flag"));
        // A path with no query gives an empty map rather than null, while a line with no request
        // target gives null.
        Assert.Empty(AuthCallbackParsing.ParseRequestTarget("GET /retry HTTP/1.1")!.Value.Query);
        Assert.Null(AuthCallbackParsing.ParseRequestTarget("garbage"));
    }

    [Fact]
    public void Token_ParsedWithClaims_RotationAndRejections()
    {
        // The payload carries an org claim and the grant:read:any permission, which set HasOrgId
        // and CanReadGrants.
        var access = Jwt("""{"sub":"u1","email":"a@b.c","https://dalnorel.ai/orgId":"org1","permissions":["grant:read:any"]}""");
        var t = TokenResponse.Parse($$"""{"access_token":"{{access}}","refresh_token":"r2","expires_in":3600}""")!;
        Assert.True(t.HasOrgId);
        Assert.Equal("r2", t.RefreshToken);
        Assert.Equal(3600, t.ExpiresInSeconds);
        Assert.True(t.Profile.CanReadGrants);

        // An empty refresh_token reads as null, and an opaque access token has no org. A missing
        // access token, a non-numeric expires_in, or text that isn't JSON rejects the whole
        // response.
        Assert.Null(TokenResponse.Parse($$"""{"access_token":"{{access}}","refresh_token":""}""")!.RefreshToken);
        Assert.False(TokenResponse.Parse("""{"access_token":"opaque"}""")!.HasOrgId);
        Assert.Null(TokenResponse.Parse("""{"refresh_token":"r2"}"""));
        Assert.Null(TokenResponse.Parse($$"""{"access_token":"{{access}}","expires_in":"soon"}"""));
        Assert.Null(TokenResponse.Parse("not json"));
    }

    // ── Start and shutdown (jobs 2, 30) ────────────────────────────────────

    [Theory]
    [InlineData(false, true, false, "Skip")]
    [InlineData(false, false, false, "Wait")]
    [InlineData(true, false, true, "MarkShown")]
    [InlineData(true, false, false, "Open")]
    public void FirstRun_Decision(bool hasDoc, bool flagSet, bool visible, string decision) =>
        Assert.Equal(Enum.Parse<FirstRunDecision>(decision), FirstRunPanelPolicy.Decide(hasDoc, flagSet, visible));

    [Theory]
    [InlineData("Exit", true, true)]
    [InlineData("quit", false, true)]
    [InlineData("Close", false, true)]
    [InlineData("Close", true, false)]
    [InlineData("Delete", false, false)]
    [InlineData(null, false, false)]
    public void Shutdown_CommandsThatEndTheSession(string? name, bool isMac, bool shutdown) =>
        Assert.Equal(shutdown, ShutdownCommandPolicy.IsShutdownCommand(name, isMac));

    // ── Batches (jobs 14-16) ───────────────────────────────────────────────

    [Theory]
    [InlineData("OpFailure", true, true, false, "RolledBack")]
    [InlineData("FinalizeFailure", true, true, true, "RolledBackAssetsKept")]
    [InlineData("OpFailure", true, false, false, "NotNeeded")]
    [InlineData("OpFailure", false, true, false, "Failed")]
    [InlineData("BatchTimeout", true, true, false, "Persisted")]
    [InlineData("OpTimeout", true, true, false, "Failed")]
    [InlineData("UnexpectedException", true, false, false, "Failed")]
    public void Rollback_StatusByTerminal(string terminal, bool hasRecord, bool touched, bool kept, string status)
    {
        // The three flags pick between rolled back, not needed and failed: with a record and
        // touched it is RolledBack, and with kept assets RolledBackAssetsKept. Untouched is
        // NotNeeded and no record is Failed. BatchTimeout is Persisted, and OpTimeout and
        // UnexpectedException are Failed.
        var t = Enum.Parse<BatchTerminalStatus>(terminal);
        Assert.Equal(Enum.Parse<BatchRollbackStatus>(status), BatchRollbackPolicy.Classify(t, hasRecord, touched, kept));
    }

    [Fact]
    public void Rollback_TouchSeenFromResultsOrFingerprint_SuccessHasNoStatus()
    {
        // Touched if any result consumed ids or the fingerprint changed, as from (2,1) to (3,1). A
        // result with nothing consumed and an unchanged fingerprint is not touched.
        var same = new DocumentFingerprint(2, 1);
        Assert.False(BatchRollbackPolicy.DocumentTouched(new List<OpResult> { new() }, same, same));
        Assert.True(BatchRollbackPolicy.DocumentTouched(new List<OpResult> { new() { ConsumedIds = new() { "x" } } }, same, same));
        Assert.True(BatchRollbackPolicy.DocumentTouched(new List<OpResult>(), same, new DocumentFingerprint(3, 1)));
        // FinalizeFailure can roll back while BatchTimeout can't, in line with BatchTimeout being
        // Persisted above.
        Assert.True(BatchRollbackPolicy.CanRollBack(BatchTerminalStatus.FinalizeFailure));
        Assert.False(BatchRollbackPolicy.CanRollBack(BatchTerminalStatus.BatchTimeout));
        Assert.Equal("rolled_back_assets_kept", BatchRollbackPolicy.ToWire(BatchRollbackStatus.RolledBackAssetsKept));
        // Success has no rollback status, so classifying it throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => BatchRollbackPolicy.Classify(BatchTerminalStatus.Success, true, true, false));
    }

    [Fact]
    public void BatchDefaults_FromTheWire()
    {
        // Deserializes a whole batch request and reads only its defaults.
        BatchDefaults? From(string json) =>
            BatchDefaults.From(JsonSerializer.Deserialize<BatchRequest>(json)!.Defaults);

        var d = From("""{"defaults":{"layer":"Walls","color":[255,0,16]},"ops":[]}""")!;
        Assert.Equal("Walls", d.Layer);
        // A color array [255,0,16] becomes #FF0010, while a string color such as #abc passes
        // through unchanged, lower case included.
        Assert.Equal("#FF0010", d.ColorHex);
        Assert.Equal("#abc", From("""{"defaults":{"color":"#abc"},"ops":[]}""")!.ColorHex);
        // Defaults that are all null, empty or absent give null rather than an empty defaults
        // object.
        Assert.Null(From("""{"defaults":{"layer":null,"color":null},"ops":[]}"""));
        Assert.Null(From("""{"defaults":{},"ops":[]}"""));
        Assert.Null(From("""{"ops":[]}"""));
        // A color array of only two numbers is rejected with an ArgumentException.
        Assert.Throws<ArgumentException>(() => From("""{"defaults":{"color":[1,2]},"ops":[]}"""));
    }

    [Fact]
    public void Transform_DecomposedIntoKinds()
    {
        string? Kind(Transform x, bool grip = false) => TransformDecomposer.Decompose(Elements(x), grip)?.Kind;

        Assert.Null(Kind(Transform.Identity));
        // Fifteen values are not a 4x4 matrix, so the result is null.
        Assert.Null(TransformDecomposer.Decompose(new double[15], false));
        // With the grip flag set, a translation is reported as a grip move.
        Assert.Equal("grip", Kind(Transform.Translation(1, 0, 0), grip: true));
        Assert.Equal(new double[] { 1, 2, 3 }, TransformDecomposer.Decompose(Elements(Transform.Translation(1, 2, 3)), false)!.Delta);
        Assert.Equal("mirror", Kind(Transform.Mirror(Point3d.Origin, Vector3d.XAxis)));

        // A quarter turn about Z through (5,5,0) reads as a 90 degree rotation about (0,0,1). The
        // axis is rounded to 9 places so floating noise doesn't fail the comparison.
        var rotation = TransformDecomposer.Decompose(Elements(Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, new Point3d(5, 5, 0))), false)!;
        Assert.Equal("rotation", rotation.Kind);
        Assert.Equal(90.0, rotation.AngleDeg!.Value);
        Assert.Equal(new double[] { 0, 0, 1 }, rotation.Axis!.Select(v => Math.Round(v, 9)));

        var scale = TransformDecomposer.Decompose(Elements(Transform.Scale(Point3d.Origin, 2)), false)!;
        Assert.Equal("scale", scale.Kind);
        Assert.Equal(new double[] { 2, 2, 2 }, scale.Factors);

        // With the scale applied first and the translation last, the product reads as compound,
        // yet its delta is still the translation (1,0,0).
        var both = Transform.Translation(1, 0, 0) * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin) * Transform.Scale(Point3d.Origin, 2);
        var compound = TransformDecomposer.Decompose(Elements(both), false)!;
        Assert.Equal("compound", compound.Kind);
        Assert.Equal(new double[] { 1, 0, 0 }, compound.Delta);
    }

    /// <summary>
    /// Flattens the matrix row by row, M00 through M33, into the 16 values the decomposer takes.
    /// </summary>
    private static double[] Elements(Transform m) => new[]
    {
        m.M00, m.M01, m.M02, m.M03, m.M10, m.M11, m.M12, m.M13,
        m.M20, m.M21, m.M22, m.M23, m.M30, m.M31, m.M32, m.M33,
    };

    // ── Op numbers (job 14) ────────────────────────────────────────────────

    [Theory]
    [InlineData(0.001, 3)]
    [InlineData(10.0, 0)]
    [InlineData(1e-9, 6)]
    public void DisplayDecimals_FromTolerance(double tolerance, int decimals) =>
        Assert.Equal(decimals, DisplayDecimals.LengthFor(tolerance));

    [Fact]
    public void DisplayDecimals_InvalidToleranceThrows_ClampsAreNamed()
    {
        // A zero or NaN tolerance throws instead of giving a decimal count.
        Assert.Throws<InvalidOperationException>(() => DisplayDecimals.LengthFor(0));
        Assert.Throws<InvalidOperationException>(() => DisplayDecimals.LengthFor(double.NaN));
        // A tolerance of 100 is clamped at the minimum and 1e-9 at the maximum, the 6 decimals in
        // the theory above; 0.001 needs no clamp.
        Assert.Equal(DisplayDecimalsBound.Min, DisplayDecimals.ClampedBound(100));
        Assert.Equal(DisplayDecimalsBound.Max, DisplayDecimals.ClampedBound(1e-9));
        Assert.Null(DisplayDecimals.ClampedBound(0.001));
    }

    [Fact]
    public void WireNumeric_NonFiniteIsZero_TinyMeasuresStayPositive()
    {
        // NaN and infinity go on the wire as 0, and 1.23456 at 3 places rounds to 1.235.
        Assert.Equal(0, WireNumeric.Round(double.NaN, 3));
        Assert.Equal(0, WireNumeric.Round(double.PositiveInfinity, 3));
        Assert.Equal(1.235, WireNumeric.Round(1.23456, 3));
        // A tiny positive measure of 0.00042 survives even at 2 places instead of rounding to 0,
        // while a negative measure becomes 0.
        Assert.Equal(0.00042, WireNumeric.RoundMeasure(0.00042, 2));
        Assert.Equal(0, WireNumeric.RoundMeasure(-0.00042, 2));
        // An extent of 1e-7, below the 1e-6 threshold, becomes 0; 0.5 is kept.
        Assert.Equal(0, WireNumeric.RoundExtent(1e-7, 3, 1e-6));
        Assert.Equal(0.5, WireNumeric.RoundExtent(0.5, 3, 1e-6));
    }

    [Fact]
    public void Placement_StationsByCountAndSpacing()
    {
        // Four stations from 1 to 10 lie 3 apart, and a single station sits at its start value of
        // 2. Spacing 2.5 over 10 ends exactly at 10, while spacing 3 stops at 9 rather than going
        // past 10.
        Assert.Equal(new double[] { 1, 4, 7, 10 }, PlacementMath.StationsByCount(10, 1, 0, 4));
        Assert.Equal(new double[] { 2 }, PlacementMath.StationsByCount(10, 2, 0, 1));
        Assert.Equal(new double[] { 0, 2.5, 5, 7.5, 10 }, PlacementMath.StationsBySpacing(10, 0, 0, 2.5));
        Assert.Equal(new double[] { 0, 3, 6, 9 }, PlacementMath.StationsBySpacing(10, 0, 0, 3));
        // Three grid points are 0, 0.5 and 1; a single point sits at 0.
        Assert.Equal(new double[] { 0, 0.5, 1 }, PlacementMath.NormalizedGrid(3));
        Assert.Equal(new double[] { 0 }, PlacementMath.NormalizedGrid(1));
    }

    [Fact]
    public void Placement_PolarAnglesSplitAFullRingButReachAnArcEnd()
    {
        // A full 360 ring with 4 copies steps 90 degrees and leaves out 0 and 360, where the
        // original is. A 180 arc with 3 steps 90 degrees and reaches its end. One copy on a ring
        // gives no angles.
        Assert.Equal(new double[] { 90, 180, 270 }, PlacementMath.PolarCopyAnglesDegrees(360, 4));
        Assert.Equal(new double[] { 90, 180 }, PlacementMath.PolarCopyAnglesDegrees(180, 3));
        Assert.Empty(PlacementMath.PolarCopyAnglesDegrees(360, 1));
    }

    [Fact]
    public void Placement_BadRequestsAreRejected()
    {
        // Each call has one argument out of range, and all are rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => PlacementMath.StationsByCount(10, 0, 0, 0));
        Assert.Throws<ArgumentException>(() => PlacementMath.StationsByCount(0, 0, 0, 2));
        Assert.Throws<ArgumentException>(() => PlacementMath.StationsByCount(10, 6, 4, 2));
        Assert.Throws<ArgumentException>(() => PlacementMath.StationsBySpacing(10, -1, 0, 2));
        Assert.Throws<ArgumentException>(() => PlacementMath.StationsBySpacing(10, 0, 0, 0));
        Assert.Throws<ArgumentException>(() => PlacementMath.PolarCopyAnglesDegrees(360, 0));
    }

    // ── Chat input (jobs 12, 22, 24) ───────────────────────────────────────

    [Fact]
    public void References_ValidKeptInvalidCounted()
    {
        var layerId = Guid.NewGuid().ToString();
        var objectId = Guid.NewGuid().ToString();
        var json = $$"""
        [
          {"type":"objects","objects":[{"id":"{{objectId}}","layer_id":"{{layerId}}","layer_path":"A","is_block_instance":true}]},
          {"type":"layer","layer_id":"{{layerId}}","layer_path":"A::B"},
          {"type":"layer","layer_id":"{{layerId}}","layer_path":" "},
          {"type":"objects","objects":[{"id":"{{objectId}}","layer_id":"{{layerId}}","layer_path":"A"},{"id":"nope"}]},
          {"type":"objects","objects":[]},
          {"type":"sketch"}
        ]
        """;
        // Of six references two survive: the first objects entry and the layer with path A::B. The
        // four rejected are the blank-path layer, the objects list holding the entry with id
        // "nope", the empty objects list and the sketch. A rejected entry drops its whole
        // reference, not only the bad object.
        var refs = ReferenceParser.Parse(JsonDocument.Parse(json).RootElement, out var rejected)!;

        Assert.Equal(4, rejected);
        Assert.Equal(new[] { "objects", "layer" }, refs.Select(r => r.Type));
        Assert.True(refs[0].Objects![0].IsBlockInstance);
        Assert.Equal("A::B", refs[1].LayerPath);
        // When nothing is valid the result is null, not an empty list, and the count still reports
        // the one rejected.
        Assert.Null(ReferenceParser.Parse(JsonDocument.Parse("""[{"type":"sketch"}]""").RootElement, out var all));
        Assert.Equal(1, all);
    }

    [Fact]
    public void PendingImages_CapOfThree_DrainClears_StaleRemoveIgnored()
    {
        var images = new PendingImageList();
        // Holds at most three, so the fourth add fails.
        Assert.True(images.TryAdd("a") && images.TryAdd("b") && images.TryAdd("c"));
        Assert.False(images.TryAdd("d"));
        images.RemoveAt(1);
        // An index past the end is ignored. Drain returns what is left in order and empties the
        // list, so adding works again.
        images.RemoveAt(7);
        Assert.Equal(new[] { "a", "c" }, images.Drain());
        Assert.Equal(0, images.Count);
        Assert.True(images.TryAdd("e"));
    }

    [Theory]
    [InlineData(4000, 3000, 1024, 768)]
    [InlineData(800, 600, 800, 600)]
    [InlineData(5000, 2, 1024, 1)]
    public void Images_FitLongestEdgeWithoutUpscaling(int w, int h, int ew, int eh) =>
        Assert.Equal((ew, eh), ImageScaling.FitToMaxEdge(w, h, ImageScaling.MaxImageEdge));

    [Fact]
    public void Images_Base64DecodedOrRejected()
    {
        // Valid base64 decodes back to the same four bytes. Empty text and text with a character
        // outside base64 both fail.
        Assert.True(ImageScaling.TryDecodeBase64(Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }), out var bytes));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, bytes);
        Assert.False(ImageScaling.TryDecodeBase64("", out _));
        Assert.False(ImageScaling.TryDecodeBase64("not*base64", out _));
    }

    [Fact]
    public void Snapshots_FinalCaptureOnlyWhenLastTurnMissed_HeldDuringFlush()
    {
        var dedup = new SnapshotDedup();
        // The latest recorded request decides: after recording 2, a run with count 3 needs no
        // final capture, and after recording 1 it does.
        dedup.RecordRequested(2);
        Assert.False(dedup.ShouldCaptureAtRunComplete(3));
        dedup.RecordRequested(1);
        Assert.True(dedup.ShouldCaptureAtRunComplete(3));
        // The previous call used up the recorded state, so count 1 captures again, while a count
        // of 0 never does.
        Assert.True(dedup.ShouldCaptureAtRunComplete(1)); // state was consumed by the last run
        Assert.False(dedup.ShouldCaptureAtRunComplete(0));

        // Nothing is held outside a flush; during one every request is held.
        Assert.False(dedup.HoldDuringFlush(1, SnapshotTrigger.Turn));
        dedup.BeginFlush();
        Assert.True(dedup.HoldDuringFlush(1, SnapshotTrigger.Turn));
        Assert.True(dedup.HoldDuringFlush(2, SnapshotTrigger.RunEnd));
        // EndFlush hands back only the last held request and then null once there is nothing left.
        Assert.Equal(new SnapshotRequest(2, SnapshotTrigger.RunEnd), dedup.EndFlush());
        Assert.Null(dedup.EndFlush());
    }

    // ── Core API (jobs 26-28) ──────────────────────────────────────────────

    [Fact]
    public void Platform_BodiesParsed_UnknownGrantsLeftOut_BadJsonIsNull()
    {
        // Usage, settings and an org with its settings are read through CorePlatformApi by the
        // Core API tests; these are the bodies the services stand-in never sends.
        var tx = PlatformParse.ParseTransactions("""[{"credit_cost":0.25,"settled_at":"2025-01-02T00:00:00Z"}]""")!;
        // The single transaction keeps its cost and its settle time exactly as text.
        Assert.Equal(new ActivityRecord(0.25, "2025-01-02T00:00:00Z"), Assert.Single(tx));

        var grants = PlatformParse.ParseGrants("""
            [{"type":"trial","credit_remaining":5,"credit_budget":10,"expires_at":"2030-01-01"},
             {"type":"mystery","credit_remaining":9,"credit_budget":9}]
            """)!;
        // A grant of unknown type is left out instead of failing the whole list.
        Assert.Equal(new GrantRecord(GrantType.Trial, 5, 10, "2030-01-01"), Assert.Single(grants));

        // An org body with no settings gives settings with voice turned off.
        Assert.False(PlatformParse.ParseOrgProfile("""{"display_name":"Acme"}""")!.Settings.VoiceEnabled);
        // Text that isn't JSON, and an object where a list is expected, both give null.
        Assert.Null(PlatformParse.ParseUsageTotals("<html>"));
        Assert.Null(PlatformParse.ParseGrants("{}"));
    }
}
