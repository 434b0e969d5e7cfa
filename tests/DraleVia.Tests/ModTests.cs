/*
 * Checks the plug-in's hooks into other mods. Each test registers any extra prefabs and loads the
 * other mod's plugin type before World.Start. It then tames creatures or makes them followers. The
 * asserts cover both the plug-in's state and that mod's own answers. Tamed spawns a creature at an
 * x offset and tames it. Follower also hovers it and presses the quick-follow key so the plug-in
 * takes control. NextMood advances time until the creature's loyalty mood changes.
 */
using System.Linq;
using System.Reflection;
using AdventureBackpacks;
using AdventureBackpacks.Patches;
using BalrondExtraSkills;
using BepInEx.Logging;
using DraleVia.Example;
using LetMeTameYou;
using StarLevelSystem;
using StarLevelSystem.common;
using StarLevelSystem.modules.Health;
using UnityEngine;
using Xunit;
using Zephyrfit.Taming;

namespace DraleVia.Tests;

/// <summary>The hooks into other mods, each with that mod's stand-in loaded.</summary>
public sealed class ModTests : WorldTest
{
    private GameObject Tamed(string prefab, float x = 4f)
    {
        var creature = World.Spawn(prefab, new Vector3(x, 0f, 0f));
        World.Tame(creature);
        return creature;
    }

    /// <summary>A tame the player told to follow with the quick-follow key, so the plug-in manages it.</summary>
    private GameObject Follower(string prefab)
    {
        var creature = Tamed(prefab);
        World.Player.m_hovering = creature;
        // G is the quick-follow key; three frames let the follow take effect.
        Engine.Press(KeyCode.G);
        World.Step(3);
        return creature;
    }

    private static ZDO Data(GameObject creature) => creature.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Steps at most 1000 times with a 0.1 step and returns the first mood different from current,
    /// or current itself if none comes.
    /// </summary>
    private CreatureMood NextMood(ZDO data, CreatureMood current)
    {
        // The loop test reads the mood before every step, so a change is caught on the first step
        // after it happens.
        for (var i = 0; i < 1000 && CompanionMood.Current(data) == current; i++) World.Step(1, 0.1f);
        return CompanionMood.Current(data);
    }

    [Fact]
    public void LetMeTameYouAnimalKeepsItsDistanceAndMoodsAndWandersOffInsteadOfTurningHostile()
    {
        // Builds a deer prefab, swaps its AI for the LetMeTameYou animal AI and registers it
        // before that mod's plugin loads.
        var deer = World.Creature("Deer", 40f, Character.Faction.AnimalsVeg, 0f);
        // DestroyImmediate removes the original MonsterAI at once, so later lookups of MonsterAI
        // find the added LMTY_AnimalAI.
        Object.DestroyImmediate(deer.GetComponent<MonsterAI>());
        deer.AddComponent<LMTY_AnimalAI>();
        World.Scene.m_prefabs.Add(deer);
        World.Load<LetMeTameYouPlugin>();
        // The 8 m default follow distance set here is what the distance assert checks against.
        World.Set("Follow", "DefaultDistance", "8");
        // Loyalty 1, Effectiveness 0 and the highest risk: a mood roll after 15 s of following.
        World.Set("Loyalty", "Species", "Deer:1,1,0,0,0,0,10");
        World.Set("Loyalty", "BaseMisbehaviorChance", "100");
        World.Set("Loyalty", "BehaviorCheckSeconds", "15");
        World.Start();
        // With this seed the rolls are Distracted, then a hostile mood.
        Random.InitState(31);
        var animal = Follower("Deer");
        var data = Data(animal);
        // Moving the player 30 m away sets the deer walking, so its following gap can be measured.
        World.Player.transform.position = new Vector3(30f, 0f, 0f);

        Assert.Equal(CreatureMood.Distracted, NextMood(data, CreatureMood.Normal));
        // It follows at its 8 m; the game's own follow closes to 3 m.
        Assert.InRange(Vector3.Distance(animal.transform.position, World.Player.transform.position), 7.5f, 8.5f);
        var spot = animal.transform.position;
        // Distracted ends by returning to Normal, after the deer has moved more than 1 m from
        // where it was.
        Assert.Equal(CreatureMood.Normal, NextMood(data, CreatureMood.Distracted));
        Assert.True(Vector3.Distance(spot, animal.transform.position) > 1f);
        Assert.Equal(CreatureMood.Independent, NextMood(data, CreatureMood.Normal));
        // An Independent deer drops its follow target instead of attacking.
        Assert.Null(animal.GetComponent<MonsterAI>().GetFollowTarget());
    }

