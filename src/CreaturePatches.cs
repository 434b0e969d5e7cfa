using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DraleVia;

// Harmony's surface is concentrated here. Native prefixes fail closed for Companion state.
// Original return values are retained whenever execution continues unconditionally afterward.
internal static class CreaturePatches {
  internal static void Install(Harmony harmony) {
    // Native methods are resolved explicitly so a migration cannot patch accidental overloads.
    var awake = AccessTools.Method(typeof(Tameable), nameof(Tameable.Awake), Type.EmptyTypes);
    var interact = AccessTools.Method(typeof(Tameable), nameof(Tameable.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
    var command = AccessTools.Method(typeof(Tameable), nameof(Tameable.RPC_Command), new[] { typeof(long), typeof(ZDOID), typeof(bool) });
    var unsummon = AccessTools.DeclaredMethod(typeof(Tameable), "UnsummonMaxInstances", new[] { typeof(int) });
    var hover = AccessTools.Method(typeof(Tameable), nameof(Tameable.GetHoverText), Type.EmptyTypes);
    var input = AccessTools.Method(typeof(Player), nameof(Player.TakeInput), Type.EmptyTypes);
    var tame = AccessTools.Method(typeof(Tameable), nameof(Tameable.Tame), Type.EmptyTypes);
    var consume = AccessTools.Method(typeof(Tameable), nameof(Tameable.OnConsumedItem), new[] { typeof(ItemDrop) });
    // These methods are required, and a missing one stops installation. The optional targets below
    // are skipped when absent.
    if (awake is null || interact is null || command is null || hover is null || tame is null || consume is null ||
        input is null || input.ReturnType != typeof(bool)) {
      throw new System.MissingMethodException("Required Tameable or Player methods not found.");
    }
    harmony.Patch(awake, Patch(nameof(AwakePrefix)), Patch(nameof(AwakePostfix)));
    harmony.Patch(interact, Patch(nameof(InteractPrefix)), Patch(nameof(InteractPostfix)), finalizer: Patch(nameof(InteractFinalizer)));
    harmony.Patch(tame, Patch(nameof(TamePrefix)), Patch(nameof(TamePostfix)));
    harmony.Patch(consume, Patch(nameof(ConsumePrefix)), Patch(nameof(ConsumePostfix)));
    // Eating already credits Taming and grows the creature. Only the missing stack is restored.
    var eat = AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateConsumeItem", new[] { typeof(Humanoid), typeof(float) });
    if (eat is not null) {
      harmony.Patch(eat, transpiler: Patch(nameof(EatTranspiler)));
    }
    harmony.Patch(command, Patch(nameof(CommandPrefix)), Patch(nameof(CommandPostfix)));
    if (unsummon is not null) {
      harmony.Patch(unsummon, transpiler: Patch(nameof(StaffLimitTranspiler)));
    }
    harmony.Patch(hover, Patch(nameof(HoverPrefix)), Patch(nameof(HoverPostfix)), finalizer: Patch(nameof(InteractFinalizer)));
    harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), nameof(Character.GetHoverText)),
      postfix: Patch(nameof(CharacterHoverPostfix)));
    harmony.Patch(input, postfix: Patch(nameof(InputPostfix)));
    // The menu needs both serial low-level calls and the outer TakeInput decision.
    var controllerInput = AccessTools.Method(typeof(PlayerController), nameof(PlayerController.TakeInput), new[] { typeof(bool) });
    var cameraCapture = AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture), Type.EmptyTypes);
    var controls = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.SetControls));
    if (controllerInput is null || controllerInput.ReturnType != typeof(bool) || cameraCapture is null ||
        controls is null) {
      throw new System.MissingMethodException("Companion menu input API probe failed.");
    }
    // Harmony's base priority is Normal.  Explicit Last intentionally queues behind Jotunn's bind manager.
    harmony.Patch(controllerInput, prefix: Patch(nameof(ControllerInputPrefix)));
    harmony.Patch(cameraCapture, prefix: Patch(nameof(CameraCapturePrefix)));
    harmony.Patch(controls,
      new HarmonyMethod(AccessTools.Method(typeof(CreaturePatches), nameof(PlayerControlsPrefix))) { priority = Priority.Last });
    var probe = AccessTools.DeclaredMethod(typeof(ZInput), nameof(ZInput.TryGetKeyStateLowLevel));
    if (probe is null) {
      throw new System.MissingMethodException("Companion menu mouse input API probe failed.");
    }
    harmony.Patch(probe, postfix: Patch(nameof(MouseKeyPostfix)));
    // The empty suffix patches GetButton and GetMouseButton themselves.
    foreach (var suffix in new[] { "", "Down", "Up" }) {
      // Jotunn's bind manager can replace the action object. The last postfix sees the final bound result.
      harmony.Patch(AccessTools.DeclaredMethod(typeof(ZInput), "GetButton" + suffix), postfix: Patch(nameof(BoundButtonPostfix)));
      harmony.Patch(AccessTools.DeclaredMethod(typeof(ZInput), "GetMouseButton" + suffix), postfix: Patch(nameof(MouseButtonPostfix)));
    }
    var mouseLook = AccessTools.Method(typeof(Player), nameof(Player.SetMouseLook), new[] { typeof(Vector2) });
    if (mouseLook is not null) harmony.Patch(mouseLook, prefix: Patch(nameof(MouseLookPrefix)));
    var nativeMenu = AccessTools.Method(typeof(Menu), nameof(Menu.Update), Type.EmptyTypes);
    if (nativeMenu is not null) harmony.Patch(nativeMenu, prefix: Patch(nameof(NativeMenuPrefix)));
    var scroll = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel), Type.EmptyTypes);
    if (scroll is not null && scroll.ReturnType == typeof(float)) harmony.Patch(scroll, prefix: Patch(nameof(ScrollPrefix)));
    var rename = AccessTools.Method(typeof(Tameable), nameof(Tameable.RPC_SetName), new[] { typeof(long), typeof(string), typeof(string) }) ??
      AccessTools.Method(typeof(Tameable), nameof(Tameable.RPC_SetName), new[] { typeof(long), typeof(string) });
    if (rename is not null) {
      harmony.Patch(rename, Patch(nameof(RenamePrefix)));
    } else {
      Plugin.Log.LogWarning("Native rename RPC signature not found; remote rename protection is incomplete.");
    }
  }
  /// <summary>
  /// The name must match a static method of this class.
  /// </summary>
  private static HarmonyMethod Patch(string name) =>
    new(AccessTools.Method(typeof(CreaturePatches), name));
  // Summon eligibility, ownership, form, duration, marketplace exclusion, and renewal are single-sourced.
  private static bool Managed(Tameable tame) => Plugin.Active && GameAccess.Eligible(tame) &&
    GameAccess.Tamed(GameAccess.Data(tame)) && (!GameAccess.IsSummon(tame, null) || Plugin.Settings.Summons.Value);
  private static void AwakePrefix(Tameable __instance) {
    // This runs before native Awake so a broken bond does not restart the creature as tamed.
    if (Plugin.Active && Loyalty.BondBroken(GameAccess.Data(__instance))) __instance.m_startsTamed = false;
  }

  private static void AwakePostfix(Tameable __instance) {
    // Humanoid has no Tameable Awake.  Do not expose wildlife-only feed/taming behavior on an NPC.
    if (!Plugin.Active || !GameAccess.Eligible(__instance)) {
      return;
    }

    // Jotunn can run its Awake wrapper before Valheim activates the ZNetView on this object.
    var view = GameAccess.View(__instance);
    // Unity's bool conversion applies the destroyed-object check before IsValid.
    if (!view || !view.IsValid()) {
      return;
    }

    NeckRecovery.AddFood(__instance, view.GetZDO());
    Loyalty.RegisterPet(__instance, view);
    TamedProgression.Track(__instance.GetComponent<Character>());
    if (view.IsOwner()) {
      // Native Awake performs the first authoritative configuration with the network ZDO.
      GameAccess.RecordRuntimeTameable(__instance, view.GetZDO());
    }
  }

  // True only for a summon that is really being captured, not for an ordinary repeated taming command.
  private static bool TamePrefix(Tameable __instance, out bool __state) {
    var data = Plugin.Active ? GameAccess.Data(__instance) : null;
    // True only when data exists and is not yet tamed, so repeated taming of a tamed creature
    // skips the postfix work.
    __state = data is not null && !GameAccess.Tamed(data);
    // A rogue summon is refused taming, which also leaves __state unused by native code.
    return !Loyalty.RogueSummon(data);
  }

  // Native Character.OnTamed has already selected this as the predecessor's Tameable.  Do not re-run it.
  private static void TamePostfix(Tameable __instance, bool __state) {
    if (!__state) return;
    var view = GameAccess.View(__instance);
    // Only the valid ZDO owner records state, so a single client writes it.
    if (!view || !view.IsValid() || !view.IsOwner()) return;
    var data = view.GetZDO();
    GameAccess.RecordRuntimeTameable(__instance, data);
    Loyalty.OnTamed(__instance, data);
    TamedProgression.OnTamed(__instance.GetComponent<Character>(), __instance);
  }

  // Loyalty and the native Taming% shortcut use the mass actually consumed before Valheim removes it.
  private static void ConsumePrefix(Tameable __instance, ItemDrop __0, out (bool heal, (long Feeder, long LastFeeding) before, long foodDropper) __state) =>
    __state = (NeckRecovery.WillHealFromMeal(__instance), TamingExperience.BeforeFeed(__instance, __0),
      Plugin.Active && __instance.IsHungry() ? TamingExperience.FoodDropper(__0) : 0L);

  private static void ConsumePostfix(Tameable __instance, (bool heal, (long Feeder, long LastFeeding) before, long foodDropper) __state) {
    // EndMeal runs even when the plugin is inactive, closing the meal opened in the prefix.
    TamingExperience.EndMeal();
    if (!Plugin.Active) {
      return;
    }

    // Valheim's absolute, ceiling-rounded taming value grows its growth divisor and weakens
    // gameplay equipment. Preserve the animal's original taming/growth strength while applying
    // bond progress through the same native shortcut.
    if (__state.heal) NeckRecovery.HealFromMeal(__instance);
    // foodDropper is 0 when the plugin was inactive or the creature was not hungry when the meal
    // began.
    Loyalty.Feed(__instance, __state.foodDropper);
    TamingExperience.AfterFeed(__instance, __state.before);
  }
  // Keep the vanilla prepared-food search. Only the stack deduction grants attributed reward.
  private static IEnumerable<CodeInstruction> EatTranspiler(IEnumerable<CodeInstruction> source) {
    var remove = AccessTools.DeclaredMethod(typeof(ItemDrop), nameof(ItemDrop.RemoveOne), Type.EmptyTypes);
    var restore = AccessTools.DeclaredMethod(typeof(TamingExperience), nameof(TamingExperience.EatOne));
    var instructions = source.ToList();
    // Zero or several RemoveOne calls make the target ambiguous, so the method is returned
    // unchanged.
    if (instructions.Count(i => i.Calls(remove)) != 1) {
      Plugin.Log.LogWarning("Food attribution may be unavailable for consumed stacks: native eat layout changed.");
      return instructions;
    }
    var call = instructions.Single(i => i.Calls(remove));
    // The call is retargeted in place, so its labels survive. EatOne is static, so the ItemDrop
    // left on the stack becomes its argument instead of the receiver.
    call.opcode = OpCodes.Call;
    call.operand = restore;
    return instructions;
  }

  // Vanilla hover invokes GetAvailableCommands, which also drives a temporary summon timer.
  // This patch never disables the follow/stay behavior underneath: it restores the original
  // flag immediately after the tooltip text has been assembled.
  private static void HoverPrefix(Tameable __instance, out bool? __state) {
    __state = null;
    if (!Managed(__instance)) {
      return;
    }

    // The flag is saved before clearing so InteractFinalizer can restore it after the tooltip is
    // built.
    __state = __instance.m_commandable;
    __instance.m_commandable = false;
  }

  private static bool InteractPrefix(Tameable __instance, Humanoid __0, bool __1, bool __2, ref bool __result, out bool? __state) {
    __state = null;
    if (!Managed(__instance)) {
      return true;
    }

    var state = CompanionState.Read(GameAccess.Data(__instance), true);
    // The mod owns the right-click. Ignore vanilla's Follow/Stay message, consumed by patching
    // GetAvailableCommands around the base hover text and its textless after-vanilla invocation.
    if (__2 && __0 is Player player && state.Owner != 0 && state.Owner != player.GetPlayerID()) {
      __result = false;
      // A non-owner neither performs native interaction nor decrements a count. The suppressed
      // owner command explains the loan or ownership.
      return false;
    }
    // __state stays null on the refusal path, so the finalizer restores nothing and the postfix
    // never pets.
    __state = __instance.m_commandable;
    __instance.m_commandable = false;
    return true;
  }

  private static void InteractPostfix(Tameable __instance, Humanoid __0, bool __1, bool __2, bool __result, bool? __state) {
    // Petting counts only after a successful native interaction by a Player on a managed creature,
    // with both flags false.
    if (__state.HasValue && __result && !__1 && !__2 && __0 is Player player) {
      Loyalty.Pet(__instance, player);
    }
  }

  /// <summary>
  /// This runs even when the native method throws. Returning the exception rethrows it unchanged,
  /// and null means none occurred. The hover patch shares it and stores the flag the same way.
  /// </summary>
  private static Exception InteractFinalizer(Tameable __instance, bool? __state, Exception __exception) {
    if (__state.HasValue) {
      __instance.m_commandable = __state.Value;
    }

    return __exception;
  }

  // Valheim's summon timer executes before calling Tameable.RPC_Command. Vanilla staffs never
  // renew a bonded ghost/deathsquito, and rogue summoner control cannot survive re-tame.
  // The timer runs on the summon owner before RPC_Command. Ordinary wildlife does not have an
  // active Ghost/Deathsquito summon worker, so this gate only changes eligible summoner summons.
  private static bool CommandPrefix(Tameable __instance, out bool __state) {
    __state = false;
    if (Plugin.Active && Loyalty.RogueSummon(GameAccess.Data(__instance))) return false;
    if (!Managed(__instance)) return true;
    var data = GameAccess.Data(__instance);
    // A nonzero revision means Companion state already exists, so the native command never runs
    // for it.
    if (data.GetLong(CompanionState.RevisionKey, 0) != 0) return false;
    var monster = __instance.GetComponent<MonsterAI>();
    // Without a MonsterAI, or while a follow target is already set, the native command is skipped.
    if (!monster || monster.GetFollowTarget()) return false;
    var summon = GameAccess.IsSummon(__instance, data);
    var savedFollow = GameAccess.SavedFollow(data).Length != 0;
    // The postfix converts only a summon with no saved follow name, and only while summons are
    // tracked.
    __state = summon && !savedFollow && CompanionNetwork.TracksSummons;
    // Native runs only for summons or creatures with a saved follow name. All others are refused.
    return summon || savedFollow;
  }
  // Existing public staff summons have no custom Companion data.  Validate the native summoner,
  // mark the creature as awaiting a slot, and convert that creature immediately.
  private static void CommandPostfix(Tameable __instance, long __0, ZDOID __1, bool __state) {
    if (!__state) return;
    var view = GameAccess.View(__instance);
    if (!view || !view.IsValid() || !view.IsOwner()) return;
    var monster = __instance.GetComponent<MonsterAI>();
    var data = view.GetZDO();
    var summoner = monster ? monster.GetFollowTarget() : null;
    var owner = summoner ? summoner.GetComponent<Player>() : null;
    var ownerData = GameAccess.Data(owner);
    // The sender must own the summoner's player ZDO and name that ZDO, and the saved follow name
    // must equal the player's name. Any mismatch leaves the summon unconverted.
    if (ownerData is null || ownerData.m_uid != __1 || ownerData.GetOwner() != __0 ||
        GameAccess.SavedFollow(data) != owner.GetPlayerName()) return;
    var id = owner.GetPlayerID();
    // ID 0 is treated as no player and is never recorded as owner.
    if (id == 0) return;
    var state = new CompanionState {
      Owner = id,
      OwnerName = owner.GetPlayerName(),
      Summon = 1L,
      Revision = 1,
      AwaitingSlot = true
    };
    // Native FixedUpdate can continue after this command. Clearing the target keeps the
    // creature idle until the slot request has been answered.
    GameAccess.ApplyMovement(__instance, null, true, false);
    data.Set(GameAccess.OriginalSummonerKey, id);
    state.Write(data);
    GameAccess.RecordRuntimeTameable(__instance, data);
    CompanionNetwork.RequestSummonSlot(data);
  }

  private static IEnumerable<CodeInstruction> StaffLimitTranspiler(IEnumerable<CodeInstruction> instructions) {
    var characters = AccessTools.Method(typeof(Character), nameof(Character.GetAllCharacters), Type.EmptyTypes);
    var filter = AccessTools.DeclaredMethod(typeof(CreaturePatches), nameof(StaffReplacementCandidates));
    foreach (var instruction in instructions) {
      yield return instruction;
      if (instruction.Calls(characters)) {
        // After GetAllCharacters the list is on the stack. Pushing argument 0 (the Tameable) lets
        // the filter take both and leave its own list there. Every GetAllCharacters call in the
        // method is filtered this way.
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Call, filter);
      }
    }
  }

  // Native summoner identity and native prefab name intentionally scope the staff's replacement
  // search. Companion identity then selects only a summon of this exact same creature type.
  private static List<Character> StaffReplacementCandidates(List<Character> characters, Tameable summon) {
    // A bonded summoner staff creature is not replaced by Valheim's native count-based cleanup.
    // The ordinary unbonded pet replacement limit remains intact for wildlife.
    if (!Managed(summon) || !CompanionNetwork.TracksSummons) return characters;
    var data = GameAccess.Data(summon);
    if (!GameAccess.IsSummon(summon, data)) return characters;
    // Transformation is replacement without a duration cleanup. Retain every creature to avoid
    // double-removal and preserve the fail-closed behavior during partial propagation.
    if (data.GetInt(GameAccess.StaffCastLimitKey, 0) > 0) return new List<Character>();
    var followTarget = summon.GetComponent<MonsterAI>().GetFollowTarget();
    if (followTarget && followTarget.GetComponent<Player>() is { } player) {
      var id = player.GetPlayerID();
      // A zero player ID leaves the native candidate list untouched.
      if (id == 0) return characters;
      var name = player.GetPlayerName();
      // A player name shared with another player is not used for matching, and an empty string is
      // passed instead.
      var unique = GameAccess.UniqueNativeName(name, id) ? name : "";
      var prefab = summon.GetComponent<Character>().m_name;
      var matches = new List<Character>();
      foreach (var character in characters) {
        if (!character || character.m_name != prefab) continue;
        var candidate = GameAccess.Data(character);
        // Fresh summons are often unbonded during this pass and discovered on the next pass.
        if (candidate == data || candidate is not null && GameAccess.SummonedBy(candidate, id, unique) && GameAccess.IsSummon(candidate)) matches.Add(character);
      }
      return matches;
    }

    return characters;
  }

  // Strict classic compatibility: only the known owner or a valid owner peer can rename. Changing
  // ownership through trust therefore does not transfer the ordinary wildlife rename right.
  private static bool RenamePrefix(Tameable __instance, long __0) {
    if (!Managed(__instance)) return true;
    var owner = CompanionState.Read(GameAccess.Data(__instance), true).Owner;
    // An unowned creature keeps the native rename rule.
    if (owner == 0) return true;
    // Check ownership by persistent player ID, never by a connection peer UID. A reconnect creates a
    // different peer UID while preserving the character ID, and stale UID matches can be reused.
    foreach (var player in Player.GetAllPlayers())
      if (player && player.GetComponent<ZNetView>()?.GetZDO() is { } data && data.GetOwner() == __0 && player.GetPlayerID() == owner) return true;
    // Once no local player matches, a non-server denies. Only the server can resolve peers.
    if (!ZNet.instance || !ZNet.instance.IsServer()) return false;
    var peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == __0);
    // The server maps the sender's peer to its character ZDO and compares that player ID with the
    // owner.
    return peer is not null && GameAccess.PlayerId(ZDOMan.instance.GetZDO(peer.m_characterID)) == owner;
  }

  private static void HoverPostfix(Tameable __instance, ref string __result) =>
    AppendHover(__instance, __instance, ref __result);

  private static void CharacterHoverPostfix(Character __instance, ref string __result) {
    // Creatures with a Tameable are handled by the Tameable hover patch. Skip the duplicate here.
    if (!__instance.GetComponent<Tameable>()) AppendHover(__instance, null, ref __result);
  }

  private static void AppendHover(UnityEngine.Component creature, Tameable tame, ref string text) {
    var player = Player.m_localPlayer;
    // Nothing is added while the menu is open or hover is disabled.
    if (!Plugin.Active || !Plugin.Settings.Hover.Value || !player || CompanionMenu.IsOpen) return;
    var data = GameAccess.Data(creature);
    // Native Tameable.GetHoverText deliberately reveals nothing for an untamed tameable. Honor
    // that boundary even though the mod patches its Character base method for its own targets.
    if (!GameAccess.Tamed(data)) return;
    var playerId = player.GetPlayerID();
    var savedFollow = GameAccess.SavedFollow(data);
    var state = GameAccess.ControlState(CompanionState.Read(data, true), GameAccess.IsSummon(tame, data), savedFollow, playerId, player.GetPlayerName());
    // An empty base text gets the creature's name first.
    if (string.IsNullOrEmpty(text) && creature is Character hovered) text = HoverSafe(hovered.GetHoverName());
    var character = tame ? tame.GetComponent<Character>() : creature as Character;
    // Trust is shown only where the creature reports it.
    var trust = character ? Loyalty.Display(character, data) : null;
    if (trust is not null) text += "\n<color=#e2c28c>Trust " + trust.Value + "%</color>";
    // An active mood is shown beneath the trust value.
    if (trust is not null && CompanionMood.Current(data) != CreatureMood.Normal)
      // Hover is TextMeshPro rich text, not legacy Unity GUI markup, so color is explicit.
      text += "\n<color=#e2c28c>" + HoverSafe(character.GetHoverName() + " " + CompanionMood.Text(character, data)) + "</color>";
    text += "\n<color=#e2c28c>" + HoverSafe(GameAccess.OwnershipText(state)) + "</color>";
    var loan = GameAccess.LoanText(state);
    if (loan.Length != 0)
      text += "\n<color=#e2c28c>" + HoverSafe(loan) + "</color>";
    var inspectKey = Plugin.Settings.Inspect.Value;
    if (Plugin.Settings.Menu.Value) text += "\n[<color=yellow>" + inspectKey + "</color>] Inspect creature";
    // Without command rights, the inspect line is the last one added.
    if (!GameAccess.AllowsCommands(tame, state, savedFollow, playerId)) return;
    var owned = state.Controller == playerId;
    if (owned ? state.CanControl(playerId) : !Loyalty.RefusesFollow(data) && state.CanFollow(playerId, Plugin.Settings.UnclaimedFollow.Value)) {
      var followKey = Plugin.Settings.QuickFollow.Value;
      // The owner sees "Stay". A non-owner of an owned creature with no borrower sees "Borrow and
      // follow", and anyone else sees "Follow me".
      text += "\n[<color=yellow>" + followKey + "</color>] " + (owned ? "Stay" : state.Owner != 0 && state.Owner != playerId && state.Borrower == 0 ? "Borrow and follow" : "Follow me");
    }
  }

  // Legacy GUI.Label treats angle brackets as HTML while TMP hover text treats them as rich text.
  private static string HoverSafe(string text) => text.Replace('<', '‹').Replace('>', '›');

  private static void InputPostfix(ref bool __result) {
    // The player result is forced false here and the controller result in its prefix, so movement
    // stops at both layers.
    if (CompanionMenu.BlocksMovement) __result = false;
  }

  private static bool ControllerInputPrefix(ref bool __result) {
    if (!CompanionMenu.BlocksMovement) return true;
    __result = false;
    return false;
  }

  // Ordinary combat key checks and native right-click item use enter before TakeInput().
  // Jotunn's bind manager patches these two scalar methods as well. Last queues after
  // those patches, creating a menu-only inner mask without changing native bindings.
  private static void PlayerControlsPrefix(Player __instance, ref bool attack, ref bool attackHold) {
    // Only the local player's attack flags are cleared, and only while mouse buttons are blocked.
    if (!(attack || attackHold) || !CompanionMenu.BlocksMouseButtons || __instance != Player.m_localPlayer) return;
    attack = false;
    attackHold = false;
  }

  // GUIManager.CheckAnyButtonPress iterates over all bind actions. Its native reads, including
  // GetButtonDown, therefore occur below this postfix on the same immutable mouse buffer.
  private static void BoundButtonPostfix(string __0, ref bool __result) {
    if (!__result || !CompanionMenu.BlocksMouseButtons) return;
    var action = ZInput.instance?.GetButtonDef(__0)?.ButtonAction;
    if (action is null) return;
    var activeControl = action.activeControl;
    // With an active control, only a mouse control is masked. Keyboard or gamepad presses of the
    // same action still pass.
    if (activeControl is not null) {
      if (activeControl.device is Mouse) __result = false;
      return;
    }
    var controls = action.controls;
    // With no active control, the press is masked only when every bound control is a mouse. An
    // action with no controls is left alone.
    if (controls.Count == 0) return;
    foreach (var control in controls) if (control.device is not Mouse) return;
    __result = false;
  }
  private static void MouseButtonPostfix(ref bool __result) {
    if (__result && CompanionMenu.BlocksMouseButtons) __result = false;
  }

  private static void MouseKeyPostfix(KeyCode __0, ref bool __result) {
    // Mouse0 through Mouse6 are consecutive KeyCode values covering the mouse buttons, and other
    // keys pass.
    if (__result && __0 >= KeyCode.Mouse0 && __0 <= KeyCode.Mouse6 && CompanionMenu.BlocksMouseButtons) __result = false;
  }

  private static bool CameraCapturePrefix() {
    // While the menu is open, native capture is skipped and the cursor stays unlocked.
    if (!CompanionMenu.IsOpen) return true;
    CompanionMenu.UnlockCursor();
    return false;
  }

  // Player look uses its own keyboard -> gamepad -> mouse-delta lookup, not ZInput.GetMouseDelta.
  private static void MouseLookPrefix(Player __instance, ref Vector2 __0) {
    // A zero delta keeps the view still while input is blocked.
    if (CompanionMenu.BlockInput && __instance == Player.m_localPlayer) __0 = Vector2.zero;
  }

  /// <summary>
  /// Returning false skips native menu handling while input is blocked.
  /// </summary>
  private static bool NativeMenuPrefix() => !CompanionMenu.BlockInput;
  private static bool ScrollPrefix(ref float __result) {
    if (!CompanionMenu.BlockInput) return true;
    // Scroll reads as 0 while input is blocked.
    __result = 0;
    return false;
  }
}
