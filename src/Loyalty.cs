/*
 * Keeps a per-creature loyalty value (0 to 100) and an effectiveness value on the creature's
 * networked ZDO. Petting, feeding and time spent near the controlling player raise loyalty, and
 * neglect and damage lower it. A pet request goes as an RPC from the local player to the ZDO
 * owner, which checks distance and permissions, applies the gain and replies with a notice RPC.
 * Update runs at most every 10 seconds per tame; it applies neglect and presence gain and may roll
 * a mood. When loyalty reaches zero, Break untames the creature and sets a broken flag, which most
 * other entry points check before acting. Values are created lazily: any path that finds the
 * stored loyalty below zero calls Initialize first.
 */
using System;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

namespace DraleVia
{
    internal static class Loyalty
    {
        /// <summary>
        /// Read with a default of -1, so a negative result means "never initialized", which is
        /// distinct from a real value of 0.
        /// </summary>
        private const string ValueKey = "DraleVia.Loyalty";
        private const string CareKey = "DraleVia.LastCare";
        private const string UpdateKey = "DraleVia.LoyaltyUpdated";
        private const string PetKey = "DraleVia.LastPet";
        private const string FollowSecondsKey = "DraleVia.ActiveMoodSeconds";
        private const string EffectivenessKey = "DraleVia.LoyaltyEffectiveness";
        /// <summary>
        /// Both RPC names must match on every client, because the handlers are registered and
        /// invoked by name.
        /// </summary>
        private const string NoticeRpc = "KC_LoyaltyNotice_v8";
        private const string PetRpc = "KC_LoyaltyPet_v8";
        private const string BrokenKey = "DraleVia.BondBroken";
        /// <summary>
        /// Holds per-instance throttle state that is not synchronised over the network. Keying
        /// weakly by Tameable lets an entry go away with its component.
        /// </summary>
        private static readonly ConditionalWeakTable<Tameable, Runtime> timers =
            new ConditionalWeakTable<Tameable, Runtime>();

        /// <summary>
        /// Whole seconds of network time. Without a ZNet instance this is 0, so elapsed-time
        /// differences computed then come out as zero or negative.
        /// </summary>
        internal static long Now => ZNet.instance ? (long)ZNet.instance.GetTimeSeconds() : 0L;

        internal static bool BondBroken(ZDO data) => data != null && data.GetBool(BrokenKey, false);

        /// <summary>
        /// Returns 0 while the rules are disabled. Otherwise a missing value reads as 0 and stored
        /// values are capped to 0 to 100.
        /// </summary>
        internal static float ProgressionValue(ZDO data) =>
            CompanionNetwork.LoyaltyRules?.Enabled == true
                ? Mathf.Clamp(data.GetFloat(ValueKey, 0f), 0f, 100f)
                : 0f;

        /// <summary>
        /// Reads the raw values with -1 defaults so that TransferGrowth can tell when the source
        /// creature never had loyalty.
        /// </summary>
        internal static (float loyalty, float effectiveness, long care) GrowthSnapshot(ZDO data) =>
            (data.GetFloat(ValueKey, -1f), data.GetFloat(EffectivenessKey, -1f), data.GetLong(CareKey, 0L));

        /// <summary>
        /// Seeds loyalty only when nothing is stored yet, so a value already on the ZDO is left
        /// untouched.
        /// </summary>
        internal static void InitializeOffspring(Character child)
        {
            var data = GameAccess.Data(child);
            var rules = CompanionNetwork.LoyaltyRules;
            if (data != null && rules?.Enabled == true && data.GetFloat(ValueKey, -1f) < 0f) Initialize(data, rules, child);
        }

        internal static void TransferGrowth((float loyalty, float effectiveness, long care) previous, ZDO next)
        {
            // A source that was never initialized copies nothing, and the new ZDO is seeded lazily
            // later.
            if (previous.loyalty < 0f) return;
            next.Set(ValueKey, previous.loyalty);
            next.Set(EffectivenessKey, previous.effectiveness);
            next.Set(CareKey, previous.care);
            // Resetting the update time to now keeps the next Update from counting the time before
            // the transfer as neglect.
            next.Set(UpdateKey, Now);
        }

        /// <summary>
        /// A summon whose bond broke; OnTamed refuses to restore it.
        /// </summary>
        internal static bool RogueSummon(ZDO data) => BondBroken(data) && data.GetLong(CompanionState.SummonKey) == 1L;

