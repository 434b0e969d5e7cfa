/*
 * BepInEx entry point that binds settings, probes the game API, installs the Harmony patch sets
 * and then drives the companion systems from Unity's frame callbacks. Active is set only after
 * every install succeeds. An exception during install or anywhere in Update unpatches everything
 * and leaves Active false, which makes the frame callbacks do nothing. While no network instance
 * exists, Update resets per-world state instead of ticking; otherwise it ticks the systems every
 * quarter second.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DraleVia;

/// <summary>Owns the Harmony patches and the periodic companion tick.</summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("balrond.astafaraios.BalrondExtraSkills", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("meldurson.LetMeTameYou", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Zephyrfit.Taming", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("vapok.mods.adventurebackpacks", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>BepInEx GUID, display name and plugin version.</summary>
    public const string Guid = "com.dordetor.companions", Name = "DraleVia", Version = "0.4.2";
    /// <summary>
    /// Bound before the enabled check, so the setting can still be read when the plugin stays
    /// inactive.
    /// </summary>
    internal static CompanionConfig Settings;
    internal static BepInEx.Logging.ManualLogSource Log;
    /// <summary>
    /// Gate read by the frame callbacks. It is true only between a successful Awake and a failure
    /// or OnDestroy.
    /// </summary>
    internal static bool Active;
    Harmony harmony;
    /// <summary>
    /// Unscaled time at which the next quarter-second tick is due.
    /// </summary>
    float nextTick;
    void Awake()
    {
        Log = Logger;
        Settings = new(Config);
        // Disabled in settings, so nothing is patched and Active stays false.
        if (!Settings.Enabled.Value) return;
        TamedProgression.Config = new(Config);
        // The probe runs before any patch, so a failed probe leaves the game unpatched.
        if (!GameAccess.Ready) { Logger.LogError("Companion API probe failed; no patches installed. Send LogOutput.log and the game assembly."); return; }
        try
        {
            harmony = new(Guid);
            CreaturePatches.Install(harmony);
            NeckRecovery.Install(harmony);
            CompanionCollision.Install(harmony);
            StaffCastingPatches.Install(harmony);
            BehaviorPatches.Install(harmony);
            ProviderCompatibility.Install(harmony);
            Leadership.Register(harmony);
            TamingExperience.Register(harmony);
            ProgressionPatches.Install(harmony);
            BondSpeedPatches.Install(harmony);
            // Recall content is installed only when Jotunn is loaded, matching its soft
            // dependency.
            if (Chainloader.PluginInfos.ContainsKey("com.jotunn.jotunn")) RecallContent.Install(harmony);
            Active = true;
            Logger.LogInfo("DraleVia 0.4.2 loaded.");
        }
        catch (System.Exception exception)
        {
            // Removes any patches this Harmony id installed before the failure.
            harmony?.UnpatchSelf();
            Logger.LogError("Initialization failed; disabled: " + exception);
        }
    }
    void Update()
    {
        if (!Active) return;
        try
        {
            // Without a network instance, per-world state is reset and the menu is closed on every
            // such frame.
            if (ZNet.instance == null) { CompanionNetwork.Reset(); RecallNetwork.Reset(); TamedProgression.ResetWorld(); CompanionMenu.Close(); return; }
            CompanionNetwork.Register();
            if (Time.unscaledTime >= nextTick)
            {
                // Uses unscaled time so the tick rate does not follow Time.timeScale.
                nextTick = Time.unscaledTime + 0.25f;
                Leadership.Tick();
                CompanionNetwork.Tick();
                RecallNetwork.Tick();
                TamedProgression.Tick();
            }
            CompanionMenu.Update();
        }
        catch (System.Exception exception) { Logger.LogError(exception); Active = false; CompanionMenu.Close(); harmony?.UnpatchSelf(); }
    }
    /// <summary>
    /// Runs after Update each frame and unlocks the cursor while the menu is open.
    /// </summary>
    void LateUpdate() { if (Active && CompanionMenu.IsOpen) CompanionMenu.UnlockCursor(); }
    void OnGUI() { if (Active) CompanionMenu.Draw(); }
    void OnDestroy()
    {
        // Performs the same teardown as the failure path and also disposes of the menu styles.
        Active = false;
        CompanionMenu.Close();
        CompanionMenu.DisposeStyles();
        CompanionNetwork.Reset();
        RecallNetwork.Reset();
        TamedProgression.ResetWorld();
        harmony?.UnpatchSelf();
    }
    internal static void Notify(string text)
    {
        CompanionMenu.Status = text;
        Log.LogInfo(text);
        // When no MessageHud exists, the center message is skipped, but the status text and the
        // log still record it.
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }
}
