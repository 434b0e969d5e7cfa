/*
 * Stores a creature's temporary mood on its network data, together with the mood's end time, a
 * wander destination, a chosen target and several cooldowns and one-shot flags. Start clears any
 * old mood, rolls a duration, picks a destination or target, and writes the mood id last. Current
 * reads the mood back as Normal when loyalty rules are off or when MoodRules.Active rejects it.
 * Feeding, soothing and hits from the handler can end a mood early through Clear. Hostile moods
 * pick victims within 16 meters, throttled per creature by state kept outside the network data.
 * Contentment is a separate timer that Clear leaves in place and ResetBond removes.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DraleVia
{
    internal static class CompanionMood
    {
        private static readonly int MoodKey = "DraleVia.Mood".GetStableHashCode();
        private static readonly int UntilKey = "DraleVia.MoodUntil".GetStableHashCode();
        private static readonly int DestinationKey = "DraleVia.MoodDestination".GetStableHashCode();
        private static readonly int RecoveryKey = "DraleVia.NextSoothe".GetStableHashCode();
        private static readonly int ContentKey = "DraleVia.ContentUntil".GetStableHashCode();
        private static readonly int ContentCooldownKey = "DraleVia.NextContent".GetStableHashCode();
        private static readonly int SwingKey = "DraleVia.MoodSwing".GetStableHashCode();
        private static readonly int StaggerKey = "DraleVia.MoodStaggerTried".GetStableHashCode();
        /// <summary>
        /// The target id is stored under this string name through the ZDO's string-keyed overloads,
        /// unlike the hashed int keys above.
        /// </summary>
        private const string TargetKey = "DraleVia.MoodTarget";
        private const float VictimRange = 16f;

        internal static CreatureMood Current(ZDO data)
        {
            if (data == null) return CreatureMood.Normal;
            var mood = (CreatureMood)data.GetInt(MoodKey);
            // A null LoyaltyRules counts as disabled, so every mood reads as Normal until the
            // rules exist.
            return mood == CreatureMood.Normal || !(CompanionNetwork.LoyaltyRules?.Enabled ?? false)
                ? CreatureMood.Normal : MoodRules.Active(mood, data.GetLong(UntilKey), Loyalty.Now);
        }
        internal static bool Content(ZDO data, long now) => data.GetLong(ContentKey) > now;
        internal static Vector3 Destination(ZDO data, Vector3 fallback) => data.GetVec3(DestinationKey, fallback);
        internal static bool HasSwung(ZDO data) => data.GetLong(SwingKey) != 0;
        internal static void MarkSwing(ZDO data)
        {
            var now = Loyalty.Now;
            // The stored swing time is one past now, and a stored 0 means no swing, so
            // FinishSingleSwing waits at least until Loyalty.Now advances.
            data.Set(SwingKey, now + 1);
            // Keeps the mood alive for at least 8 more without cutting short a longer remaining
            // duration.
            data.Set(UntilKey, Math.Max(data.GetLong(UntilKey), now + 8));
        }
        internal static void FinishSingleSwing(ZDO data, Character creature)
        {
            var started = data.GetLong(SwingKey);
            // The mood ends once the swing time is reached and the creature is no longer
            // mid-attack.
            if (started != 0 && Loyalty.Now >= started && !creature.InAttack()) Clear(data);
        }

        internal static void Clear(ZDO data)
        {
            // Clear resets the mood, end time, target, soothe cooldown and flags, but leaves the
            // destination and both contentment timers.
            data.Set(MoodKey, 0);
            data.Set(UntilKey, 0L);
            data.Set(TargetKey, ZDOID.None);
            data.Set(RecoveryKey, 0L);
            data.Set(SwingKey, 0L);
            data.Set(StaggerKey, false);
        }

        internal static void ResetBond(ZDO data)
        {
            Clear(data);
            data.Set(ContentKey, 0L);
            data.Set(ContentCooldownKey, 0L);
        }

        internal static string Text(Character creature, ZDO data) =>
            MoodRules.Description(Current(data), Loyalty.Display(creature, data) ?? 0, Content(data, Loyalty.Now));

        internal static void Start(ZDO data, Character creature, CreatureMood mood, Character threat)
        {
            // Clearing first drops the previous target and the swing and stagger flags, so none of
            // them carries into the new mood.
            Clear(data);
            var (minimum, maximum) = MoodRules.Duration(mood);
            data.Set(UntilKey, Loyalty.Now + UnityEngine.Random.Range(minimum, maximum + 1));
            if (mood == CreatureMood.Distracted)
            {
                // A Distracted creature gets a point up to 5 meters away on the horizontal plane
                // around its current position.
                var offset = UnityEngine.Random.insideUnitCircle * 5f;
                data.Set(DestinationKey, creature.transform.position + new Vector3(offset.x, 0, offset.y));
            }
            // Scared stores the given threat, and hostile moods choose a victim now. Any other
            // mood keeps the empty target that Clear wrote.
            var victim = mood == CreatureMood.Scared ? threat
                : MoodRules.IsHostile(mood) ? ChooseVictim(creature, mood) : null;
            if (victim) data.Set(TargetKey, victim.GetZDOID());
            // The mood id is written after its end time and target are in place.
            data.Set(MoodKey, (int)mood);
        }

        internal static void OfferedMeal(ZDO data, float effectiveness, MoodOptions options)
        {
            var now = Loyalty.Now;
            if (!MoodRules.CanStartContent(Current(data), data.GetLong(ContentKey), data.GetLong(ContentCooldownKey), now)) return;
            var seconds = MoodRules.ContentSeconds(options, effectiveness);
            if (seconds <= 0) return;
            data.Set(ContentKey, now + seconds);
            // For example, 120 seconds with a 300 cooldown makes the creature content until
            // now+120, with no new contentment before now+300.
            data.Set(ContentCooldownKey, now + Math.Max(seconds, options.ContentCooldown));
        }

        internal static bool Soothe(ZDO data, bool pet, float loyalty, float effectiveness, out bool attempted)
        {
            attempted = false;
            var mood = Current(data);
            var chance = MoodRules.RecoveryChance(mood, pet, loyalty, effectiveness);
            var now = Loyalty.Now;
            // With no chance, or while the cooldown runs, nothing is tried and attempted stays
            // false.
            if (chance <= 0 || now < data.GetLong(RecoveryKey)) return false;
            // The cooldown is spent before the roll, so a failed attempt still blocks retries
            // until it passes.
            data.Set(RecoveryKey, now + MoodRules.RecoveryCooldown(mood));
            attempted = true;
            // The mood clears when the roll falls below the chance; a chance of 0.4 succeeds on
            // 40% of rolls.
            if (UnityEngine.Random.value >= chance) return false;
            Clear(data);
            return true;
        }

        internal static bool ReactToHandlerHit(ZDO data, float loyalty, bool staggered)
        {
            if (Current(data) != CreatureMood.Angry) return false;
            // This is the only true result: an Angry creature with loyalty at 10 or less, at 8%
            // per hit.
            if (loyalty <= 10f && UnityEngine.Random.value < 0.08f) return true;
            // A stagger gets one 25% chance to clear the mood. StaggerKey then blocks further
            // stagger rolls until Clear resets it.
            if (staggered && !data.GetBool(StaggerKey))
            {
                data.Set(StaggerKey, true);
                if (UnityEngine.Random.value < 0.25f) Clear(data);
            }
            return false;
        }

        internal static Character Target(ZDO data)
        {
            var id = data.GetZDOID(TargetKey);
            if (id == ZDOID.None) return null;
            var target = GameAccess.Instance(id);
            // Returns null when the id resolves to no instance, or to one without a Character
            // component.
            return target ? target.GetComponent<Character>() : null;
        }

        internal static bool IsVictim(ZDO data, Character victim) =>
            victim && data.GetZDOID(TargetKey) == victim.GetZDOID();

        private sealed class Search { internal float Next; }
        /// <summary>
        /// The search throttle lives per creature outside the network data, so it is local to this
        /// peer. ConditionalWeakTable drops an entry once its creature object is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Search> searches = new();

        internal static Character HostileTarget(ZDO data, Character creature, CreatureMood mood)
        {
            var target = Target(data);
            // The stored target is kept for as long as it can still be attacked.
            if (CanAttack(creature, target, mood)) return target;
            // One completed Vicious swing is a discrete commitment.
            if (mood == CreatureMood.Vicious && HasSwung(data)) return null;
            var search = searches.GetValue(creature, _ => new Search());
            // A new search runs at most every 0.75 seconds per creature; between searches no
            // target is returned.
            if (Time.time < search.Next) return null;
            search.Next = Time.time + 0.75f;
            target = ChooseVictim(creature, mood);
            // A failed search writes None, which clears a stale target.
            data.Set(TargetKey, target ? target.GetZDOID() : ZDOID.None);
            return target;
        }

        private static Character ChooseVictim(Character creature, CreatureMood mood)
        {
            Character chosen = null;
            var candidates = 0;
            foreach (var target in Character.GetAllCharacters())
                if (CanAttack(creature, target, mood) && UnityEngine.Random.Range(0, ++candidates) == 0) chosen = target;
            return chosen;
        }

        private static bool CanAttack(Character creature, Character target, CreatureMood mood)
        {
            // Rejects missing, self, dead or unnetworked targets and anything farther than 16 m,
            // comparing squared distance against 256.
            if (!target || target == creature || target.IsDead() || target.GetZDOID() == ZDOID.None ||
                (target.transform.position - creature.transform.position).sqrMagnitude > VictimRange * VictimRange) return false;
            // Any player in range is eligible for every mood that calls this.
            if (target.IsPlayer()) return true;
            var targetData = GameAccess.Data(target);
            // A tamed target qualifies only if a controller is set, or if its RevisionKey is 0 and
            // it still has a saved follow entry.
            if (GameAccess.Tamed(targetData))
                return targetData.GetLong(CompanionState.ControllerKey) != 0 ||
                    (targetData.GetLong(CompanionState.RevisionKey) == 0 &&
                        GameAccess.SavedFollow(targetData).Length > 0);
            // Untamed creatures are eligible only for an Angry mood, and only when they belong to
            // another faction.
            return mood == CreatureMood.Angry && target.GetFaction() != creature.GetFaction();
        }

        internal static Character ScaryEnemy(Character creature)
        {
            Character closest = null;
            // Squared 14 m radius. Because best starts at that edge, a character must be strictly
            // closer to count.
            const float range = 14f * 14f;
            var best = range;
            foreach (var character in Character.GetAllCharacters())
            {
                // Players and tamed creatures are never counted as threats.
                if (!character || character == creature || character.IsDead() || character.IsPlayer() ||
                    GameAccess.Tamed(GameAccess.Data(character))) continue;
                var distance = (character.transform.position - creature.transform.position).sqrMagnitude;
                if (distance >= best || !BaseAI.IsEnemy(creature, character)) continue;
                closest = character;
                best = distance;
            }
            return closest;
        }
    }

    /// <summary>
    /// Stored as an int on the creature's data; 0 reads as no mood.
    /// </summary>
    internal enum CreatureMood { Normal = 0, Scared, Lazy, Distracted, Independent, Vicious, Rebellious, Angry, Destructive }
}
