namespace DalnoRel.Server;

/// <summary>
/// Parses DalnoRel undo labels of the form "DalnoRel|step=N" or "DalnoRel|step=N|rest".
/// Returns a non-match for any label without the "DalnoRel|" prefix.
/// </summary>
/// <remarks>
/// <para>
/// The first segment after the prefix is read as <c>step=N</c>; when it is not in that form
/// or N is not an integer, the step is <c>null</c> while the label still counts as a match.
/// Everything after the second separator is returned unchanged, or <c>null</c> when it is
/// absent or blank.
/// </para>
/// </remarks>
internal static class UndoLabelParser
{
    /// <summary>The literal "DalnoRel|" prefix every DalnoRel undo label carries.</summary>
    private const string UndoLabelPrefix = "DalnoRel|";

    /// <summary>
    /// Splits on '|' at most once, so "DalnoRel|step=3|a|b" gives step 3 and remainder "a|b"
    /// unchanged.
    /// </summary>
    public static (bool IsDalnoRel, int? Step, string? Remainder) Parse(string label)
    {
        // Ordinal, case-sensitive match; "dalnorel|step=1" is not a DalnoRel label.
        if (!label.StartsWith(UndoLabelPrefix, StringComparison.Ordinal))
            return (false, null, null);

        string payload = label[UndoLabelPrefix.Length..];
        string[] segments = payload.Split('|', 2);
        int? step = null;
        // Split on '=' at most once, so "step=4=5" leaves "4=5", which fails TryParse and yields a
        // null step.
        string[] stepParts = segments[0].Split('=', 2);
        // TryParse accepts a leading sign and surrounding whitespace under the current culture, so
        // "step= -2" yields -2.
        if (stepParts.Length == 2 && stepParts[0] == "step" && int.TryParse(stepParts[1], out int parsed))
            step = parsed;

        // A remainder of only whitespace counts as absent, but a non-blank remainder keeps its
        // padding.
        string? rest = segments.Length > 1 && !string.IsNullOrWhiteSpace(segments[1]) ? segments[1] : null;
        return (true, step, rest);
    }
}
