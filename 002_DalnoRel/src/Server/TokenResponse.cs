using System.Text.Json;

namespace DalnoRel.Server;

/// <summary>
/// Parsed /api/auth/token response: access token, the decoded profile, and the freshly-issued
/// refresh token when Auth0 rotated it (null when it didn't — the caller keeps the stored one).
/// </summary>
internal sealed class TokenResponse
{
    private TokenResponse(string accessToken, string? refreshToken, int? expiresInSeconds, UserProfile profile)
    {
        AccessToken      = accessToken;
        RefreshToken     = refreshToken;
        ExpiresInSeconds = expiresInSeconds;
        Profile          = profile;
    }

    public string AccessToken { get; }
    /// <summary>Rotated refresh token, or null when the response carried none.</summary>
    public string? RefreshToken { get; }
    public int? ExpiresInSeconds { get; }
    /// <summary>Claims decoded from <see cref="AccessToken"/>.</summary>
    public UserProfile Profile { get; }

    /// <summary>
    /// Profile can be null when the access token is not a three-part JWT, so this reads false in
    /// that case.
    /// </summary>
    public bool HasOrgId => !string.IsNullOrEmpty(Profile?.OrgId);

    public static TokenResponse? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var access = ReadString(root, "access_token");
            // A missing, non-string or empty access_token rejects the whole response.
            if (string.IsNullOrEmpty(access)) return null;
            var refresh = ReadString(root, "refresh_token");
            // GetInt32 throws InvalidOperationException for a non-number and FormatException for a
            // value outside int range; both are caught below.
            int? expiresIn = root.TryGetProperty("expires_in", out var e) ? e.GetInt32() : null;
            // The profile may be null for a non-JWT access token, and the response is still
            // returned.
            var profile = UserProfile.FromAccessToken(access);
            // An empty refresh_token is stored as null so the caller keeps the stored token.
            return new TokenResponse(access, string.IsNullOrEmpty(refresh) ? null : refresh, expiresIn, profile);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
                                              or InvalidOperationException
                                              or FormatException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
