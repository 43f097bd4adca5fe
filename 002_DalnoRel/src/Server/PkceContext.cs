using System.Security.Cryptography;
using System.Text;

namespace DalnoRel.Server;

/// <summary>
/// PKCE (RFC 7636) state for the native-app authorize redirect. One context
/// per sign-in attempt: the authorize URL carries the challenge, the exchange
/// POST presents the verifier, and the redirect goes to a loopback callback.
/// </summary>
internal sealed class PkceContext
{
    private const int VerifierBytes = 64;
    private const int StateLength = 32;

    public string CodeVerifier { get; private set; } = "";
    public string CodeChallenge { get; private set; } = "";
    public string State { get; private set; } = "";

    private PkceContext(string redirectUri)
    {
        RedirectUri = redirectUri;
        Refresh();
    }

    public string RedirectUri { get; }

    public static PkceContext ForLoopbackPort(int port) => new($"http://127.0.0.1:{port}/callback");

    /// <summary>
    /// Fresh verifier, challenge, and state for a restarted sign-in — a spent
    /// code must never be exchangeable from a context that already used it.
    /// </summary>
    public void Refresh()
    {
        // 64 random bytes become an 86-character verifier, within RFC 7636's 43 to 128 range.
        CodeVerifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(VerifierBytes));
        // S256 challenge: the SHA-256 of the ASCII verifier, base64url-encoded without padding.
        CodeChallenge = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(CodeVerifier)));
        // 32 random bytes encode to 43 characters, and the state keeps the first 32.
        State = Base64UrlEncode(RandomNumberGenerator.GetBytes(StateLength))[..StateLength];
    }

    /// <summary>
    /// Base64url per RFC 4648: strip the padding and map + and / to - and _.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) => Convert.ToBase64String(bytes)
        .TrimEnd('=')
        .Replace('+', '-')
        .Replace('/', '_');
}
