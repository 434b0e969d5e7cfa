/*
 * Binds the mod's BepInEx settings into typed entries across General, Limits, Follow, Leadership,
 * Neck, Recall and Keys sections. Numeric entries get range checks through two local helpers.
 * Three string settings become derived values: two case-insensitive prefab name sets and a
 * follower milestone table. Capture builds these once in the constructor and again on every
 * SettingChanged event of the file, replacing each property with a new object rather than editing
 * the old one. LoyaltyConfig is constructed with the same ConfigFile and binds its own entries.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace DraleVia
{
    /// <summary>
    /// ConfigEntry objects expose the current value through Value, so code holding these entries
    /// sees later changes without rebinding.
    /// </summary>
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
        /// <summary>
        /// MaxClaims and MaxFollowers accept -1..1000, where -1 means unlimited.
        /// </summary>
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
        /// Capture replaces these as whole objects, so a caller that keeps a reference holds the
        /// old set until it reads the property again.
        /// </summary>
        internal HashSet<string> ExcludedPrefabs { get; private set; }
        internal HashSet<string> ExtraSummonPrefabs { get; private set; }
        /// <summary>
        /// An empty milestone string parses to a table with no milestones, not to the defaults, so
        /// follower limits then stay at the base slots.
        /// </summary>
        internal FollowerProgression FollowerLimits { get; private set; }

        internal CompanionConfig(ConfigFile config)
        {
            // Each section and key pair is the setting's stored identity in the file; binding
            // under a new pair starts from the given default.
            Enabled = config.Bind("General", "Enabled", true, "Enable companion management. Restart to apply.");
            Claiming = config.Bind("General", "Claiming", true, "Host: allow players to claim tamed creatures.");
            UnclaimedFollow = config.Bind("General", "UnclaimedFollow", true, "Host: let any player order an unclaimed tame to follow.");
            Hover = config.Bind("General", "HoverText", true, "Local: show ownership, trust and key hints in creature hover text.");
            Menu = config.Bind("General", "Menu", true, "Local: enable the companion window and its Inspect and OpenMenu keys.");
            Summons = config.Bind("General", "Summons", true, "Host: manage staff summons as companions.");
            Combat = config.Bind("General", "CombatModes", true, "Host: allow Aggressive, Passive, Defensive and Guard orders.");
            IndividualDistance = config.Bind("General", "IndividualFollowDistance", true, "Host: let each companion keep its own follow distance.");
            DebugCreatures = config.Bind("General", "DebugCreatures", false, "Local: log creature details when inspecting.");
            SummonSlotLimit = config.Bind("General", "SummonsUseFollowerSlots", true, "Host: summons take follower slots and roam when the slots are full.");
            KeepFollowerCollision = config.Bind("General", "KeepFollowerCollision", true, "Keep tamed followers solid on every peer.");
            // Every int setting built here accepts min up to its own max; -1 means unlimited where
            // the description says so.
            ConfigEntry<int> Count(string section, string name, int value, int min, int max, string description) => config.Bind(section, name, value,
                new ConfigDescription(description, new AcceptableValueRange<int>(min, max)));
            // Values outside a Count or Amount range are clamped by BepInEx through
            // AcceptableValueRange.
            MaxClaims = Count("Limits", "MaxClaims", 5, -1, 1000, "Host: claims per player; -1 is unlimited. Leadership adds to it.");
            MaxFollowers = Count("Limits", "MaxFollowers", 5, -1, 1000, "Host: followers per player while Leadership is off; -1 is unlimited.");
            // CommandRange is limited to 5..200 meters.
            NearbyRange = Count("Limits", "CommandRange", 20, 5, 200, "Host: meters within which commands and follower orders reach a creature.");
            // Amount mirrors Count for float settings.
            ConfigEntry<float> Amount(string section, string name, float value, float min, float max, string description) => config.Bind(section, name, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
            // Each of the three follow distances is checked only against 0.5..100 on its own.
            DefaultDistance = Amount("Follow", "DefaultDistance", 3f, 0.5f, 100f, "Host: meters a follower keeps from its leader unless given its own distance.");
            MinDistance = Amount("Follow", "MinDistance", 2f, 0.5f, 100f, "Host: smallest follow distance in meters.");
            MaxDistance = Amount("Follow", "MaxDistance", 20f, 0.5f, 100f, "Host: largest follow distance in meters.");
            LeadershipEnabled = config.Bind("Leadership", "Enabled", true, "Host: Leadership raises follower and claim limits.");
            // A BaseFollowerSlots of -1 is passed through unchanged by FollowerProgression.Limit,
            // giving an unlimited follower count.
            LeadershipBaseSlots = Count("Leadership", "BaseFollowerSlots", 1, -1, 1000, "Host: follower slots at Leadership 0; -1 is unlimited.");
            // LevelsPerClaimBonus has a minimum of 1, while ClaimsPerBonus may be 0.
            LeadershipClaimStep = Count("Leadership", "LevelsPerClaimBonus", 10, 1, 500, "Host: Leadership levels for each claim bonus.");
            ClaimsPerStep = Count("Leadership", "ClaimsPerBonus", 1, 0, 100, "Host: extra claims per bonus.");
            FollowerXpPerMinute = Amount("Leadership", "XpPerFollowerMinute", 6f, 0f, 100f, "Host: Leadership experience per minute with a follower nearby.");
            XpPerTamingLevel = Amount("Leadership", "XpPerTamingLevel", 0.5f, 0f, 100f, "Host: Leadership experience per Balrond Taming level gained.");
            XpPerCompanionKill = Amount("Leadership", "XpPerCompanionKill", 1f, 0f, 100f, "Host: Leadership experience per creature a companion kills.");
            // This string has no range check; its only validation is FollowerProgression.Parse
            // inside Capture.
            ConfigEntry<string> milestones = config.Bind("Leadership", "FollowerMilestones", FollowerProgression.DefaultMilestones,
                "Host: level:limit pairs; each Leadership level reached raises the follower limit to at least that limit.");
            // Both Neck healing settings are percentages of maximum health, limited to 0..100.
            NeckMealHealPercent = Amount("Neck", "MealHealPercent", 25f, 0f, 100f, "Host: percent of maximum health a tamed Neck heals per meal.");
            NeckPassiveHealPercentPerDay = Amount("Neck", "PassiveHealPercentPerDay", 50f, 0f, 100f, "Host: percent of maximum health a tamed Neck heals per game day.");
            // Recall costs may reach 1000 health or Eitr per cast.
            RecallHealthCost = Amount("Recall", "StaffHealthCost", 25f, 0f, 1000f, "Host: health a Staff of Recall cast costs before Blood Magic.");
            RecallEitrCost = Amount("Recall", "StaffEitrCost", 40f, 0f, 1000f, "Host: Eitr a Staff of Recall cast costs before Blood Magic.");
            // Each key defaults to a single key with no modifiers.
            OpenMenu = config.Bind("Keys", "OpenMenu", new KeyboardShortcut(UnityEngine.KeyCode.F8), "Local: open or close the companion window.");
            Inspect = config.Bind("Keys", "Inspect", new KeyboardShortcut(UnityEngine.KeyCode.I), "Local: open the companion window on the hovered creature.");
            QuickFollow = config.Bind("Keys", "QuickFollow", new KeyboardShortcut(UnityEngine.KeyCode.G), "Local: make the hovered creature follow you or stay.");
            // With the empty defaults, both prefab sets start empty.
            ConfigEntry<string> excluded = config.Bind("General", "ExcludedPrefabs", "", "Host: comma-separated prefab names left to the game.");
            ConfigEntry<string> summons = config.Bind("General", "ExtraSummonPrefabs", "", "Host: comma-separated prefab names treated as summons.");
            // LoyaltyConfig binds its entries before Capture first runs and before the change
            // handler is attached.
            Loyalty = new LoyaltyConfig(config);
            // The derived sets and limits are rebuilt as a whole on any change; a milestone string
            // that does not parse falls back to the defaults.
            void Capture()
            {
                ExcludedPrefabs = ParsePrefabNames(excluded.Value);
                ExtraSummonPrefabs = ParsePrefabNames(summons.Value);
                FollowerLimits = FollowerProgression.Parse(milestones.Value) ?? FollowerProgression.Default;
            }
            // Running Capture here ensures all three derived properties are set by the time the
            // constructor returns.
            Capture();
            // SettingChanged fires for any entry in this file, so even changing a key shortcut
            // rebuilds all three derived values.
            config.SettingChanged += (_, _) => Capture();
        }

        private static HashSet<string> ParsePrefabNames(string value)
        {
            // The set ignores case, so "Wolf" and "wolf" collapse to one entry.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Splitting "" yields one empty part, which the length check drops. For example, "
            // Boar, ,Wolf " gives {Boar, Wolf}.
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
