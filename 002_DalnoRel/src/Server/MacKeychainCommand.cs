using System.Text;

namespace DalnoRel.Server;

/// <summary>
/// Builds the one command line <c>security -i</c> reads from standard input. Discounting
/// the trailing <c>\n</c> the caller appends, every command assembled here must stay within
/// <see cref="MaxLineBytes"/> UTF-8 bytes — the limit counts bytes, not the UTF-16
/// characters <c>string.Length</c> reports.
/// </summary>
internal static class MacKeychainCommand
{
    /// <summary>The longest accepted command, in UTF-8 bytes.</summary>
    internal const int MaxLineBytes = 4094;

    /// <summary>
    /// Build <c>add-generic-password -s -a -w -U</c> with every value quoted. Returns false
    /// when a value cannot be quoted or the line would exceed <see cref="MaxLineBytes"/>.
    /// </summary>
    internal static bool TryBuildAddGenericPassword(
        string service, string account, string password, out string commandLine)
    {
        commandLine = "";
        if (!TryQuote(service, out var quotedService)
            || !TryQuote(account, out var quotedAccount)
            || !TryQuote(password, out var quotedPassword))
            return false;

        // The -U flag updates an existing item instead of failing when one is already there.
        var line = $"add-generic-password -s {quotedService} -a {quotedAccount} -w {quotedPassword} -U";
        // The byte count is checked on the finished line, quotes and escapes included; for
        // example, a 2-byte character plus one escape adds 3 bytes where Length counts 2.
        if (Encoding.UTF8.GetByteCount(line) > MaxLineBytes)
            return false;

        commandLine = line;
        return true;
    }

    /// <summary>
    /// Double-quote one argument for the <c>-i</c> command parser. One line is exactly one
    /// command, so a value holding a line feed or a NUL character is refused outright.
    /// Backslashes and double quotes are escaped with a backslash, so a trailing backslash
    /// cannot eat the value's closing quote.
    /// </summary>
    internal static bool TryQuote(string value, out string quoted)
    {
        quoted = "";
        // A carriage return is not refused here; only LF and NUL are.
        if (value.Contains('\n') || value.Contains('\0'))
            return false;

        var sb = new StringBuilder(value.Length + 2);
        sb.Append('"');
        foreach (var c in value)
        {
            // For example, a\ becomes "a\\", and the final quote stays a closing quote.
            if (c == '\\' || c == '"')
                sb.Append('\\');
            sb.Append(c);
        }
        sb.Append('"');

        quoted = sb.ToString();
        return true;
    }
}
