// Stand-in for the Balrond Extra Skills mod (balrond.astafaraios.BalrondExtraSkills): its plug-in,
// which adds a Taming skill that the local player trains by taming creatures nearby, and its
// TamingIntegrationApi, through which other mods read that skill. Its Harmony patch hooks the
// game's taming where the mod does.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BalrondExtraSkills
{
    [BepInPlugin("balrond.astafaraios.BalrondExtraSkills", "BalrondExtraSkills", "1.0.0")]
    public sealed class BalrondExtraSkillsPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> Taming;
        internal static ConfigEntry<float> TameExperience;
        private Harmony harmony;

        private void Awake()
        {
            Taming = Config.Bind("Taming", "Enabled", true, "Add the Taming skill.");
            TameExperience = Config.Bind("Taming", "ExperiencePerTame", 3f, "Taming experience for each creature tamed within 20 m.");
            harmony = new Harmony("balrond.astafaraios.BalrondExtraSkills");
            harmony.Patch(AccessTools.Method(typeof(Tameable), nameof(Tameable.Tame)), prefix: new HarmonyMethod(typeof(BalrondExtraSkillsPlugin), nameof(BeforeTame)),
                postfix: new HarmonyMethod(typeof(BalrondExtraSkillsPlugin), nameof(AfterTame)));
        }

        private void OnDestroy()
        {
            Taming = null;
            harmony?.UnpatchAll(harmony.Id);
        }

        private static void BeforeTame(Tameable __instance, out bool __state) => __state = __instance.m_character.IsTamed();

        /// <summary>A creature that became tamed trains the local player's Taming when it is near.</summary>
        private static void AfterTame(Tameable __instance, bool __state)
        {
            var player = Player.m_localPlayer;
            if (__state || !TamingIntegrationApi.IsEnabled() || !__instance.m_character.IsTamed() || !player ||
                Vector3.Distance(player.transform.position, __instance.transform.position) > 20f) return;
            player.RaiseSkill((Skills.SkillType)TamingIntegrationApi.SkillId, TameExperience.Value);
        }
    }

    public static class TamingIntegrationApi
    {
        public const int SkillId = 15008;

        public static bool IsEnabled() => BalrondExtraSkillsPlugin.Taming?.Value == true;

        public static float GetLevel(Player player) => player ? player.GetSkills().GetSkillLevel((Skills.SkillType)SkillId) : 0f;
    }
}
