/*
 * Adds a Leadership skill for the local player and feeds it from three sources: companion kills
 * reported through CompanionNetwork, a steady trickle while a controlled follower is within
 * command range, and a share of Taming level-ups when BalrondExtraSkills is loaded. Register runs
 * at startup. It always patches Character.OnDeath, creates the skill through Jotunn's SkillManager
 * found by reflection, and patches Skills.RaiseSkill only when that skill was created. Tick
 * samples time every two seconds and copies the floored level into the player's ZDO, so other
 * clients can read it through Level(ZDO). While the skill stays 0, awarding, ticking and the
 * Taming hook do nothing.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DraleVia
{
    internal static class Leadership
    {
        internal const string BalrondGuid = "balrond.astafaraios.BalrondExtraSkills";
        const string LevelKey = "DraleVia.Leadership";
        static readonly FieldInfo SkillData = AccessTools.Field(typeof(Skills), "m_skillData");
        /// <summary>
        /// A skill value of 0 means registration failed. trackedPlayer, nextSync and lastSample
        /// hold Tick's sampling state and are reset whenever the local player changes.
        /// </summary>
        static Skills.SkillType skill, tamingSkill; static Player trackedPlayer; static float nextSync, lastSample;
        internal static void Register(Harmony harmony)
        {
            MethodInfo death = AccessTools.DeclaredMethod(typeof(Character), "OnDeath", Type.EmptyTypes);
            if (death == null) Plugin.Log.LogWarning("Companion kill XP is unavailable. Character.OnDeath was not found.");
            else harmony.Patch(death, prefix: new HarmonyMethod(typeof(Leadership), nameof(BeforeCreatureDeath)));
            // Jotunn is looked up by name so the mod still loads without it. Without Jotunn there
            // is no skill and no Taming hook, but the death patch stays in place.
            Type manager = Type.GetType("Jotunn.Managers.SkillManager, Jotunn", false); if (manager == null) return;
            try { object instance = manager.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                MethodInfo add = manager.GetMethod("AddSkill", new[] { typeof(string), typeof(string), typeof(string), typeof(float), typeof(Sprite) });
                if (instance != null && add != null) skill = (Skills.SkillType)add.Invoke(instance, new object[] { "dordetor_leadership", "Leadership", "Earn experience with nearby followers, companion kills, and Taming. Higher Leadership can increase your companion limits.", 1f, null });
            } catch (Exception error) { Plugin.Log.LogWarning("Leadership registration: " + error); }
            if (skill != 0) HookTaming(harmony);
        }
        /// <summary>
        /// Harmony prefix that runs before death handling. ___m_lastHit is the victim's private
        /// last-hit field, injected by Harmony.
        /// </summary>
        static void BeforeCreatureDeath(Character __instance, HitData ___m_lastHit)
        {
            if (!Plugin.Active || ___m_lastHit == null || ___m_lastHit.m_attacker == ZDOID.None || __instance.IsPlayer() || !CompanionNetwork.TracksCompanionKills) return;
            ZDO attacker = ZDOMan.instance?.GetZDO(___m_lastHit.m_attacker);
            if (!GameAccess.Tamed(attacker)) return;
            ZDO target = GameAccess.Data(__instance);
            // Only the client that owns the victim reports the kill, so each kill is sent once.
            // Victims that still have health, and tamed victims, are skipped.
            if (target == null || target == attacker || !target.IsOwner() || __instance.GetHealth() > 0 || GameAccess.Tamed(target)) return;
            try { CompanionNetwork.ReportCompanionKill(target, attacker); }
            catch (Exception error) { Plugin.Log.LogWarning("Could not report a companion kill: " + error); }
        }
        internal static void AwardCompanionKill(long actor, float xp)
        {
            Player local = Player.m_localPlayer;
            // The award goes out as a network message, so every client receives it, and only the
            // one whose local player ID matches actor raises the skill.
            if (skill != 0 && xp > 0 && local && local.GetPlayerID() == actor) local.RaiseSkill(skill, xp);
        }
        internal static int Level(ZDO player) { return player?.GetInt(LevelKey, 0) ?? 0; }
        internal static int Level(Player player) { return skill == 0 || !player ? 0 : RawLevel(player.GetSkills(), skill); }
        internal static int RawLevel(Skills skills, Skills.SkillType type)
        {
            // Reads the private m_skillData dictionary directly, so an unlearned skill gives 0
            // without creating an entry. For example, a stored level of 12.7 returns 12.
            var values = skills ? SkillData?.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill> : null;
            return values != null && values.TryGetValue(type, out var value) ? Mathf.FloorToInt(value.m_level) : 0;
        }
        static void HookTaming(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue(BalrondGuid, out var info) || !info.Instance) return;
            try {
                // GetRawConstantValue works only if SkillId is a literal constant. Any other shape
                // throws here, and the catch below logs it and leaves Taming unhooked.
                object raw = info.Instance.GetType().Assembly.GetType("BalrondExtraSkills.TamingIntegrationApi")?.GetField("SkillId")?.GetRawConstantValue();
                if (raw is int value && value != 0) { tamingSkill = (Skills.SkillType)value;
                    MethodInfo target = AccessTools.Method(typeof(Skills), "RaiseSkill", new[] { typeof(Skills.SkillType), typeof(float) });
                    harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(Leadership), nameof(BeforeTamingXp))),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(Leadership), nameof(AfterTamingXp)))); }
            }
            catch (Exception error) { Plugin.Log.LogWarning("Leadership Taming integration: " + error); }
        }
        /// <summary>
        /// __state carries the Taming level from before the raise into the postfix; null tells the
        /// postfix to skip. Only the local player's Skills instance is tracked.
        /// </summary>
        static void BeforeTamingXp(Skills __instance, Skills.SkillType __0, float __1, out int? __state)
        {
            __state = null; if (!Plugin.Active || __0 != tamingSkill || !(__1 > 0) || !(CompanionNetwork.LeadershipTraining.PerLevel > 0)) return;
            Player local = Player.m_localPlayer; if (local && (object)local.GetSkills() == __instance) __state = RawLevel(__instance, tamingSkill);
        }
        static void AfterTamingXp(Skills __instance, int? __state)
        {
            // For example, Taming going from 9 to 10 with PerLevel 50 grants 50 Leadership XP. XP
            // that doesn't finish a whole level grants nothing.
            if (!__state.HasValue) return; int levels = RawLevel(__instance, tamingSkill) - __state.Value;
            float scale = CompanionNetwork.LeadershipTraining.PerLevel;
            Player local = Player.m_localPlayer; if (levels > 0 && scale > 0 && local) local.RaiseSkill(skill, levels * scale);
        }
        internal static void Tick()
        {
            if (skill == 0) return; Player player = Player.m_localPlayer; float now = Time.time;
            // Resetting on a player change keeps elapsed time from spanning a logout or respawn
            // into a new character.
            if (player != trackedPlayer) { trackedPlayer = player; nextSync = 0; lastSample = now; }
            if (!player) return;
            // Unscaled time throttles sampling to every two seconds. The elapsed game time is
            // clamped to 3 seconds, so a hitch gives at most 3 seconds' worth. With PerMinute 6
            // and 2 seconds elapsed, the gain is 6 × 2 / 60 = 0.2 XP.
            if (Time.unscaledTime < nextSync) return; nextSync = Time.unscaledTime + 2f;
            float elapsed = Mathf.Clamp(now - lastSample, 0f, 3f); lastSample = now;
            float ratePerMinute = CompanionNetwork.LeadershipTraining.PerMinute;
            if (!player.IsDead() && ratePerMinute > 0 && elapsed > 0 && HasNearbyFollower(player)) player.RaiseSkill(skill, ratePerMinute * elapsed / 60f);
            ZNetView view = GameAccess.View(player);
            // Only the ZDO owner writes, and only when the value changed, so the ZDO isn't
            // rewritten on every tick.
            if (view && view.IsValid() && view.IsOwner()) { ZDO zdo = view.GetZDO(); if (Level(zdo) != Level(player)) zdo.Set(LevelKey, Level(player)); }
        }
        static bool HasNearbyFollower(Player player)
        {
            long playerId = player.GetPlayerID(); string name = player.GetPlayerName(); float radius = CompanionNetwork.CommandRange;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!candidate || candidate == player || candidate.IsDead() || !candidate.IsTamed()) continue;
                if ((candidate.transform.position - player.transform.position).sqrMagnitude > radius * radius) continue;
                ZDO data = GameAccess.Data(candidate); if (data == null) continue;
                // A follower counts if its controller key equals this player's ID. As a fallback,
                // it also counts if it has no revision yet and its saved follow name matches the
                // player's name.
                bool controlled = data.GetLong(CompanionState.ControllerKey, 0) == playerId
                    || (data.GetLong(CompanionState.RevisionKey, 0) == 0 && GameAccess.SavedFollow(data) == name);
                if (controlled && GameAccess.Eligible(candidate.GetComponent<Tameable>())) return true;
            }
            return false;
        }
    }
}
