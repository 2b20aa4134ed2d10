// Stand-in for Jotunn's NetworkCompatibility attribute and its enums: which peers must have the mod, and how
// closely their versions must match. Nothing is kept; this stand-in has no version handshake.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 2,
    }

    public enum VersionStrictness
    {
        Minor = 2,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}
