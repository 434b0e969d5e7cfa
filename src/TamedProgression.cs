/*
 * Gives domestic creatures extra max health, plus damage and speed bonuses, worked out from their
 * owner's skills, loyalty progression and bond. Track registers creatures in a lookup and a list,
 * and Tick refreshes them round-robin. OnTamed, RecordOffspring and FinishGrowth record how a
 * creature became domestic and refresh it at once. The host builds SessionRules from Config and
 * pauses progression until every connected peer is noted. WriteSettings/ReadSettings send a
 * revisioned copy to clients, who use it instead. ZDO keys store the added health, the native
 * maximum and owner skill snapshots, so later refreshes can remove or recompute the bonus without
 * stacking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace DraleVia;

/// <summary>
/// A berry and a few skill levels are not a character build. Natural tames that survive acquire high-magnitude,
/// unique bonuses as owner skills and raise bond steadily. This added progression can be disabled.
/// </summary>
static class TamedProgression
{
    /// <summary>
    /// Hashed ZDO keys. OriginKey holds a DomesticOrigin as an int. The Applied and Native keys let
    /// NativeMaximum subtract exactly what Refresh added. The four snapshot keys cache owner skills
    /// for when a live sample is unavailable.
    /// </summary>
    static readonly int OriginKey = "DraleVia.DomesticOrigin".GetStableHashCode();
    static readonly int NativeMaxKey = "DraleVia.ProgressionNativeMax".GetStableHashCode();
    static readonly int AppliedMaxKey = "DraleVia.ProgressionAppliedMax".GetStableHashCode();
    static readonly int AppliedHpKey = "DraleVia.ProgressionAddedHealth".GetStableHashCode();
    static readonly int OwnerSnapshotKey = "DraleVia.ProgressionSkillOwner".GetStableHashCode();
    static readonly int SkillSnapshotKey = "DraleVia.ProgressionOwnerTaming".GetStableHashCode();
    static readonly int LeaderSnapshotKey = "DraleVia.ProgressionOwnerLeadership".GetStableHashCode();
    static readonly int ProviderSnapshotKey = "DraleVia.ProgressionSkillProvider".GetStableHashCode();
    /// <summary>
    /// When false, Refresh computes a desired bonus of zero, so any health previously added is
    /// removed on the next pass.
    /// </summary>
    internal static bool HealthSupported = true;
    /// <summary>Network-only discovery cannot invent the setting that Zephyr requires an upgraded peer to carry.</summary>
    static ConditionalWeakTable<ZNetPeer, object> progressionPeers =
        new ConditionalWeakTable<ZNetPeer, object>();
    /// <summary>
    /// Value stored for each noted peer; only the presence of an entry is ever checked, never this
    /// object.
    /// </summary>
    static readonly object PeerMarker = new object();
    /// <summary>
    /// Cleared by CheckPeers on the host whenever a connected peer has not been noted. Current
    /// folds it into Enabled.
    /// </summary>
    static bool peersReady = true;
    internal static TamedProgressionConfig Config;
    /// <summary>
    /// Last settings received from the host. Until ReadSettings runs it is the default struct, so
    /// Values is null and Enabled is false on clients.
    /// </summary>
    static SessionRules remote;
    static int remoteRevision;
    /// <summary>
    /// Incremented by WriteSettings each time the effective rules differ from `sent`. Peers compare
    /// it against the revision they already hold.
    /// </summary>
    static int sentRevision;
    static SessionRules sent;
    /// <summary>
    /// Limits the pause message to one log line until all peers are ready again.
    /// </summary>
    static bool warnedAboutPeers;
    /// <summary>Connection-wide values; the live host should never depend on an asynchronous config-file refresh.</summary>
    static SessionRules Current => CompanionNetwork.IsHost
        ? new SessionRules(
            Config.Enabled.Value && peersReady,
            Config.Existing.Value,
            Config.Offspring.Value,
            TamingExperience.Provider,
            Config.Rules,
            Config.SummonBonuses.Value,
            Config.BondGraceDays.Value,
            Config.BondLossPerDay.Value,
            Config.TameTrust.Value,
            Config.TameBond.Value,
            Config.SummonTrust.Value,
            Config.SummonBond.Value)
        : remote;
    /// <summary>
    /// A client that has not yet received settings reports disabled, because the default `remote`
    /// has Enabled false.
    /// </summary>
    internal static bool Enabled => Config != null && Current.Enabled;
    internal static bool CanTrackOffspring => Enabled && Current.Offspring;
    internal static int Provider => Current.Provider;
    internal static TamedProgressionRules Rules => Current.Values;
    /// <summary>
    /// Falls back to a 3-day grace and a loss of 5 whenever no rules are available, which covers a
    /// client before its first settings packet.
    /// </summary>
    internal static (float Grace, float Loss) BondDecay
    {
        get
        {
            var current = Current;
            return current.Values == null ? (3f, 5f) : (current.BondGrace, current.BondLoss);
        }
    }
    /// <summary>
    /// Last revision this client accepted from ReadSettings, so it can be sent back as `known` and
    /// avoid a resend.
    /// </summary>
    internal static int Revision => remoteRevision;

    /// <summary>
    /// Per-instance cache. Damage, Movement, AttackSpeed and StarScalingBlend are recomputed by
    /// each Refresh and read by DamageBonus and BondSpeed between refreshes.
    /// </summary>
    sealed class Creature
    {
        internal Character Character;
        internal ZNetView View;
        internal Tameable Tame;
        internal string Prefab;
        internal string AdultPrefab;
        internal bool NaturalPrefab;
        /// <summary>
        /// Health taken from the prefab's Character when one can be found. Otherwise it is the live
        /// instance's m_health, which Refresh uses as the level-one baseline.
        /// </summary>
        internal float BaseHealth;
        internal float Damage;
        internal float StarScalingBlend;
        internal float Movement;
        internal float AttackSpeed;
    }

    /// <summary>One immutable value set, work done from a transport can never pause progression for a scene storm.</summary>
    readonly struct SessionRules
    {
        internal readonly bool Enabled;
        internal readonly bool Existing;
        internal readonly bool Offspring;
        internal readonly bool Summons;
        internal readonly bool TameTrust;
        internal readonly bool TameBond;
        internal readonly bool SummonTrust;
        internal readonly bool SummonBond;
        internal readonly float BondGrace;
        internal readonly float BondLoss;
        internal readonly int Provider;
        internal readonly TamedProgressionRules Values;

        /// <summary>
        /// Argument order differs from field order (provider and values come before summons). Both
        /// Current and ReadSettings must pass arguments in this constructor's order.
        /// </summary>
        internal SessionRules(bool enabled, bool existing, bool offspring, int provider, TamedProgressionRules values, bool summons,
            float bondGrace, float bondLoss, bool tameTrust, bool tameBond, bool summonTrust, bool summonBond)
        {
            Enabled = enabled;
            Existing = existing;
            Offspring = offspring;
            Provider = provider;
            Values = values;
            Summons = summons;
            BondGrace = bondGrace;
            BondLoss = bondLoss;
            TameTrust = tameTrust;
            TameBond = tameBond;
            SummonTrust = summonTrust;
            SummonBond = summonBond;
        }
    }

    /// <summary>
    /// byCharacter gives O(1) lookup by Character, and the list gives a stable order for Tick's
    /// cursor. Every entry is added to and removed from both together.
    /// </summary>
    static readonly Dictionary<Character, Creature> byCharacter = new Dictionary<Character, Creature>();
    static readonly List<Creature> creatures = new List<Creature>();
    static int cursor;

    /// <summary>
    /// Strips a trailing "(Clone)" and any spaces before it: "Name (Clone)" becomes "Name". This is
    /// the key used for profile lookups and ExcludedPrefabs.
    /// </summary>
    internal static string PrefabName(GameObject obj)
    {
        string name = obj.name;
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        return name;
    }

    internal static void Track(Character character)
    {
        // Players, creatures already tracked and creatures without a valid network view are
        // ignored, so calling Track again is harmless.
        if (!character || character.IsPlayer() || byCharacter.ContainsKey(character)) return;
        ZNetView view = GameAccess.View(character);
        if (!view || !view.IsValid()) return;
        ZDO data = view.GetZDO();
        Tameable tame = character.GetComponent<Tameable>();
        Growup grow = character.GetComponent<Growup>();
        // Tracks anything that can be tamed or grow up. It also tracks creatures that carry a
        // recorded origin or an applied bonus, so their health can still be cleaned up.
        bool managed = tame || grow
            || ReadOrigin(data) != DomesticOrigin.Unknown
            || data.GetFloat(AppliedHpKey, 0f) > 0f;
        if (!managed) return;
        // The prefab is resolved from the ZDO rather than the scene object. When no prefab is
        // found, the names and base health fall back to the live character.
        GameObject prefab = GameAccess.Prefab(data);
        Character prefabCharacter = prefab ? prefab.GetComponent<Character>() : null;
        Creature entry = new Creature
        {
            Character = character,
            View = view,
            Tame = tame,
            Prefab = PrefabName(prefab ? prefab : character.gameObject),
            AdultPrefab = grow && grow.m_grownPrefab ? PrefabName(grow.m_grownPrefab) : null,
            BaseHealth = prefabCharacter ? prefabCharacter.m_health : character.m_health,
            NaturalPrefab = IsNaturalPrefab(prefab ? prefab.GetComponent<Tameable>() : tame),
        };
        byCharacter.Add(character, entry);
        creatures.Add(entry);
    }

    /// <summary>Natural acquisition is a property of the prefab, never of a special status a summon also receives.</summary>
    static bool IsNaturalPrefab(Tameable tame) =>
        tame && !tame.m_startsTamed && tame.m_tamingTime > 0f;

    /// <summary>
    /// Either signal is enough to count as a summon. A recorded summoner id covers cases where
    /// GameAccess.IsSummon does not.
    /// </summary>
    static bool IsSummon(Creature entry, ZDO data) =>
        GameAccess.IsSummon(entry.Tame, data) || GameAccess.SummonerId(data) != 0;

    static bool IsExcluded(Creature entry, ZDO data) =>
        IsSummon(entry, data) || Loyalty.BondBroken(data) || Plugin.Settings.ExcludedPrefabs.Contains(entry.Prefab);

    static bool GainsStats(Creature entry, ZDO data, SessionRules session, DomesticOrigin origin, bool summoned)
    {
        // These checks apply to every path. Stats need enabled rules, a tamed ZDO, an intact bond
        // and a prefab not listed in ExcludedPrefabs.
        if (!session.Enabled || !GameAccess.Tamed(data) || Loyalty.BondBroken(data)
            || Plugin.Settings.ExcludedPrefabs.Contains(entry.Prefab))
            return false;
        // Non-summons need a recorded origin. Offspring also need offspring progression switched
        // on in the session.
        if (!summoned)
            return origin != DomesticOrigin.Unknown
                && (origin != DomesticOrigin.Offspring || session.Offspring);
        // Summons choose their own stat policy, they never satisfy the world-tame or inheritance proof.
        return session.Summons && CompanionNetwork.TracksSummons
            && GameAccess.SummonerId(data) != 0
            && GameAccess.Eligible(entry.Tame);
    }

    static DomesticOrigin ReadOrigin(ZDO data)
    {
        // A missing key reads as Unknown.
        return (DomesticOrigin)data.GetInt(OriginKey, (int)DomesticOrigin.Unknown);
    }

    /// <summary>Prefab + Tameable proves a creature, not that this ZDO is finished taming baggage.</summary>
    static bool CompletedTaming(ZDO data) => data.GetFloat(ZDOVars.s_tameTimeLeft, -1f) == 0f;

    internal static void OnTamed(Character character, Tameable tame)
    {
        Track(character);
        if (!byCharacter.TryGetValue(character, out Creature entry)) return;
        // Stores the Tameable passed in on the cached entry. Track may have created the entry
        // earlier without one.
        entry.Tame = tame;
        ZDO data = entry.View.GetZDO();
        if (!GameAccess.Tamed(data) || IsExcluded(entry, data) || !IsNaturalPrefab(tame)
            || !CompletedTaming(data))
            return;
        // Picking a tamed adult up or moving the prefab is not a second taming.
        if (ReadOrigin(data) == DomesticOrigin.Unknown)
        {
            data.Set(OriginKey, (int)DomesticOrigin.Tamed);
            TamingExperience.Complete(data, character.transform.position);
        }
        Refresh(entry);
    }

    /// <summary>A tamed offspring cannot become a valid parent; Unknown is deliberately not assumed tamed.</summary>
    internal static bool TryNaturalParent(Character parent, out ZDO data)
    {
        // `data` is null on every false return before the view check. After that it holds the
        // parent's ZDO even when the result is false.
        data = null;
        if (!parent) return false;
        Track(parent);
        if (!byCharacter.TryGetValue(parent, out Creature entry) || !entry.View.IsValid()) return false;
        data = entry.View.GetZDO();
        // Qualifies with any recorded origin, or, when none is recorded, with a natural prefab
        // whose taming finished.
        return GameAccess.Tamed(data)
            && !IsExcluded(entry, data)
            && (ReadOrigin(data) != DomesticOrigin.Unknown
                || (entry.NaturalPrefab && CompletedTaming(data)));
    }

    internal static bool RecordOffspring(Character child, long owner, string ownerName, ZDO source)
    {
        if (!child || child.IsPlayer()) return false;
        ZNetView view = GameAccess.View(child);
        // Only the owner writes, so the origin and ownership are not set from a client that does
        // not own the child.
        if (!view || !view.IsValid() || !view.IsOwner()) return false;
        ZDO data = view.GetZDO();
        if (GameAccess.IsSummon(child.GetComponent<Tameable>(), data)
            || GameAccess.SummonerId(data) != 0)
            return false;
        data.Set(OriginKey, (int)DomesticOrigin.Offspring);
        if (owner != 0)
        {
            // Use the same authoritative write path as being petted, not a second direct ZDO convention.
            CompanionState state = CompanionState.Read(data, true);
            if (state.Owner == 0)
            {
                state.Owner = owner;
                state.OwnerName = ownerName;
                ++state.Revision;
                state.Write(data);
            }
            // Copy the parent-time sample only when it was captured for the same owner.
            if (state.Owner == owner && source.GetLong(OwnerSnapshotKey, 0L) == owner)
            {
                data.Set(SkillSnapshotKey, source.GetFloat(SkillSnapshotKey, 0f));
                data.Set(LeaderSnapshotKey, source.GetFloat(LeaderSnapshotKey, 0f));
                data.Set(ProviderSnapshotKey, source.GetInt(ProviderSnapshotKey, 0));
                data.Set(OwnerSnapshotKey, owner);
            }
        }
        Track(child);
        // Returns true once the origin is written, whether or not an owner was given.
        return true;
    }

    internal static void FinishGrowth(Character child, (float loyalty, float effectiveness, long care) previous, float healthFraction)
    {
        if (!child || !byCharacter.TryGetValue(child, out Creature entry)
            || !entry.View.IsValid() || !entry.View.IsOwner())
            return;
        // Loyalty moves to the grown ZDO before Refresh, so the adult's bonus is calculated from
        // the transferred progression.
        Loyalty.TransferGrowth(previous, entry.View.GetZDO());
        // Passing a fraction makes Refresh skip its early exits for a zero bonus and sets health
        // to that share of the new maximum.
        Refresh(entry, fraction: healthFraction);
    }

    internal static void Refresh(Character character, float? healthFraction = null,
        float? nativeMaximum = null)
    {
        if (character && byCharacter.TryGetValue(character, out Creature entry))
            Refresh(entry, healthFraction, nativeMaximum);
    }

    internal static void ForgetOwnerSkills(ZDO data)
    {
        // Writes only when a snapshot owner is recorded. Clearing it makes Breakdown ignore the
        // stored skill values.
        if (data.GetLong(OwnerSnapshotKey, 0L) != 0)
            data.Set(OwnerSnapshotKey, 0L);
    }

    /// <summary>
    /// Recomputes this creature's bonus and writes max health. On a client without settings it does
    /// nothing, and only the owner writes. Callers may supply a health fraction to keep and a
    /// native maximum to use instead of the one derived from the ZDO.
    /// </summary>
    static void Refresh(Creature entry, float? fraction = null, float? nativeMaximum = null)
    {
        if (!entry.View.IsValid() || !entry.View.IsOwner()) return;
        SessionRules session = Current;
        if (session.Values == null) return;
        ZDO data = entry.View.GetZDO();
        float applied = data.GetFloat(AppliedHpKey, 0f);
        // Cleared first, so a creature that no longer qualifies loses its cached damage and speed
        // even when the health path returns early.
        entry.Damage = entry.AttackSpeed = entry.Movement = 0f;
        bool alreadyTamed = GameAccess.Tamed(data);
        // Keep adding and removing in sync. Offspring, summons and excluded creatures are no longer live candidates.
        if (entry.Character.IsDead() || (!alreadyTamed && applied <= 0f) ||
            (!session.Enabled && applied <= 0f && fraction == null))
            return;
        // Once Dordetor has written an additive/max-health baseline, future recalculations must never
        // treat that bonus as The new native prefab maximum. Other mods may run before or after us (compact
        // value and Zephyr scaling use the same level formula); gated/disabled Dordetor asks them to reevaluate first.
        float current = entry.Character.GetMaxHealth();
        // A native value supplied by the caller also turns off the repair check below.
        float native = nativeMaximum ?? NativeMaximum(data, current);
        float zephyrReference = EngineMaximum(entry.Character);
        bool repairZephyrCompounding = nativeMaximum == null
            && NeedsZephyrRepair(data, current, native, zephyrReference);
        if (repairZephyrCompounding)
            native = ZephyrHealthBridge.RecoveredMaximum(entry.Character, zephyrReference);
        DomesticOrigin origin = ReadOrigin(data);
        // Existing natural tames that finished taming before origins were tracked get Tamed
        // recorded here, but only when Existing is enabled.
        if (origin == DomesticOrigin.Unknown && alreadyTamed && session.Enabled && session.Existing
            && entry.NaturalPrefab && CompletedTaming(data) && !IsExcluded(entry, data))
        {
            origin = DomesticOrigin.Tamed;
            data.Set(OriginKey, (int)origin);
        }
        // Summon status is intentionally independent of the world-tame/daily-bond eligibility proof.
        bool summoned = IsSummon(entry, data);
        float desired = 0f;
        if (GainsStats(entry, data, session, origin, summoned))
        {
            // Passes persist=true, so this call may update the owner skill snapshot on the ZDO.
            TamedStatBreakdown breakdown = Breakdown(entry, data, session, true, summoned, out _, out _, out _, out float blend);
            // Summons are level-one by design. Wild creatures briefly retain the prefab's native higher-level
            // tier, then blend back while keeping owner-skill strength.
            float baseline = summoned ? native
                : entry.Character.GetLevel() > 1
                    ? TamedStatRules.BlendedBaseline(entry.BaseHealth, native, blend)
                    : entry.BaseHealth;
            // Runaway third-party values are visibly wrong and the next refresh can retry even when our own
            // additive subtraction was safe; Zephyr is the known case, but this rule is not Zephyr-specific.
            bool safeBaseline = !TamedStatRules.RunawayMaximum(native, zephyrReference) && TamedStatRules.Finite(baseline);
            // Any unsafe condition sets the bonus to zero, which removes whatever was applied
            // earlier.
            desired = HealthSupported && ZephyrHealthBridge.Safe && safeBaseline
                ? Math.Max(0f, baseline * breakdown.Health) : 0f;
            entry.Damage = breakdown.Damage;
            entry.StarScalingBlend = blend;
            entry.Movement = breakdown.Bond.Movement;
            entry.AttackSpeed = breakdown.Bond.AttackSpeed;
        }
        // No bonus now, none applied before and no fraction requested: health is left untouched.
        if (desired == 0f && applied <= 0f && fraction == null) return;
        // Always derive from the current native value; this also repairs other mods changing Unity health directly.
        float wanted = native + desired;
        if (!TamedStatRules.Finite(wanted) || wanted <= 0f) return;
        // Skips writing when max health is already right, no fraction was requested, no repair is
        // due and the stored bonus matches.
        if (wanted == current && fraction == null && !repairZephyrCompounding && desired == applied) return;
        float currentHealth = entry.Character.GetHealth();
        // After a repair the fraction is worked out against the corrected maximum. Otherwise it is
        // current health over the current maximum.
        float preservedFraction = fraction ?? (repairZephyrCompounding
            ? TamedStatRules.RecoveredHealthFraction(currentHealth, current, wanted)
            : TamedStatRules.HealthFraction(currentHealth, current));
        // Keep offspring's inherited defensive/progression contribution if Zephyr has briefly marked them dead,
        // but never bring them back with one HP.
        if (fraction == null && currentHealth <= 0f || preservedFraction <= 0f) return;

        if (repairZephyrCompounding)
        {
            ZephyrHealthBridge.RecordRepairedMaximum(data, zephyrReference, native);
            Plugin.Log.LogInfo(string.Format(
                "Repaired compounded health on {0} (level {1}): {2:G5} to {3:0.##}.",
                entry.Prefab, entry.Character.GetLevel(), current, wanted));
        }
        // Persist the owner preference before entering a disabled state; private fields remain canonical.
        // On a valid state, store native plus Dordetor's additive contribution for the print preview and logs.
        if (applied != desired || applied > 0f
            && (data.GetFloat(NativeMaxKey, 0f) != native || data.GetFloat(AppliedMaxKey, 0f) != wanted))
        {
            // With no bonus these keys are zeroed, so NativeMaximum treats the current value as
            // the creature's own.
            data.Set(NativeMaxKey, desired > 0f ? native : 0f);
            data.Set(AppliedMaxKey, desired > 0f ? wanted : 0f);
            data.Set(AppliedHpKey, desired);
        }
        // Character.GetMaxHealth() reads this directly; zero restores the prefab exactly when disabled.
        if (wanted != current) data.Set(ZDOVars.s_maxHealth, wanted);
        // Keeps the health fraction. Example: 300 of 400 (0.75) becomes 375 of 500.
        entry.Character.SetHealth(wanted * preservedFraction);
    }

    static TamedStatBreakdown Breakdown(Creature entry, ZDO data, SessionRules session, bool persist, bool summoned,
        out float taming, out float leadership, out string preset, out float blend)
    {
        // Owner skills are looked up only for owned non-summons. Summons and unowned creatures get
        // zero taming and leadership.
        long owner = data.GetLong(CompanionState.OwnerKey, 0L);
        taming = leadership = 0f;
        if (!summoned && owner != 0)
        {
            // The cached snapshot is the fallback. Taming is reused only when it was recorded
            // under the same skill provider as the session.
            bool cached = data.GetLong(OwnerSnapshotKey, 0L) == owner;
            if (cached)
            {
                if (data.GetInt(ProviderSnapshotKey, 0) == session.Provider)
                    taming = data.GetFloat(SkillSnapshotKey, 0f);
                leadership = data.GetFloat(LeaderSnapshotKey, 0f);
            }
            // A live sample replaces the cached values. Leadership is taken whatever the provider,
            // but taming only when the providers match.
            if (TamingExperience.TrySkills(owner, out TamingExperience.SkillSample sample))
            {
                // Only trust provider-specific Taming; another loaded mod can supply unrelated globals.
                if (sample.Provider == session.Provider) taming = sample.Taming;
                leadership = sample.Leadership;
            }
            // Writes only when something differs, so repeated refreshes with the same skills leave
            // the ZDO unchanged.
            if (persist && (!cached || taming != data.GetFloat(SkillSnapshotKey, 0f)
                || leadership != data.GetFloat(LeaderSnapshotKey, 0f) || data.GetInt(ProviderSnapshotKey, 0) != session.Provider))
            {
                // Preserve the loader's last successful skill reading during transient unavailability/loading.
                data.Set(SkillSnapshotKey, taming);
                data.Set(LeaderSnapshotKey, leadership);
                data.Set(ProviderSnapshotKey, session.Provider);
                data.Set(OwnerSnapshotKey, owner);
            }
        }
        else if (!summoned && persist)
            ForgetOwnerSkills(data);
        TamedStatProfile profile = session.Values.Profile(entry.Prefab, entry.AdultPrefab, out preset);
        // Summons always use full star scaling blend (1). Others take it from the prefab's
        // profile.
        blend = summoned ? 1f : profile.StarScalingBlend;
        float progression = Loyalty.ProgressionValue(data);
        // Bond counts only when loyalty rules are present and enabled. Otherwise it contributes
        // zero.
        float bond = CompanionNetwork.LoyaltyRules?.Enabled == true ? CompanionBond.Value(data, owner) : 0f;
        return TamedStatRules.Calculate(profile, taming, leadership, progression, bond, summoned,
            summoned ? session.SummonTrust : session.TameTrust,
            summoned ? session.SummonBond : session.TameBond);
    }

    /// <summary>Unity's base maximum times a real level is the prefab's stat at its current natural level.</summary>
    internal static float EngineMaximum(Character character)
        => character.GetMaxHealthBase() * Math.Max(1, character.GetLevel());

    /// <summary>An impossible third-party value must be rejected even when Dordetor itself proved the
    /// higher-level Zephyr tier. The proof is deliberately keyed to what the preceding read removed.</summary>
    static bool NeedsZephyrRepair(ZDO data, float current, float native, float reference)
    {
        // Only creatures carrying an applied bonus are ever repaired.
        if (data.GetFloat(AppliedHpKey, 0f) <= 0f) return false;
        float proven = data.GetFloat(ZephyrHealthBridge.BaseKey, 0f);
        float removed = data.GetFloat(ZephyrHealthBridge.MaximumKey, 0f);
        // A repair is due when TamedStatRules.ZephyrFeedback reports feedback, or when both bridge
        // keys are recorded and native runs away from the engine reference.
        return TamedStatRules.ZephyrFeedback(current, data.GetFloat(AppliedMaxKey, 0f), proven, removed)
            || (proven > 0f && removed > 0f && TamedStatRules.RunawayMaximum(native, reference));
    }

    /// <summary>Whether the persisted bridge evidence or current value should stop Zephyr refresh feedback.</summary>
    internal static bool NeedsZephyrRepair(Character character)
    {
        // Untracked creatures and invalid views never need a repair.
        if (!byCharacter.TryGetValue(character, out Creature entry) || !entry.View.IsValid())
            return false;
        float current = character.GetMaxHealth();
        ZDO data = entry.View.GetZDO();
        return NeedsZephyrRepair(data, current, NativeMaximum(data, current), EngineMaximum(character));
    }

    /// <summary>The replacement Zephyr value must be computed from the level tier, not from its increased reference.</summary>
    internal static float ZephyrRefreshMaximum(Character character)
        => Plugin.Active && NeedsZephyrRepair(character) ? EngineMaximum(character) : NativeMaximum(character);

    internal static float StarComparisonMaximum(Character character)
    {
        float current = NativeMaximum(character);
        // Old repair also polluted Zephyr's effective BaseHealth, so the former value looked uncontaminated.
        if (!Plugin.Active || !ZephyrHealthBridge.Available || !UsesHealth(character))
            return current;
        ZDO data = GameAccess.Data(character);
        float removed = data.GetFloat(ZephyrHealthBridge.MaximumKey, 0f);
        float proven = data.GetFloat(ZephyrHealthBridge.BaseKey, 0f);
        // Uses the proven base only when the removed maximum matches current native and the proven
        // value is not a runaway compared with the engine maximum.
        return proven > 0f && TamedStatRules.SameMaximum(current, removed)
            && !TamedStatRules.RunawayMaximum(proven, EngineMaximum(character))
            ? proven : current;
    }

    internal static float NativeMaximum(Character character)
    {
        float current = character.GetMaxHealth();
        // Untracked creatures, or those with an invalid view, report their live maximum unchanged.
        return byCharacter.TryGetValue(character, out Creature entry) && entry.View.IsValid()
            ? NativeMaximum(entry.View.GetZDO(), current) : current;
    }

    static float NativeMaximum(ZDO data, float current)
    {
        float applied = data.GetFloat(AppliedHpKey, 0f);
        float appliedMax = data.GetFloat(AppliedMaxKey, 0f);
        // If the live maximum still equals what Refresh wrote, the stored native value is returned
        // directly, so nothing added later by another scaler is counted as native.
        if (applied > 0f && TamedStatRules.SameMaximum(current, appliedMax))
        {
            float stored = data.GetFloat(NativeMaxKey, 0f);
            // Zephyr re-scales on level sync. Current - Applied would preserve its added value as native.
            if (stored > 0f && TamedStatRules.Finite(stored)) return stored;
        }
        // Otherwise native is left to TamedStatRules, using the recorded applied maximum and
        // bonus.
        return TamedStatRules.NativeMaximum(current, appliedMax, applied);
    }

    internal static (float strength, float blend) DamageBonus(Character character)
    {
        // Damage comes from the cache of the last owner-side Refresh. Any failed check, including
        // lost ownership, returns no bonus.
        if (!Enabled || !character || !byCharacter.TryGetValue(character, out Creature entry)
            || entry.Damage <= 0f || !entry.View.IsValid() || !entry.View.IsOwner()
            || !GameAccess.Tamed(entry.View.GetZDO()))
            return (0f, 0f);
        // Zephyr owns level 2 through 10; level one has no star row to scale.
        return (entry.Damage, character.GetLevel() > 1 ? entry.StarScalingBlend : 0f);
    }

    /// <summary>Purple adds directly; riding or ownership handoff suppress the in-flight command exactly.</summary>
    internal static float BondSpeed(Character character, bool attack)
    {
        if (!character || !byCharacter.TryGetValue(character, out Creature entry)) return 0f;
        // Reads the cached value from the last Refresh; `attack` selects attack speed rather than
        // movement.
        float value = attack ? entry.AttackSpeed : entry.Movement;
        // Applies only while progression is enabled and this client owns the creature. A creature
        // with a rider gets no speed bonus.
        return value > 0 && Enabled && entry.View.IsValid() && entry.View.IsOwner()
            && (entry.Tame == null || !entry.Tame.HaveRider()) ? value : 0f;
    }

    /// <summary>
    /// Requires a tracked entry but not ownership. Breakdown runs with persist=false, so nothing is
    /// written to `data`.
    /// </summary>
    internal static (float strength, float blend) PreviewDamageBonus(Character character, ZDO data)
    {
        if (!Enabled || data == null || !byCharacter.TryGetValue(character, out Creature entry))
            return (0f, 0f);
        SessionRules session = Current;
        bool summoned = IsSummon(entry, data);
        if (!GainsStats(entry, data, session, ReadOrigin(data), summoned))
            return (0f, 0f);
        TamedStatBreakdown breakdown = Breakdown(entry, data, session, false, summoned, out _, out _, out _, out float blend);
        return (breakdown.Damage, character.GetLevel() > 1 ? blend : 0f);
    }

    internal static bool UsesHealth(Character character)
    {
        if (!character || !byCharacter.TryGetValue(character, out Creature entry)
            || !entry.View.IsValid() || !entry.View.IsOwner())
            return false;
        ZDO data = entry.View.GetZDO();
        // Owned creatures can be disowned without changing their prefab.
        if (data.GetFloat(AppliedHpKey, 0f) > 0f) return true;
        if (!Enabled || !HealthSupported || !ZephyrHealthBridge.Safe) return false;
        SessionRules session = Current;
        // Otherwise the creature must qualify for stats, and its prefab profile must be enabled.
        return GainsStats(entry, data, session, ReadOrigin(data), IsSummon(entry, data))
            && session.Values.Profile(entry.Prefab, entry.AdultPrefab, out _).Enabled;
    }

    internal static string Describe(Character character, ZDO data, long viewer)
    {
        // Returns null when stats display is off, no settings have arrived, progression is
        // disabled or the creature is untracked, so callers can show nothing.
        if (Config == null || !Config.ShowStats.Value) return null;
        SessionRules session = Current;
        if (session.Values == null || !session.Enabled) return null;
        if (!byCharacter.TryGetValue(character, out Creature entry)) return null;
        bool summoned = IsSummon(entry, data);
        DomesticOrigin origin = ReadOrigin(data);
        // Non-summons with no recorded origin get a short status line and no stats.
        if (!summoned && origin == DomesticOrigin.Unknown)
            return "Natural origin unverified.";
        if (origin == DomesticOrigin.Offspring && !session.Offspring)
            return "Domesticated offspring. Progression for offspring is disabled.";
        // Stats are listed only when the profile is enabled and the creature qualifies. Otherwise
        // a one-line status is returned.
        if (!session.Values.Profile(entry.Prefab, entry.AdultPrefab, out _).Enabled || !GainsStats(entry, data, session, origin, summoned))
            return summoned ? "Summoned" : "Progression disabled for this creature.";
        // Read-only preview (persist=false). The out values supply the owner skill line, the
        // preset name and the blend.
        TamedStatBreakdown bonus = Breakdown(entry, data, session, false, summoned, out float taming, out float leadership, out string preset, out float scaling);
        float added = data.GetFloat(AppliedHpKey, 0f);
        string source = summoned ? "Summoned" : origin == DomesticOrigin.Tamed ? "Naturally tamed" : "Domesticated offspring";
        // Maps the session provider id to the label shown next to owner Taming.
        string providerName = session.Provider == TamingExperience.BalrondProvider ? "Balrond" :
            session.Provider == TamingExperience.DordetorProvider ? "Dordetor" : "Unavailable";
        long owner = data.GetLong(CompanionState.OwnerKey, 0L);
        // Shows the maximum with this bonus removed, and lists the added amount separately.
        float maximum = NativeMaximum(data, character.GetMaxHealth());
        var result = new StringBuilder(source);
        if (preset != null) result.Append(" · ").Append(preset);
        result.Append("\nBase max HP ").Append(StatPreviewText.Amount(maximum));
        if (added > 0) result.Append(" + ").Append(StatPreviewText.Amount(added)).Append(" Dordetor");
        if (!summoned)
        {
            if (owner != 0)
                result.AppendFormat(
                    "\nOwner Taming {0:0.#} ({1}) · Leadership {2:0.#}",
                    taming, providerName, leadership);
            StatPreviewText.AppendBonus(result, "Domestication", bonus.Domestic);
            StatPreviewText.AppendBonus(result, "Taming", bonus.Taming);
            StatPreviewText.AppendBonus(result, "Leadership", bonus.Leadership);
        }
        StatPreviewText.AppendBonus(result, "Trust bonus", bonus.Trust);
        // Bond bonus is shown only to the owner.
        if (owner != 0 && viewer == owner)
            StatPreviewText.AppendBonus(result, "Bond bonus", bonus.Bond);
        StatPreviewText.AppendBonus(result, "Total bonus",
            new StatBonus(bonus.Health, bonus.Damage, 0f, 0f));
        // Wild creatures blend to pure skill scaling per Zephyr star row; bred summons are level 1.
        if (!summoned && character.GetLevel() > 1)
            result.AppendFormat("\nStar scaling blend {0:0.##%}", scaling);
        return result.ToString();
    }

    internal static void WriteSettings(ZPackage packet, int known)
    {
        // Only rebuild and mark this after an effective connected-session value change.
        SessionRules rules = Current;
        // Compares the whole value set, so only a real change starts a new revision and a full
        // resend.
        if (!rules.Equals(sent)) { sent = rules; ++sentRevision; }
        // The revision is always written first. ReadSettings reads it first and stops if it
        // already holds that revision.
        packet.Write(sentRevision);
        // Send payload only when the connected peer is missing this exact value set.
        if (known == sentRevision) return;
        // Field order here must match ReadSettings exactly. Reordering either side shifts every
        // following value.
        packet.Write(rules.Enabled);
        packet.Write(rules.Existing);
        packet.Write(rules.Offspring);
        packet.Write(rules.Provider);
        packet.Write(rules.Summons);
        packet.Write(rules.BondGrace);
        packet.Write(rules.BondLoss);
        packet.Write(rules.TameTrust);
        packet.Write(rules.TameBond);
        packet.Write(rules.SummonTrust);
        packet.Write(rules.SummonBond);
        // Values is dereferenced without a check. Current returns the host's Config.Rules on the
        // host, and on a client it is the received copy, which is null until ReadSettings has
        // filled it.
        WriteProfile(packet, rules.Values.Defaults);
        packet.Write(rules.Values.Overrides.Count);
        foreach (var item in rules.Values.Overrides)
        { packet.Write(item.Key); WriteProfile(packet, item.Value); }
        packet.Write(rules.Values.XpMultiplier);
        packet.Write(rules.Values.CompletionXp);
        packet.Write(rules.Values.ProgressXp);
        packet.Write(rules.Values.FeedingXp);
        packet.Write(rules.Values.BreedingXp);
    }

    internal static void ReadSettings(ZPackage packet)
    {
        // A revision equal to the held one is treated as already applied, and nothing more is
        // read.
        int revision = packet.ReadInt();
        if (revision == remoteRevision) return;
        bool enabled = packet.ReadBool(), existing = packet.ReadBool(), offspring = packet.ReadBool();
        int provider = packet.ReadInt();
        bool summons = packet.ReadBool();
        float grace = packet.ReadSingle(), loss = packet.ReadSingle();
        bool tameTrust = packet.ReadBool(), tameBond = packet.ReadBool();
        bool summonTrust = packet.ReadBool(), summonBond = packet.ReadBool();
        var values = new TamedProgressionRules { Defaults = ReadProfile(packet) };
        int overrides = packet.ReadInt();
        // Counts outside 0..1000 abort the read with FormatException before any override is added.
        if (overrides < 0 || overrides > 1000) throw new FormatException("Invalid creature progression override count.");
        for (int i = 0; i < overrides; i++) values.Overrides.Add(packet.ReadString(), ReadProfile(packet));
        values.XpMultiplier = packet.ReadSingle();
        values.CompletionXp = packet.ReadSingle();
        values.ProgressXp = packet.ReadSingle();
        values.FeedingXp = packet.ReadSingle();
        values.BreedingXp = packet.ReadSingle();
        // The new rules replace `remote` only after every field parsed, and the revision is
        // recorded last.
        remote = new SessionRules(enabled, existing, offspring, provider, values, summons,
            grace, loss, tameTrust, tameBond, summonTrust, summonBond);
        remoteRevision = revision;
    }

    /// <summary>
    /// Health, Damage, Movement, AttackSpeed in that order, matching ReadBonus.
    /// </summary>
    static void WriteBonus(ZPackage packet, StatBonus bonus)
    {
        packet.Write(bonus.Health);
        packet.Write(bonus.Damage);
        packet.Write(bonus.Movement);
        packet.Write(bonus.AttackSpeed);
    }

    static StatBonus ReadBonus(ZPackage packet)
        => new StatBonus(packet.ReadSingle(), packet.ReadSingle(), packet.ReadSingle(), packet.ReadSingle());

    static void WriteSkill(ZPackage packet, SkillBonus skill)
    {
        packet.Write(skill.Enabled); packet.Write(skill.Reference); WriteBonus(packet, skill.Maximum);
    }

    static SkillBonus ReadSkill(ZPackage packet)
        => new SkillBonus { Enabled = packet.ReadBool(), Reference = packet.ReadSingle(), Maximum = ReadBonus(packet) };

    /// <summary>
    /// Profile field order is shared with ReadProfile: flags, blend, two bonuses, then two skills.
    /// </summary>
    static void WriteProfile(ZPackage packet, TamedStatProfile profile)
    {
        packet.Write(profile.Enabled); packet.Write(profile.LoyaltyEnabled);
        packet.Write(profile.StarScalingBlend);
        WriteBonus(packet, profile.Domestication); WriteBonus(packet, profile.Loyalty);
        WriteSkill(packet, profile.Taming); WriteSkill(packet, profile.Leadership);
    }

    static TamedStatProfile ReadProfile(ZPackage packet)
        => new TamedStatProfile
        {
            Enabled = packet.ReadBool(), LoyaltyEnabled = packet.ReadBool(),
            StarScalingBlend = packet.ReadSingle(),
            Domestication = ReadBonus(packet), Loyalty = ReadBonus(packet),
            Taming = ReadSkill(packet), Leadership = ReadSkill(packet),
        };

    internal static void ResetNetwork()
    {
        // Clearing `remote` makes a client report disabled until settings arrive again. Resetting
        // sentRevision to 0 makes the next WriteSettings with changed rules send revision 1.
        sent = remote = default;
        remoteRevision = sentRevision = 0;
        // A new table forgets every noted peer. peersReady stays true until CheckPeers next finds
        // an un-noted connected peer.
        progressionPeers =
            new ConditionalWeakTable<ZNetPeer, object>();
        peersReady = true;
        warnedAboutPeers = false;
        TamingExperience.Reset();
    }

    internal static void ResetWorld()
    {
        // Drops every tracked creature and restarts the round-robin at the first entry.
        byCharacter.Clear();
        creatures.Clear();
        cursor = 0;
        TamingExperience.Reset();
    }

    internal static void Tick()
    {
        // A newly joined dedicated host loads after login; the connection-time packet cannot describe its file.
        if (CompanionNetwork.IsHost) { Config.PollHost(Time.realtimeSinceStartup); if (Config.Enabled.Value) CheckPeers(); }
        TamingExperience.Tick();
        // Refreshes at most 32 entries per tick, spreading refresh work for large herds across
        // frames.
        int budget = Math.Min(32, creatures.Count);
        for (int i = 0; i < budget && creatures.Count > 0; i++)
        {
            // Wraps the round-robin cursor back to the first entry.
            if (cursor >= creatures.Count) cursor = 0;
            Creature entry = creatures[cursor];
            if (entry.Character && entry.View && entry.View.IsValid())
            {
                Refresh(entry);
                cursor++;
            }
            else
            {
                // Destroyed or invalid entries are removed by moving the last entry into this
                // slot. The cursor stays put, so the moved entry is handled next.
                byCharacter.Remove(entry.Character);
                int last = creatures.Count - 1;
                creatures[cursor] = creatures[last];
                creatures.RemoveAt(last);
            }
        }
    }

    /// <summary>
    /// Registers the peer once. Entries disappear when the peer object is collected, so nothing has
    /// to be removed on disconnect.
    /// </summary>
    internal static void NotePeer(ZNetPeer peer) => progressionPeers.GetValue(peer, _ => PeerMarker);
    internal static bool SupportsPeer(ZNetPeer peer) => progressionPeers.TryGetValue(peer, out _);
    static void CheckPeers()
    {
        // Assumes ready, then stops at the first connected peer that was never noted.
        peersReady = true;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (!progressionPeers.TryGetValue(peer, out _))
            {
                peersReady = false;
                if (!warnedAboutPeers)
                    Plugin.Log.LogInfo("Tamed progression paused until all connected peers report support for 0.4.2 settings.");
                warnedAboutPeers = true;
                break;
            }
        // Re-arms the warning once every peer is supported, so a later unsupported peer logs
        // again.
        if (peersReady) warnedAboutPeers = false;
    }
}

/// <summary>
/// How a creature came to be domestic; stored as an int on its data.
/// </summary>
enum DomesticOrigin { Unknown, Tamed, Offspring }