        /// <summary>
        /// Prefers the stored summoner id. Otherwise it matches the saved follow name, but only
        /// when GameAccess.UniqueNativeName accepts that name for that player id. Returns null when
        /// nothing matches.
        /// </summary>
        internal static Player OriginalSummoner(ZDO data)
        {
            var summoner = GameAccess.SummonerId(data);
            if (summoner != 0L) return GameAccess.FindPlayer(summoner);
            var name = GameAccess.SavedFollow(data);
            foreach (var player in Player.GetAllPlayers())
                if (player && name == player.GetPlayerName() && GameAccess.UniqueNativeName(name, player.GetPlayerID())) return player;
            return null;
        }

        /// <summary>
        /// Takes the name from the prefab, or else the instance's object name with "(Clone)"
        /// removed, so "Wolf(Clone)" becomes "Wolf". Max health prefers the prefab's m_health and
        /// is 0 when there is neither a prefab nor a creature.
        /// </summary>
        private static LoyaltyProfile Profile(LoyaltyRules rules, ZDO data, Character creature)
        {
            var prefab = GameAccess.Prefab(data);
            var name = prefab
                ? prefab.name
                : creature
                    ? creature.gameObject.name.Replace("(Clone)", "").Trim()
                    : "";
            var prefabCharacter = prefab ? prefab.GetComponent<Character>() : null;
            var tame = creature ? creature.GetComponent<Tameable>() : null;
            var summon = creature ? GameAccess.IsSummon(tame, data) : GameAccess.IsSummon(data);
            var maxHealth = prefabCharacter ? prefabCharacter.m_health : creature ? creature.m_health : 0f;
            return rules.Profile(name, summon, LoyaltyRules.IsDomesticated(name), maxHealth);
        }

        /// <summary>
        /// Level 1 gives 0 stars and level 3 gives 2. A null creature counts as 0.
        /// </summary>
        private static int Stars(Character creature) => creature ? Mathf.Max(0, creature.GetLevel() - 1) : 0;

        /// <summary>
        /// Returns the stored value capped at 100. Without one, it estimates a starting value using
        /// a fixed 0.5 roll in place of a random one, and stores nothing.
        /// </summary>
        private static float Value(ZDO data, LoyaltyProfile profile, int stars)
        {
            var value = data.GetFloat(ValueKey, -1f);
            return value >= 0f
                ? Math.Min(100f, value)
                : LoyaltyRules.Initial(profile, stars, 0.5f);
        }

        /// <summary>
        /// A stored value is rounded up, so 42.1 shows as 43. Before initialization an estimate is
        /// shown only for eligible tames and is not saved. Returns null when the rules are
        /// disabled.
        /// </summary>
        internal static int? Display(Character creature, ZDO data)
        {
            var rules = CompanionNetwork.LoyaltyRules;
            if (rules?.Enabled != true) return null;
            var saved = data.GetFloat(ValueKey, -1f);
            if (saved >= 0f) return Mathf.CeilToInt(Math.Min(100f, saved));
            if (!GameAccess.Eligible(creature.GetComponent<Tameable>())) return null;
            return Mathf.CeilToInt(Value(data, Profile(rules, data, creature), Stars(creature)));
        }

        internal static int? DisplayEffectiveness(ZDO data)
        {
            var value = data.GetFloat(EffectivenessKey, -1f);
            // The negated comparison also treats NaN as absent. Values are rounded to the nearest
            // whole number.
            return !(value >= 0f) ? null : Mathf.RoundToInt(Math.Min(100f, value));
        }

        /// <summary>
        /// Only a stored value of exactly 0 refuses; the uninitialized -1 does not. A mood that
        /// refuses also blocks following.
        /// </summary>
        internal static bool RefusesFollow(ZDO data) =>
            CompanionNetwork.LoyaltyRules?.Enabled == true
                && (data.GetFloat(ValueKey, -1f) == 0f
                    || MoodRules.RefusesFollow(CompanionMood.Current(data)));

        internal static void SootheByCommand(ZDO data, Command command)
        {
            // Applies only to mild moods and to commands that MoodRules allows to soothe. A value
            // of 50 stands in for any value not yet stored.
            if (!MoodRules.CanSootheByCommand(command)
                || !MoodRules.IsMild(CompanionMood.Current(data)))
                return;
            CompanionMood.Soothe(
                data,
                false,
                data.GetFloat(ValueKey, 50f),
                data.GetFloat(EffectivenessKey, 50f),
                out _);
        }

