/*
 * Once vanilla prefabs load, this registers a recall staff item, a recall monument piece, a hidden
 * persistent bank prefab and a Magic Sickness status effect. It also patches game methods so that
 * a staff attack by the local player starts a networked recall cast instead of a swing. A
 * transpiler stops bank ZDOs from changing owner when nearby ZDOs are released, and the ids of
 * destroyed ZDOs are passed on to the recall network. After a cast, the expiry times for cooldown
 * and sickness are stored in the player's custom data, so sickness can be reapplied later with its
 * remaining duration. RecallRules holds the quality-scaled formulas and the permission check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DraleVia;

/// <summary>Recall staff, monument, sectors, and networked batched recall.</summary>
internal static class RecallContent
{
    internal static readonly int StaffHash = "Dordetor_StaffRecall".GetStableHashCode();
    internal static readonly int MonumentHash = "Dordetor_RecallMonument".GetStableHashCode();
    internal static readonly int BankHash = "Dordetor_RecallBank".GetStableHashCode();
    private static readonly int SicknessHash = "Dordetor_MagicSickness".GetStableHashCode();
    internal const string Staff = "Dordetor_StaffRecall", Monument = "Dordetor_RecallMonument",
        Bank = "Dordetor_RecallBank", StaffName = "$dordetor_recall_staff";
    internal const string CoreItem = "SurtlingCore";
    internal const string CoreName = "$item_surtlingcore";
    private const string CooldownKey = "DraleVia.RecallCooldown",
        SicknessKey = "DraleVia.MagicSickness";

    internal static bool Registered { get; private set; }
    /// <summary>
    /// Whole UTC seconds counted from DateTime's zero point, not the Unix epoch; every stored
    /// cooldown and sickness time uses this scale.
    /// </summary>
    internal static long Now => DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

    /// <summary>
    /// The StartAttack overload is chosen by its (Character, bool) parameters; registration waits
    /// for the vanilla-prefab event because it clones vanilla prefabs.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.StartAttack),
            [typeof(Character), typeof(bool)]), prefix: new(typeof(RecallContent), nameof(StaffAttack)));
        // Every SetOwner call inside ReleaseNearbyZDOS is rerouted through SetSectorOwner.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ZDOMan), "ReleaseNearbyZDOS"),
            transpiler: new(typeof(RecallContent), nameof(PinBankOwnership)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ZDOMan), "HandleDestroyedZDO"), postfix: new(typeof(RecallContent), nameof(OnDestroyed)));
    }

    /// <summary>
    /// The finally block unsubscribes even when registration throws, so a failure is logged once
    /// and not retried on later prefab events.
    /// </summary>
    private static void Register()
    {
        try
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("English", new()
            {
                ["dordetor_recall_staff"] = "Staff of Recall",
                ["dordetor_recall_staff_description"] = "Calls your distant followers. Powered by health and Eitr. Afflicts you with Magic Sickness."
            });
            CustomItem staff = new(Staff, "StaffSkeleton", new ItemConfig
            {
                Name = StaffName,
                Description = "$dordetor_recall_staff_description",
                CraftingStation = "forge",
                RepairStation = "forge",
                MinStationLevel = 1,
                Requirements =
                [
                    new RequirementConfig(CoreItem, 5, 0, true),
                    new RequirementConfig("ElderBark", 20, 1, true),
                    new RequirementConfig("Iron", 10, 0, true),
                    new RequirementConfig("Crystal", 20, 1, true),
                    new RequirementConfig("Upgrader0Weapon", 1, 0, true),
                ],
                Enabled = true
            });
            // Every upgrade succeeds and never breaks, one step at a time, up to MaxQuality; the
            // staff deals no damage, has no durability and costs the configured Eitr and flat
            // health per cast.
            ref ItemDrop.ItemData.SharedData shared = ref staff.ItemDrop.m_itemData.m_shared;
            shared.m_maxQuality = RecallRules.MaxQuality;
            shared.m_skillType = Skills.SkillType.BloodMagic;
            shared.m_upgradeChance = 1;
            shared.m_breakChance = 0;
            shared.m_successUpgradeSteps = 1;
            shared.m_useDurability = false;
            HitData.DamageTypes zero = new();
            shared.m_damagesPerLevel = shared.m_damages = zero;
            shared.m_projectileToolTip = false;
            shared.m_attack.m_attackEitr = Plugin.Settings.RecallEitrCost.Value;
            shared.m_attack.m_attackHealth = Plugin.Settings.RecallHealthCost.Value;
            shared.m_attack.m_attackHealthPercentage = 0;
            // The last requirement, Upgrader0Weapon, is marked as an upgrade-only resource; if
            // this fails, the error is logged at debug level and registration continues.
            try { staff.Recipe.Recipe.m_resources[^1].m_upgraderResource = true; }
            catch (Exception ex) { Plugin.Log.LogDebug("Recall staff upgrade material unavailable: " + ex.GetType().Name); }
            CustomPiece monument = new(Monument, "guard_stone", new PieceConfig
            {
                Name = "Creature Recall Monument",
                Description = "Spend stored Surtling Cores to call your claimed companions and summons.",
                PieceTable = PieceTables.Hammer,
                Category = "Misc",
                CraftingStation = "forge",
                Requirements =
                [
                    new RequirementConfig("Iron", 20, 0, true),
                    new RequirementConfig("Stone", 50, 0, true),
                    new RequirementConfig(CoreItem, 10, 0, true),
                    new RequirementConfig("ElderBark", 20, 0, true)
                ],
                Enabled = true
            });
            // Removing the guard stone's PrivateArea keeps the monument from acting as a ward, and
            // RecallMonument supplies its interaction.
            UnityEngine.Object.DestroyImmediate(monument.PiecePrefab.GetComponent<PrivateArea>());
            monument.PiecePrefab.AddComponent<RecallMonument>();
            // The bank is an invisible networked prefab with no collider, renderer or mesh, and
            // its ZDO persists.
            GameObject bank = PrefabManager.Instance.CreateEmptyPrefab(Bank, true);
            UnityEngine.Object.DestroyImmediate(bank.GetComponent<Collider>());
            UnityEngine.Object.DestroyImmediate(bank.GetComponent<Renderer>());
            UnityEngine.Object.DestroyImmediate(bank.GetComponent<MeshFilter>());
            bank.GetComponent<ZNetView>().m_persistent = true;
            PrefabManager.Instance.AddPrefab(bank);
            SE_Stats sickness = ScriptableObject.CreateInstance<SE_Stats>();
            sickness.name = "Dordetor_MagicSickness";
            sickness.m_name = "Magic Sickness";
            sickness.m_tooltip = "Health and Eitr regenerate at 10% of their usual rate.";
            sickness.m_icon = staff.ItemDrop.m_itemData.GetIcon();
            // The default duration is the quality-1 sickness of 180 s; RestoreSickness overwrites
            // the ttl with the time actually remaining.
            sickness.m_ttl = RecallRules.Sickness(1);
            sickness.m_healthRegenMultiplier = sickness.m_eitrRegenMultiplier = .1f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(sickness, false));
            // Because && short-circuits, the monument piece is not added if adding the staff
            // fails.
            Registered = ItemManager.Instance.AddItem(staff) && PieceManager.Instance.AddPiece(monument);
            if (Registered) Plugin.Log.LogInfo("Staff of Recall and Creature Recall Monument registered.");
            else Plugin.Log.LogWarning("Could not register both recall items.");
        }
        catch (Exception error) { Plugin.Log.LogError("Recall content registration: " + error); }
        finally { PrefabManager.OnVanillaPrefabsAvailable -= Register; }
    }

    /// <summary>
    /// Harmony prefix: __1 is StartAttack's bool argument. Other humanoids and other weapons fall
    /// through to the original method. For the local player holding the staff, the original is
    /// skipped and __result reports no attack, and only a non-__1 press on a living,
    /// non-teleporting player with menu input free casts.
    /// </summary>
    private static bool StaffAttack(Humanoid __instance, bool __1, ref bool __result)
    {
        if (!Plugin.Active || __instance is not Player player || player != Player.m_localPlayer ||
            !IsStaff(player.GetCurrentWeapon()))
            return true;
        __result = false;
        if (!__1 && !player.IsDead() && !player.IsTeleporting() && !CompanionMenu.BlockInput) RecallNetwork.CastStaff(player);
        return false;
    }

    internal static bool IsStaff(ItemDrop.ItemData item)
    {
        // Matches on the shared name token, so a staff of any quality counts.
        return item?.m_shared?.m_name == StaffName;
    }

    /// <summary>
    /// The ZDO and owner are already on the stack in the order SetSectorOwner(ZDO, long) expects,
    /// so only the opcode and operand change, turning the instance call into a static one.
    /// </summary>
    private static IEnumerable<CodeInstruction> PinBankOwnership(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo setOwner = AccessTools.Method(typeof(ZDO), nameof(ZDO.SetOwner));
        MethodInfo replacement = AccessTools.Method(typeof(RecallContent), nameof(SetSectorOwner));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(setOwner))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }

    private static void SetSectorOwner(ZDO data, long owner)
    {
        // Bank ZDOs keep their current owner; every other ZDO receives the new owner as before.
        if (data.GetPrefab() != BankHash) data.SetOwner(owner);
    }

    private static void OnDestroyed(ZDOID __0) => RecallNetwork.MonumentDestroyed(__0);

    internal static long CooldownUntil(Player player) => ReadTime(player, CooldownKey);

    /// <summary>
    /// Both values are absolute expiry times. At Now = 1000 with cooldown 600 and sickness 180,
    /// CooldownUntil returns 1600 and sickness runs until 1180.
    /// </summary>
    internal static void FinishCast(Player player, int cooldown, int sickness)
    {
        WriteTime(player, CooldownKey, Now + cooldown);
        WriteTime(player, SicknessKey, Now + sickness);
        RestoreSickness(player);
    }

    /// <summary>
    /// Applies sickness only if time remains and the effect is not already active, so repeated
    /// calls neither stack it nor reset its timer.
    /// </summary>
    internal static void RestoreSickness(Player player)
    {
        if (!player || player.IsDead()) return;
        long seconds = ReadTime(player, SicknessKey) - Now;
        SEMan effects = player.GetSEMan();
        if (seconds > 0 && !effects.HaveStatusEffect(SicknessHash))
        {
            StatusEffect status = effects.AddStatusEffect(SicknessHash);
            // The ttl is set to the remaining seconds, so a restored effect ends at the stored
            // expiry and not after the full default duration.
            if (status) status.m_ttl = seconds;
        }
    }

    private static long ReadTime(Player player, string key)
    {
        // A missing or unparsable value reads as 0, which always lies in the past, meaning no
        // cooldown and no sickness.
        return player.m_customData.TryGetValue(key, out string value) &&
               long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long time)
            ? time : 0;
    }

    private static void WriteTime(Player player, string key, long time)
    {
        // The invariant culture keeps the text parseable by ReadTime on every locale.
        player.m_customData[key] = time.ToString(CultureInfo.InvariantCulture);
    }
}

/// <summary>Visible structure that opens owner-pinned creature recall.</summary>
public sealed class RecallMonument : MonoBehaviour, Interactable, Hoverable
{
    public string GetHoverName() { return "Creature Recall Monument"; }
    public float GetHoverOffset() { return 0; }
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Choose companions");

    /// <summary>
    /// Responds only to a non-hold press by the local player with the menu setting on, and needs
    /// the monument's ZDO and ward access at its position; the menu is keyed by the monument's ZDO
    /// id.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!Plugin.Active || hold || user != Player.m_localPlayer || !Plugin.Settings.Menu.Value) return false;
        ZDO data = GameAccess.Data(this);
        if (data == null || !PrivateArea.CheckAccess(transform.position)) return false;
        CompanionMenu.OpenMonument(data.m_uid);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

/// <summary>
/// Pure formulas for recall costs and timings, plus the check for who may recall a companion.
/// </summary>
internal static class RecallRules
{
    internal const int MaxQuality = 20, MaxBatch = 32;
    internal const float MaxArrivalRadius = 16;

    /// <summary>
    /// Quality is clamped to 1..20, and each level above 1 cuts 30 s from 600: quality 5 gives 480,
    /// and quality 20 reaches the 30 s floor.
    /// </summary>
    internal static int Cooldown(int quality) => Math.Max(30, 600 - (Quality(quality) - 1) * 30);
    /// <summary>
    /// Each level cuts 10 s from 180: quality 5 gives 140, and quality 20 would give -10, which
    /// clamps to 0.
    /// </summary>
    internal static int Sickness(int quality) => Math.Max(0, 180 - (Quality(quality) - 1) * 10);
    internal static int Quality(int quality) => Math.Max(1, Math.Min(MaxQuality, quality));
    /// <summary>
    /// Skill is clamped to 0..1, and cost falls by up to a third: a skill of 0.6 gives a factor of
    /// 0.8.
    /// </summary>
    internal static float CostFactor(float skill) => 1 - Math.Max(0, Math.Min(1, skill)) / 3;

    /// <summary>
    /// Core cost comes in bands: 1–3 creatures cost 1, 4–6 cost 2, 7–10 cost 3, 11–15 cost 4 and
    /// larger batches cost 5, while zero or fewer cost nothing.
    /// </summary>
    internal static int Cores(int creatures)
    {
        if (creatures <= 0) return 0;
        if (creatures <= 3) return 1;
        if (creatures <= 6) return 2;
        if (creatures <= 10) return 3;
        return creatures <= 15 ? 4 : 5;
    }

    internal static bool CanRecall(CompanionState state, long actor, bool staff)
    {
        // && binds tighter than ||, so a creature that is waiting for a slot, or is borrowed or
        // controlled by someone else, is rejected.
        if (actor == 0 || state.AwaitingSlot || state.Borrower != 0 && state.Borrower != actor ||
            state.Controller != 0 && state.Controller != actor) return false;
        // A staff cast requires the actor to be the controller, while the monument requires the
        // actor to be the owner.
        return staff ? state.Controller == actor : state.Owner == actor;
    }
}
