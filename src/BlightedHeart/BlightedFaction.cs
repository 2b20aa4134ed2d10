using HarmonyLib;
using UnityEngine;

namespace BlightedHeart
{
    /// <summary>
    /// Custom faction for summoned creatures. Membership is mirrored in a ZDO flag so it survives a
    /// reload.
    /// </summary>
    public static class BlightedFaction
    {
        public const Character.Faction Value = (Character.Faction)66;

        private static readonly int ZdoKey = "blighted_faction".GetStableHashCode();

        public static bool Is(Character c) => c != null && c.m_faction == Value;

        /// <summary>Joins the faction and persists member state in ZDO for survivability across Awake and Load.</summary>
        public static void Join(GameObject go)
        {
            if (go == null) return;
            // A missing config entry counts as enabled. Only an explicit false blocks joining.
            if (BlightedConfigManager.UseBlightedFaction != null && !BlightedConfigManager.UseBlightedFaction.Value) return;
            Character c = go.GetComponent<Character>();
            if (c == null) return;
            c.m_faction = Value;
            ZNetView nv = go.GetComponent<ZNetView>();
            // Without a ZDO the faction lives only on this instance and is not restored on reload.
            if (nv != null && nv.GetZDO() != null)
                nv.GetZDO().Set(ZdoKey, 1);
        }

        // Keeps member state across ZNetView.Load and Awake paths.
        [HarmonyPatch(typeof(Character), "Awake")]
        public static class CharacterAwakePatch
        {
            public static void Postfix(Character __instance)
            {
                ZNetView nv = __instance.m_nview;
                if (nv == null) return;
                ZDO zdo = nv.GetZDO();
                // Reapplies membership to any character whose ZDO carries the flag.
                if (zdo != null && zdo.GetInt(ZdoKey, 0) == 1)
                    __instance.m_faction = Value;
            }
        }

        // Makes Blighted members hostile to every other faction except training dummies.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        public static class IsEnemyPatch
        {
            public static void Postfix(Character a, Character b, ref bool __result)
            {
                // This patch only ever adds hostility. It never removes it.
                if (__result) return;                 // vanilla already decided enemy
                if (a == null || b == null) return;
                bool aBlighted = a.m_faction == Value;
                bool bBlighted = b.m_faction == Value;
                if (aBlighted == bBlighted) return;   // same side (both or neither) - not our concern
                // Unity's bool conversion catches destroyed objects that the null checks above let
                // through.
                if (!a || !b) return;                 // destroyed actors are not valid targets
                if (a == b) return;
                Character other = aBlighted ? b : a;
                if (other.m_faction == Character.Faction.TrainingDummy) return;
                __result = true;
            }
        }

        // Untamed Blighted members count as monsters.
        [HarmonyPatch(typeof(Character), nameof(Character.IsMonsterFaction))]
        public static class IsMonsterFactionPatch
        {
            public static void Postfix(Character __instance, float time, ref bool __result)
            {
                if (__result) return;
                if (__instance.m_faction != Value) return;
                // Tamed members keep the vanilla result.
                if (__instance.IsTamed(time)) return;
                __result = true;
            }
        }
    }
}
