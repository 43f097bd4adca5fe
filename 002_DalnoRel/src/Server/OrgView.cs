using System.Collections.Generic;

namespace DalnoRel.Server
{
    /// <summary>
    /// The organization usage block (org-wide only — member scopes don't reach it).
    /// Renders only when the caller's access resolves above member; a 403 reads as absent, not
    /// a failure (a user scope legitimately lacks org grants).
    /// </summary>
    public sealed record OrgView(bool Visible, SectionStatus Status, string? Balance, IReadOnlyList<GrantRow> Grants);
}
