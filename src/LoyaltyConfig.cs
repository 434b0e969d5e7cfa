/*
 * Binds the host's loyalty and mood settings to BepInEx config entries and keeps an immutable
 * LoyaltyRules snapshot of them in Rules. The constructor binds every entry and runs a one-time
 * migration of the species setting. It then captures a first snapshot and rebuilds it whenever a
 * setting in the Loyalty or Moods section changes. Write and Read turn a snapshot into a ZPackage
 * field sequence and back, so the two must keep the same field order and types.
 */
using BepInEx.Configuration;

namespace DraleVia;
/// <summary>BepInEx settings converted into the immutable host rule snapshot.</summary>
sealed class LoyaltyConfig
{
    /// <summary>
    /// Set only by Capture, which builds a new LoyaltyRules each time, so a reader holding an
    /// earlier reference keeps an unchanged set of values.
    /// </summary>
    internal LoyaltyRules Rules { get; private set; }
    /// <summary>
    /// Writes the twelve scalar fields and then the five mood fields, with the target enum sent as
    /// its int. ZPackage reads are positional, so adding, removing or reordering a field here needs
    /// the same change in Read.
    /// </summary>
    internal static void Write(ZPackage packet, LoyaltyRules rules)
    {
        packet.Write(rules.Enabled);
        packet.Write(rules.Species);
        packet.Write(rules.BondPerMinute);
        packet.Write(rules.Feed);
        packet.Write(rules.Pet);
        packet.Write(rules.PetSeconds);
        packet.Write(rules.BattleLoss);
        packet.Write(rules.HandlerLoss);
        packet.Write(rules.GraceMinutes);
        packet.Write(rules.NeglectPerHour);
        packet.Write(rules.CheckSeconds);
        packet.Write(rules.RiskPercent);
        packet.Write(rules.Moods.DestructiveEnabled);
        packet.Write((int)rules.Moods.Targets);
        packet.Write(rules.Moods.ContentMin);
        packet.Write(rules.Moods.ContentMax);
        packet.Write(rules.Moods.ContentCooldown);
    }
    /// <summary>
    /// Reads the values back in exactly the Write order, one statement per value so the sequence
    /// stays explicit. The result goes through the LoyaltyRules constructor, which parses the
    /// species string again on the receiving side.
    /// </summary>
    internal static LoyaltyRules Read(ZPackage packet)
    {
        bool enabled = packet.ReadBool();
        string species = packet.ReadString();
        float bond = packet.ReadSingle();
        float feed = packet.ReadSingle();
        float pet = packet.ReadSingle();
        int petSeconds = packet.ReadInt();
        float battleLoss = packet.ReadSingle();
        float handlerLoss = packet.ReadSingle();
        int graceMinutes = packet.ReadInt();
        float neglect = packet.ReadSingle();
        int checkSeconds = packet.ReadInt();
        float risk = packet.ReadSingle();
        // C# evaluates these constructor arguments left to right, which matches the order Write
        // used for the five mood values. MoodOptions raises ContentMax to ContentMin if the
        // received maximum is smaller.
        MoodOptions moods = new(packet.ReadBool(), (DestructiveTargets)packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadInt());
        return new(enabled, species, bond, feed, pet, petSeconds, battleLoss, handlerLoss, graceMinutes, neglect, checkSeconds, risk, moods);
    }

