using GameLauncher.Models;

namespace GameLauncher.Services.Update.IniFileService
{
    /// <summary>
    /// Parses INI directives and evaluates whether an INI key/value update is required.
    /// Supports format: INI@Section@Key@ExpectedValue
    /// </summary>
    public sealed class IniDirectiveEvaluator : IIniDirectiveEvaluator
    {
        private readonly IIniFileService _ini;

        /// <inheritdoc />
        public IniDirectiveEvaluator(IIniFileService ini)
        {
            _ini = ini;
        }

        /// <summary>
        /// Builds an INI update hash string from the original XML hash and a computed actual INI value.
        /// The input must use the '@' minimum 3-part prefix form (INI@Section@Key@Expected...).
        /// </summary>
        public static string? BuildHash(string? input, string actualValue)
        {
            if (input is null) return null;
            ReadOnlySpan<char> sp = input.AsSpan();

            // Expect at least: INI@Section@Key@Expected
            int segments = 0;
            for (int i = 0; i < sp.Length; i++)
            {
                if (sp[i] == '@')
                {
                    segments++;
                    if (segments >= 3) break;
                }
            }
            if (segments < 3) return null;

            // Cut at the last '@' and append actual
            int lastAt = input.LastIndexOf('@');
            return string.Concat(sp[..(lastAt + 1)], actualValue);
        }

        /// <summary>
        /// Returns true if ini requires an update (missing or mismatch). Outputs actual value.
        /// </summary>
        public bool RequiresUpdateFor(string iniPath, IniDirective directive, out string actualValue)
        {
            actualValue = string.Empty;
            try
            {
                actualValue = _ini.ReadValue(iniPath, directive.Section, directive.Key).Trim();
                return !string.Equals(actualValue, directive.Expected, StringComparison.Ordinal);
            }
            catch
            {
                return true; // treat errors as needing update
            }
        }

        /// <summary>
        /// Attempts to parse an INI update directive from a token.
        /// Expected form: INI@Section@Key@ExpectedValue.
        /// </summary>
        public bool TryParse(string token, out IniDirective? directive)
        {
            directive = null;
            if (string.IsNullOrWhiteSpace(token)) return false;
            ReadOnlySpan<char> t = token.AsSpan();

            if (t.Length < 4 || !t.StartsWith("INI@".AsSpan(), StringComparison.OrdinalIgnoreCase)) return false; // must start with INI token

            Span<Range> parts = stackalloc Range[4];
            int count = t.Split(parts, '@', StringSplitOptions.RemoveEmptyEntries);
            if (count < 4) return false;

            string section = t[parts[1]].Trim().ToString();
            string key = t[parts[2]].Trim().ToString();
            string expected = t[parts[3]].Trim().ToString();

            directive = new IniDirective(section, key, expected);
            return true;
        }
    }
}
