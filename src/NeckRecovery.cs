/*
 * Gives tamed creatures whose prefab hash matches one fixed name raw fish as food and replaces the
 * game's regeneration for them. AddFood registers each such MonsterAI in a weak table, and
 * RegenerationPrefix and WillHealFromMeal act only on registered AIs, so AddFood must run first.
 * Meal healing and time-based healing both end in Heal, which lets Rules.NeckHealingAmount turn a
 * percent into health.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DraleVia
{
    /// <summary>Lets tamed necks eat fish, heal from meals and slowly heal over the day.</summary>
    internal static class NeckRecovery
    {
        private static readonly int neck = "BMP_NeckFriendly".GetStableHashCode();
        /// <summary>
        /// Keyed by the AI so entries go away with it; presence alone marks an AI as registered.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, Tameable> feedable = new ConditionalWeakTable<BaseAI, Tameable>();

        private const float FedSeconds = 300f, RecoveryTickSeconds = 10f;

        internal static bool IsNeck(ZDO data) => data != null && data.GetPrefab() == neck;

        internal static void Install(Harmony harmony)
        {
            // Probe first: if the UpdateRegeneration signature ever changes we'd
            // rather fail loudly than silently never heal and be unable to tell why.
            var target = AccessTools.DeclaredMethod(typeof(BaseAI), "UpdateRegeneration", new[] { typeof(float) });
            // A missing method gives null here, which is not typeof(void), so that case also
            // throws.
            if (target?.ReturnType != typeof(void))
                throw new MissingMethodException("Neck recovery API probe failed.");
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(NeckRecovery), nameof(RegenerationPrefix)));
        }

        /// <summary>Adds raw fish to the neck's food list.</summary>
        internal static void AddFood(Tameable tame, ZDO data)
        {
            if (!IsNeck(data)) return;
            var ai = tame.GetComponent<MonsterAI>();
            // Already registered: stop so the food list is not rebuilt again.
            if (!ai || feedable.TryGetValue(ai, out _)) return;
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("FishRaw") : null;
            if (!prefab && ZNetScene.instance) prefab = ZNetScene.instance.GetPrefab("FishRaw");
            var fish = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!fish) return;
            tame.m_fedDuration = FedSeconds;
            // Matches on the shared item name, so any prefab with the same name counts as present;
            // a null list yields null, which is not true, so the block runs.
            if (ai.m_consumeItems?.Exists(item =>
                item && item.m_itemData.m_shared.m_name == fish.m_itemData.m_shared.m_name) != true)
            {
                // Builds a new list instead of adding to the old list object, so that object is
                // left unchanged.
                ai.m_consumeItems = ai.m_consumeItems == null ? new System.Collections.Generic.List<ItemDrop>() :
                    new System.Collections.Generic.List<ItemDrop>(ai.m_consumeItems);
                ai.m_consumeItems.Add(fish);
            }
            // Reached only after the fish was found, so a call that found no fish can register
            // later.
            feedable.Add(ai, tame);
        }

        internal static bool WillHealFromMeal(Tameable tame)
        {
            if (!Plugin.Active) return false;
            var view = GameAccess.View(tame);
            if (!view || !view.IsValid() || !view.IsOwner()) return false;
            var data = view.GetZDO(); var ai = tame.GetComponent<MonsterAI>();
            return IsNeck(data) && GameAccess.Tamed(data) && tame.IsHungry() && ai
                && feedable.TryGetValue(ai, out _);
        }

        /// <summary>
        /// Meal is the per-meal value; Daily, read in RegenerationPrefix, is the per-day value.
        /// </summary>
        internal static void HealFromMeal(Tameable tame) =>
            Heal(tame.GetComponent<Character>(), CompanionNetwork.NeckHealing.Meal, true);

        /// <summary>
        /// __0 is the frame delta; returning true runs the game's own regeneration, returning false
        /// skips it.
        /// </summary>
        private static bool RegenerationPrefix(BaseAI __instance, float __0, Character ___m_character,
                                               ZNetView ___m_nview, ref float ___m_regenTimer)
        {
            if (!Plugin.Active || !___m_nview) return true;
            var data = ___m_nview.GetZDO();
            if (!IsNeck(data) || !feedable.TryGetValue(__instance, out _) || !GameAccess.Tamed(data))
                return true;
            float percent = CompanionNetwork.NeckHealing.Daily;
            if (percent <= 0f || __instance.IsAlerted() || !___m_character || !___m_nview.IsOwner())
            {
                // Zeroing the timer stops time from building up while healing is paused.
                ___m_regenTimer = 0f;
                return false;
            }
            ___m_regenTimer += __0;
            // Heals only once every 10 seconds; with a 1200-second day and a 12-second timer, the
            // creature gets 12/1200 of the daily percent.
            if (___m_regenTimer < RecoveryTickSeconds) return false;
            // This guards against division by zero; the timer is reset even when no heal happens.
            if (EnvMan.instance && EnvMan.instance.m_dayLengthSec > 0)
                Heal(___m_character, percent * ___m_regenTimer / EnvMan.instance.m_dayLengthSec, false);
            ___m_regenTimer = 0f;
            return false;
        }

        private static void Heal(Character character, float percent, bool showText)
        {
            if (!character || percent <= 0f || character.IsDead()) return;
            float amount = Rules.NeckHealingAmount(character.GetHealth(), character.GetMaxHealth(), percent);
            if (amount > 0f) character.Heal(amount, showText);
        }
    }
}
