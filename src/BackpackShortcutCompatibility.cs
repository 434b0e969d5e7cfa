/*
 * Makes version 2.4.8 of Adventure Backpacks let CompanionMenu claim a shared open key before a
 * backpack opens. Install finds the input method and config fields by reflection and caches two of
 * them in static fields. It then registers a transpiler that routes the method's open flag through
 * AllowBackpackOpen. Both of those read the cached fields, so they rely on Install having filled
 * them first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DraleVia;

internal static class BackpackShortcutCompatibility
{
	private static AccessTools.FieldRef<ConfigEntry<KeyboardShortcut>> openKey;
	private static FieldInfo outwardMode;

	internal static void Install(Harmony harmony)
	{
		if (!Chainloader.PluginInfos.TryGetValue(ProviderCompatibility.AdventureBackpacks, out var plugin) || plugin.Metadata.Version.ToString() != "2.4.8")
			return;
		try
		{
			var assembly = plugin.Instance.GetType().Assembly;
			var guiPatches = assembly.GetType("AdventureBackpacks.Patches.InventoryGuiPatches", true);
			var configuration = assembly.GetType("AdventureBackpacks.Configuration.ConfigRegistry", true);
			var detectInput = AccessTools.DeclaredMethod(guiPatches, "DetectInputToShow", new[] { typeof(Player), typeof(InventoryGui) });
			var hotkeyOpen = AccessTools.DeclaredField(configuration, "HotKeyOpen");
			outwardMode = AccessTools.DeclaredField(configuration, "OutwardMode");
			// Any missing member or mismatched signature leaves the method unpatched without
			// logging.
			if (detectInput?.ReturnType != typeof(bool) || !detectInput.IsStatic || hotkeyOpen?.FieldType != typeof(ConfigEntry<KeyboardShortcut>) || outwardMode?.FieldType != typeof(ConfigEntry<bool>))
				return;
			openKey = AccessTools.StaticFieldRefAccess<ConfigEntry<KeyboardShortcut>>(hotkeyOpen);
			harmony.Patch(detectInput, transpiler: new HarmonyMethod(typeof(BackpackShortcutCompatibility), nameof(DeferBackpackOpen)));
		}
		catch (System.Exception exception)
		{
			Plugin.Log.LogWarning("Adventure Backpacks shortcut integration unavailable: " + exception.Message);
		}
	}

	private static IEnumerable<CodeInstruction> DeferBackpackOpen(IEnumerable<CodeInstruction> source)
	{
		bool AfterOpenCheck(CodeInstruction instruction) =>
			instruction.opcode == OpCodes.Ldsfld && object.Equals(instruction.operand, outwardMode);
		var instructions = source.ToList();
		var index = instructions.FindIndex(AfterOpenCheck);
		// The rewrite needs exactly one load of OutwardMode, directly after a constant 1. If not,
		// it logs and returns the IL unchanged.
		if (index < 1 || instructions.Count(AfterOpenCheck) != 1 || instructions[index - 1].opcode != OpCodes.Ldc_I4_1)
		{
			Plugin.Log.LogWarning("Adventure Backpacks open-key layout changed.");
			return instructions;
		}
		var playerArgument = new CodeInstruction(OpCodes.Ldarg_0);
		instructions[index].MoveLabelsTo(playerArgument);
		// Labels move to the inserted ldarg.0, so jumps that targeted the OutwardMode load still
		// reach the new call.
		instructions.Insert(index, playerArgument);
		// The stack (1, player) feeds AllowBackpackOpen, and its result replaces the constant.
		instructions.Insert(index + 1, new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(
			typeof(BackpackShortcutCompatibility), nameof(AllowBackpackOpen))));
		return instructions;
	}

	/// <summary>
	/// With no open-key entry, the pressed value passes through unchanged.
	/// </summary>
	private static bool AllowBackpackOpen(bool pressed, Player player) =>
		pressed && (openKey() == null || !CompanionMenu.HandlesSharedInspectKey(player, openKey().Value.MainKey));
}
