/*
 * Speeds up tamed creatures' walking and attacking by their bond bonus through Harmony patches.
 * Install rewires the walking-speed status-effect call to ModifyMovement, and wraps the animation
 * fixed update with a prefix and a postfix. During attacks the postfix raises the animator speed
 * and records what it wrote for that animation component. The next prefix puts the original speed
 * back first, so the bonus is not stacked on its own previous write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DraleVia {
  internal static class BondSpeedPatches {
    /// <summary>
    /// Keyed weakly, so stored speeds do not keep destroyed animation components alive; an entry
    /// exists only after a postfix has written a speed.
    /// </summary>
    private static readonly ConditionalWeakTable<CharacterAnimEvent, AnimationSpeed> Animations = new ConditionalWeakTable<CharacterAnimEvent, AnimationSpeed>();

    internal static void Install(Harmony harmony) {
      MethodInfo movement = AccessTools.DeclaredMethod(typeof(Character), "UpdateWalking", new[] { typeof(float) });
      MethodInfo animation = AccessTools.DeclaredMethod(typeof(CharacterAnimEvent), "CustomFixedUpdate", new[] { typeof(float) });
      // Each patch has its own try block, so a failure in one still lets the other install, and
      // failures are logged rather than thrown.
      try {
        if (movement != null)
          harmony.Patch(movement, transpiler: Patch(nameof(MovementTranspiler), 0));
        else Plugin.Log.LogWarning("Bond move speed unavailable.");
      } catch (Exception error) {
        Plugin.Log.LogWarning("Bond move speed unavailable: " + error.Message);
      }
      try {
        if (animation != null)
          harmony.Patch(animation, Patch(nameof(AnimationPrefix), 800), Patch(nameof(AnimationPostfix), 0));
        else Plugin.Log.LogWarning("Bond attack speed unavailable.");
      } catch (Exception error) {
        Plugin.Log.LogWarning("Bond attack speed unavailable: " + error.Message);
      }
    }

    private static HarmonyMethod Patch(string name, int priority) {
      return new HarmonyMethod(typeof(BondSpeedPatches), name) { priority = priority };
    }

    private static IEnumerable<CodeInstruction> MovementTranspiler(IEnumerable<CodeInstruction> source) {
      List<CodeInstruction> code = source.ToList();
      MethodInfo modifier = AccessTools.DeclaredMethod(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods));
      // The walking method is expected to call the speed modifier exactly twice; any other count
      // leaves it untouched.
      if (code.Count(i => i.Calls(modifier)) != 2) {
        Plugin.Log.LogWarning("Bond move speed unavailable: walking speed layout changed.");
        return code;
      }
      int calls = code.FindIndex(i => i.Calls(modifier));
      CodeInstruction call = code[calls];
      CodeInstruction character = new CodeInstruction(OpCodes.Ldarg_0);
      // Branch landings on the vanilla modifier must land on the character load,
      // otherwise they skip it and the modifier reads a stale evaluation stack.
      call.MoveLabelsTo(character);
      // The static replacement takes the SEMan, ref speed and direction already on the stack, plus
      // this character as its last argument. Only the first of the two calls is replaced.
      code.Insert(calls, character);
      call.opcode = OpCodes.Call;
      call.operand = AccessTools.DeclaredMethod(typeof(BondSpeedPatches), nameof(ModifyMovement));
      return code;
    }

    private static void ModifyMovement(SEMan effects, ref float speed, Vector3 direction, Character creature) {
      effects.ApplyStatusEffectSpeedMods(ref speed, direction);
      if (Plugin.Active)
        speed *= 1f + TamedProgression.BondSpeed(creature, false);
    }

    private static void AnimationPrefix(CharacterAnimEvent __instance, Animator ___m_animator) {
      // Nothing to undo unless a postfix left a positive written speed for this component.
      if (!___m_animator || !Animations.TryGetValue(__instance, out AnimationSpeed state) || state.Written <= 0f)
        return;
      // If something else changed the speed since the postfix, that value is kept rather than
      // overwritten.
      if (___m_animator.speed == state.Written)
        ___m_animator.speed = state.Original;
      state.Written = 0f;
    }

    private static void AnimationPostfix(CharacterAnimEvent __instance, Character ___m_character, Animator ___m_animator, float ___m_pauseTimer) {
      if (!Plugin.Active || !___m_character || !___m_animator || ___m_pauseTimer > 0f || !___m_character.InAttack())
        return;
      float speed = TamedProgression.BondSpeed(___m_character, true);
      // Skips stopped or nearly stopped animators, which also keeps Original from being recorded
      // as zero.
      if (speed <= 0f || ___m_animator.speed <= 0.01f)
        return;
      AnimationSpeed state = Animations.GetOrCreateValue(__instance);
      state.Original = ___m_animator.speed;
      // An original speed of 1.0 with a bond bonus of 0.25 gives 1.25, which the next prefix turns
      // back into 1.0.
      state.Written = state.Original * (1f + speed);
      ___m_animator.speed = state.Written;
    }

    private sealed class AnimationSpeed {
      internal float Original;
      internal float Written;
    }
  }
}
