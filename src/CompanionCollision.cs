/*
 * Keeps tamed, non-player creatures solid on every client when the follower-collision setting is
 * on. A transpiler makes UpdateLayer treat such creatures as if this client owned them. A postfix
 * then re-enables the capsule collider and moves it off the ghost layer if it still ended up
 * disabled, a trigger or ghosted.
 */
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace DraleVia {
  // Vanilla Character.UpdateLayer drops non-owner copies to a ghost layer, so the
  // colliders are disabled on them.
  internal static class CompanionCollision {
    private static int solidLayer;
    private static int ghostLayer;

    internal static void Install(Harmony harmony) {
      MethodInfo layer = AccessTools.DeclaredMethod(typeof(Character), "UpdateLayer", System.Type.EmptyTypes);
      // Unlike the speed patches, a missing or changed UpdateLayer throws, leaving the handling to
      // the caller.
      if (layer?.ReturnType != typeof(void))
        throw new System.MissingMethodException("Character collision API probe failed.");
      // NameToLayer returns -1 for an unknown name; with no solid layer, RepairBody never changes
      // the collider's layer.
      solidLayer = LayerMask.NameToLayer("character");
      ghostLayer = LayerMask.NameToLayer("character_ghost");
      harmony.Patch(layer,
        postfix: new HarmonyMethod(typeof(CompanionCollision), nameof(RepairBody)),
        transpiler: new HarmonyMethod(typeof(CompanionCollision), nameof(UseSolidLayer)));
    }

    private static IEnumerable<CodeInstruction> UseSolidLayer(IEnumerable<CodeInstruction> instructions) {
      MethodInfo owner = AccessTools.DeclaredMethod(typeof(ZNetView), "IsOwner", System.Type.EmptyTypes);
      MethodInfo solid = AccessTools.DeclaredMethod(typeof(CompanionCollision), nameof(KeepSolid));
      foreach (CodeInstruction instruction in instructions) {
        yield return instruction;
        // After each IsOwner call its flag is still on the stack; KeepSolid consumes it together
        // with the character and leaves the combined flag in its place.
        if (instruction.Calls(owner)) {
          yield return new CodeInstruction(OpCodes.Ldarg_0);
          yield return new CodeInstruction(OpCodes.Call, solid);
        }
      }
    }

    private static bool KeepSolid(bool owner, Character creature) {
      return owner || ShouldKeepSolid(creature);
    }

    private static bool ShouldKeepSolid(Character creature) {
      return Plugin.Active && Plugin.Settings.KeepFollowerCollision.Value && !creature.IsPlayer() && creature.IsTamed();
    }

    private static void RepairBody(Character __instance) {
      if (!ShouldKeepSolid(__instance))
        return;
      CapsuleCollider collider = __instance.GetCollider();
      if (!collider)
        return;
      bool ghosted = solidLayer >= 0 && collider.gameObject.layer == ghostLayer;
      // Returns when the collider is already enabled, solid and off the ghost layer, and always
      // for attached or dead creatures, which are left as they are.
      if (collider.enabled && !collider.isTrigger && !ghosted || __instance.IsAttached() || __instance.IsDead())
        return;
      collider.isTrigger = false;
      collider.enabled = true;
      if (ghosted)
        collider.gameObject.layer = solidLayer;
    }
  }
}