        /// <summary>
        /// The local player's level is read directly; any other player's is read from their ZDO.
        /// </summary>
        private static int Skill(Player player) =>
            player == Player.m_localPlayer
                ? Leadership.Level(player)
                : Leadership.Level(GameAccess.Data(player));
        /// <summary>
        /// Player id 0 never qualifies. When neither an owner nor a controller is recorded, any
        /// real player may care for the creature.
        /// </summary>
        private static bool CanCare(CompanionState state, long player) =>
            player != 0L && (state.Owner == player || state.Borrower == player
                || state.Controller == player
                || (state.Owner == 0L && state.Controller == 0L));

        internal static void OnTamed(Tameable tame, ZDO data)
        {
            // Rogue summons stay broken and are never restored by taming.
            if (!GameAccess.Tamed(data) || RogueSummon(data)) return;
            // Re-taming a broken creature sets both values back to -1 so that Initialize rolls
            // them fresh. It also clears mood and bond and raises the revision so that the new
            // state replaces the old one.
            if (BondBroken(data))
            {
                data.Set(BrokenKey, false);
                data.Set(ValueKey, -1f);
                data.Set(EffectivenessKey, -1f);
                CompanionMood.ResetBond(data);
                CompanionBond.Clear(data);
                var repairedBond = CompanionState.Read(data, true);
                repairedBond.Revision++;
                repairedBond.Write(data);
            }
            var rules = CompanionNetwork.LoyaltyRules;
            if (rules?.Enabled != true || !GameAccess.Eligible(tame)) return;
            Initialize(data, rules, tame.GetComponent<Character>());
        }

        /// <summary>
        /// Uses random rolls for loyalty and effectiveness. Setting care and update to now makes
        /// neglect count from this moment. It also clears the pet cooldown and the accumulated mood
        /// seconds.
        /// </summary>
        private static void Initialize(ZDO data, LoyaltyRules rules, Character creature)
        {
            var now = Now;
            var profile = Profile(rules, data, creature);
            data.Set(ValueKey, LoyaltyRules.Initial(profile, Stars(creature), UnityEngine.Random.value));
            data.Set(EffectivenessKey,
                LoyaltyRules.InitialEffectiveness(profile, UnityEngine.Random.value));
            data.Set(CareKey, now);
            data.Set(UpdateKey, now);
            data.Set(PetKey, 0L);
            data.Set(FollowSecondsKey, 0L);
        }

        internal static void RegisterPet(Tameable tame, ZNetView view)
        {
            view.Register<string>(NoticeRpc, (sender, message) =>
            {
                // Accepts notices only from the ZDO owner and only up to 250 characters.
                if (Plugin.Active && view.IsValid() && sender == view.GetZDO().GetOwner() && message.Length <= 250)
                    Plugin.Notify(message);
            });
            view.Register<ZDOID>(PetRpc, (sender, playerZdoId) =>
            {
                // Only the owning instance applies a pet, which keeps loyalty writes on a single
                // machine.
                if (!Plugin.Active || !view.IsValid() || !view.IsOwner()) return;
                var rules = CompanionNetwork.LoyaltyRules;
                if (rules?.Enabled != true)
                    return;
                var data = view.GetZDO();
                var playerData = ZDOMan.instance?.GetZDO(playerZdoId);
                // The sender must own the player ZDO it named and stand within 6 m of the
                // creature.
                if (playerData == null || playerData.GetOwner() != sender
                        || Vector3.Distance(playerData.GetPosition(), data.GetPosition()) > 6f
                        || !GameAccess.Tamed(data) || !GameAccess.Eligible(tame)) return;
                var playerId = GameAccess.PlayerId(playerData);
                var state = GameAccess.ControlState(CompanionState.Read(data, true),
                    GameAccess.IsSummon(tame, data), GameAccess.SavedFollow(data), playerId,
                    GameAccess.FindPlayer(playerId)?.GetPlayerName() ?? "");
                // A creature with revision 0 and no controller that still has a saved follow name
                // is treated as unclaimed, and petting is ignored.
                var unclaimed = state.Revision == 0L && state.Controller == 0L
                    && GameAccess.SavedFollow(data).Length != 0;
                if (!CanCare(state, playerId) || unclaimed) return;
                var creature = tame.GetComponent<Character>();
                if (!creature || creature.IsDead()) return;
                if (data.GetFloat(ValueKey, -1f) < 0f) Initialize(data, rules, creature);
                var now = Now;
                var last = data.GetLong(PetKey, 0L);
                // Gains only on the first pet or after PetSeconds have passed. The cooldown starts
                // only when Change succeeds, so a failed pet does not start it.
                if (rules.Pet > 0f && (last == 0L || now - last >= rules.PetSeconds)
                    && Change(tame, data, rules, rules.Pet))
                {
                    data.Set(PetKey, now);
                    CompanionBond.Gain(data, state, playerId, 0.75f, now);
                }
                // Soothing runs even while the gain is on cooldown.
                var soothed = CompanionMood.Soothe(data, true,
                    data.GetFloat(ValueKey, 50f), data.GetFloat(EffectivenessKey, 50f),
                    out var returnedToOwner);
                var response = soothed
                    ? "settles down"
                    : returnedToOwner
                        ? "pulls away"
                        : CompanionMood.Text(creature, data);
                // The reply goes only to the peer that petted the creature.
                view.InvokeRPC(sender, NoticeRpc,
                    GameAccess.CommandLabel(tame, data) + " " + response + ".");
            });
        }

