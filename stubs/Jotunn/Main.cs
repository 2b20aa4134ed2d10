// Stand-in for Jotunn's own plug-in class: it carries Jotunn's GUID so that a plug-in's hard
// [BepInDependency("com.jotunn.jotunn")] is met when the host loads this assembly through the Chainloader.
// The managers need no start-up here: each is made on first use.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";
    }
}