    [Fact]
    public void ZephyrfitLeavesManagedCompanionsAloneAndScalesHealthWithoutCompounding()
    {
        // Both creatures come from one cloned wolf prefab: one is only tamed, and the other is
        // made a follower the plug-in manages.
        World.Scene.m_prefabs.Add(Engine.ClonePrefab(World.Scene.GetPrefab("Wolf"), "Bjorn"));
        World.Load<TamingPlugin>();
        World.Start();
        var tame = Tamed("Bjorn", -4f);
        var bear = Follower("Bjorn");
        // Zephyrfit's own answers for a saddled tamed bear of 80 health.
        bool[] Answers(GameObject creature)
        {
            Data(creature).Set(ZDOVars.s_haveSaddle, true);
            var body = creature.GetComponent<Character>();
            // The other mod answers two defense rules and whether mount guard orders are ready;
            // the saddle is set first so those rules can apply.
            return [BearDefense.Applies(body), SmallTameDefense.Applies(body), MountGuardOrders.Ready(creature.GetComponent<MonsterAI>(), out _)];
        }

        Assert.Equal([true, true, true], Answers(tame));
        // The plain tame gets true from all three checks, and the managed follower gets false from
        // all three.
        Assert.Equal([false, false, false], Answers(bear));
        // KeepFollowerCollision is on: the contact never lets the master through and is restored.
        Assert.Null(bear.GetComponent<FollowerContact>().master);
        Assert.False(bear.GetComponent<CapsuleCollider>().isTrigger);
        // Zephyrfit's factor scales the native 80, the tamed bonus comes on top, and its refreshes
        // change neither.
        var body = bear.GetComponent<Character>();
        var maximum = body.GetMaxHealth();
        SexStats.Refresh(body);
        SexStats.Refresh(body);
        Assert.Equal(maximum, body.GetMaxHealth());
        // NativeMaximum is the base before the tamed bonus: 80 times the other mod's health
        // factor.
        Assert.Equal(80f * SexStats.HealthFactor(body), TamedProgression.NativeMaximum(body));
        Assert.True(maximum > TamedProgression.NativeMaximum(body));
    }

    [Theory]
    [InlineData(true, "Dordetor HP bonuses paused for this Zephyrfit build until its health calculation can be verified.")]
    [InlineData(false, "Tamed progression health disabled for this StarLevelSystem build. Its health calculation stays in control.")]
    public void AnotherHealthModVersionLeavesTamedHealthToThatMod(bool zephyrfit, string warning)
    {
        // With these versions the plug-in leaves health to the other mod and logs the matching
        // warning.
        if (zephyrfit) World.Load<TamingPlugin>("0.1.66");
        else World.Load<StarLevelSystemPlugin>("1.33.0");
        World.Start();
        var wolf = Tamed("Wolf").GetComponent<Character>();

        Assert.Contains(Log, line => line.Level == LogLevel.Warning && line.Text == warning);
        // With Zephyrfit loaded only its factor applies; with StarLevelSystem the wolf keeps its
        // plain 80.
        Assert.Equal(zephyrfit ? 80f * SexStats.HealthFactor(wolf) : 80f, wolf.GetMaxHealth());
    }

    [Fact]
    public void AdventureBackpacksKeyLeavesTheBackpackShutOverAnInspectableTame()
    {
        // Its key is I by default, which is also the Inspect key.
        World.Load<AdventureBackpacksPlugin>();
        World.Start();
        // The inventory UI has to exist so the backpack patch can record who opened it.
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        World.Player.m_hovering = Tamed("Wolf");
        Engine.Press(KeyCode.I);
        World.Step();

        Assert.True(CompanionMenu.IsOpen);
        Assert.Null(InventoryGuiPatches.OpenedBy);
        World.Player.m_hovering = null;
        Engine.Press(KeyCode.I);
        World.Step();
        Assert.Same(World.Player, InventoryGuiPatches.OpenedBy);
    }