        /// <summary>
        /// Client side of petting. It sends the local player's ZDO id to the creature's owner,
        /// where the PetRpc handler above validates it.
        /// </summary>
        internal static void Pet(Tameable tame, Player player)
        {
            var rules = CompanionNetwork.LoyaltyRules;
            if (rules?.Enabled != true || player != Player.m_localPlayer) return;
            var view = GameAccess.View(tame);
            var playerData = GameAccess.Data(player);
            if (view && view.IsValid() && playerData != null) view.InvokeRPC(PetRpc, playerData.m_uid);
        }

        internal static void Feed(Tameable tame, long feeder)
        {
            var rules = CompanionNetwork.LoyaltyRules;
            if (rules?.Enabled != true) return;
            var view = GameAccess.View(tame);
            // Feeding runs only on the owning instance, and only for eligible tames.
            if (!view || !view.IsValid() || !view.IsOwner() || !GameAccess.Eligible(tame)) return;
            var data = view.GetZDO();
            // Mood and bond change only when loyalty actually changed.
            if (!GameAccess.Tamed(data) || !Change(tame, data, rules, rules.Feed)) return;
            CompanionMood.OfferedMeal(data, data.GetFloat(EffectivenessKey, 50f), rules.Moods);
            // A feeder id of 0 gives no bond credit.
            if (feeder != 0L)
                CompanionBond.Gain(data,
                    CompanionState.Read(data, false),
                    feeder,
                    0.5f,
                    Now);
        }

        /// <summary>
        /// Compares squared distance with 16 * 16 = 256, which is the same as a 16 m radius without
        /// a square root. A missing or dead partner returns false.
        /// </summary>
        internal static bool NearbyPartner(long player, Vector3 position)
        {
            var partner = player == 0L ? null : GameAccess.FindPlayer(player);
            return partner && !partner.IsDead()
                && (partner.transform.position - position).sqrMagnitude <= 16f * 16f;
        }

        /// <summary>
        /// Counts combat toward the bond only when a tamed creature deals real damage to a hostile,
        /// untamed, living non-player target. The handler must be a bond partner within 16 m, and
        /// the creature must not be awaiting a slot, broken or in a hostile mood.
        /// </summary>
        internal static void Attacked(Character creature, Character target, HitData hit)
        {
            if (CompanionNetwork.LoyaltyRules?.Enabled != true || !creature
                    || !creature.IsTamed() || target.IsPlayer() || target.IsTamed()
                    || target.IsDead() || hit.GetTotalDamage() <= 0f) return;
            var view = GameAccess.View(creature);
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            var data = view.GetZDO();
            var recorded = CompanionState.Read(data, false);
            var partner = recorded.Handler;
            if (!CompanionBond.IsPartner(recorded, partner)
                    || recorded.AwaitingSlot || BondBroken(data)
                    || MoodRules.IsHostile(CompanionMood.Current(data))
                    || !NearbyPartner(partner, creature.transform.position)
                    || !BaseAI.IsEnemy(creature, target)) return;
            CompanionBond.Combat(data, recorded, partner, Now);
        }

