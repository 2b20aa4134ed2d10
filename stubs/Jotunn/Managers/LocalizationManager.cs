// Stand-in for Jotunn's LocalizationManager: hands plug-ins a CustomLocalization to fill and answers the game's
// Localization stand-in, which asks it for a token (without '$') in a language.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        private LocalizationManager() { }

        /// <summary>The shared localization that plug-ins add their translations to.</summary>
        public CustomLocalization GetLocalization() => _localization;

        /// <summary>What was registered for <paramref name="token"/> (without '$') in <paramref name="language"/>.</summary>
        internal bool TryTranslate(string language, string token, out string text) =>
            _localization.TryTranslate(language, token, out text);
    }
}
