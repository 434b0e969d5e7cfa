/*
 * Defines the host-side numbers behind companion loyalty and moods. LoyaltyRules holds one
 * immutable rule set and resolves a LoyaltyProfile per prefab from, in turn, the parsed species
 * setting, a summon default, a roster loaded once from an embedded CSV, and then domestic or
 * health-scaled wild defaults. Its static helpers turn a profile into starting loyalty and
 * effectiveness and compute neglect and damage losses. MoodRules is stateless: it computes the
 * misbehavior chance, picks a mood by loyalty band, and settles recovery, Content timing,
 * destructive targets and status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DraleVia;

/// <summary>
/// Per-species tuning: a starting loyalty range, an effectiveness range, gain and loss multipliers,
/// a difficulty value and a loyalty penalty per star. Start is the midpoint of the starting range,
/// so 50 and 66 give 58.
/// </summary>
readonly struct LoyaltyProfile
{
    internal readonly float StartMin, StartMax, EffectMin, EffectMax, Difficulty, GainScale, LossScale, StartingStarPenalty;
    internal float Start => (StartMin + StartMax) * 0.5f;
    internal LoyaltyProfile(float startMin, float startMax, float effectMin, float effectMax, float gainScale = 1, float lossScale = 1,
        float difficulty = 1, float startingStarPenalty = 4)
    { StartMin = startMin; StartMax = startMax; EffectMin = effectMin; EffectMax = effectMax; Difficulty = difficulty;
        GainScale = gainScale; LossScale = lossScale; StartingStarPenalty = startingStarPenalty; }
}

/// <summary>
/// What a destructive mood may strike besides the environment; sent as its int value.
/// </summary>
enum DestructiveTargets { EnvironmentOnly, CraftingStations, PlayerStructures }

/// <summary>
/// Mood settings carried inside LoyaltyRules. The constructor lifts ContentMax up to ContentMin
/// when it is lower, so a minimum of 120 with a maximum of 30 becomes 120 to 120 and ContentSeconds
/// never works with a negative span.
/// </summary>
readonly struct MoodOptions
{
    internal readonly bool DestructiveEnabled;
    internal readonly DestructiveTargets Targets;
    internal readonly int ContentMin, ContentMax, ContentCooldown;
    internal MoodOptions(bool destructiveEnabled, DestructiveTargets targets, int contentMin, int contentMax, int contentCooldown)
    {
        DestructiveEnabled = destructiveEnabled; Targets = targets; ContentMin = contentMin; ContentMax = Math.Max(contentMin, contentMax);
        ContentCooldown = contentCooldown;
    }
}

/// <summary>Thresholds and mood transitions are host-side decisions.</summary>
sealed class LoyaltyRules
{
    /// <summary>
    /// LoyaltyConfig's one-time migration compares the stored Species setting against this string
    /// and clears the setting when it still matches.
    /// </summary>
    internal const string OldDefaultSpecies = "Troll:42,3,0.65,1.35";
    /// <summary>
    /// Neglect never takes loyalty below this value.
    /// </summary>
    internal const float NeglectFloor = 30f;
    internal readonly bool Enabled;
    internal readonly string Species;
    internal readonly float BondPerMinute, Feed, Pet, BattleLoss, HandlerLoss, NeglectPerHour, RiskPercent;
    internal readonly int PetSeconds, GraceMinutes, CheckSeconds;
    internal readonly MoodOptions Moods;
    /// <summary>
    /// Per-instance overrides parsed from Species and matched without regard to case; Profile
    /// checks them before anything else.
    /// </summary>
    readonly Dictionary<string, LoyaltyProfile> species = new(StringComparer.OrdinalIgnoreCase);

    internal LoyaltyRules(bool enabled, string speciesRules, float bond, float feed, float pet, int petSeconds,
        float battleLoss, float handlerLoss, int graceMinutes, float neglectPerHour, int checkSeconds, float riskPercent, MoodOptions moods)
    {
        Enabled = enabled; Species = speciesRules ?? ""; BondPerMinute = bond; Feed = feed; Pet = pet; PetSeconds = petSeconds;
        BattleLoss = battleLoss; HandlerLoss = handlerLoss; GraceMinutes = graceMinutes; NeglectPerHour = neglectPerHour;
        CheckSeconds = checkSeconds; RiskPercent = riskPercent; Moods = moods;
        // Entries are separated by semicolons, and empty pieces are dropped. Each entry must be
        // exactly one prefab name and one number list joined by a colon, or it is skipped without
        // notice. A later entry for the same prefab replaces an earlier one.
        foreach (string entry in Species.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = entry.Split(':');
            if (pair.Length != 2 || string.IsNullOrWhiteSpace(pair[0])) continue;
            string key = pair[0].Trim();
            string[] numbers = pair[1].Split(',');
            // Legacy form prefab:start,sensitivity,gain,loss. Start becomes both ends of the
            // starting range, and sensitivity becomes the profile's difficulty. The effectiveness
            // range comes from Profile with summon false and health 0, which means an earlier
            // entry for the same key if one was stored, otherwise the roster, domestic or wild
            // default.
            if (numbers.Length == 4 && Number(numbers[0], 1, 100, out float oldStart) && Number(numbers[1], 0, 10, out float sensitivity) &&
                Number(numbers[2], 0, 10, out float gain) && Number(numbers[3], 0, 10, out float loss))
            {
                LoyaltyProfile defaults = Profile(key, false, IsDomesticated(key), 0);
                species[key] = new(oldStart, oldStart, defaults.EffectMin, defaults.EffectMax, gain, loss, sensitivity);
            }
            else if ((numbers.Length == 6 || numbers.Length == 7) && Number(numbers[0], 1, 100, out float startMin) &&
                Number(numbers[1], startMin, 100, out float startMax) && Number(numbers[2], 0, 100, out float effectMin) &&
                Number(numbers[3], effectMin, 100, out float effectMax) && Number(numbers[4], 0, 10, out float gainScale) &&
                Number(numbers[5], 0, 10, out float lossScale))
            {
                // Risk is 1 when there are six numbers. With seven, the entry is stored only if
                // the seventh value parses within 0 to 10, and it becomes the profile's
                // difficulty.
                float risk = 1;
                if (numbers.Length != 7 || Number(numbers[6], 0, 10, out risk))
                    species[key] = new(startMin, startMax, effectMin, effectMax, gainScale, lossScale, risk);
            }
        }
    }
    /// <summary>
    /// Built once, on first use of the class, and shared by every instance.
    /// </summary>
    static readonly Dictionary<string, LoyaltyProfile> roster = LoadRoster();
    static readonly HashSet<string> Domestic = new(StringComparer.OrdinalIgnoreCase)
        { "Boar", "Wolf", "Lox", "Hen", "Chicken", "Asksvin", "Bjorn", "Moose", "Neck" };

    static Dictionary<string, LoyaltyProfile> LoadRoster()
    {
        var values = new Dictionary<string, LoyaltyProfile>(StringComparer.OrdinalIgnoreCase);
        using Stream stream = typeof(LoyaltyRules).Assembly.GetManifestResourceStream("DraleVia.CreatureLoyaltyTuning.csv");
        // If the embedded resource is missing, the header is empty, or any of the six named
        // columns is absent, the roster stays empty and Profile falls through to the domestic and
        // wild defaults.
        if (stream == null) return values;
        using var reader = new StreamReader(stream);
        string[] header = reader.ReadLine()?.Split(',');
        if (header == null) return values;
        int[] columns = Array.ConvertAll(new[] { "Starting loyalty min", "Starting loyalty max", "Effectiveness min", "Effectiveness max",
            "Loyalty gain x", "Loyalty loss x" }, name => Array.IndexOf(header, name));
        if (Array.Exists(columns, index => index < 0)) return values;
        // Splits on commas that are followed by an even number of double quotes up to the end of
        // the row, so commas inside quoted cells are kept; the quote characters themselves stay in
        // the cells.
        var csv = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
        for (string row = reader.ReadLine(); row != null; row = reader.ReadLine())
        {
            string[] cells = csv.Split(row);
            // Rows whose cell count differs from the header, or with any value out of range, are
            // skipped. The first column, as written, is the prefab key, and a repeated key keeps
            // the last row. Roster profiles get difficulty 1 and star penalty 4.
            if (cells.Length == header.Length && Number(cells[columns[0]], 1, 100, out float startMin) && Number(cells[columns[1]], startMin, 100, out float startMax) &&
                Number(cells[columns[2]], 0, 100, out float effectMin) && Number(cells[columns[3]], effectMin, 100, out float effectMax) &&
                Number(cells[columns[4]], 0, 10, out float gain) && Number(cells[columns[5]], 0, 10, out float loss))
                values[cells[0]] = new(startMin, startMax, effectMin, effectMax, gain, loss);
        }
        return values;
    }

    /// <summary>
    /// Parses with the invariant culture, so a decimal point works under any system locale, and
    /// returns false for values outside min to max inclusive.
    /// </summary>
    static bool Number(string value, float min, float max, out float number)
        => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number >= min && number <= max;

    /// <summary>Lookup order: species setting, summon, shipped roster, domestic, then wild health scale.</summary>
    internal LoyaltyProfile Profile(string prefab, bool summon, bool domestic, float health)
    {
        // A settings entry wins even over the summon profile.
        if (species.TryGetValue(prefab, out LoyaltyProfile configured)) return configured;
        // Summons start at 85 to 95 and have no star penalty.
        if (summon) return new(85, 95, 85, 100, 1, 1, 1, 0);
        if (roster.TryGetValue(prefab, out LoyaltyProfile curated)) return curated;
        if(domestic) return new(50, 66, 85, 98, 1, 1, 1);
        // Health 250 gives healthScale 0.5, which yields starting loyalty 30 to 46 and
        // effectiveness 38 to 60. From 1000 health upward the scale is capped at 2, which yields
        // 18 to 34 and 26 to 48.
        float healthScale = Clamp(health / 500, 0, 2);
        return new(34 - healthScale * 8, 50 - healthScale * 8, 42 - healthScale * 8, 64 - healthScale * 8, 1, 1);
    }

    /// <summary>
    /// Interpolates the starting range by roll, then subtracts the penalty once per star. With a
    /// range of 50 to 66, roll 0.5 and two stars at penalty 4, the result is 58 - 8 = 50, clamped
    /// to 1 through 100.
    /// </summary>
    internal static float Initial(LoyaltyProfile profile, int stars, float roll = .5f)
        => Clamp(profile.StartMin + (profile.StartMax - profile.StartMin) * roll - stars * profile.StartingStarPenalty, 1, 100);
    internal static float InitialEffectiveness(LoyaltyProfile profile, float roll) => Clamp(profile.EffectMin + (profile.EffectMax - profile.EffectMin) * roll, 0, 100);
    /// <summary>
    /// Reaches 1 at level 120; level 60 gives 0.5.
    /// </summary>
    internal static float LeadershipFactor(int level) => Clamp(level / 120f, 0, 1);
    internal static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    internal static bool IsDomesticated(string prefab)
        => Domestic.Contains(prefab);

    /// <summary>
    /// The loss is the smaller of the headroom above NeglectFloor and hours times rate times loss
    /// scale. Loyalty 35 after 10 hours at 1 per hour loses 5 rather than 10 and lands on 30. At or
    /// below 30, or for negative hours, the loss is 0.
    /// </summary>
    internal float Neglect(float loyalty, double hours, LoyaltyProfile profile)
        => Math.Min(Math.Max(0, loyalty - NeglectFloor), (float)Math.Max(0, hours) * NeglectPerHour * profile.LossScale);

    /// <summary>Actual damage as health bars plus an extra penalty when the handler strikes.</summary>
    internal float Hurt(float healthLost, float maxHealth, bool handler, LoyaltyProfile profile)
        => (Clamp(healthLost / Math.Max(1, maxHealth), 0, 1) * BattleLoss + (handler ? HandlerLoss : 0)) * profile.LossScale;
}

/// <summary>
/// Stateless helpers that turn loyalty, effectiveness and timestamps into mood chances, picks,
/// durations and text.
/// </summary>
static class MoodRules
{
    /// <summary>
    /// One row per loyalty band: below 20, 20 to 39, 40 to 69, and 70 and up. The columns are the
    /// mild, independent, vicious, rebellious and angry weights, and each row sums to 100.
    /// </summary>
    static readonly int[,] weights = { { 34, 24, 18, 10, 14 }, { 53, 22, 12, 6, 7 }, { 68, 18, 8, 4, 2 }, { 83, 11, 5, 1, 0 } };

    internal static bool IsMild(CreatureMood mood) => mood == CreatureMood.Scared || mood == CreatureMood.Lazy || mood == CreatureMood.Distracted;
    internal static bool IsHostile(CreatureMood mood) => mood == CreatureMood.Vicious || mood == CreatureMood.Rebellious || mood == CreatureMood.Angry;
    internal static bool CountsTime(bool followingNearby, bool riding, CreatureMood mood) => followingNearby && !riding && mood == CreatureMood.Normal;
    internal static bool RefusesFollow(CreatureMood mood) => mood == CreatureMood.Independent;
    /// <summary>
    /// A mood whose expiry is at or before now reads as Normal, without the stored mood value being
    /// changed.
    /// </summary>
    internal static CreatureMood Active(CreatureMood mood, long expiry, long now) => expiry <= now ? CreatureMood.Normal : mood;
    /// <summary>
    /// Minimum and maximum duration per mood. Vicious is fixed at 8, and any mood not listed gets
    /// (0, 0).
    /// </summary>
    internal static (int min, int max) Duration(CreatureMood mood) => mood switch
    {
        CreatureMood.Scared => (6, 20), CreatureMood.Lazy => (10, 25), CreatureMood.Distracted => (10, 30),
        CreatureMood.Independent => (60, 180), CreatureMood.Vicious => (8, 8), CreatureMood.Rebellious => (5, 15),
        CreatureMood.Angry => (120, 600), CreatureMood.Destructive => (5, 10), _ => (0, 0)
    };
    /// <summary>Risk rises with low Loyalty and low Effectiveness; Content reduces it.</summary>
    internal static float Chance(float loyalty, float effectiveness, float riskScale, int stars, int leadership, bool content)
    {
        // Worked example: loyalty 50 and effectiveness 50 give both deficits 0.5, so base risk is
        // (0.025 + 0.12) * 0.25 + 0.02 * 0.25 = 0.04125. The loyalty deficit is squared, so risk
        // climbs fast as loyalty falls; at full loyalty only the small effectiveness term remains.
        float loyaltyDeficit = 1 - LoyaltyRules.Clamp(loyalty, 0, 100) / 100;
        float effectivenessDeficit = 1 - LoyaltyRules.Clamp(effectiveness, 0, 100) / 100;
        float risk = (0.025f + 0.24f * effectivenessDeficit) * loyaltyDeficit * loyaltyDeficit + 0.02f * effectivenessDeficit * effectivenessDeficit;
        // Each star adds 20 percent, and leadership at level 120 or above removes 65 percent.
        // riskScale multiplies the result directly, so 0 yields no risk.
        risk *= riskScale * (1 + stars * .2f) * (1 - LoyaltyRules.LeadershipFactor(leadership) * .65f);
        // Content scales risk to 10 percent of its value at full effectiveness and to 85 percent
        // at zero effectiveness.
        if(content) risk *= .1f + .75f * effectivenessDeficit;
        // Capped at 0.9 whatever the inputs.
        return LoyaltyRules.Clamp(risk, 0, .9f);
    }
    /// <summary>Weighted mild, destructive, independent and hostile table.</summary>
    internal static CreatureMood Roll(float loyalty, int outcome, bool canFlee, bool destructiveEnabled)
    {
        // outcome is consumed band by band. Any value past the last band, including 100 and above,
        // ends as Angry.
        int level = loyalty < 20 ? 0 : loyalty < 40 ? 1 : loyalty < 70 ? 2 : 3;
        int mild = weights[level, 0], independent = weights[level, 1];
        // The destructive slot (2, 1 or 0 by band) is taken from the start of the independent
        // weight rather than added to the table. At level 0, outcome 34 is Destructive and outcome
        // 36 is Independent.
        int destructive = destructiveEnabled ? (level < 2 ? 2 : level == 2 ? 1 : 0) : 0;
        // Within the mild band, the lower half gives Scared when the creature can flee; otherwise
        // even outcomes give Lazy and odd ones Distracted. At level 1, outcome 20 is Scared with
        // fleeing allowed and Lazy without.
        if (outcome < mild) return (canFlee && outcome * 2 < mild) ? CreatureMood.Scared : (outcome % 2 == 0 ? CreatureMood.Lazy : CreatureMood.Distracted);
        outcome -= mild;
        if (outcome < destructive) return CreatureMood.Destructive;
        if (outcome < independent) return CreatureMood.Independent;
        outcome -= independent;
        // At level 3 the angry weight is 0, so only outcomes beyond the table reach Angry.
        if(outcome < weights[level,2]) return CreatureMood.Vicious;
        outcome -= weights[level,2];
        return outcome < weights[level,3] ? CreatureMood.Rebellious : CreatureMood.Angry;
    }

    /// <summary>
    /// Commands that count as soothing. RecoveryChance gives 0 without a pet for every mood that is
    /// not mild, so these can only help mild moods.
    /// </summary>
    internal static bool CanSootheByCommand(Command command) => command == Command.Reassure || command == Command.Follow ||
        command == Command.SetDistance || command == Command.Aggressive || command == Command.Passive ||
        command == Command.Defensive || command == Command.Guard;
    /// <summary>Pets help gradually; commands relieve only mild moods.</summary>
    internal static float RecoveryChance(CreatureMood mood, bool pet, float loyalty, float effectiveness) => mood switch
    {
        CreatureMood.Scared => pet ? .55f : .35f,
        CreatureMood.Lazy => pet ? .9f : .85f,
        CreatureMood.Distracted => pet ? .55f : .2f,
        CreatureMood.Vicious or CreatureMood.Rebellious or CreatureMood.Angry =>
            pet ? (.1f + .003f * loyalty + .0015f * effectiveness) * (mood == CreatureMood.Angry ? .65f : 1) : 0,
        _ => 0
    };
    /// <summary>
    /// Angry has the longest cooldown and, in RecoveryChance, a 0.65 factor on petting. At loyalty
    /// 60 and effectiveness 40, that chance is (0.1 + 0.18 + 0.06) * 0.65 = 0.221.
    /// </summary>
    internal static int RecoveryCooldown(CreatureMood mood) => IsMild(mood) ? 5 : mood == CreatureMood.Angry ? 30 : 15;
    /// <summary>
    /// Interpolates from ContentMin at effectiveness 0 to ContentMax at 100 and truncates. With 30
    /// and 120 at effectiveness 50, the result is 30 + 45 = 75; when both durations are 0 the
    /// result is always 0.
    /// </summary>
    internal static int ContentSeconds(MoodOptions options, float effectiveness)
        => options.ContentMin + (int)((options.ContentMax - options.ContentMin) * LoyaltyRules.Clamp(effectiveness, 0, 100) / 100);
    /// <summary>
    /// Content can start only in Normal mood, once the previous Content has ended and the cooldown
    /// time has passed; both time comparisons are inclusive.
    /// </summary>
    internal static bool CanStartContent(CreatureMood mood, long contentUntil, long nextContent, long now)
        => mood == CreatureMood.Normal && now >= contentUntil && now >= nextContent;
    /// <summary>
    /// A piece that is not player-placed is always allowed. A player-placed piece needs
    /// PlayerStructures, or CraftingStations when the piece is a crafting station.
    /// </summary>
    internal static bool CanTargetPiece(DestructiveTargets selection, bool playerPlaced, bool craftingStation)
        => !playerPlaced || selection == DestructiveTargets.PlayerStructures || (selection == DestructiveTargets.CraftingStations && craftingStation);
    static readonly string[] NormalText = { "is close to breaking away", "resents you", "is restless around you", "is wary of you",
        "is unsure of you", "is getting used to you", "is comfortable with you", "trusts you", "is happy to see you", "loves you" };
    /// <summary>
    /// Loyalty is divided by ten and clamped to 0 through 9, so 55 gives "is getting used to you"
    /// and 100 shares "loves you" with 90. Content replaces the loyalty text only when no other
    /// mood matches.
    /// </summary>
    internal static string Description(CreatureMood mood, int loyalty, bool content) => mood switch
    {
        CreatureMood.Scared => "is scared", CreatureMood.Lazy => "is feeling lazy", CreatureMood.Distracted => "is distracted",
        CreatureMood.Independent => "is doing its own thing", CreatureMood.Vicious => "is lashing out",
        CreatureMood.Rebellious => "is rebellious", CreatureMood.Angry => "is angry", CreatureMood.Destructive => "feels destructive", _ => content ? "is content" : NormalText[Math.Min(9, Math.Max(0, loyalty / 10))]
    };
}
