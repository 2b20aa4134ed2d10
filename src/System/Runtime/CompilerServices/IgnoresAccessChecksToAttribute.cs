/*
 * Declares this attribute by name so the assembly can carry it; the runtime acts on it, and the
 * empty constructor does nothing.
 */
namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : global::System.Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}

namespace BlightedHeart
{
    /// <summary>
    /// Plain constants; BlightedHeartPlugin declares its own GUID, name and version instead.
    /// </summary>
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "BlightedHeart";
        public const string PLUGIN_NAME = "BlightedHeart";
        public const string PLUGIN_VERSION = "1.0.7";
    }
}
