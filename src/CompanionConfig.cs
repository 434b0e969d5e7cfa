using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace DraleVia
{
    internal sealed class CompanionConfig
    {
        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<bool> Claiming;
        internal readonly ConfigEntry<bool> UnclaimedFollow;
        internal readonly ConfigEntry<bool> Hover;
        internal readonly ConfigEntry<bool> Menu;
        internal readonly ConfigEntry<bool> Summons;
        internal readonly ConfigEntry<bool> Combat;
        internal readonly ConfigEntry<bool> IndividualDistance;
        internal readonly ConfigEntry<bool> DebugCreatures;
        internal readonly ConfigEntry<bool> SummonSlotLimit;
        internal readonly ConfigEntry<bool> LeadershipEnabled;
        internal readonly ConfigEntry<bool> KeepFollowerCollision;
        internal readonly ConfigEntry<int> MaxClaims;
        internal readonly ConfigEntry<int> MaxFollowers;
        internal readonly ConfigEntry<int> NearbyRange;
        internal readonly ConfigEntry<int> LeadershipBaseSlots;
        internal readonly ConfigEntry<int> LeadershipClaimStep;
        internal readonly ConfigEntry<int> ClaimsPerStep;
        internal readonly ConfigEntry<float> DefaultDistance;
        internal readonly ConfigEntry<float> MinDistance;
        internal readonly ConfigEntry<float> MaxDistance;
        internal readonly ConfigEntry<float> NeckMealHealPercent;
        internal readonly ConfigEntry<float> NeckPassiveHealPercentPerDay;
        internal readonly ConfigEntry<float> RecallHealthCost;
        internal readonly ConfigEntry<float> RecallEitrCost;
        internal readonly ConfigEntry<float> FollowerXpPerMinute;
        internal readonly ConfigEntry<float> XpPerTamingLevel;
        internal readonly ConfigEntry<float> XpPerCompanionKill;
        internal readonly ConfigEntry<KeyboardShortcut> OpenMenu;
        internal readonly ConfigEntry<KeyboardShortcut> Inspect;
        internal readonly ConfigEntry<KeyboardShortcut> QuickFollow;
        internal readonly LoyaltyConfig Loyalty;

        /// <summary>
        /// Built from the comma-separated config strings and replaced as a whole through the
        /// private setters.
        /// </summary>
        internal HashSet<string> ExcludedPrefabs { get; private set; }
        internal HashSet<string> ExtraSummonPrefabs { get; private set; }
        internal FollowerProgression FollowerLimits { get; private set; }

        /// <summary>
        /// Entries are trimmed, blanks are dropped, and matching ignores case, so " Boar,
        /// wolf,,boar " gives {Boar, wolf}.
        /// </summary>
        private static HashSet<string> ParsePrefabNames(string value)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parts = value.Split(',');
            foreach (var part in parts)
            {
                var name = part.Trim();
                if (name.Length > 0) names.Add(name);
            }
            return names;
        }
    }
}