        /// <summary>
        /// Zero loyalty cannot be raised here, so care cannot revive a creature that is about to
        /// break. The gain is scaled by the profile: a gain of 5 with a GainScale of 0.8 adds 4,
        /// capped at 100. Success also refreshes the care time.
        /// </summary>
        private static bool Change(Tameable tame, ZDO data, LoyaltyRules rules, float gain)
        {
            var creature = tame.GetComponent<Character>();
            if (!creature || creature.IsDead() || BondBroken(data)) return false;
            if (data.GetFloat(ValueKey, -1f) < 0f) Initialize(data, rules, creature);
            var current = data.GetFloat(ValueKey, 0f);
            if (current <= 0f) return false;
            var profile = Profile(rules, data, creature);
            data.Set(CareKey, Now);
            data.Set(ValueKey, LoyaltyRules.Clamp(current + gain * profile.GainScale, 0f, 100f));
            return true;
        }

        /// <summary>
        /// Lowers loyalty when the creature takes damage, and breaks the bond if it reaches zero.
        /// </summary>
        internal static void Damaged(Character creature, ZDO data, Character attacker,
            float healthLost, bool staggered)
        {
            var rules = CompanionNetwork.LoyaltyRules;
            if (rules?.Enabled != true || !GameAccess.Tamed(data) || creature.IsDead()
                || creature.GetHealth() <= 0f || BondBroken(data)
                || data.GetLong(CompanionState.AwaitingSlotKey) != 0L) return;
            var tame = creature.GetComponent<Tameable>();
            if (!GameAccess.Eligible(tame)) return;
            var state = CompanionState.Read(data, true);
            var hit = false;
            if (attacker is Player player)
            {
                var id = player.GetPlayerID();
                state = GameAccess.ControlState(state, GameAccess.IsSummon(tame, data),
                    GameAccess.SavedFollow(data), id, player.GetPlayerName());
                // The hit counts as coming from the handler only when the attacker is the owner or
                // the handler.
                hit = id != 0L && (id == state.Owner || id == state.Handler);
                // The bond hurt is the fraction of max health lost: 30 of 200 gives 0.15. The
                // floor of 1 prevents division by zero.
                CompanionBond.Hurt(data, id,
                    healthLost / Math.Max(1f, creature.GetMaxHealth()), Now);
            }
            if (data.GetFloat(ValueKey, -1f) < 0f) Initialize(data, rules, creature);
            var profile = Profile(rules, data, creature);
            var value = data.GetFloat(ValueKey, 0f)
                - rules.Hurt(healthLost, creature.GetMaxHealth(), hit, profile);
            // If the handler's hit provokes a reaction, loyalty drops straight to zero, which
            // leads to a break.
            if (hit && CompanionMood.ReactToHandlerHit(data, value, staggered)) value = 0f;
            data.Set(ValueKey, Math.Max(0f, value));
            if (value <= 0f) Break(tame, creature, data, state);
        }