    [Fact]
    public void StarLevelSystemKeepsTamedHealthAndHatchesThroughTheBreedingHook()
    {
        // The egg hatches a chick, and the hen lays that egg with chance 1 and duration 0, so
        // breeding needs no waiting.
        var chick = World.Creature("Chick", 10f, Character.Faction.AnimalsVeg, 1f);
        var egg = World.Item("HenEgg", "$item_egg");
        egg.AddComponent<EggHatch>().m_spawnPrefab = chick;
        var hen = World.Creature("Hen", 20f, Character.Faction.AnimalsVeg, 1f);
        var breeding = hen.AddComponent<Procreation>();
        (breeding.m_offspring, breeding.m_pregnancyChance, breeding.m_pregnancyDuration) = (egg, 1f, 0f);
        World.Scene.m_prefabs.AddRange([chick, egg, hen]);
        World.Load<StarLevelSystemPlugin>();
        World.Start();
        var wolf = World.Spawn("Wolf", new Vector3(4f, 0f, 0f)).GetComponent<Character>();
        // Its star health: 80 × (1 + 2 × 0.5).
        wolf.SetLevel(3);
        World.Tame(wolf.gameObject);
        var maximum = wolf.GetMaxHealth();
        // Running the other mod's health modifications again must leave the boosted maximum
        // unchanged.
        HealthModifications.ApplyHealthModifications(wolf, DataObjects.Entry(wolf));

        Assert.True(TamedProgression.HealthSupported);
        Assert.Equal(maximum, wolf.GetMaxHealth());
        Assert.Equal(160f, TamedProgression.NativeMaximum(wolf));
        Assert.True(maximum > 160f);
        wolf.SetLevel(2);
        // Level 2 gives 80 × (1 + 1 × 0.5) = 120, so the native base follows the level.
        Assert.Equal(120f, TamedProgression.NativeMaximum(wolf));
        // After the level drops, current health equals the new maximum.
        Assert.Equal(wolf.GetMaxHealth(), wolf.GetHealth());

        // Two fed tamed hens: the mother lays an egg, which hatches beside the player.
        var hens = new[] { Tamed("Hen", -3f), Tamed("Hen", -4f) };
        World.Step();
        // Feeding each hen through OnConsumedItem with no item makes both fed, which breeding
        // needs.
        foreach (var tame in hens) tame.GetComponent<Tameable>().OnConsumedItem(null);
        var mother = hens[0].GetComponent<Procreation>();
        mother.Procreate();
        mother.Procreate();
        World.Step();
        // The single hatched chick must come out tamed.
        Assert.True(Character.GetAllCharacters().Single(c => c.name == "Chick(Clone)").IsTamed());
    }

    [Fact]
    public void BalrondTamingFeedsTamedStatsAndLeadership()
    {
        World.Load<Jotunn.Main>();
        World.Load<BalrondExtraSkillsPlugin>();
        // Each whole Taming level counts 2 toward Leadership experience.
        World.Set("Leadership", "XpPerTamingLevel", "2");
        World.Start();
        // Taming a creature nearby gives 3 Taming experience: Taming 2.
        Tamed("Wolf");
        // 150 frames give the taming reward time to reach the player's skills.
        World.Step(150);

        Assert.True(TamingExperience.TrySkills(World.LocalPlayerId, out var sample));
        Assert.Equal((TamingExperience.BalrondProvider, 2f), (sample.Provider, sample.Taming));
        // The private static field standalone is read by reflection and stays SkillType.None while
        // the Balrond skill provides Taming.
        Assert.Equal(Skills.SkillType.None, typeof(TamingExperience).GetField("standalone", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        // Two whole levels at 2 each give Leadership 4 experience: level 2 (6 for 3 experience points would give 3).
        Assert.Equal(2, Leadership.Level(World.Player));
    }
}
