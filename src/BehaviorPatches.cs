/*
 * Harmony patches that take over targeting, attack permission, enemy checks, follow spacing,
 * mood-driven movement and summon upkeep for tamed creatures the companion system manages, while
 * other creatures keep vanilla behavior. Install must run first: it resolves every private game
 * member by reflection, throws before patching anything if one is missing, then binds the
 * delegates and applies the patches. Damage patches store the last non-player attacker in the
 * victim's ZDO with an expiry, and Defensive and Guard retaliation later read that record back.
 * Targeting is split between a prefix that picks the target and a postfix that writes it into the
 * AI's private fields through the shared __state tuple.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DraleVia
{
    internal static class BehaviorPatches
    {
        /// <summary>
        /// Direct references to private MonsterAI fields, which TargetPostfix and ClearTargets
        /// write to install or drop a target without running vanilla targeting.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnownTarget = AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
        private static readonly AccessTools.FieldRef<MonsterAI, bool> ReachedLastTarget = AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
        private static readonly AccessTools.FieldRef<MonsterAI, float> SensedTargetTime = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
        /// <summary>
        /// Private game methods called through Invoke; the probe in Install throws if any of them
        /// failed to resolve.
        /// </summary>
        private static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(MonsterAI), "SetAlerted", new[] { typeof(bool) });
        private static readonly MethodInfo MoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly MethodInfo Follow = AccessTools.DeclaredMethod(typeof(BaseAI), "Follow", new[] { typeof(GameObject), typeof(float) });
        private static readonly MethodInfo Flee = AccessTools.Method(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });
        private static readonly MethodInfo Unsummon = AccessTools.Method(typeof(Tameable), "UnSummon");
        /// <summary>
        /// Bound in Install after the probe; MoveForMood and FollowCompanion need Install to have
        /// run or these are still null.
        /// </summary>
        private static Func<BaseAI, float, Vector3, float, bool, bool> moveOnPath;
        private static Action<BaseAI, GameObject, float> nativeFollow;
        /// <summary>
        /// ZDO keys for the threat record; the expiry is in Loyalty.Now units and is set to now
        /// plus 12 whenever the record is written.
        /// </summary>
        private const string ThreatKey = "DraleVia.GuardAttacker";
        private const string ThreatExpiryKey = "DraleVia.GuardThreatExpiry";
        /// <summary>
        /// Keyed by the HitData instance, so an entry goes away with the hit object; StaggerPostfix
        /// adds the entry and HitPostfix removes it, reporting whether it was there. The value is
        /// the shared sentinel below and carries no data.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, object> staggeredHits =
            new ConditionalWeakTable<HitData, object>();
        private static readonly object staggered = new object();

        /// <summary>
        /// Builds a HarmonyMethod from one of this class's private static methods by name, at
        /// Normal priority unless given another.
        /// </summary>
        private static HarmonyMethod Patch(string name, int priority = Priority.Normal) =>
            new HarmonyMethod(AccessTools.Method(typeof(BehaviorPatches), name)) { priority = priority };

        internal static void Install(Harmony harmony)
        {
            // UpdateTarget's two by-ref bool parameters are the hear and see flags that
            // TargetPostfix overwrites as __2 and __3.
            var monsterTarget = AccessTools.Method(typeof(MonsterAI), "UpdateTarget",
                new[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() });
            var attack = AccessTools.Method(typeof(MonsterAI), "DoAttack", new[] { typeof(Character), typeof(bool) });
            var update = AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) });
            var enemy = AccessTools.DeclaredMethod(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) });
            var characterDamage = AccessTools.DeclaredMethod(typeof(Character), "Damage", new[] { typeof(HitData) });
            var pieceDamage = AccessTools.DeclaredMethod(typeof(WearNTear), "Damage", new[] { typeof(HitData) });
            var staggerAttempt = AccessTools.DeclaredMethod(typeof(Character), "AddStaggerDamage",
                new[] { typeof(float), typeof(Vector3), typeof(HitData) });
            var restoreTarget = AccessTools.Method(typeof(Tameable), "UpdateSavedFollowTarget", Type.EmptyTypes);
            var summon = AccessTools.Method(typeof(Tameable), "UpdateSummon", Type.EmptyTypes);
            var applyHit = AccessTools.DeclaredMethod(typeof(Character), "ApplyDamage",
                new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) });
            // Every lookup must resolve, and the patched methods whose results the patches read
            // must return bool; Follow must return void so it fits the Action delegate. Throwing
            // here stops Install before any patch is applied.
            if (TargetCreature == null || TargetStatic == null || LastKnownTarget == null ||
                ReachedLastTarget == null || SensedTargetTime == null || SetAlerted == null ||
                MoveTo == null || Flee == null || monsterTarget == null ||
                attack?.ReturnType != typeof(bool) || update?.ReturnType != typeof(bool) ||
                enemy?.ReturnType != typeof(bool) || characterDamage == null ||
                pieceDamage == null || staggerAttempt?.ReturnType != typeof(bool) ||
                Follow?.ReturnType != typeof(void) || restoreTarget == null || summon == null ||
                applyHit == null || Unsummon == null)
                throw new MissingMethodException("Companion behavior API probe failed.");
            // Delegates give direct calls to the private Follow and MoveTo, with no per-call
            // reflection.
            nativeFollow = AccessTools.MethodDelegate<Action<BaseAI, GameObject, float>>(Follow);
            moveOnPath = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(MoveTo);
            // The target prefix runs first so it can skip vanilla and other prefixes' work, and
            // the postfix runs last so its field writes are the ones that stand.
            harmony.Patch(monsterTarget, prefix: Patch(nameof(TargetPrefix), Priority.First),
                postfix: Patch(nameof(TargetPostfix), Priority.Last));
            harmony.Patch(attack, prefix: Patch(nameof(AttackPrefix)), postfix: Patch(nameof(AttackPostfix)));
            // UpdateAI gets a postfix for mood movement and a transpiler that redirects its Follow
            // calls to FollowCompanion.
            harmony.Patch(update,
                postfix: Patch(nameof(UpdatePostfix)),
                transpiler: Patch(nameof(RewriteFollowCall), Priority.Last));
            harmony.Patch(enemy, postfix: Patch(nameof(EnemyPostfix), Priority.Last));
            harmony.Patch(characterDamage, prefix: Patch(nameof(CharacterDamagePrefix)));
            harmony.Patch(pieceDamage, prefix: Patch(nameof(PieceDamagePrefix)));
            harmony.Patch(staggerAttempt, postfix: Patch(nameof(StaggerPostfix)));
            harmony.Patch(applyHit, prefix: Patch(nameof(HitPrefix)), postfix: Patch(nameof(HitPostfix)));
            harmony.Patch(restoreTarget, prefix: Patch(nameof(RestorePrefix), Priority.First));
            harmony.Patch(summon, prefix: Patch(nameof(SummonDistancePrefix)));
        }

        /// <summary>
        /// Records health before ApplyDamage only for players and tamed creatures owned by this
        /// peer; NaN means the hit is not tracked and HitPostfix returns at once.
        /// </summary>
        private static void HitPrefix(Character __instance, out float __state)
        {
            __state = float.NaN;
            if (!Plugin.Active || (!(__instance is Player) && !__instance.IsTamed())) return;
            var view = GameAccess.View(__instance);
            if (view && view.IsValid() && view.IsOwner()) __state = __instance.GetHealth();
        }

        private static void HitPostfix(Character __instance, HitData __0, float __state)
        {
            if (float.IsNaN(__state)) return;
            // Health lost by this hit, e.g. 100 before and 70 after gives 30; zero or less means
            // nothing was lost, so no threat or loyalty change is recorded.
            var change = __state - __instance.GetHealth();
            if (change <= 0f) return;
            var data = GameAccess.Data(__instance);
            if (data == null) return;
            var attacker = __0.GetAttacker();
            // Only a living non-player attacker other than the victim becomes the threat. Player
            // victims are recorded too, and GuardTarget reads them from the owner's data.
            if (attacker && attacker != __instance && !attacker.IsPlayer() && !attacker.IsDead())
            {
                data.Set(ThreatKey, attacker.GetZDOID());
                data.Set(ThreatExpiryKey, Loyalty.Now + 12L);
            }
            // Only creatures report to Loyalty; Remove both drops the stagger tag and returns true
            // if this hit had staggered an Angry creature.
            if (!(__instance is Player))
                Loyalty.Damaged(__instance, data, attacker, change,
                    staggeredHits.Remove(__0));
        }

        private static void StaggerPostfix(Character __instance, HitData __2, bool __result)
        {
            // __2 is the HitData; only a stagger that succeeded on a non-player is considered.
            if (!__result || __2 == null || !Plugin.Active || __instance.IsPlayer()) return;
            // Angry creatures tag the hit; GetValue adds the sentinel only if the hit is not
            // already tagged.
            if (CompanionMood.Current(GameAccess.Data(__instance)) == CreatureMood.Angry)
                staggeredHits.GetValue(__2, _ => staggered);
        }

        /// <summary>
        /// Managed requires an active plugin, a MonsterAI and a valid view, plus ownership unless
        /// requireOwner is false, as EnemyPostfix passes.
        /// </summary>
        private static bool Managed(BaseAI ai, out ZDO data, bool requireOwner = true)
        {
            data = null;
            if (!Plugin.Active || !(ai is MonsterAI)) return false;
            var view = GameAccess.View(ai);
            if (!view || !view.IsValid() || (requireOwner && !view.IsOwner())) return false;
            data = view.GetZDO();
            return Managed(ai, data);
        }

        private static bool Managed(BaseAI ai, ZDO data)
        {
            // A creature counts only when tamed and given a non-zero companion revision.
            if (!GameAccess.Tamed(data) || data.GetLong(CompanionState.RevisionKey) == 0L)
                return false;
            var tame = GameAccess.Tame(ai);
            if (!GameAccess.Eligible(tame)) return false;
            // Summons are managed only when SummonKey is 1; non-summons pass once the checks above
            // hold.
            return data.GetLong(CompanionState.SummonKey) == 1L || !GameAccess.IsSummon(tame, data);
        }

        private static Character RecordedThreat(ZDO data)
        {
            // Null data yields expiry 0, so a missing or expired record returns null, as does an
            // attacker that no longer resolves, has no Character or is dead.
            var expiry = data?.GetLong(ThreatExpiryKey) ?? 0L;
            if (expiry == 0L || expiry <= Loyalty.Now) return null;
            var attacker = GameAccess.Instance(data.GetZDOID(ThreatKey));
            var character = attacker ? attacker.GetComponent<Character>() : null;
            return character && !character.IsDead() ? character : null;
        }

        /// <summary>
        /// Guard defends the owner, falling back to the controller: it uses the owner's recorded
        /// threat, but only while that player is alive and within CommandRange, and never when the
        /// threat is the guard itself.
        /// </summary>
        private static Character GuardTarget(MonsterAI ai, ZDO data)
        {
            // Falls back to the controller when no owner is stored; with neither, the guard has
            // nobody to defend.
            var owner = data.GetLong(CompanionState.OwnerKey);
            if (owner == 0L) owner = data.GetLong(CompanionState.ControllerKey);
            if (owner == 0L) return null;
            var player = GameAccess.FindPlayer(owner);
            // The defended player must be alive and no farther than CommandRange from the guard.
            if (!player || player.IsDead() || Vector3.Distance(
                    player.transform.position, ai.transform.position) > CompanionNetwork.CommandRange)
                return null;
            // The threat is read from the player's ZDO, where HitPostfix recorded whoever last
            // hurt that player.
            var threat = RecordedThreat(GameAccess.Data(player));
            return threat && threat.gameObject != ai.gameObject ? threat : null;
        }

        /// <summary>
        /// Defensive answers only its own recorded threat; Aggressive and any other mode yield no
        /// retaliation target here.
        /// </summary>
        private static Character RetaliationTarget(MonsterAI ai, CombatMode mode, ZDO data) =>
            mode == CombatMode.Guard ? GuardTarget(ai, data) :
            mode == CombatMode.Defensive ? RecordedThreat(data) : null;

        /// <summary>
        /// Unmanaged creatures, and Normal Aggressive ones, keep vanilla targeting. Otherwise owns
        /// tells the postfix to overwrite the result, and a null target clears targets, which
        /// happens when awaiting a slot or hostile with a rider.
        /// </summary>
        private static bool TargetPrefix(MonsterAI __instance, out (bool owns, Character target) __state)
        {
            // owns defaults to false, which makes TargetPostfix do nothing when vanilla targeting
            // runs.
            __state = default;
            if (!Managed(__instance, out var data)) return true;
            var awaiting = data.GetLong(CompanionState.AwaitingSlotKey) == 1L;
            var mood = CompanionMood.Current(data);
            var combat = (CombatMode)data.GetLong(CompanionState.CombatKey);
            // Returning true runs vanilla UpdateTarget untouched.
            if (!awaiting && mood == CreatureMood.Normal && combat == CombatMode.Aggressive) return true;
            __state.owns = true;
            // A creature awaiting a summon slot keeps a null target, so the postfix clears its
            // targets.
            if (awaiting) return false;
            // Normal mood uses retaliation; hostile moods without a rider use the mood's target;
            // any other mood leaves the target null and is cleared.
            if (mood == CreatureMood.Normal)
                __state.target = RetaliationTarget(__instance, combat, data);
            else if (MoodRules.IsHostile(mood) && !GameAccess.Tame(__instance).HaveRider())
                __state.target = CompanionMood.HostileTarget(data,
                    __instance.GetComponent<Character>(), mood);
            return false;
        }

        private static void TargetPostfix(MonsterAI __instance, ref bool __2, ref bool __3,
            (bool owns, Character target) __state)
        {
            if (!__state.owns) return;
            var target = __state.target;
            // Hear and see flags are recomputed for the chosen target; both are false when it is
            // null.
            __2 = target && __instance.CanHearTarget(target);
            __3 = target && __instance.CanSeeTarget(target);
            if (!target) { ClearTargets(__instance); return; }
            // The last known position is refreshed only when the target changes or is sensed, so
            // an unsensed target keeps its old last known position.
            if (__instance.GetTargetCreature() != target || __2 || __3)
            {
                LastKnownTarget(__instance) = target.transform.position;
                ReachedLastTarget(__instance) = false;
                SensedTargetTime(__instance) = 0f;
            }
            TargetCreature(__instance) = target;
            TargetStatic(__instance) = null;
            // SetAlerted is private and invoked only when the alert state actually changes.
            if (!__instance.IsAlerted()) SetAlerted.Invoke(__instance, new object[] { true });
            // A player target is told it is targeted, and whether it was sensed.
            if (target.IsPlayer()) target.OnTargeted(__2 || __3, true);
        }

        /// <summary>
        /// Drops both targets and turns alert off, invoking SetAlerted only if the creature is
        /// alerted.
        /// </summary>
        internal static void ClearTargets(MonsterAI ai)
        {
            TargetCreature(ai) = null;
            TargetStatic(ai) = null;
            if (ai.IsAlerted()) SetAlerted.Invoke(ai, new object[] { false });
        }

        private static bool AttackPrefix(MonsterAI __instance, Character __0, ref bool __result)
        {
            // Returning true lets vanilla DoAttack run; returning false with __result false blocks
            // the attack.
            if (!Managed(__instance, out var data)) return true;
            // Creatures awaiting a summon slot never attack.
            if (data.GetLong(CompanionState.AwaitingSlotKey) == 1L) { __result = false; return false; }
            var mood = CompanionMood.Current(data);
            if (mood == CreatureMood.Normal)
            {
                var mode = (CombatMode)data.GetLong(CompanionState.CombatKey);
                if (mode == CombatMode.Aggressive) return true;
                // A non-aggressive creature in Normal mood may attack only its current retaliation
                // target.
                if (__0 && __0 == RetaliationTarget(__instance, mode, data)) return true;
            }
            else if (MoodRules.IsHostile(mood) && CompanionMood.IsVictim(data, __0) &&
                     !GameAccess.Tame(__instance).HaveRider() &&
                     (mood != CreatureMood.Vicious || !CompanionMood.HasSwung(data)))
                return true;
            __result = false;
            return false;
        }

        private static void AttackPostfix(MonsterAI __instance, bool __result)
        {
            // Runs only after an attack actually started, and only on the owning peer.
            if (!__result || !Plugin.Active) return;
            var view = GameAccess.View(__instance);
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            var data = view.GetZDO();
            // Marks the single Vicious swing, which AttackPrefix then blocks from repeating.
            if (CompanionMood.Current(data) == CreatureMood.Vicious &&
                !CompanionMood.HasSwung(data)) CompanionMood.MarkSwing(data);
        }

        private static void EnemyPostfix(Character __0, Character __1, ref bool __result)
        {
            // Only promotes false to true, never removes enemy status; __0 is the tamed creature
            // and __1 the other character. Ownership is not required because IsEnemy can be asked
            // on any peer.
            if (__result || !Plugin.Active || !__0 || !__1 || !__0.IsTamed() ||
                !(__0.GetBaseAI() is MonsterAI ai) || !Managed(ai, out var data, false) ||
                data.GetLong(CompanionState.AwaitingSlotKey) == 1L) return;
            var mood = CompanionMood.Current(data);
            // Normal mood treats only the retaliation target as an enemy; hostile moods treat only
            // their victim as one.
            __result = mood == CreatureMood.Normal
                ? __1 == RetaliationTarget(ai, (CombatMode)data.GetLong(CompanionState.CombatKey), data)
                : MoodRules.IsHostile(mood) && CompanionMood.IsVictim(data, __1);
        }

        private static bool CharacterDamagePrefix(Character __instance, HitData __0)
        {
            if (!Plugin.Active) return true;
            var attacker = __0.GetAttacker();
            // Tamed creatures in a hostile mood deal damage only to their victim; every other hit
            // goes on to Loyalty.Attacked and then vanilla.
            if (TryHostileMood(attacker, out var data) && !CompanionMood.IsVictim(data, __instance))
                return false;
            Loyalty.Attacked(attacker, __instance, __0);
            return true;
        }

        private static bool PieceDamagePrefix(WearNTear __instance, HitData __0)
        {
            // Hostile-mood creatures cannot damage player-placed pieces; pieces with no Piece
            // component or not player-placed take damage as usual.
            if (Plugin.Active && TryHostileMood(__0.GetAttacker(), out var data))
                return !(__instance.GetComponentInParent<Piece>()?.IsPlacedByPlayer() ?? false);
            return true;
        }

        private static bool TryHostileMood(Character creature, out ZDO data)
        {
            // Data is null for players, missing creatures or an inactive plugin, so only tamed
            // non-players in a hostile mood return true.
            data = Plugin.Active && creature && !creature.IsPlayer() ? GameAccess.Data(creature) : null;
            return GameAccess.Tamed(data) && MoodRules.IsHostile(CompanionMood.Current(data));
        }

        internal static void UpdatePostfix(MonsterAI __instance, float __0, bool __result)
        {
            // Runs only after UpdateAI returned true and only for awake creatures.
            if (!__result || !Plugin.Active || __instance.IsSleeping()) return;
            var view = GameAccess.View(__instance);
            if (!view || !view.IsValid()) return;
            var data = view.GetZDO();
            var mood = CompanionMood.Current(data);
            // Normal mood returns early, before the ownership and managed checks; riders suppress
            // mood movement.
            if (mood == CreatureMood.Normal || !view.IsOwner() || !Managed(__instance, data) ||
                GameAccess.Tame(__instance).HaveRider()) return;
            switch (mood)
            {
                case CreatureMood.Scared:
                    // Scared creatures flee from the mood's target while it is alive, otherwise
                    // stand still.
                    var source = CompanionMood.Target(data);
                    if (source && !source.IsDead())
                        Flee.Invoke(__instance, new object[] { __0, source.transform.position });
                    else __instance.StopMoving();
                    break;
                case CreatureMood.Lazy:
                    __instance.StopMoving();
                    break;
                case CreatureMood.Distracted:
                    // Distracted creatures walk to the mood's destination, stopping within 1 unit.
                    MoveForMood(__instance, __0,
                        CompanionMood.Destination(data, __instance.transform.position), 1f);
                    break;
                case CreatureMood.Destructive:
                    DestructiveMood.Update(__instance, __0, CompanionNetwork.LoyaltyRules.Moods);
                    break;
                case CreatureMood.Vicious:
                    CompanionMood.FinishSingleSwing(data, __instance.GetComponent<Character>());
                    break;
                default:
                    break;
            }
        }

        internal static void MoveForMood(MonsterAI ai, float dt, Vector3 destination, float stop)
        {
            // Walks without running, by calling the private MoveTo through the bound delegate.
            moveOnPath(ai, dt, destination, stop, false);
        }

        /// <summary>
        /// Replaces each call to BaseAI.Follow with a static call to FollowCompanion; its
        /// parameters (ai, target, dt) match the instance call's stack of this, GameObject and
        /// float. If no call is found, the method stays as is and a warning is logged.
        /// </summary>
        internal static IEnumerable<CodeInstruction> RewriteFollowCall(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var replacement = AccessTools.DeclaredMethod(typeof(BehaviorPatches), nameof(FollowCompanion));
            var replaced = false;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(Follow))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced = true;
                }
                yield return instruction;
            }

            if (!replaced)
                Plugin.Log.LogWarning($"Follow distance is unavailable in {__originalMethod.DeclaringType.FullName}.{__originalMethod.Name}.");
        }

        private static void FollowCompanion(BaseAI ai, GameObject target, float dt)
        {
            // A destroyed or missing target means no movement at all.
            if (!target) return;
            // Unmanaged creatures follow the vanilla way.
            if (!Managed(ai, out var data))
            {
                nativeFollow(ai, target, dt);
                return;
            }
            var mood = CompanionMood.Current(data);
            // Mild moods and Destructive do not follow; their movement, if any, comes from
            // UpdatePostfix.
            if (MoodRules.IsMild(mood) || mood == CreatureMood.Destructive) return;
            // Spacing applies only while bounds are available and enabled; otherwise vanilla
            // follow runs.
            if (!CompanionNetwork.TryBounds(out var bounds) || !bounds.Enabled)
            {
                nativeFollow(ai, target, dt);
                return;
            }

            // The stored distance, passed through Effective, is divided by 100, so 350 becomes a
            // spacing of 3.5.
            var spacing = bounds.Effective(data.GetLong(CompanionState.DistanceKey)) / 100f;
            var position = ai.transform.position;
            var ownerPosition = target.transform.position;
            // Height is ignored so slopes and stairs do not change the measured distance.
            var offset = position - ownerPosition;
            offset.y = 0f;
            var distance = offset.magnitude;
            switch (Rules.FollowSpacing(distance, spacing))
            {
                case FollowMovement.Approach:
                    // Runs only when far behind: beyond max(10, spacing + 7), e.g. 10.5 for
                    // spacing 3.5 and 12 for spacing 5.
                    moveOnPath(ai, dt, ownerPosition, 0f,
                        distance > Mathf.Max(10f, spacing + 7f));
                    break;
                case FollowMovement.BackOff:
                    // With the creature on top of the owner, the offset has no direction, so it
                    // backs away opposite the owner's flattened facing, or world back if that is
                    // near zero.
                    if (distance < 0.01f)
                    {
                        offset = -target.transform.forward;
                        offset.y = 0f;
                        if (offset.sqrMagnitude < 0.01f) offset = Vector3.back;
                    }
                    // Aims 1 unit past the spacing, e.g. spacing 3.5 at distance 2 moves 2.5
                    // outward, to 4.5 from the owner.
                    var destination = position + offset.normalized * (
                        spacing - distance + 1f);
                    moveOnPath(ai, dt, destination, 0f, false);
                    break;
                default:
                    ai.StopMoving();
                    break;
            }
        }

        /// <summary>
        /// Harmony passes Tameable's private unsummon timer by ref; returning false skips vanilla
        /// UpdateSavedFollowTarget for creatures this method handles.
        /// </summary>
        private static bool RestorePrefix(Tameable __instance, ref float ___m_unsummonTime)
        {
            if (!Plugin.Active) return true;
            var view = GameAccess.View(__instance);
            if (!view || !view.IsValid() || !view.IsOwner()) return true;
            var data = view.GetZDO();
            // A rogue summon is untamed; the timer resets while its original summoner is around
            // and otherwise counts toward unsummon.
            if (Loyalty.RogueSummon(data))
            {
                if (GameAccess.Tamed(data)) __instance.GetComponent<Character>()?.SetTamed(false);
                if (Loyalty.OriginalSummoner(data))
                    ___m_unsummonTime = 0f;
                else
                    AdvanceSummonerLogout(__instance, ref ___m_unsummonTime);
                return false;
            }
            // Loyalty updates for every owned non-rogue creature, before the managed checks below.
            Loyalty.Update(__instance, data);
            if (data.GetLong(CompanionState.RevisionKey) == 0L || !GameAccess.Tamed(data) ||
                !GameAccess.Eligible(__instance)) return true;
            var summon = data.GetLong(CompanionState.SummonKey) == 1L;
            if (!summon && GameAccess.IsSummon(__instance, data)) return true;
            var controller = data.GetLong(CompanionState.ControllerKey);
            var monster = GameAccess.Monster(__instance);
            var currentTarget = monster.GetFollowTarget();
            // The current follow target counts as a player only for summons or creatures with a
            // controller.
            var playerTarget = currentTarget && (summon || controller != 0L)
                ? currentTarget.GetComponent<Player>() : null;
            var targetPlayerId = playerTarget ? playerTarget.GetPlayerID() : 0L;
            var summonerId = 0L;
            Player summoner = null;
            if (summon)
            {
                // While awaiting a slot, the creature drops its follow target and asks for a slot
                // again on each call.
                if (data.GetLong(CompanionState.AwaitingSlotKey) == 1L)
                {
                    if (currentTarget) monster.SetFollowTarget(null);
                    CompanionNetwork.RequestSummonSlot(data);
                    return false;
                }
                summonerId = GameAccess.SummonerId(data);
                // Reuses the follow target when it already is the summoner, avoiding a lookup.
                summoner = playerTarget && targetPlayerId == summonerId
                    ? playerTarget : GameAccess.FindPlayer(summonerId);
                if (!summoner)
                {
                    // With the summoner absent, the logout timer advances; once it unsummons the
                    // creature, nothing else is done.
                    if (AdvanceSummonerLogout(__instance, ref ___m_unsummonTime)) return false;
                }
                else
                    ___m_unsummonTime = 0f;
            }
            // No controller means no follow target.
            if (controller == 0L)
            {
                if (currentTarget) monster.SetFollowTarget(null);
            }
            else if (!playerTarget || targetPlayerId != controller)
            {
                // The creature is pointed at the controller only when it is not already following
                // them; if the controller cannot be found, it stops following.
                var player = controller == summonerId ? summoner : GameAccess.FindPlayer(controller);
                if (player)
                    GameAccess.ApplyMovement(__instance, player, summon, true);
                else if (currentTarget)
                    monster.SetFollowTarget(null);
            }
            // Vanilla restore never runs for a managed creature.
            return false;
        }

        private static bool AdvanceSummonerLogout(Tameable tame, ref float elapsed)
        {
            // A limit of zero or less turns logout unsummoning off.
            if (tame.m_unsummonOnOwnerLogoutSeconds <= 0f) return false;
            // Adds one fixed step per call and unsummons once the total is strictly above the
            // limit, returning true only then.
            elapsed += Time.fixedDeltaTime;
            if (elapsed <= tame.m_unsummonOnOwnerLogoutSeconds) return false;
            Unsummon.Invoke(tame, null);
            return true;
        }

        private static bool SummonDistancePrefix(Tameable __instance)
        {
            // Replaces UpdateSummon's distance check only where an unsummon distance is set.
            if (!Plugin.Active || __instance.m_unsummonDistance <= 0f) return true;
            var view = GameAccess.View(__instance);
            if (!view || !view.IsValid() || !view.IsOwner()) return true;
            var data = view.GetZDO();
            if (data.GetLong(CompanionState.SummonKey) != 1L ||
                data.GetLong(CompanionState.RevisionKey) == 0L) return true;
            var summonerId = GameAccess.SummonerId(data);
            // A summon controlled by its own summoner keeps vanilla behavior.
            if (summonerId != 0L && data.GetLong(CompanionState.ControllerKey) == summonerId)
                return true;
            // With no summoner id stored, the original summoner is used instead.
            var summoner = summonerId == 0L ? Loyalty.OriginalSummoner(data) : GameAccess.FindPlayer(summonerId);
            var range = __instance.m_unsummonDistance;
            // Compares squared distances, e.g. a range of 50 means beyond 2500; if no summoner is
            // found, nothing is unsummoned but vanilla is still skipped.
            if (summoner && (summoner.transform.position - __instance.transform.position).sqrMagnitude >
                range * range)
                Unsummon.Invoke(__instance, null);
            return false;
        }
    }
}
