/*
 * Keeps per-player bond scores on a creature's network data in eight fixed slots. Each slot holds
 * a player id, a score from 0 to 100 and the time it was last written. Every read goes through
 * Effective, which applies absence decay from that time, so the stored score is only a base. Gain
 * folds the decay into a new stored score and restarts the clock. Hurt lowers the stored score,
 * and Combat spaces out small gains. When no slot is free, Gain evicts the least recently updated
 * player who is not the current owner or borrower.
 */
using System;

namespace DraleVia
{
    internal static class CompanionBond
    {
        internal const int Capacity = 8;
        /// <summary>
        /// The three key arrays run in parallel: one index in Players, Values and Updated addresses
        /// one slot.
        /// </summary>
        private static readonly int[] Players = Keys("Player");
        private static readonly int[] Values = Keys("Value");
        private static readonly int[] Updated = Keys("Updated");
        private static readonly int CombatKey = "DraleVia.BondCombat".GetStableHashCode();

        /// <summary>
        /// One key per slot index, so slot 3 of "Value" hashes "DraleVia.Bond.Value.3".
        /// </summary>
        private static int[] Keys(string field)
        {
            var keys = new int[Capacity];
            for (var index = 0; index < keys.Length; index++) keys[index] = ("DraleVia.Bond." + field + "." + index).GetStableHashCode();
            return keys;
        }

        internal static bool IsPartner(CompanionState state, long player) =>
            player != 0 && state.Owner != 0 && (player == state.Owner || player == state.Borrower);

        internal static float Value(ZDO data, long player)
        {
            if (player == 0) return 0;
            for (var index = 0; index < Capacity; index++)
                if (data.GetLong(Players[index]) == player) return Effective(data, index, Loyalty.Now);
            return 0;
        }

        private static float Effective(ZDO data, int slot, long now)
        {
            var value = data.GetFloat(Values[slot]);
            // A missing timestamp defaults to now, which gives zero elapsed time and therefore no
            // decay.
            var updated = data.GetLong(Updated[slot], now);
            var environment = EnvMan.instance;
            // With no environment or no positive day length, the score is only clamped to 0..100.
            // A NaN or infinite stored score reads as 0.
            if (!environment || environment.m_dayLengthSec <= 0 || !TamedStatRules.Finite(value)) return TamedStatRules.Finite(value) ? Math.Max(0f, Math.Min(100f, value)) : 0f;
            var (absenceGrace, decayPerDay) = TamedProgression.BondDecay;
            // Elapsed time is divided by the day length to give game days. For example, 3600
            // elapsed with a 1800 day length passes 2.0 days.
            return TamedStatRules.BondAfterAbsence(value, (double)(now - updated) / environment.m_dayLengthSec,
                absenceGrace, decayPerDay);
        }

        internal static bool Gain(ZDO data, CompanionState state, long player, float amount, long now)
        {
            // The negated comparison also rejects a NaN amount.
            if (!IsPartner(state, player) || !(amount > 0f)) return false;
            var empty = -1;
            var oldest = long.MaxValue;
            for (var index = 0; index < Capacity; index++)
            {
                var slotPlayer = data.GetLong(Players[index]);
                if (slotPlayer == player)
                {
                    var previous = data.GetFloat(Values[index]);
                    // The decayed score plus the gain becomes the new stored base, so the decay so
                    // far is made permanent here.
                    var value = Math.Min(100f, Effective(data, index, now) + amount);
                    if (previous != value) data.Set(Values[index], value);
                    // When the score is unchanged, for example already at 100, the timestamp is
                    // rewritten only once 60 have passed since its last write.
                    if (previous != value || now - data.GetLong(Updated[index]) >= 60)
                        data.Set(Updated[index], now);
                    return true;
                }
                if (slotPlayer == 0)
                {
                    empty = index;
                    // Setting oldest to the minimum stops any later occupied slot from displacing
                    // a free one. A later free slot still overrides it, so the last free slot is
                    // the one used.
                    oldest = long.MinValue;
                    continue;
                }
                // Slots belonging to the current owner or borrower are never evicted.
                if (IsPartner(state, slotPlayer)) continue;
                var age = data.GetLong(Updated[index]);
                // Otherwise the occupied slot with the earliest update time becomes the candidate
                // to overwrite.
                if (age < oldest) { empty = index; oldest = age; }
            }
            if (empty < 0) return false;
            data.Set(Values[empty], Math.Min(100f, amount));
            data.Set(Updated[empty], now);
            // The player id is written last, after the slot's score and time are already set for
            // that player.
            data.Set(Players[empty], player);
            return true;
        }

        internal static void Hurt(ZDO data, long player, float lostFraction, long now)
        {
            if (player == 0) return;
            for (var index = 0; index < Capacity; index++)
                if (data.GetLong(Players[index]) == player)
                {
                    // A score that has already decayed to zero is left alone. Otherwise the
                    // penalty comes off the stored, undecayed score, and the timestamp is not
                    // touched.
                    if (Effective(data, index, now) <= 0) return;
                    var previous = data.GetFloat(Values[index]);
                    // The penalty is 3 plus up to 20 scaled by lostFraction. For example, a
                    // lostFraction of 0.5 on a stored 40 leaves 40 - 3 - 10 = 27.
                    data.Set(Values[index], Math.Max(0, previous - 3 - 20 * Math.Min(1f, lostFraction)));
                    return;
                }
        }

        internal static void Combat(ZDO data, CompanionState state, long player, long now)
        {
            var previous = data.GetLong(CombatKey);
            // Combat gains are at least 30 apart. The timestamp moves only when Gain succeeds, so
            // a rejected player does not start the wait.
            if (now <= 0 || previous > 0 && now - previous < 30) return;
            if (Gain(data, state, player, 0.25f, now)) data.Set(CombatKey, now);
        }

        internal static void Copy(ZDO from, ZDO to)
        {
            for (var index = 0; index < Capacity; index++)
            {
                var player = from.GetLong(Players[index]);
                // Only occupied source slots are copied, each to the same index; the target's
                // other slots keep whatever they held.
                if (player == 0) continue;
                to.Set(Values[index], from.GetFloat(Values[index]));
                to.Set(Updated[index], from.GetLong(Updated[index]));
                to.Set(Players[index], player);
            }
            to.Set(CombatKey, from.GetLong(CombatKey));
        }

        internal static void Clear(ZDO data)
        {
            for (var index = 0; index < Capacity; index++)
                if (data.GetLong(Players[index]) != 0) data.Set(Players[index], 0L);
            data.Set(CombatKey, 0L);
        }
    }
}
