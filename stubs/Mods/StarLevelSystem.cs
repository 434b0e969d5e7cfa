// Stand-in for the StarLevelSystem mod (MidnightsFX.StarLevelSystem, version 1.34.0): its plug-in,
// the level cache it keeps per creature (DataObjects.CharacterCacheEntry), the health each star
// gives (HealthModifications) and its egg-hatch prefix, which hatches the egg itself and gives the
// hatchling a rolled star level (LevelPatches.EggHatchSpawnPatch). Its Harmony patches hook the
// game where the mod does: a level change applies the star health, and eggs hatch through the
// prefix.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using StarLevelSystem.common;
using StarLevelSystem.modules.Health;
using StarLevelSystem.modules.LevelSystem;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "1.34.0")]
    public sealed class StarLevelSystemPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<float> HealthPerStar, StarChance;
        internal static ConfigEntry<int> MaxStars;
        private Harmony harmony;

        private void Awake()
        {
            HealthPerStar = Config.Bind("Levels", "HealthPerStar", 0.5f, "Share of the base health each star adds.");
            StarChance = Config.Bind("Levels", "StarChance", 0.25f, "Chance of each further star on a hatched creature.");
            MaxStars = Config.Bind("Levels", "MaxStars", 5, "Most stars a creature gets.");
            harmony = new Harmony("MidnightsFX.StarLevelSystem");
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.SetLevel)),
                postfix: new HarmonyMethod(typeof(LevelPatches), nameof(LevelPatches.LevelSet)));
            harmony.Patch(AccessTools.Method(typeof(EggHatch), nameof(EggHatch.Hatch)),
                prefix: new HarmonyMethod(typeof(LevelPatches.EggHatchSpawnPatch), nameof(LevelPatches.EggHatchSpawnPatch.Prefix)));
        }

        private void OnDestroy() => harmony?.UnpatchAll(harmony.Id);
    }
}

namespace StarLevelSystem.common
{
    public static class DataObjects
    {
        /// <summary>What the mod keeps per creature: its level and the health multiplier of that level.</summary>
        public sealed class CharacterCacheEntry
        {
            public int Level;
            public float HealthMultiplier;
        }

        private static readonly ConditionalWeakTable<Character, CharacterCacheEntry> cache = new ConditionalWeakTable<Character, CharacterCacheEntry>();

        /// <summary>The creature's entry, brought up to its current level.</summary>
        public static CharacterCacheEntry Entry(Character character)
        {
            var entry = cache.GetValue(character, _ => new CharacterCacheEntry());
            entry.Level = character.GetLevel();
            entry.HealthMultiplier = 1f + (entry.Level - 1) * StarLevelSystemPlugin.HealthPerStar.Value;
            return entry;
        }
    }
}

namespace StarLevelSystem.modules.Health
{
    public static class HealthModifications
    {
        /// <summary>
        /// Sets the maximum health to the base health times the level's multiplier and keeps the
        /// health share; a maximum that already matches is left alone.
        /// </summary>
        public static void ApplyHealthModifications(Character character, DataObjects.CharacterCacheEntry cacheEntry)
        {
            var maximum = character.GetMaxHealthBase() * cacheEntry.HealthMultiplier;
            var previous = character.GetMaxHealth();
            if (previous == maximum) return;
            var fraction = previous > 0f ? character.GetHealth() / previous : 1f;
            character.SetMaxHealth(maximum);
            character.SetHealth(maximum * fraction);
        }
    }
}

namespace StarLevelSystem.modules.LevelSystem
{
    public static class LevelPatches
    {
        internal static void LevelSet(Character __instance) =>
            HealthModifications.ApplyHealthModifications(__instance, DataObjects.Entry(__instance));

        /// <summary>One star, then each further star with StarChance, up to MaxStars.</summary>
        internal static int RollLevel()
        {
            var level = 1;
            while (level <= StarLevelSystemPlugin.MaxStars.Value && Random.value < StarLevelSystemPlugin.StarChance.Value) level++;
            return level;
        }

        public static class EggHatchSpawnPatch
        {
            /// <summary>Hatches the egg with a rolled star level and removes it; the game's hatch is skipped.</summary>
            public static bool Prefix(EggHatch __instance)
            {
                var spawned = UnityEngine.Object.Instantiate(__instance.m_spawnPrefab, __instance.transform.position, Quaternion.identity);
                var character = spawned.GetComponent<Character>();
                if (character) character.SetLevel(RollLevel());
                __instance.GetComponent<ZNetView>().Destroy();
                return false;
            }
        }
    }
}
