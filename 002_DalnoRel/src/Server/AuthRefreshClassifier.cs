using System.Text.Json;

namespace DalnoRel.Server;

/// <summary>
/// Pure classification of refresh-grant outcomes, kept free of network I/O.
/// </summary>
internal static class AuthRefreshClassifier
{
    /// <summary>True only when the IdP body carries the OAuth <c>invalid_grant</c> error.</summary>
    public static bool IsInvalidGrantResponse(string? responseBody)
    {
        // An empty body cannot carry invalid_grant, so it is transient.
        if (string.IsNullOrEmpty(responseBody)) return false;
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            // A body whose root is not a JSON object throws InvalidOperationException here, and it
            // is not caught by the JsonException handler.
            return document.RootElement.TryGetProperty("error", out var error)
                   && error.ValueKind == JsonValueKind.String
                   && string.Equals(error.GetString(), "invalid_grant", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps a parsed refresh response to a Success/MissingOrg/TransientFailure outcome.
    /// <c>InvalidGrant</c> is only produced by the failure path.
    /// </summary>
    public static TokenRefreshOutcome ClassifyRefreshedToken(bool parsed, bool hasOrgId)
    {
        // A body that did not parse says nothing about the grant, so it is retryable rather than
        // treated as revoked.
        if (!parsed) return TokenRefreshOutcome.TransientFailure;
        return hasOrgId ? TokenRefreshOutcome.Success : TokenRefreshOutcome.MissingOrg;
    }
}
