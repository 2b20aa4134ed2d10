// Stand-in for Jotunn's NetworkCompatibility attribute and its enums: which peers must have the mod, and how
// closely their versions must match. Recorded only; this stand-in has no version handshake.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced = 0,
        VersionCheckOnly = 1,
        EveryoneMustHaveMod = 2,
    }

    public enum VersionStrictness
    {
        None = 0,
        Major = 1,
        Minor = 2,
        Patch = 3,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}
