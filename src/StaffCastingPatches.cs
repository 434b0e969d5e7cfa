/*
 * Caps how many creatures a player's summoning staff may keep out and tags each creature it
 * summons with the caster's ID and that cap. It also hooks another plugin's health routine so that
 * a tamed creature keeps its health fraction when its maximum health is rewritten. The spawn
 * prefix decides whether a cast goes ahead. The postfix wraps the spawn coroutine so that each
 * step runs with a per-thread active cast, which the Command patch reads to stamp new summons. The
 * health bridge installs only for an exact provider version, rewrites calls inside that plugin's
 * methods, and hands a per-thread resize record from prefix to postfix, with the finalizer
 * restoring the outer record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace DraleVia;

internal static class StaffCastingPatches
{
    /// <summary>
    /// The totem constant is compared with the weapon's shared item name, and the cooldown constant
    /// with the incoming status effect's name.
    /// </summary>
    private const string NeckTotem = "$bmp_necktotem", NeckCooldown = "necktotem_cooldown";
    /// <summary>
    /// Non-null only while a wrapped spawn coroutine is advancing, so StampSummon reacts only to
    /// Command calls made inside that step. ThreadStatic keeps each thread's cast separate.
    /// </summary>
    [System.ThreadStatic]
    private static StaffCast activeCast;
    private sealed class StaffCast { internal Player Caster; internal int Limit; }
    internal static void Install(Harmony harmony)
    {
        var spawn = AccessTools.DeclaredMethod(typeof(SpawnAbility), nameof(SpawnAbility.Spawn), Type.EmptyTypes);
        var command = AccessTools.DeclaredMethod(typeof(Tameable), nameof(Tameable.Command), [typeof(Humanoid), typeof(bool)]);
        var status = AccessTools.DeclaredMethod(typeof(SEMan), nameof(SEMan.AddStatusEffect), [typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short)]);
        // All three signatures are checked before anything is patched, so a mismatch throws
        // without leaving a partial set of patches.
        if (spawn?.ReturnType != typeof(IEnumerator) || command == null || status?.ReturnType != typeof(StatusEffect)) throw new MissingMethodException("Staff summon API probe failed.");
        // First priority lets the limit check run ahead of other prefixes that might replace the
        // coroutine.
        harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(StaffCastingPatches), nameof(SpawnPrefix)) { priority = Priority.First },
            postfix: new HarmonyMethod(typeof(StaffCastingPatches), nameof(SpawnPostfix)));
        harmony.Patch(command, prefix: new HarmonyMethod(typeof(StaffCastingPatches), nameof(StampSummon)) { priority = Priority.First });
        harmony.Patch(status, postfix: new HarmonyMethod(typeof(StaffCastingPatches), nameof(NeckCooldownPostfix)));
    }
    private static bool SpawnPrefix(SpawnAbility __instance, Character ___m_owner, ItemDrop.ItemData ___m_weapon,
        ref IEnumerator __result, out StaffCast __state)
    {
        // Null state means the postfix leaves the original coroutine untouched.
        __state = null;
        if (!Plugin.Active || !Plugin.Settings.Summons.Value || !CompanionNetwork.TracksSummons || !__instance.m_commandOnSpawn
            || ___m_owner is not Player caster || ___m_weapon == null || caster.GetPlayerID() == 0
            || __instance.m_spawnPrefab == null || __instance.m_spawnPrefab.Length == 0) return true;
        int limit = CastLimit(__instance, ___m_weapon, caster);
        if (limit <= 0) return true;
        bool available = false;
        foreach (var prefab in __instance.m_spawnPrefab)
        {
            var tameable = prefab ? prefab.GetComponent<Tameable>() : null;
            // One ineligible or non-summon prefab sends the whole cast down the untracked original
            // path.
            if (!GameAccess.Eligible(tameable) || !GameAccess.IsSummon(tameable) && !tameable.m_startsTamed) return true;
            if (!CompanionNetwork.StaffCapacityFull(prefab.name.GetStableHashCode(), prefab.GetComponent<Character>()?.m_name ?? "",
                caster.GetPlayerID(), caster.GetPlayerName(), limit)) available = true;
        }
        // The cast proceeds if any prefab still has room, even when others are full.
        if (available) { __state = new StaffCast { Caster = caster, Limit = limit }; return true; }
        caster.Message(MessageHud.MessageType.Center, "Your staff's summon limit is full.");
        // With every prefab full, the ability object is destroyed unless it spawns on awake. An
        // empty enumerator is returned and false skips the original spawn.
        if (!__instance.m_spawnOnAwake) UnityEngine.Object.Destroy(__instance.gameObject);
        __result = Array.Empty<object>().GetEnumerator();
        return false;
    }
    /// <summary>
    /// Weapon-level abilities and the totem use item quality, with a floor of 1 (quality 3 gives 3,
    /// quality 0 gives 1). Otherwise level-up settings are scanned from the last entry down, and
    /// the first one whose skill level is met wins. For example, settings [20→2, 50→3] give 3 at
    /// skill 60, 2 at skill 30, and m_maxSpawned at skill 10.
    /// </summary>
    private static int CastLimit(SpawnAbility ability, ItemDrop.ItemData weapon, Player caster)
    {
        if (ability.m_setMaxInstancesFromWeaponLevel || weapon.m_shared?.m_name == NeckTotem) return Mathf.Max(1, weapon.m_quality);
        if (ability.m_levelUpSettings != null)
            for (int i = ability.m_levelUpSettings.Count - 1; i >= 0; i--)
            {
                var setting = ability.m_levelUpSettings[i];
                if (caster.GetSkills().GetSkillLevel(setting.m_skill) >= setting.m_skillLevel)
                    return setting.m_maxSpawns > 0 ? setting.m_maxSpawns : ability.m_maxSpawned;
            }
        return ability.m_maxSpawned;
    }
    private static void SpawnPostfix(SpawnAbility __instance, ref IEnumerator __result, StaffCast __state)
    {
        if (__state != null && __result != null) __result = SpawnForCaster(__instance, __result, __state);
    }
    private static IEnumerator SpawnForCaster(SpawnAbility ability, IEnumerator original, StaffCast cast)
    {
        try
        {
            while (true)
            {
                // The outer cast and the ability's maximum are saved first, so nested casts and
                // exceptions from MoveNext restore both in the finally block.
                var parent = activeCast; int max = ability.m_maxSpawned;
                // The ability's own maximum is zeroed only for the duration of one MoveNext step.
                activeCast = cast; ability.m_maxSpawned = 0;
                bool more;
                try { more = original.MoveNext(); }
                finally { ability.m_maxSpawned = max; activeCast = parent; }
                if (!more) break;
                yield return original.Current;
            }
        }
        finally { (original as IDisposable)?.Dispose(); }
    }
    private static void StampSummon(Tameable __instance, Humanoid __0)
    {
        // __0 is the humanoid issuing the command, and it must be the caster of the active cast.
        if (activeCast == null || __0 != activeCast.Caster) return;
        var view = GameAccess.View(__instance);
        // Only the owner of the network object may write its data.
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        var data = view.GetZDO();
        // Creatures that already carry a summoner ID or saved follow data keep their existing
        // record.
        if (!GameAccess.Eligible(__instance) || GameAccess.SummonerId(data) != 0 || GameAccess.SavedFollow(data).Length != 0) return;
        data.Set(GameAccess.OriginalSummonerKey, activeCast.Caster.GetPlayerID());
        data.Set(GameAccess.StaffCastLimitKey, activeCast.Limit);
    }
    private static void NeckCooldownPostfix(StatusEffect __0, Character ___m_character, StatusEffect __result)
    {
        if (!Plugin.Active || __0 == null || __result == null || __0.name != NeckCooldown || ___m_character is not Player player) return;
        // The lifetime is scaled by a factor from the player's blood magic level; for example, a
        // factor of 0.5 turns 600 into 300.
        __result.m_ttl *= Rules.NeckCooldownFactor(player.GetSkills().GetSkillLevel(Skills.SkillType.BloodMagic));
    }
}

internal static class ZephyrHealthBridge
{
    /// <summary>
    /// Data keys are hashed once from fixed strings.
    /// </summary>
    internal static readonly int BaseKey = "zf_sex_hp_base_v1".GetStableHashCode();
    internal static readonly int MaximumKey = "zf_sex_hp_cap_v1".GetStableHashCode();
    /// <summary>
    /// Starts true and stays true when the provider is absent, though Available is then false
    /// because writeNative is unset. It becomes false once the provider is found and true again
    /// only after a full install.
    /// </summary>
    internal static bool Safe { get; private set; } = true;
    private static Func<Character, float> healthFactor;
    private static Func<Component, bool> supports;
    private static AccessTools.FieldRef<bool> configReady;
    private static Action<Character, float, bool> writeNative;
    [System.ThreadStatic]
    private static Resize resize;
    private struct Resize { internal Character Creature; internal float Fraction, Previous; internal bool Wrote, Repair; }
    internal static bool Available => Safe && writeNative != null;

    internal static void Install(Harmony harmony)
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ProviderCompatibility.Zephyrfit, out var info)) return;
        Safe = false;
        // An exact version match is required; any other build leaves Safe false.
        if (info.Metadata.Version.ToString() != "0.1.67")
        {
            Plugin.Log.LogWarning("Dordetor HP bonuses paused for this Zephyrfit build until its health calculation can be verified.");
            return;
        }
        try
        {
            var type = info.Instance.GetType();
            var sexStats = type.Assembly.GetType("Zephyrfit.Taming.SexStats", true);
            var refresh = AccessTools.DeclaredMethod(sexStats, "Refresh", [typeof(Character)]);
            var native = AccessTools.DeclaredMethod(sexStats, "NativeHealth", [typeof(Character), typeof(float), typeof(bool)]);
            if (refresh?.ReturnType != typeof(void) || native?.ReturnType != typeof(void)) throw new MissingMethodException("Zephyrfit health signatures changed.");
            healthFactor = AccessTools.MethodDelegate<Func<Character, float>>(AccessTools.DeclaredMethod(sexStats, "HealthFactor", [typeof(Character)]));
            supports = AccessTools.MethodDelegate<Func<Component, bool>>(AccessTools.DeclaredMethod(sexStats, "Supported", [typeof(Component)]));
            configReady = AccessTools.StaticFieldRefAccess<bool>(AccessTools.DeclaredField(type, "ConfigReady"));
            harmony.Patch(refresh, transpiler: Hook(nameof(RefreshTranspiler)));
            harmony.Patch(native, prefix: Hook(nameof(ResizePrefix)), postfix: Hook(nameof(ResizePostfix)),
                transpiler: Hook(nameof(NativeHealthTranspiler)), finalizer: Hook(nameof(ResizeFinalizer)));
            // The delegate targets the method that now carries the hooks, so writes made through
            // it also run the resize prefix, postfix and finalizer.
            writeNative = AccessTools.MethodDelegate<Action<Character, float, bool>>(native);
            Safe = true;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Dordetor HP bonuses paused: Zephyrfit health integration failed. " + ex.Message); }
    }
    private static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(ZephyrHealthBridge), name); }
    private static IEnumerable<CodeInstruction> RefreshTranspiler(IEnumerable<CodeInstruction> source)
    {
        var code = source.ToList();
        Replace(code, nameof(Character.GetMaxHealth), nameof(TamedProgression.ZephyrRefreshMaximum), typeof(TamedProgression));
        return code;
    }
    private static IEnumerable<CodeInstruction> NativeHealthTranspiler(IEnumerable<CodeInstruction> source)
    {
        var code = source.ToList();
        Replace(code, nameof(Character.GetMaxHealth), nameof(ReadNativeMaximum), typeof(ZephyrHealthBridge)); Replace(code, nameof(Character.GetHealth), nameof(ReadNativeHealth), typeof(ZephyrHealthBridge));
        Replace(code, nameof(Character.SetMaxHealth), nameof(WriteNativeMaximum), typeof(ZephyrHealthBridge), typeof(float));
        return code;
    }
    /// <summary>
    /// An empty args array selects the parameterless overload. Exactly one matching call is
    /// required, otherwise the throw aborts the install.
    /// </summary>
    private static void Replace(List<CodeInstruction> code, string originalName, string replacement, Type type, params Type[] args)
    {
        var original = AccessTools.DeclaredMethod(typeof(Character), originalName, args);
        var matches = code.Where(i => i.Calls(original)).ToArray();
        if (matches.Length != 1) throw new InvalidOperationException("Unexpected Zephyrfit health call " + originalName + ".");
        // The replacements are static, so the instance already on the stack becomes their first
        // argument; that is why the opcode becomes Call.
        matches[0].opcode = OpCodes.Call; matches[0].operand = AccessTools.DeclaredMethod(type, replacement);
    }
    private static void ResizePrefix(Character __0, out Resize __state)
    {
        // The outer record goes into __state and is cleared, so nested calls start fresh.
        __state = resize; resize = default;
        if (!Safe || !Plugin.Active || !TamedProgression.UsesHealth(__0) || __0.IsDead()) return;
        float maximum = __0.GetMaxHealth(), health = __0.GetHealth(); bool repair = TamedProgression.NeedsZephyrRepair(__0);
        // Repair mode measures the fraction against the engine's own maximum instead of the
        // current one.
        float fraction = repair
            ? TamedStatRules.RecoveredHealthFraction(health, maximum, TamedProgression.EngineMaximum(__0))
            : TamedStatRules.HealthFraction(health, maximum);
        resize = new Resize { Creature = __0, Fraction = fraction, Previous = maximum, Repair = repair };
    }
    /// <summary>
    /// In a non-repair resize of the recorded creature, the native maximum replaces GetMaxHealth.
    /// Otherwise the call passes through.
    /// </summary>
    private static float ReadNativeMaximum(Character creature) { return resize.Creature == creature && !resize.Repair ? TamedProgression.NativeMaximum(creature) : creature.GetMaxHealth(); }
    /// <summary>
    /// Health is rebuilt from the saved fraction; for example, a native maximum of 200 at fraction
    /// 0.75 gives 150.
    /// </summary>
    private static float ReadNativeHealth(Character creature) { return resize.Creature == creature && !resize.Repair ? ReadNativeMaximum(creature) * resize.Fraction : creature.GetHealth(); }
    private static void WriteNativeMaximum(Character creature, float maximum) { if (resize.Creature == creature) resize.Wrote = true; creature.SetMaxHealth(maximum); }
    private static void ResizePostfix(Character __0)
    {
        // Acts only if a maximum was actually written for this creature and the saved fraction is
        // positive.
        if (!resize.Creature || resize.Creature != __0 || !resize.Wrote || resize.Fraction <= 0f) return;
        var creature = resize.Creature;
        TamedProgression.Refresh(creature, resize.Fraction, creature.GetMaxHealth());
        if (resize.Repair) Plugin.Log.LogInfo("Repaired compounded health on " + TamedProgression.PrefabName(creature.gameObject) + " " +
            $"(level {creature.GetLevel()}): {resize.Previous:G5} to {creature.GetMaxHealth():0.##}.");
    }
    /// <summary>
    /// Runs whether or not NativeHealth threw, putting back the outer record.
    /// </summary>
    private static void ResizeFinalizer(Resize __state) { resize = __state; }
    internal static bool TryApplyStarLevelMaximum(Character creature, float maximum)
    {
        // Returns false without writing when the bridge is unavailable, the provider's
        // configuration is not ready, or the creature is unsupported.
        if (!Available || !configReady() || !supports(creature)) return false;
        writeNative(creature, maximum, true); return true;
    }
    /// <summary>
    /// Falls back to a factor of 1 when unsafe; for example, an engine maximum of 100 with a factor
    /// of 1.5 gives 150.
    /// </summary>
    internal static float RecoveredMaximum(Character creature, float engineMaximum) { return engineMaximum * (Safe && healthFactor != null ? healthFactor(creature) : 1f); }
    internal static void RecordRepairedMaximum(ZDO data, float engineMaximum, float nativeMaximum)
    {
        // Nothing is stored unless the provider's health factor was bound.
        if (!Safe || healthFactor == null) return;
        data.Set(BaseKey, engineMaximum); data.Set(MaximumKey, nativeMaximum);
    }
}
