/*
 * Adds tamed progression to creature health and attack damage through Harmony patches, and hooks
 * other taming mods. Around Character.SetLevel, a prefix records the maximum health and the health
 * fraction, and the postfix refreshes progression if the maximum changed. Around
 * Attack.ModifyDamage, the prefix saves the base damage and opens a per-thread capture. The
 * transpiler records the game's level factor, the postfix adds the bonus, and the finalizer
 * restores the capture. When StarLevelSystem is loaded, health progression stays off unless one
 * exact build's health method can be rewritten. ProviderCompatibility makes listed checks from
 * other taming mods yield for companions this mod manages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DraleVia
{
    /// <summary>Applies tamed progression to health and attack damage.</summary>
    internal static class ProgressionPatches
    {
        private const string SlsGuid = "MidnightsFX.StarLevelSystem";
        /// <summary>
        /// HitData already boosted, so the same hit passed through ModifyDamage again gets no
        /// second bonus.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, object> appliedHits = new ConditionalWeakTable<HitData, object>();
        private static readonly object HitMarker = new object();
        /// <summary>
        /// Per thread: the hit being modified and the level factor seen for it. LevelFactor starts
        /// at 1 for each boosted hit.
        /// </summary>
        [ThreadStatic]
        private static (HitData Hit, float LevelFactor) attackCapture;

        /// <summary>
        /// Passed by Harmony from DamagePrefix to the postfix and the finalizer; Bonus of 0 means
        /// this call does nothing.
        /// </summary>
        private struct DamageState
        {
            /// <summary>
            /// The outer capture, restored by the finalizer so nested attacks on the same thread
            /// don't overwrite each other.
            /// </summary>
            internal (HitData Hit, float LevelFactor) Previous;
            /// <summary>
            /// Damage before the original method ran; the bonus is scaled from these values, not
            /// from the result.
            /// </summary>
            internal HitData.DamageTypes Baseline;
            internal float Bonus;
            internal float Blend;
        }

        internal static void Install(Harmony harmony)
        {
            var awake = AccessTools.DeclaredMethod(typeof(Character), "Awake", Type.EmptyTypes);
            var setLevel = AccessTools.DeclaredMethod(typeof(Character), "SetLevel", new[] { typeof(int) });
            var modifyDamage = AccessTools.DeclaredMethod(typeof(Attack), "ModifyDamage",
                new[] { typeof(HitData), typeof(float) });
            // A missing Awake or SetLevel is skipped without a message; only the damage hook logs
            // a warning.
            if (awake != null) harmony.Patch(awake, postfix: Patch(nameof(CharacterAwake)));
            if (setLevel != null) harmony.Patch(setLevel, prefix: Patch(nameof(HealthPrefix)),
                postfix: Patch(nameof(HealthPostfix)));
            if (modifyDamage != null)
                harmony.Patch(modifyDamage, prefix: Patch(nameof(DamagePrefix)),
                    postfix: Patch(nameof(DamagePostfix)), transpiler: Patch(nameof(DamageTranspiler)),
                    finalizer: Patch(nameof(DamageFinalizer)));
            else Plugin.Log.LogWarning("Tamed progression damage disabled: Attack.ModifyDamage signature unavailable.");
            ZephyrHealthBridge.Install(harmony);
            if (Chainloader.PluginInfos.TryGetValue(SlsGuid, out var sls))
            {
                // Health starts off; only a successful SlsHealthTranspiler run sets it back to
                // true.
                TamedProgression.HealthSupported = false;
                var assembly = sls.Instance?.GetType().Assembly;
                var module = assembly?.GetType("StarLevelSystem.modules.Health.HealthModifications");
                var cache = assembly?.GetType("StarLevelSystem.common.DataObjects+CharacterCacheEntry");
                var method = module != null && cache != null ? AccessTools.DeclaredMethod(module,
                    "ApplyHealthModifications", new[] { typeof(Character), cache }) : null;
                // Requires exactly this version and a void return, because the inserted early ret
                // assumes a void method.
                if (sls.Metadata.Version.ToString() == "1.34.0" && method?.ReturnType == typeof(void))
                {
                    try { harmony.Patch(method, transpiler: Patch(nameof(SlsHealthTranspiler))); }
                    catch (Exception exception)
                    {
                        // Clears the flag again in case the transpiler set it before the patch
                        // failed.
                        TamedProgression.HealthSupported = false;
                        Plugin.Log.LogWarning("StarLevelSystem progression health disabled: " + exception.Message);
                    }
                }
                if (!TamedProgression.HealthSupported)
                    Plugin.Log.LogWarning("Tamed progression health disabled for this StarLevelSystem build. " +
                        "Its health calculation stays in control.");
            }
            NaturalBreeding.Install(harmony);
        }

        private static HarmonyMethod Patch(string name) => new HarmonyMethod(typeof(ProgressionPatches), name);
        private static void CharacterAwake(Character __instance) => TamedProgression.Track(__instance);

        /// <summary>
        /// Needs exactly one GetMaxHealth and one SetMaxHealth call and an instruction after the
        /// setter; otherwise it leaves the code unchanged and health unsupported. The getter call
        /// becomes TamedProgression.StarComparisonMaximum. The setter call becomes SetSlsMaximum,
        /// which takes the same Character and float but returns a bool.
        /// </summary>
        private static IEnumerable<CodeInstruction> SlsHealthTranspiler(IEnumerable<CodeInstruction> source,
                                                                        ILGenerator generator)
        {
            var code = source.ToList();
            var getter = AccessTools.DeclaredMethod(typeof(Character), "GetMaxHealth", Type.EmptyTypes);
            var setter = AccessTools.DeclaredMethod(typeof(Character), "SetMaxHealth", new[] { typeof(float) });
            int index = code.FindIndex(i => i.Calls(setter));
            if (code.Count(i => i.Calls(getter)) != 1 || code.Count(i => i.Calls(setter)) != 1 ||
                index + 1 >= code.Count)
            {
                TamedProgression.HealthSupported = false;
                return code;
            }
            var comparison = AccessTools.DeclaredMethod(typeof(TamedProgression), nameof(TamedProgression.StarComparisonMaximum));
            var apply = AccessTools.DeclaredMethod(typeof(ProgressionPatches), nameof(SetSlsMaximum));
            var original = code.Single(i => i.Calls(getter));
            original.opcode = OpCodes.Call; original.operand = comparison;
            var call = code[index];
            call.opcode = OpCodes.Call; call.operand = apply;
            var continueOriginal = generator.DefineLabel();
            code[index + 1].labels.Add(continueOriginal);
            // The bool from SetSlsMaximum is popped here: false jumps to the original next
            // instruction, true falls to ret and skips the rest of the method.
            code.Insert(index + 1, new CodeInstruction(OpCodes.Brfalse_S, continueOriginal));
            code.Insert(index + 2, new CodeInstruction(OpCodes.Ret));
            TamedProgression.HealthSupported = true;
            return code;
        }

        /// <summary>
        /// Returning false lets StarLevelSystem go on after a plain SetMaxHealth; returning true
        /// ends its method.
        /// </summary>
        private static bool SetSlsMaximum(Character creature, float maximum)
        {
            if (!Plugin.Active || !TamedProgression.UsesHealth(creature))
            {
                creature.SetMaxHealth(maximum);
                return false;
            }
            float health = creature.GetHealth();
            // A dead or zero-health creature ends the method with its maximum unchanged.
            if (creature.IsDead() || health <= 0f) return true;
            // The Zephyr bridge gets the first chance to apply the maximum; if it succeeds,
            // nothing more is done here.
            if (ZephyrHealthBridge.TryApplyStarLevelMaximum(creature, maximum)) return true;
            // The fraction is read before the maximum changes, so Refresh can restore the same
            // share under the new maximum.
            float fraction = TamedStatRules.HealthFraction(health, creature.GetMaxHealth());
            creature.SetMaxHealth(maximum);
            TamedProgression.Refresh(creature, fraction, creature.GetMaxHealth());
            return true;
        }

        private static void HealthPrefix(Character __instance, out (Character Creature, float Maximum, float Fraction) __state) =>
            __state = CaptureHealth(__instance);

        private static (Character Creature, float Maximum, float Fraction) CaptureHealth(Character creature)
        {
            // The default tuple has a null Creature, which makes HealthPostfix return at once.
            if (!Plugin.Active || !TamedProgression.UsesHealth(creature) || creature.IsDead()) return default;
            float maximum = creature.GetMaxHealth();
            return (creature, maximum, TamedStatRules.HealthFraction(creature.GetHealth(), maximum));
        }

        private static void HealthPostfix((Character Creature, float Maximum, float Fraction) __state)
        {
            var character = __state.Creature;
            // Refreshes only if SetLevel actually changed the maximum.
            if (!character || character.GetMaxHealth() == __state.Maximum) return;
            TamedProgression.Refresh(character, __state.Fraction, null);
        }

        /// <summary>
        /// Finds the single GetLevelDamageFactor call and, while its float is on the stack, pushes
        /// the HitData argument and calls CaptureLevelFactor. That call returns the value
        /// unchanged, so the game's math is kept. If the call can't be found, LevelFactor stays at
        /// 1.
        /// </summary>
        private static IEnumerable<CodeInstruction> DamageTranspiler(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            var factor = AccessTools.DeclaredMethod(typeof(Attack), "GetLevelDamageFactor", Type.EmptyTypes);
            if (factor == null || code.Count(i => i.Calls(factor)) != 1)
            {
                Plugin.Log.LogWarning("Tamed progression damage uses the zero-star base: " +
                    "Attack.ModifyDamage level multiplier could not be verified.");
                return code;
            }
            int index = code.FindIndex(i => i.Calls(factor)) + 1;
            code.Insert(index, new CodeInstruction(OpCodes.Ldarg_1));
            code.Insert(index + 1, new CodeInstruction(OpCodes.Call,
                AccessTools.DeclaredMethod(typeof(ProgressionPatches), nameof(CaptureLevelFactor))));
            return code;
        }

        private static float CaptureLevelFactor(float value, HitData hit)
        {
            // Records only for the hit the prefix opened on this thread.
            if (!ReferenceEquals(attackCapture.Hit, hit)) return value;
            attackCapture.LevelFactor = value;
            return value;
        }

        private static void DamagePrefix(HitData __0, Humanoid ___m_character, out DamageState __state)
        {
            __state = default;
            if (!Plugin.Active || __0 == null) return;
            var (power, blend) = TamedProgression.DamageBonus(___m_character);
            // A hit that is already boosted, or a creature with no bonus, leaves __state at its
            // default, so the postfix and finalizer do nothing.
            if (power <= 0f || appliedHits.TryGetValue(__0, out _)) return;
            __state = new DamageState
            {
                Previous = attackCapture,
                Baseline = __0.m_damage,
                Bonus = power,
                Blend = blend
            };
            // The factor starts at 1 until the transpiled call reports the real one.
            attackCapture = (__0, 1f);
        }

        private static void DamagePostfix(HitData __0, DamageState __state)
        {
            if (__state.Bonus <= 0f || appliedHits.TryGetValue(__0, out _)) return;
            ref var damage = ref __0.m_damage;
            var baseline = __state.Baseline;
            // rate is Bonus times the blend of 1 and the captured level factor; with a base slash
            // of 20 and a rate of 0.25, 5 is added to whatever slash the original produced.
            float rate = __state.Bonus * TamedStatRules.BlendedBaseline(1f,
                attackCapture.LevelFactor, __state.Blend);
            // Only damage types still above zero after the original method get a bonus.
            if (damage.m_damage > 0f) damage.m_damage += baseline.m_damage * rate;
            if (damage.m_blunt > 0f) damage.m_blunt += baseline.m_blunt * rate;
            if (damage.m_slash > 0f) damage.m_slash += baseline.m_slash * rate;
            if (damage.m_pierce > 0f) damage.m_pierce += baseline.m_pierce * rate;
            if (damage.m_fire > 0f) damage.m_fire += baseline.m_fire * rate;
            if (damage.m_frost > 0f) damage.m_frost += baseline.m_frost * rate;
            if (damage.m_lightning > 0f) damage.m_lightning += baseline.m_lightning * rate;
            if (damage.m_poison > 0f) damage.m_poison += baseline.m_poison * rate;
            if (damage.m_spirit > 0f) damage.m_spirit += baseline.m_spirit * rate;
            // Adds the marker if it is not yet present, so this hit is never boosted again.
            appliedHits.GetValue(__0, _ => HitMarker);
        }

        /// <summary>
        /// Finalizers run even when ModifyDamage throws, so the outer capture is always put back.
        /// </summary>
        private static void DamageFinalizer(DamageState __state)
        {
            if (__state.Bonus > 0f) attackCapture = __state.Previous;
        }
    }

    /// <summary>Hooks into other taming mods so managed companions are left to this mod.</summary>
    internal static class ProviderCompatibility
    {
        internal const string LetMeTameYou = "meldurson.LetMeTameYou";
        internal const string Zephyrfit = "Zephyrfit.Taming";
        internal const string AdventureBackpacks = "vapok.mods.adventurebackpacks";

        /// <summary>
        /// Set only if the LetMeTameYou patch succeeded; until then UsesPassiveAnimalAi returns
        /// false.
        /// </summary>
        private static Type passiveAnimalAi;
        private static MethodInfo restoreFollowerContact;

        internal static bool UsesPassiveAnimalAi(MonsterAI ai) => passiveAnimalAi?.IsInstanceOfType(ai) == true;

        internal static void Install(Harmony harmony)
        {
            var passive = AccessTools.TypeByName("LetMeTameYou.LMTY_AnimalAI");
            var update = passive == null ? null : AccessTools.DeclaredMethod(passive, "UpdateAI",
                new[] { typeof(float) });
            // The target must return bool and derive from MonsterAI before the BehaviorPatches
            // hooks go on; Priority.Last orders this transpiler after others.
            if (update?.ReturnType == typeof(bool) && typeof(MonsterAI).IsAssignableFrom(passive) &&
                TryPatch(harmony, update,
                    postfix: new HarmonyMethod(typeof(BehaviorPatches), nameof(BehaviorPatches.UpdatePostfix)),
                    transpiler: new HarmonyMethod(typeof(BehaviorPatches), nameof(BehaviorPatches.RewriteFollowCall))
                    { priority = Priority.Last }))
                passiveAnimalAi = passive;
            PatchZephyrfit(harmony, "BearDefense", "Applies", new[] { typeof(Character) }, nameof(YieldCharacterDefense));
            PatchZephyrfit(harmony, "SmallTameDefense", "Applies", new[] { typeof(Character) }, nameof(YieldCharacterDefense));
            // The second parameter is a ref ZNetView, so the signature needs the by-ref type.
            PatchZephyrfit(harmony, "MountGuardOrders", "Ready",
                new[] { typeof(MonsterAI), typeof(ZNetView).MakeByRefType() }, nameof(YieldMountGuard));
            PatchFollowerContact(harmony);
            BackpackShortcutCompatibility.Install(harmony);
        }

        private static void PatchZephyrfit(Harmony harmony, string className, string methodName, Type[] signature,
                                           string patchName)
        {
            var type = AccessTools.TypeByName("Zephyrfit.Taming." + className);
            if (type == null) return;
            var method = AccessTools.DeclaredMethod(type, methodName, signature);
            // A missing method gives null and fails the bool check, so nothing is patched.
            if (method?.ReturnType != typeof(bool) || !method.IsStatic) return;
            TryPatch(harmony, method, postfix: new HarmonyMethod(typeof(ProviderCompatibility), patchName));
        }

        private static void PatchFollowerContact(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Zephyrfit.Taming.FollowerContact");
            if (type == null) return;
            var update = AccessTools.DeclaredMethod(type, "Update", Type.EmptyTypes);
            var restore = AccessTools.DeclaredMethod(type, "Restore", Type.EmptyTypes);
            var master = AccessTools.DeclaredField(type, "master");
            // The shape of Update, Restore and master must match exactly, or the option is
            // reported unavailable.
            if (!typeof(MonoBehaviour).IsAssignableFrom(type) || update?.ReturnType != typeof(void) ||
                update.IsStatic || restore?.ReturnType != typeof(void) || restore.IsStatic ||
                master?.FieldType != typeof(Player) || master.IsStatic)
            {
                Plugin.Log.LogWarning("Zephyrfit follower collision API changed. KeepFollowerCollision is unavailable.");
                return;
            }
            restoreFollowerContact = restore;
            TryPatch(harmony, update,
                prefix: new HarmonyMethod(typeof(ProviderCompatibility), nameof(FollowerContactPrefix)));
        }

        /// <summary>
        /// With the setting on, the original Update never runs; Restore is called only while master
        /// is set. The `is null` test skips Unity's overloaded equality, so a destroyed Player
        /// still counts as set.
        /// </summary>
        private static bool FollowerContactPrefix(MonoBehaviour __instance, Player ___master)
        {
            if (!Plugin.Active || !Plugin.Settings.KeepFollowerCollision.Value) return true;
            if (!(___master is null)) restoreFollowerContact.Invoke(__instance, null);
            return false;
        }

        /// <summary>
        /// A failed patch is logged and reported as false, so the other integrations still install.
        /// </summary>
        private static bool TryPatch(Harmony harmony, MethodInfo target, HarmonyMethod prefix = null,
                                     HarmonyMethod postfix = null, HarmonyMethod transpiler = null)
        {
            try
            {
                harmony.Patch(target, prefix, postfix, transpiler);
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Provider integration skipped for " + target.DeclaringType.FullName +
                    "." + target.Name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Only turns a true result to false for managed creatures, never the other way.
        /// </summary>
        private static void YieldCharacterDefense(Character __0, ref bool __result)
        {
            if (__result && Managed(__0)) __result = false;
        }

        private static void YieldMountGuard(MonsterAI __0, ref bool __result)
        {
            if (__result && Managed(__0)) __result = false;
        }

        /// <summary>
        /// Managed means tamed, with a nonzero revision stored under CompanionState.RevisionKey,
        /// and eligible under GameAccess.Eligible.
        /// </summary>
        private static bool Managed(Component creature)
        {
            if (!Plugin.Active || !creature) return false;
            var data = GameAccess.Data(creature);
            return GameAccess.Tamed(data) && data.GetLong(CompanionState.RevisionKey, 0) != 0 &&
                GameAccess.Eligible(creature.GetComponent<Tameable>());
        }
    }
}
