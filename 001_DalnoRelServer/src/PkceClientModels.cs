using System;
using System.Collections.Generic;
using System.Linq;

namespace DalnoRel.Server
{
    /// <summary>
    /// State for a single login attempt. Carries the PKCE parameters and the
    /// chosen redirect URI to the post-callback code.
    /// </summary>
    internal sealed class PkceContext
    {
        /// <summary>
        /// The verifier stays on the client; only the challenge built from it is sent with the
        /// login request.
        /// </summary>
        public string CodeVerifier { get; set; } = "";
        public string CodeChallenge { get; set; } = "";
        /// <summary>
        /// Compared against the value the callback returns, to match the reply to this login
        /// attempt.
        /// </summary>
        public string State { get; set; } = "";
        /// <summary>
        /// Kept because the token exchange must send the same redirect URI that the authorization
        /// request used.
        /// </summary>
        public string RedirectUri { get; set; } = "";
    }

    /// <summary>
    /// Profile of the signed-in user (email, given name, family name, subject).
    /// </summary>
    internal sealed class UserProfile
    {
        public string? Email { get; init; }
        public string? GivenName { get; init; }
        public string? FamilyName { get; init; }
        public string? Sub { get; init; }

        /// <summary>
        /// Fallback order is full name, then the email's local part, then "User", so the result is
        /// never empty.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var parts = new List<string>(2);
                if (!string.IsNullOrWhiteSpace(GivenName)) parts.Add(GivenName!);
                if (!string.IsNullOrWhiteSpace(FamilyName)) parts.Add(FamilyName!);
                if (parts.Count > 0) return string.Join(" ", parts);
                if (!string.IsNullOrWhiteSpace(Email))
                    return Email!.Split('@')[0]; // strip the email domain
                return "User";
            }
        }
    }
}
