/*
 * Tracks creatures and eggs produced by natural parents so the offspring inherits owner, feeder,
 * bond and loyalty. A MakePregnant postfix records owner and feeder on the mother's ZDO. Prefixes
 * on the four birth methods fill a thread-static Reproduction, and a transpiler routes the single
 * Instantiate result through OnSpawn, which records the child or marks the egg. The postfix then
 * finishes the child, and the finalizer restores the previous slots even when the method throws.
 * Egg items carry origin and owner in custom data; stacking code is rewritten so eggs merge only
 * with matching ones, and egg tracking is off if that rewrite fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DraleVia;

internal static class NaturalBreeding
{
    /// <summary>
    /// Parent is the patched component, and OnSpawn and BirthPostfix act only when it matches.
    /// Owner or Feeder 0 means no single one. Child is set only when RecordOffspring succeeds.
    /// </summary>
    private sealed class Reproduction
    {
        internal Component Parent;
        internal long Owner, Feeder;
        internal bool Growth;
        internal float Fraction;
        internal (float Loyalty, float Effectiveness, long Care) Loyalty;
        internal ZDO Source;
        internal Character Child;
    }

    /// <summary>
    /// The item custom-data keys are plain strings, while the three ZDO keys below are stable
    /// hashes.
    /// </summary>
    private const string EggOriginKey = "DraleVia.DomesticEgg";
    private const string EggOwnerKey = "DraleVia.DomesticEggOwner";
    private static readonly int PregnancyKey = "DraleVia.DomesticPregnancy".GetStableHashCode();
    private static readonly int BirthOwnerKey = "DraleVia.DomesticBirthOwner".GetStableHashCode();
    private static readonly int BreederKey = "DraleVia.DomesticBreeder".GetStableHashCode();
    private static readonly AccessTools.FieldRef<Procreation, GameObject> ParentPrefab =
        AccessTools.FieldRefAccess<Procreation, GameObject>("m_myPrefab");
    private static readonly Func<Procreation, bool> Ready = AccessTools.MethodDelegate<Func<Procreation, bool>>(
        AccessTools.DeclaredMethod(typeof(Procreation), "ReadyForProcreation", Type.EmptyTypes));
    private static readonly Action<ItemDrop> SaveEgg = AccessTools.MethodDelegate<Action<ItemDrop>>(
        AccessTools.DeclaredMethod(typeof(ItemDrop), "Save", Type.EmptyTypes));
    /// <summary>
    /// These are the comparison calls EggStackTranspiler expects to find exactly once in each
    /// stacking method.
    /// </summary>
    private static readonly MethodInfo FindStackMethod = AccessTools.DeclaredMethod(
        typeof(Inventory), nameof(Inventory.FindFreeStackItem), new[] { typeof(string), typeof(int), typeof(float) });
    private static readonly MethodInfo SameTypeMethod = AccessTools.DeclaredMethod(
        typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsSameType), new[] { typeof(ItemDrop.ItemData) });
    private static readonly MethodInfo NameMismatchMethod = AccessTools.DeclaredMethod(
        typeof(string), "op_Inequality", new[] { typeof(string), typeof(string) });
    private static readonly MethodInfo AutoStackMethod = AccessTools.DeclaredMethod(
        typeof(ItemDrop), nameof(ItemDrop.AutoStackItems), Type.EmptyTypes);
    private static readonly MethodInfo SlotAdd = AccessTools.DeclaredMethod(
        typeof(Inventory), nameof(Inventory.AddItem), new[]
        { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
    /// <summary>
    /// Delegate to the unpatched FindFreeStackItem, used as the first attempt in
    /// FindCompatibleStack.
    /// </summary>
    private static Func<Inventory, string, int, float, ItemDrop.ItemData> findStack;
    /// <summary>
    /// When false, BirthPrefix ignores eggs and OnSpawn leaves spawned eggs unmarked.
    /// </summary>
    private static bool eggStacksSupported;

    /// <summary>
    /// BirthPrefix sets it; OnSpawn and BirthPostfix read it.
    /// </summary>
    [ThreadStatic] private static Reproduction current;
    /// <summary>
    /// Set only while a Procreate call is inside BirthPrefix's scope, so PregnancyPostfix acts only
    /// on a MakePregnant reached from that Procreate.
    /// </summary>
    [ThreadStatic] private static Procreation procreating;

    /// <summary>
    /// Each birth method is patched on its own; a missing method is skipped and a failed patch only
    /// logs a warning.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        InstallEggStackRules(harmony);
        if (AccessTools.DeclaredMethod(typeof(Procreation), nameof(Procreation.MakePregnant),
            Type.EmptyTypes) is { } pregnancy)
            harmony.Patch(pregnancy, postfix: Patch(nameof(PregnancyPostfix)));
        foreach (var (type, methodName, prefixName, postfixName, finalizerName) in new[]
        {
            (typeof(Procreation), nameof(Procreation.Procreate), nameof(BirthPrefix), nameof(BirthPostfix), nameof(BirthFinalizer)),
            (typeof(EggGrow), nameof(EggGrow.GrowUpdate), nameof(BirthPrefix), nameof(BirthPostfix), nameof(BirthFinalizer)),
            (typeof(EggHatch), nameof(EggHatch.Hatch), nameof(BirthPrefix), nameof(BirthPostfix), nameof(BirthFinalizer)),
            (typeof(Growup), nameof(Growup.GrowUpdate), nameof(BirthPrefix), nameof(BirthPostfix), nameof(BirthFinalizer))
        })
        {
            if (AccessTools.DeclaredMethod(type, methodName, Type.EmptyTypes) is not { } method) continue;
            try
            {
                var prefix = Patch(prefixName);
                // Run ahead of StarLevelSystem's blocking prefixes.
                prefix.priority = Priority.First;
                prefix.before = new[] { "MidnightsFX.StarLevelSystem" };
                harmony.Patch(method, prefix,
                    Patch(postfixName), Patch(nameof(BirthTranspiler)), Patch(finalizerName));
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning($"Natural offspring hook unavailable for {type.Name}: {error.Message}");
            }
        }
        // StarLevelSystem 1.34.0 spawns hatchlings from its own prefix, so its
        // spawn call is hooked as well.
        if (Chainloader.PluginInfos.TryGetValue("MidnightsFX.StarLevelSystem", out var info) &&
            info.Metadata.Version.ToString() == "1.34.0")
        {
            // Ldarg_0 in this static Prefix(EggHatch) loads the EggHatch, so OnSpawn receives the
            // same component that BirthPrefix stored as Parent.
            var patchType = info.Instance?.GetType().Assembly.GetType(
                "StarLevelSystem.modules.LevelSystem.LevelPatches+EggHatchSpawnPatch");
            var prefix = patchType == null ? null : AccessTools.DeclaredMethod(patchType, "Prefix", new[] { typeof(EggHatch) });
            // Only a bool-returning Prefix(EggHatch) is patched.
            if (prefix?.ReturnType == typeof(bool))
            {
                try
                {
                    harmony.Patch(prefix, transpiler: Patch(nameof(BirthTranspiler)));
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning($"Natural progression StarLevelSystem hatch hook unavailable: {error.Message}");
                }
            }
        }
    }

    private static HarmonyMethod Patch(string name) => new(typeof(NaturalBreeding), name);

    /// <summary>
    /// All four stacking methods must transpile; any exception leaves egg tracking disabled.
    /// </summary>
    private static void InstallEggStackRules(Harmony harmony)
    {
        try
        {
            findStack = AccessTools.MethodDelegate<Func<Inventory, string, int, float, ItemDrop.ItemData>>(
                FindStackMethod);
            MethodInfo[] patches =
            {
                AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.AddItem),
                    new[] { typeof(ItemDrop.ItemData) }),
                AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.AddItem),
                    new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }),
                SlotAdd, AutoStackMethod
            };
            foreach (var method in patches)
                harmony.Patch(method, transpiler: Patch(nameof(EggStackTranspiler)));
            eggStacksSupported = true;
        }
        catch (Exception error)
        {
            eggStacksSupported = false;
            Plugin.Log.LogWarning($"Natural egg progression disabled: safe egg stacking could not be verified. {error.Message}");
        }
    }

    /// <summary>
    /// Replaces the single comparison in each method. AutoStackItems gets GroundStackMismatch, the
    /// slot AddItem gets SameItemAndOrigin, and the other AddItem overloads get
    /// FindCompatibleStack. Any unexpected shape throws, which InstallEggStackRules catches.
    /// </summary>
    private static IEnumerable<CodeInstruction> EggStackTranspiler(
        IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
    {
        var instructions = source.ToList();
        bool ground = __originalMethod.Equals(AutoStackMethod),
            slots = __originalMethod.Equals(SlotAdd);
        MethodInfo original = ground ? NameMismatchMethod : slots ? SameTypeMethod : FindStackMethod;
        bool Calls(CodeInstruction i) => i.Calls(original);
        if (instructions.Count(Calls) != 1)
            throw new InvalidOperationException($"Unexpected stack comparison in {__originalMethod}");
        var index = instructions.FindIndex(Calls);
        // The local loaded 8 instructions before the call is taken to be the other ItemDrop and is
        // loaded again as an argument.
        if (ground && (index < 8 || !instructions[index - 8].IsLdloc()))
            throw new InvalidOperationException("Unexpected ground item stack comparison.");
        var helper = ground ? nameof(GroundStackMismatch) : slots
            ? nameof(SameItemAndOrigin) : nameof(FindCompatibleStack);
        var call = instructions[index];
        // SameItemAndOrigin takes the same two stack values as IsSameType. The other helpers need
        // the incoming item appended: arg 0 for ground stacking, or arg 1 for the AddItem
        // overloads, which is the item being added.
        if (!slots)
        {
            var incoming = new CodeInstruction(ground ? OpCodes.Ldarg_0 : OpCodes.Ldarg_1);
            // Labels move to the first inserted instruction, so branches that targeted the call
            // still run the added loads.
            call.MoveLabelsTo(incoming);
            instructions.Insert(index, incoming);
            if (ground)
            {
                var existing = instructions[index - 8];
                instructions.Insert(index + 1, new CodeInstruction(existing.opcode, existing.operand));
            }
        }
        call.opcode = OpCodes.Call;
        call.operand = AccessTools.DeclaredMethod(typeof(NaturalBreeding), helper);
        // If exactly one ZNetView.Destroy call exists, the view already on the stack plus this
        // ItemDrop go to FinishGroundStack instead. Zero or several calls are left unchanged.
        if (ground)
        {
            var destroy = AccessTools.DeclaredMethod(typeof(ZNetView), nameof(ZNetView.Destroy), Type.EmptyTypes);
            var destroyIndex = instructions.FindIndex(i => i.Calls(destroy));
            if (destroyIndex >= 0 && instructions.Count(i => i.Calls(destroy)) == 1)
            {
                var merged = instructions[destroyIndex];
                var view = new CodeInstruction(OpCodes.Ldarg_0);
                merged.MoveLabelsTo(view);
                instructions.Insert(destroyIndex, view);
                merged.opcode = OpCodes.Call;
                merged.operand = AccessTools.DeclaredMethod(typeof(TamingExperience), nameof(TamingExperience.FinishGroundStack));
            }
        }
        return instructions;
    }

    /// <summary>
    /// Two items without an origin match, and an origin item never matches a plain one. Two origin
    /// items need equal owners, where a missing owner equals only another missing owner: "5"
    /// against a missing owner fails.
    /// </summary>
    private static bool CompatibleOrigin(ItemDrop.ItemData left, ItemDrop.ItemData right)
    {
        var leftData = left.m_customData;
        var rightData = right.m_customData;
        // Missing dictionaries count as items without an egg origin.
        var leftKey = leftData?.ContainsKey(EggOriginKey) ?? false;
        var rightKey = rightData?.ContainsKey(EggOriginKey) ?? false;
        if (!leftKey || !rightKey) return leftKey == rightKey;
        leftData.TryGetValue(EggOwnerKey, out var leftOwner);
        rightData.TryGetValue(EggOwnerKey, out var rightOwner);
        return leftOwner == rightOwner;
    }

    private static bool SameItemAndOrigin(ItemDrop.ItemData existing, ItemDrop.ItemData incoming) =>
        existing.IsSameType(incoming) && CompatibleOrigin(existing, incoming);

    /// <summary>
    /// CompatibleOrigin is symmetric, so the order of the two items does not change the result.
    /// </summary>
    private static bool GroundStackMismatch(string existingName, string incomingName,
        ItemDrop existing, ItemDrop incoming) =>
        existingName != incomingName || !CompatibleOrigin(existing.m_itemData, incoming.m_itemData);

    private static ItemDrop.ItemData FindCompatibleStack(Inventory inventory, string name,
        int quality, float worldLevel, ItemDrop.ItemData incoming)
    {
        var candidate = findStack(inventory, name, quality, worldLevel);
        // The original choice is kept when it is null or compatible; otherwise the scan below
        // looks for a better one.
        if (candidate == null || CompatibleOrigin(candidate, incoming)) return candidate;
        // Fall back to the first free stack whose egg origin matches.
        foreach (var item in inventory.GetAllItems())
        {
            // A candidate needs the same name, quality and exact world level, room in its stack,
            // and a compatible origin.
            if (item.m_shared.m_name != name || item.m_quality != quality ||
                item.m_worldLevel != worldLevel || item.m_stack >= item.m_shared.m_maxStackSize ||
                !CompatibleOrigin(item, incoming)) continue;
            return item;
        }
        return null;
    }

    // Records the birth owner and feeder once every ready father nearby is a
    // natural parent; owners or feeders that differ between fathers are cleared.
    private static void PregnancyPostfix(Procreation __instance)
    {
        // Skips MakePregnant calls made outside a patched Procreate on this same instance.
        if (procreating != __instance || !Plugin.Active || !TamedProgression.CanTrackOffspring) return;
        var view = GameAccess.View(__instance);
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        var character = __instance.GetComponent<Character>();
        if (!TamedProgression.TryNaturalParent(character, out var mother)) return;
        var pregnancy = mother.GetLong(ZDOVars.s_pregnant);
        // Skips when not pregnant or when this pregnancy value was already recorded.
        if (pregnancy == 0 || pregnancy == mother.GetLong(PregnancyKey)) return;
        var father = __instance.m_seperatePartner ? __instance.m_seperatePartner : ParentPrefab(__instance);
        if (!father) return;
        var prefab = father.name.GetStableHashCode();
        var range = __instance.m_partnerCheckRange;
        var position = character.transform.position;
        var owner = mother.GetLong(CompanionState.OwnerKey);
        var feeder = TamingExperience.Feeder(mother);
        var found = false;
        foreach (var candidate in Character.GetAllCharacters())
        {
            if (!candidate || candidate == character || candidate.IsDead()
                || (candidate.transform.position - position).sqrMagnitude > range * range) continue;
            var candidateZdo = GameAccess.Data(candidate);
            if (candidateZdo == null || candidateZdo.GetPrefab() != prefab) continue;
            var candidateProcreation = candidate.GetComponent<Procreation>();
            if (!candidateProcreation || !Ready(candidateProcreation)) continue;
            // Any ready father of the same prefab that is not a natural parent aborts without
            // recording, leaving the birth untracked.
            if (!TamedProgression.TryNaturalParent(candidate, out _)) return;
            found = true;
            // For example, fathers owned by different players reduce the owner to 0.
            if (candidateZdo.GetLong(CompanionState.OwnerKey) != owner) owner = 0;
            if (TamingExperience.Feeder(candidateZdo) != feeder) feeder = 0;
        }
        if (!found) return;
        mother.Set(BirthOwnerKey, owner);
        mother.Set(BreederKey, feeder);
        // BirthPrefix later requires PregnancyKey to equal the live pregnancy value before it
        // tracks the birth.
        mother.Set(PregnancyKey, pregnancy);
    }

    private static void BirthPrefix(Component __instance, out (Reproduction Current, Procreation Procreating) __state)
    {
        // The outer values are saved for BirthFinalizer and then cleared, so a nested birth never
        // reuses the outer Reproduction.
        __state = (current, procreating);
        current = null;
        procreating = null;
        if (!Plugin.Active || !TamedProgression.CanTrackOffspring) return;
        var view = GameAccess.View(__instance);
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        Reproduction reproduction;
        if (__instance is Procreation mother)
        {
            procreating = mother;
            var pregnancy = zdo.GetLong(ZDOVars.s_pregnant);
            if (pregnancy == 0 || zdo.GetLong(PregnancyKey) != pregnancy ||
                !TamedProgression.TryNaturalParent(__instance.GetComponent<Character>(), out _)) return;
            // Uses the owner and feeder that PregnancyPostfix stored.
            reproduction = new() { Owner = zdo.GetLong(BirthOwnerKey), Feeder = zdo.GetLong(BreederKey) };
        }
        else if (__instance is Growup)
        {
            var child = __instance.GetComponent<Character>();
            if (!TamedProgression.TryNaturalParent(child, out _)) return;
            // Health fraction and loyalty are captured before GrowUpdate replaces the creature.
            reproduction = new()
            {
                Owner = zdo.GetLong(CompanionState.OwnerKey), Growth = true,
                Fraction = TamedStatRules.HealthFraction(child.GetHealth(), child.GetMaxHealth()),
                Loyalty = Loyalty.GrowthSnapshot(zdo)
            };
        }
        else
        {
            var item = __instance.GetComponent<ItemDrop>();
            var data = item ? item.m_itemData?.m_customData : null;
            if (!eggStacksSupported || data == null || !data.ContainsKey(EggOriginKey)) return;
            reproduction = new();
            // A missing or unparsable owner leaves Owner at 0.
            if (data.TryGetValue(EggOwnerKey, out var owner))
                long.TryParse(owner, NumberStyles.Integer, CultureInfo.InvariantCulture, out reproduction.Owner);
        }
        reproduction.Parent = __instance;
        reproduction.Source = zdo;
        current = reproduction;
    }

    private static IEnumerable<CodeInstruction> BirthTranspiler(
        IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
    {
        // Matches any Instantiate on UnityEngine.Object that returns GameObject, generic or not.
        bool Spawn(CodeInstruction i) => i.operand is MethodInfo method &&
            method.DeclaringType == typeof(UnityEngine.Object) &&
            method.Name == nameof(UnityEngine.Object.Instantiate) &&
            method.ReturnType == typeof(GameObject);
        var instructions = source.ToList();
        // Unless there is exactly one spawn, the method stays unpatched and births there go
        // untracked.
        if (instructions.Count(Spawn) != 1)
        {
            Plugin.Log.LogWarning($"Natural offspring hook skipped for {__originalMethod.DeclaringType.Name}: spawn shape changed.");
            return instructions;
        }
        // Pass the spawned object and the patched component through OnSpawn.
        var after = instructions.FindIndex(Spawn) + 1;
        // OnSpawn returns the child, so the stack after the call is as it was before.
        instructions.InsertRange(after, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(
                typeof(NaturalBreeding), nameof(OnSpawn)))
        });
        return instructions;
    }

    private static GameObject OnSpawn(GameObject child, Component parent)
    {
        var reproduction = current;
        // Instantiate calls from other patched components are ignored because Parent must match.
        if (reproduction == null || reproduction.Parent != parent || !child) return child;
        var tamed = child.GetComponent<Character>();
        if (tamed)
        {
            var parentState = CompanionState.Read(reproduction.Source, true);
            // The parent's stored owner name is reused when owners match; otherwise the name comes
            // from an online player lookup, and "" is used when none is found.
            var parentName = reproduction.Owner == parentState.Owner
                ? parentState.OwnerName : GameAccess.FindPlayer(reproduction.Owner)?.GetPlayerName();
            if (TamedProgression.RecordOffspring(tamed, reproduction.Owner,
                parentName ?? "", reproduction.Source))
                reproduction.Child = tamed;
        }
        else if (eggStacksSupported && child.GetComponent<ItemDrop>() is { } egg &&
            (child.GetComponent<EggGrow>() || child.GetComponent<EggHatch>()))
        {
            // Mark the egg's origin and owner, then save the item data.
            egg.m_itemData.m_customData[EggOriginKey] = "1";
            if (reproduction.Owner != 0)
                egg.m_itemData.m_customData[EggOwnerKey] = reproduction.Owner.ToString(CultureInfo.InvariantCulture);
            SaveEgg(egg);
        }
        // Called for every Procreation birth, even when Feeder is 0.
        if (parent is Procreation) TamingExperience.Breed(reproduction.Feeder, child.transform.position);
        return child;
    }

    private static void BirthPostfix(Component __instance)
    {
        var reproduction = current;
        // Egg spawns never set Child, so for them this postfix does nothing.
        if (reproduction == null || reproduction.Parent != __instance || !reproduction.Child) return;
        if (reproduction.Growth)
        {
            CompanionBond.Copy(reproduction.Source, GameAccess.Data(reproduction.Child));
            TamedProgression.FinishGrowth(reproduction.Child, reproduction.Loyalty,
                reproduction.Fraction);
            return;
        }
        // Children that hatch from eggs are set as tamed before loyalty is initialised.
        if (__instance is EggGrow or EggHatch) reproduction.Child.SetTamed(true);
        Loyalty.InitializeOffspring(reproduction.Child);
        TamedProgression.Refresh(reproduction.Child);
    }

    /// <summary>
    /// Finalizers run even when the patched method throws, so the outer thread-static state is
    /// always restored.
    /// </summary>
    private static void BirthFinalizer((Reproduction Current, Procreation Procreating) __state)
    {
        current = __state.Current;
        procreating = __state.Procreating;
    }
}