    internal LoyaltyConfig(ConfigFile config)
    {
        ConfigEntry<bool> enabled = config.Bind("Loyalty", "Enabled", true,
            "Host: track companion loyalty, care and behavior.");
        ConfigEntry<string> species = config.Bind("Loyalty", "Species", "",
            "Host: prefab:starting-min,starting-max,effectiveness-min,effectiveness-max,gain,loss[,risk-multiplier]. Separate entries with a semicolon. Empty uses the built-in roster. Legacy four-number overrides are accepted.");
        ConfigEntry<bool> speciesMigrated = config.Bind("Loyalty", "MoodRosterDefaultsApplied", false,
            "Internal one-time update of the old generated species defaults.");
        // Runs once per config file. A species value still equal to the old generated default is
        // cleared so the built-in roster applies, and the flag is saved as true either way, so a
        // later hand-typed copy of that value is kept.
        if (!speciesMigrated.Value)
        {
            if (species.Value == LoyaltyRules.OldDefaultSpecies) species.Value = "";
            speciesMigrated.Value = true;
        }
        // Local helper for float settings in the Loyalty section, which BepInEx limits to 0
        // through max; GainPerActiveMinute, for example, accepts 0 to 20.
        ConfigEntry<float> Percent(string name, float value, float max, string description) => config.Bind("Loyalty", name, value, new ConfigDescription(description,
            new AcceptableValueRange<float>(0, max)));
        ConfigEntry<float> bond = Percent("GainPerActiveMinute", 0.35f, 20, "Host: loyalty percentage points per minute following nearby.");
        ConfigEntry<float> feed = Percent("GainPerFeeding", 0.75f, 20, "Host: points for eating a meal.");
        ConfigEntry<float> pet = Percent("GainPerPet", 0.4f, 20, "Host: points per pet after the cooldown.");
        ConfigEntry<int> petSeconds = config.Bind("Loyalty", "PetCooldownSeconds", 600, new ConfigDescription(
            "Host: shared cooldown per creature.", new AcceptableValueRange<int>(5, 86400)));
        ConfigEntry<float> hurt = Percent("LossPerHealthBar", 0.8f, 20, "Host: points lost per maximum-health equivalent of actual damage.");
        ConfigEntry<float> handler = Percent("LossPerHandlerHit", 6, 100, "Host: additional loss per damaging hit from owner, borrower or active handler.");
        ConfigEntry<int> grace = config.Bind("Loyalty", "NeglectGraceMinutes", 120, new ConfigDescription(
            "Host: time without care before neglect starts.", new AcceptableValueRange<int>(0, 10080)));
        ConfigEntry<float> neglect = Percent("NeglectLossPerHour", 1, 20, "Host: points lost per hour of neglect. Neglect alone stops at 30%.");
        ConfigEntry<int> interval = config.Bind("Loyalty", "BehaviorCheckSeconds", 180, new ConfigDescription(
            "Host: active following seconds between mood rolls.", new AcceptableValueRange<int>(15, 86400)));
        ConfigEntry<float> chance = Percent("BaseMisbehaviorChance", 12, 100, "Host: scale the mood risk curve. 12 is normal strength and 0 disables new moods.");
        ConfigEntry<bool> destructive = config.Bind("Moods", "EnableDestructiveMood", true, "Host: allow occasional destructive moods.");
        ConfigEntry<DestructiveTargets> destructiveTargets = config.Bind("Moods", "DestructiveTargets",
            DestructiveTargets.EnvironmentOnly, "Host: EnvironmentOnly preserves player builds. CraftingStations adds player-placed crafting stations. PlayerStructures allows other player-built pieces too.");
        // Local helper for integer settings in the Moods section, bounded from the given minimum
        // up to 86400. The cooldown passes 15 as its minimum, while the two durations allow 0.
        ConfigEntry<int> ContentEntry(string name, int value, int min, string description) => config.Bind("Moods", name, value,
            new ConfigDescription(description, new AcceptableValueRange<int>(min, 86400)));
        ConfigEntry<int> contentMin = ContentEntry("ContentMinSeconds", 30, 0, "Host: duration with zero Effectiveness.");
        ConfigEntry<int> contentMax = ContentEntry("ContentMaxSeconds", 120, 0,
            "Host: duration with 100 Effectiveness. Set both durations to 0 to disable Content.");
        ConfigEntry<int> contentCooldown = ContentEntry("ContentCooldownSeconds", 600, 15, "Host: minimum time between Content starts.");
        // Rebuilds the whole snapshot from the current entry values. The argument order must match
        // the LoyaltyRules constructor: hurt becomes BattleLoss, interval becomes CheckSeconds and
        // chance becomes RiskPercent.
        void Capture() => Rules = new(enabled.Value, species.Value, bond.Value, feed.Value, pet.Value, petSeconds.Value,
            hurt.Value, handler.Value, grace.Value, neglect.Value, interval.Value, chance.Value,
            new(destructive.Value, destructiveTargets.Value, contentMin.Value, contentMax.Value, contentCooldown.Value));
        // Called once here so that Rules is set before any change event can fire.
        Capture();
        config.SettingChanged += (_, args) =>
        {
            // A change in either section rebuilds the full snapshot rather than one field; changes
            // in other sections of the same file are ignored.
            if (args.ChangedSetting.Definition.Section == "Loyalty" || args.ChangedSetting.Definition.Section == "Moods") Capture();
        };
    }
}