        internal static void Update(Tameable tame, ZDO data)
        {
            var rules = CompanionNetwork.LoyaltyRules;
            if (!GameAccess.Tamed(data) || BondBroken(data)) return;
            var enabled = rules is { Enabled: true };
            // With the rules disabled, the method continues only to clean up loans: there must be
            // a borrower and no owner.
            if (!enabled && (data.GetLong(CompanionState.BorrowerKey) == 0L
                    || data.GetLong(CompanionState.OwnerKey) != 0L)) return;
            var runtime = timers.GetValue(tame, _ => new Runtime());
            // Throttled on local Time.time, not network time. The 10-second step also bounds each
            // later elapsed-time term.
            if (Time.time < runtime.NextUpdate) return;
            runtime.NextUpdate = Time.time + 10f;
            var creature = tame.GetComponent<Character>();
            if (!creature || creature.IsDead() || !GameAccess.Eligible(tame)) return;
            var state = CompanionState.Read(data, true);
            var previousController = state.Controller;
            // When clearing a loan changes the controller, movement is reset to match.
            if (state.ClearOrphanedLoan())
            {
                if (previousController != state.Controller)
                    GameAccess.ApplyMovement(tame, null, state.IsSummon, true);
                state.Revision += 1;
                state.Write(data);
            }
            if (!enabled) return;
            if (data.GetFloat(ValueKey, -1f) < 0f) Initialize(data, rules, creature);
            var value = data.GetFloat(ValueKey, 0f);
            if (value <= 0f) { Break(tame, creature, data, state); return; }
            var now = Now;
            // A missing update time defaults to now, so the first tick counts zero elapsed
            // seconds.
            var previous = data.GetLong(UpdateKey, now);
            var care = data.GetLong(CareKey, now);
            data.Set(UpdateKey, now);
            var profile = Profile(rules, data, creature);
            var effectiveness = data.GetFloat(EffectivenessKey, -1f);
            // Presence time is capped at 20 s. A 10 s gap gives 10 / 60 * 0.3 = 0.05 bond points,
            // and a 600 s gap still gives only 0.1.
            var presentSeconds = Math.Min(20L, Math.Max(0L, now - previous));
            var presentPoints = presentSeconds / 60f * 0.3f;
            if (state.Owner != 0L && presentPoints > 0f)
            {
                var position = creature.transform.position;
                if (NearbyPartner(state.Owner, position))
                    CompanionBond.Gain(data, state, state.Owner, presentPoints, now);
                if (state.Borrower != 0L && state.Borrower != state.Owner
                        && NearbyPartner(state.Borrower, position))
                    CompanionBond.Gain(data, state, state.Borrower, presentPoints, now);
            }
            if (effectiveness < 0f)
            {
                effectiveness = LoyaltyRules.InitialEffectiveness(
                    profile, UnityEngine.Random.value);
                data.Set(EffectivenessKey, effectiveness);
            }
            var monster = tame.GetComponent<MonsterAI>();
            var followTarget = monster.GetFollowTarget();
            var follower = state.Controller != 0L
                ? GameAccess.FindPlayer(state.Controller)
                : state.Revision == 0L && followTarget
                    ? followTarget.GetComponent<Player>()
                    : null;
            var ridden = tame.HaveRider();
            var near = follower && !follower.IsDead()
                && Vector3.Distance(follower.transform.position, creature.transform.position)
                    <= CompanionNetwork.CommandRange;
            // Neglect counts from the later of the last update and the care time plus the grace
            // period. With care at 0, a grace of 30 minutes, previous 4000 and now 4010, it counts
            // from 4000, giving 10 / 3600 ≈ 0.0028 hours. While still inside the grace period the
            // result is negative.
            var neglectedHours = (now - Math.Max(previous, care + rules.GraceMinutes * 60L)) / 3600.0;
            value -= rules.Neglect(value, neglectedHours, profile);
            if (near || ridden)
            {
                // With 10 s elapsed, BondPerMinute 1 and GainScale 1, this gives 0.167 points
                // before the leadership factor. Riding without being near the controller uses
                // skill 0.
                var elapsed = Math.Min(20f, Math.Max(0L, now - previous));
                var points = elapsed / 60f * rules.BondPerMinute * profile.GainScale;
                value += points * (1f + LoyaltyRules.LeadershipFactor(near ? Skill(follower) : 0));
                data.Set(CareKey, now);
            }
            value = LoyaltyRules.Clamp(value, 0f, 100f);
            // Writes only when the value changed, which avoids needless ZDO revisions.
            if (value != data.GetFloat(ValueKey, 0f)) data.Set(ValueKey, value);
            if (!MoodRules.CountsTime(near, ridden, CompanionMood.Current(data))
                    || rules.RiskPercent <= 0f) return;
            // Adds at most 10 s per tick, matching the throttle. When the total reaches
            // CheckSeconds, the counter resets and one mood roll is made.
            var moodSeconds = data.GetLong(FollowSecondsKey, 0L) +
                Math.Min(
                    10L,
                    Math.Max(0L, now - previous));
            if (moodSeconds < rules.CheckSeconds) { data.Set(FollowSecondsKey, moodSeconds); return; }
            data.Set(FollowSecondsKey, 0L);
            // The base risk is RiskPercent / 12 times the profile difficulty; for example 6 / 12 *
            // 1 = 0.5.
            var chance = MoodRules.Chance(value, effectiveness,
                rules.RiskPercent / 12f * profile.Difficulty,
                Stars(creature), Skill(follower),
                CompanionMood.Content(data, now));
            // Random.value lies in [0, 1], so the mood starts only when the roll falls below the
            // chance.
            if (UnityEngine.Random.value >= chance) return;
            state = GameAccess.ControlState(state, GameAccess.IsSummon(tame, data),
                GameAccess.SavedFollow(data), follower.GetPlayerID(),
                follower.GetPlayerName());
            // Only the follower who is the current controller can trigger a mood. Summons without
            // an owner are skipped.
            if (state.Controller != follower.GetPlayerID()
                    || (state.IsSummon && state.Owner == 0L)) return;
            // In passive mode no threat is looked for, so no threat-driven mood can be rolled.
            var threat = state.Mode == CombatMode.Passive
                ? null
                : CompanionMood.ScaryEnemy(creature);
            var mood = MoodRules.Roll(value,
                UnityEngine.Random.Range(0, 100),
                threat != null, rules.Moods.DestructiveEnabled);
            // Creatures that use the passive animal AI get Independent in place of a hostile mood.
            if (MoodRules.IsHostile(mood) && ProviderCompatibility.UsesPassiveAnimalAi(monster)) mood = CreatureMood.Independent;
            // An independent mood releases control and clears any pending slot.
            if (mood == CreatureMood.Independent)
            {
                GameAccess.ApplyMovement(tame, null, state.IsSummon, false);
                state.Controller = 0L;
                state.AwaitingSlot = false;
            }
            // The state is written when control is released, or when its revision is still 0, so
            // that it gets a revision.
            if (mood == CreatureMood.Independent || state.Revision == 0L)
            {
                state.Revision += 1;
                state.Write(data);
            }
            CompanionMood.Start(data, creature, mood, threat);
            Notify(tame, state, follower.GetPlayerID(),
                GameAccess.CommandLabel(tame, data) + " " + CompanionMood.Text(creature, data) + ".");
        }

