using System;
using BepInEx;
using BepInEx.Bootstrap;

namespace BlightedHeart
{
    /// <summary>
    /// Direct, non-throwing plugin lookup by GUID through
    /// BepInEx.Bootstrap.Chainloader.PluginInfos.
    /// </summary>
    public static class PluginLookup
    {
        /// <summary>
        /// Never throws. Exact-GUID first, then a case-insensitive pass as a
        /// fallback.
        /// </summary>
        public static bool TryFind(string guid, out BepInEx.PluginInfo info)
        {
            info = null;
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }
            // An entry present with a null value falls through to the case-insensitive pass.
            if (Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null)
            {
                return true;
            }
            foreach (var kv in Chainloader.PluginInfos)
            {
                // When several GUIDs differ only in case, the first in enumeration order wins.
                if (string.Equals(kv.Key, guid, StringComparison.OrdinalIgnoreCase))
                {
                    info = kv.Value;
                    // A null match stops the search and returns false, without trying later keys.
                    return info != null;
                }
            }
            info = null;
            return false;
        }

        public static bool IsLoaded(string guid)
        {
            return TryFind(guid, out _);
        }
    }
}
