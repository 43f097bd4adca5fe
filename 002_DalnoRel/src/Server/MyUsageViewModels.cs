namespace DalnoRel.Server;

/// <summary>Editorial stat tiles across the top of the Settings &gt; My Usage tab.</summary>
public sealed record UsageTiles(string CreditsUsed, string Messages);

/// <summary>One activity-feed row.</summary>
public sealed record ActivityRow(string Date, string Cost);

/// <summary>One grant line.</summary>
public sealed record GrantRow(string Type, string Remaining, string Budget, string Expires);

/// <summary>
/// One glance for the Settings &gt; My Usage tab. The tiles block and the
/// activity feed each carry their own status, so a partial failure renders an inline
/// error card for that block while the other still draws.
/// </summary>
public sealed record MyUsageView(
    SectionStatus TilesStatus,
    UsageTiles? Tiles,
    SectionStatus ActivityStatus,
    IReadOnlyList<ActivityRow> Activity
);