        /// <summary>
        /// Skipped while the creature is ridden; it stays at zero and the break is tried again on
        /// the next Update or hit. The label is read before anything changes. The taming timer is
        /// reset to the full taming time, and the new state keeps only the next revision and the
        /// summon flag. Notify receives the old state so that the former owner, borrower and
        /// controller all hear about the break.
        /// </summary>
        private static void Break(Tameable tame, Character creature, ZDO data, CompanionState state)
        {
            if (tame.HaveRider() || BondBroken(data)) return;
            var summon = GameAccess.IsSummon(tame, data);
            var prefab = GameAccess.Prefab(data);
            var prefabCharacter = prefab ? prefab.GetComponent<Character>() : null;
            var label = GameAccess.CommandLabel(tame, data);
            if (tame.m_saddleItem) tame.DropSaddle(creature.transform.position);
            GameAccess.ApplyMovement(tame, null, summon, false);
            // Restores the prefab's faction and group so the creature goes back to its wild
            // allegiance.
            if (prefabCharacter)
            {
                creature.m_faction = prefabCharacter.m_faction;
                creature.m_group = prefabCharacter.m_group;
            }
            data.Set(BrokenKey, true);
            CompanionMood.ResetBond(data);
            if (summon)
            {
                // For a summon, the summoner id falls back to the owner and then to the name
                // lookup, and is 0 if nothing is found.
                var summoner = GameAccess.SummonerId(data);
                if (summoner == 0L)
                    summoner = state.Owner != 0L
                        ? state.Owner
                        : OriginalSummoner(data)?.GetPlayerID() ?? 0L;
                data.Set(GameAccess.OriginalSummonerKey, summoner);
            }
            data.Set(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
            tame.m_startsTamed = false;
            creature.SetTamed(false);
            var broken = new CompanionState { Revision = state.Revision + 1, Summon = summon ? 1 : 0 };
            broken.Write(data);
            Notify(tame, state, 0L, label + " broke its bond and went wild.");
        }

        /// <summary>
        /// Sends the message only to the given handler and to the owner, borrower and controller in
        /// the state. The local player sees it directly; each remote player is reached by an RPC to
        /// the peer that owns their player ZDO.
        /// </summary>
        private static void Notify(Tameable tame, CompanionState state, long handler, string message)
        {
            var view = GameAccess.View(tame);
            foreach (var player in Player.GetAllPlayers())
            {
                if (!player) continue;
                var id = player.GetPlayerID();
                if (id == 0L || (id != handler && id != state.Owner
                        && id != state.Borrower && id != state.Controller)) continue;
                if (player == Player.m_localPlayer) Plugin.Notify(message);
                else if (view && view.IsValid())
                {
                    var owner = GameAccess.Data(player)?.GetOwner() ?? 0L;
                    if (owner != 0L) view.InvokeRPC(owner, NoticeRpc, message);
                }
            }
        }

        /// <summary>
        /// NextUpdate defaults to 0, so the first Update on a new instance runs at once.
        /// </summary>
        private sealed class Runtime { internal float NextUpdate; }
    }
}
