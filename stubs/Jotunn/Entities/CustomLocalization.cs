// Stand-in for Jotunn's CustomLocalization: translations by language, token (without '$') -> text.
// The game's Localization reads them through LocalizationManager.TryTranslate.
using System;
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Adds (or overwrites) tokens of one language, e.g. "English" or "German". Keys are tokens
        /// without '$' (a leading '$' is dropped).
        /// </summary>
        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (!_languages.TryGetValue(language, out var table))
                _languages[language] = table = new Dictionary<string, string>();
            foreach (var kv in tokens) table[kv.Key.TrimStart('$')] = kv.Value;
        }

        /// <summary>The text of a token (without '$') in a language.</summary>
        internal bool TryTranslate(string language, string token, out string text)
        {
            text = null;
            return _languages.TryGetValue(language, out var table) && table.TryGetValue(token, out text);
        }
    }
}
