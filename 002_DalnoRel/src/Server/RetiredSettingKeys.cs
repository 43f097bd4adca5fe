using System.Collections.Generic;
using System.Linq;

namespace DalnoRel.Server
{
    /// <summary>
    /// Settings keys the plugin no longer writes, but may find on disk from an older install.
    /// </summary>
    internal static class RetiredSettingKeys
    {
        /// <summary>
        /// The manual paste flow's keys — the plugin no longer signs in by pasting a token.
        /// </summary>
        internal static readonly IReadOnlyList<string> Names = new[] { "auth_token", "user_email" };

        /// <summary>The subset of <see cref="Names"/> present among <paramref name="storedKeys"/>.</summary>
        internal static IReadOnlyList<string> Present(IEnumerable<string> storedKeys) =>
            storedKeys.Where(key => Names.Contains(key, System.StringComparer.Ordinal)).ToList();
    }
}
