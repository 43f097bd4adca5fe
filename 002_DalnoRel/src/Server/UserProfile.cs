using System.Text.Json;

namespace DalnoRel.Server;

/// <summary>
/// Identity and authorization claims decoded from the access token's JWT payload.
/// Cosmetic only — unsigned, never used for an authorization decision (the server validates
/// the tokens per request).
/// </summary>
internal sealed class UserProfile
{
    private const string GrantReadAnyPermission = "grant:read:any";

    public string? Email { get; init; }
    public string? GivenName { get; init; }
    public string? FamilyName { get; init; }
    public string? Sub { get; init; }
    public string? Zone { get; init; }
    public string? OrgId { get; init; }

    /// <summary>True when the permissions claim grants reading any content grant.</summary>
    public bool CanReadGrants => Permissions.Contains(GrantReadAnyPermission);

    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();

    public string DisplayName
    {
        get
        {
            var parts = new List<string>(2);
            if (!string.IsNullOrWhiteSpace(GivenName)) parts.Add(GivenName!);
            if (!string.IsNullOrWhiteSpace(FamilyName)) parts.Add(FamilyName!);
            if (parts.Count > 0) return string.Join(" ", parts);
            if (!string.IsNullOrWhiteSpace(Email)) return Email!.Split('@')[0];
            return "User";
        }
    }

    /// <summary>
    /// Decode the access token's JWT payload. Returns null for non-JWT input; returns a
    /// <see cref="UserProfile"/> with all-null fields when the token is a JWT but carries
    /// no DalnoRel claims.
    /// </summary>
    public static UserProfile? FromAccessToken(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            // Exactly three dot-separated segments are required; a five-part JWE token gives null.
            if (parts.Length != 3) return null;
            // Only the payload segment is decoded; the signature is never checked.
            var payload = Base64UrlDecode(parts[1]);
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            return new UserProfile
            {
                Sub        = ReadString(root, "sub"),
                Email      = ReadString(root, "email"),
                GivenName  = ReadString(root, "given_name"),
                FamilyName = ReadString(root, "family_name"),
                Zone       = ReadString(root, "https://dalnorel.ai/zone"),
                OrgId      = ReadString(root, "https://dalnorel.ai/orgId"),
                Permissions = ReadStringArray(root, "permissions"),
            };
        }
        catch (Exception ex) when (ex is FormatException or
                                         System.Text.Json.JsonException or
                                         InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// GetString throws InvalidOperationException for a non-string claim, which makes the whole
    /// decode return null; the TokenResponse reader returns null for that field instead.
    /// </summary>
    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) ? value.GetString() : null;

    private static IReadOnlyList<string> ReadStringArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var items = new List<string>();
        foreach (var element in value.EnumerateArray())
            if (element.ValueKind == JsonValueKind.String && element.GetString() is { } s)
                items.Add(s);
        return items;
    }

    private static string Base64UrlDecode(string base64Url)
    {
        var s = base64Url.Replace('-', '+').Replace('_', '/');
        // Remainder 1 is never valid base64 and is left for FromBase64String to reject with
        // FormatException.
        switch (s.Length % 4)
        {
            // A 6-character segment becomes 8 with "==", making it a whole number of 4-character
            // groups.
            case 2: s += "=="; break;
            case 3: s += "=";  break;
        }
        var bytes = Convert.FromBase64String(s);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}
