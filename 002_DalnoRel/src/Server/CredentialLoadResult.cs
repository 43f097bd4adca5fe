namespace DalnoRel.Server;

// Result of loading the saved activation code. A missing value (first run) is kept
// distinct from an actual read error.
internal sealed record CredentialLoadResult(CredentialLoadOutcome Outcome, string? Value)
{
    /// <summary>
    /// First run with no saved code, kept apart from Unavailable, which marks a failed read.
    /// </summary>
    public static readonly CredentialLoadResult NotFound = new(CredentialLoadOutcome.NotFound, null);

    public static readonly CredentialLoadResult Unavailable = new(CredentialLoadOutcome.Unavailable, null);

    /// <summary>
    /// Value is non-null only for this outcome.
    /// </summary>
    public static CredentialLoadResult Found(string value) =>
        new(CredentialLoadOutcome.Found, value);

    // Leaves Value out so the saved code never shows up in logs.
    public override string ToString() => "CredentialLoadResult { Outcome = " + Outcome.ToString() + " }";
}
