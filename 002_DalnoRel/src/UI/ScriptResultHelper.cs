using System;
using System.Text.Json;

namespace DalnoRel.UI
{
    /// <summary>
    /// Unwraps the string the Eto browser returns from <c>ExecuteScript</c>. The delivered value
    /// may carry one JSON string-literal layer that page code does not remove. Stripping that
    /// layer costs nothing for page code that already returns plain JSON (no outer quotes) and
    /// repairs it for quote-wrapped scripts.
    /// </summary>
    public static class ScriptResultHelper
    {
        public static string UnquoteExecuteScriptResult(string raw)
        {
            // A quoted result is parsed as a JSON string literal, e.g. "\"{\\\"a\\\":1}\"" becomes
            // {"a":1}.
            if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
            {
                try
                {
                    return JsonSerializer.Deserialize<string>(raw) ?? raw;
                }
                catch
                {
                    // A malformed literal is returned unchanged instead of throwing to the caller.
                    return raw;
                }
            }

            // Escaped quotes without outer quotes are unescaped by hand when the text is not
            // already valid JSON; quotes go first, then backslashes.
            if (raw.Contains("\\\"") && !IsValidJson(raw))
                return raw.Replace("\\\"", "\"").Replace("\\\\", "\\");

            return raw;
        }

        private static bool IsValidJson(string text)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
