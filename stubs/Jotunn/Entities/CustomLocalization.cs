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
        /// without '$' (a leading '$' is dropped). Throws on a missing language or table.
        /// </summary>
        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (string.IsNullOrWhiteSpace(language)) throw new ArgumentException("A language name is needed.", nameof(language));
            if (tokens == null) throw new ArgumentNullException(nameof(tokens));
            if (!_languages.TryGetValue(language, out var table))
                _languages[language] = table = new Dictionary<string, string>();
            foreach (var kv in tokens)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                table[kv.Key.TrimStart('$')] = kv.Value;
            }
        }

        public bool TryTranslate(string language, string token, out string text)
        {
            text = null;
            return language != null && token != null
                && _languages.TryGetValue(language, out var table)
                && table.TryGetValue(token.TrimStart('$'), out text);
        }
    }
}
