/*
 * Tests the Leadership and standalone Taming skills and the stat rules they feed into tamed
 * creatures. They cover how the skills grow and are published, the stats YAML reload, health and
 * damage bonuses, adoption of older tames, the dropper recorded on merged meat stacks, and
 * domestic offspring through birth, growing up and eggs. Each test puts its settings in with
 * World.Set before World.Start, advances the simulation with World.Step, and checks ZDO values,
 * skills, or private fields read by reflection. The helpers Tamed, Own, DropMeat, Parents and
 * Birth build on each other. Parents and Birth need a started world, because they step it and
 * spawn creatures.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace DraleVia.Tests;

public sealed class ProgressionTests : WorldTest
{
    /// <summary>
    /// The local player's id, used both as owner and as the expected value of owner keys.
    /// </summary>
    private const long Me = Example.World.LocalPlayerId;
    /// <summary>
    /// Hashed ZDO key for the domestic origin. The tests expect 1 on an adopted older tame, 2 on
    /// bred offspring, and no value (read as 0) otherwise.
    /// </summary>
    private static readonly int Origin = "DraleVia.DomesticOrigin".GetStableHashCode();

    private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    private Character Spawn(string prefab, float x) => World.Spawn(prefab, new Vector3(x, 0f, 0f)).GetComponent<Character>();

    /// <summary>
    /// Claims the creature only when owner is nonzero, so the default leaves it tamed but unowned.
    /// </summary>
    private Character Tamed(string prefab, float x, long owner = 0)
    {
        var creature = Spawn(prefab, x);
        Example.World.Tame(creature.gameObject);
        if (owner != 0) Own(creature, owner);
        return creature;
    }

    /// <summary>
    /// Reads the state, sets Owner and Controller to the same id so the creature also follows, and
    /// increments Revision before writing it back.
    /// </summary>
    private static void Own(Character creature, long owner)
    {
        var state = CompanionState.Read(Zdo(creature));
        state.Owner = state.Controller = owner;
        state.OwnerName = "Ragnar";
        state.Revision++;
        state.Write(Zdo(creature));
    }

    /// <summary>
    /// Looks up a non-public static or instance field, with target null for static ones. A
    /// misspelled name makes GetField return null, and the GetValue call then throws.
    /// </summary>
    private static T Field<T>(System.Type type, string name, object target = null) =>
        (T)type.GetField(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    /// <summary>
    /// The skill type Leadership holds after registration.
    /// </summary>
    private static Skills.SkillType LeadershipSkill => Field<Skills.SkillType>(typeof(Leadership), "skill");
    /// <summary>
    /// The skill type TamingExperience holds. StandaloneTamingNeedsJotunnAndItsSetting expects 0
    /// when it was never registered.
    /// </summary>
    private static Skills.SkillType TamingSkill => Field<Skills.SkillType>(typeof(TamingExperience), "standalone");

    /// <summary>Experience the local player has in a skill, levels included.</summary>
    private float Xp(Skills.SkillType type) =>
        Field<Dictionary<Skills.SkillType, Skills.Skill>>(typeof(Skills), "m_skillData", World.Player.GetSkills())
            .TryGetValue(type, out var s) ? s.m_level * (s.m_level + 1) / 2 + s.m_accumulator : 0f;

    /// <summary>
    /// The wolf is owned by the player and only 3 m away, so time passing near it is enough to
    /// reach level 1 and publish it.
    /// </summary>
    [Fact]
    public void LeadershipGrowsNearAFollowerAndIsPublished()
    {
        World.Load<Jotunn.Main>();
        World.Start();
        Tamed("Wolf", 3f, Me);
        World.Step(60, 0.25f);

        Assert.Equal("Leadership", SkillManager.Instance.GetSkill(LeadershipSkill).Name);
        Assert.Equal(1, Leadership.Level(World.Player));
        // The level is also published on the player's own ZDO, where other peers can read it.
        Assert.Equal(1, Zdo(World.Player).GetInt("DraleVia.Leadership", 0));
    }

    [Fact]
    public void CompanionKillsEarnLeadershipOncePerVictim()
    {
        World.Load<Jotunn.Main>();
        // Each credited kill adds exactly 2, and because Xp folds levels back in, the totals below
        // add up linearly.
        World.Set("Leadership", "XpPerCompanionKill", "2");
        World.Start();
        World.Step();
        var wolf = Tamed("Wolf", 3f, Me);
        var boar = Spawn("Boar", 4f);
        var hit = new HitData { m_damage = { m_slash = 100f } };
        // The owned wolf is the attacker, so the boar's death counts as a companion kill.
        hit.SetAttacker(wolf);
        boar.Damage(hit);
        Assert.Equal(2f, Xp(LeadershipSkill));

        // Peer 7 (player id 200) is the one that reports kills of creatures it owns.
        World.AddPeer(7, "Bjorn", 200, new Vector3(30f, 0f, 0f));
        var remote = Spawn("Boar", 5f);
        // Owned by peer 7, so this kill can only arrive through the RPC and not through local
        // damage.
        Zdo(remote).SetOwner(7);
        // The same victim and wolf are reported twice, but only the first report counts: the total
        // goes from 2 to 4, not 6.
        for (var i = 0; i < 2; i++) ZRoutedRpc.instance.Deliver(7, "KC_CompanionKill_v12", Zdo(remote).m_uid, Zdo(wolf).m_uid);
        Assert.Equal(4f, Xp(LeadershipSkill));
    }

    [Theory]
    [InlineData("true", 6, 7)]
    [InlineData("false", 5, 5)]
    public void LeadershipLevel25RaisesFollowerAndClaimLimits(string enabled, int followers, int claims)
    {
        World.Load<Jotunn.Main>();
        World.Set("Leadership", "Enabled", enabled);
        World.Start();
        World.Step();
        // 325 is the Xp helper's count for level 25: 25 × 26 / 2 with nothing accumulated.
        World.Player.RaiseSkill(LeadershipSkill, 325f);
        Assert.True(CompanionNetwork.TryRosterUsage(World.Player, out var usage));
        // Level 25 raises the limits from 5 and 5 to 6 followers and 7 claims, but only while
        // Leadership is enabled.
        Assert.Equal((followers, claims), (usage.FollowerLimit, usage.ClaimLimit));
    }

    [Fact]
    public void StandaloneTamingEarnsXpForDroppedFoodProgressAndCompletion()
    {
        World.Load<Jotunn.Main>();
        World.Start();
        var skill = SkillManager.Instance.GetSkill(TamingSkill);
        Assert.Equal("Taming", skill.Name);
        Assert.NotNull(skill.Icon);
        // Placed 2 m along z, close to where the meat dropped at the player lands.
        var boar = World.Spawn("Boar", new Vector3(0f, 0f, 2f)).GetComponent<Character>();
        // A short taming time lets taming finish within the 300 steps below.
        boar.GetComponent<Tameable>().m_tamingTime = 6f;
        World.Step();
        DropMeat(1);
        World.Step();
        // Dropping food for a creature that can be tamed earns 0.5 at once.
        Assert.Equal(0.5f, Xp(TamingSkill));
        World.Step(150);
        // Taming progress adds 0.25 more.
        Assert.Equal(0.75f, Xp(TamingSkill));
        World.Step(150);
        Assert.True(boar.IsTamed());
        // Completion brings the total to 11, so finishing a tame is worth 11 − 0.75 = 10.25.
        Assert.Equal(11f, Xp(TamingSkill));
    }

    [Theory]
    [InlineData(false, "true")]
    [InlineData(true, "false")]
    public void StandaloneTamingNeedsJotunnAndItsSetting(bool jotunn, string enabled)
    {
        if (jotunn) World.Load<Jotunn.Main>();
        World.Set("Tamed Creature Progression", "EnableStandaloneTaming", enabled);
        World.Start();
        World.Step();
        // Both missing Jotunn and a disabled setting leave the skill unregistered, with its type
        // still 0.
        Assert.Equal(0, (int)TamingSkill);
    }

    /// <summary>
    /// Takes a snapshot of the existing drops before dropping the player's last inventory item.
    /// Single throws unless exactly one new ItemDrop appears, so a drop that merged at once or
    /// spawned nothing fails the test here.
    /// </summary>
    private ItemDrop DropMeat(int amount)
    {
        var inventory = World.Player.GetInventory();
        inventory.AddItem(World.Scene.GetPrefab("RawMeat"), amount);
        var before = Engine.FindAll<ItemDrop>().ToList();
        World.Player.DropItem(inventory, inventory.GetAllItems().Last(), amount);
        return Engine.FindAll<ItemDrop>().Except(before).Single();
    }

    [Fact]
    public void HostSamplesEveryPlayersTamingAndLeadership()
    {
        World.Load<Jotunn.Main>();
        World.Start();
        World.Step();
        // The peer's ZDO carries its own published Taming level, provider and Leadership.
        var data = Zdo(World.AddPeer(7, "Bjorn", 200, new Vector3(30f, 0f, 0f)));
        data.Set("DraleVia.TamingLevel".GetStableHashCode(), 30f);
        data.Set("DraleVia.TamingProvider".GetStableHashCode(), 2);
        data.Set("DraleVia.Leadership", 12);
        var request = new ZPackage();
        request.Write(14); request.Write(false); request.Write(0); request.Write(0); request.Write(0);
        // The request from peer 7 goes to the host before sampling; its values are passed on
        // exactly as written.
        ZRoutedRpc.instance.Deliver(7, "KC_BoundsRequest_v12", request);
        // 15 is the Xp helper's count for level 5 (5 × 6 / 2), and 6 is the count for level 3 (3 ×
        // 4 / 2). Those levels, not the XP, are what is sampled.
        World.Player.RaiseSkill(TamingSkill, 15f);
        World.Player.RaiseSkill(LeadershipSkill, 6f);
        World.Step(150);
        Assert.True(TamingExperience.TrySkills(Me, out var mine));
        Assert.True(TamingExperience.TrySkills(200, out var theirs));
        Assert.Equal((2, 5f, 3f), (mine.Provider, mine.Taming, mine.Leadership));
        // The remote values come back exactly as the peer published them.
        Assert.Equal((2, 30f, 12f), (theirs.Provider, theirs.Taming, theirs.Leadership));
    }

    [Fact]
    public void HostWritesTheStatsTemplateAndReloadsItKeepingTheLastGoodRules()
    {
        // Jotunn is not loaded; the stats file does not need it.
        World.Start();
        World.Step();
        var file = Path.Combine(World.ConfigPath, "DraleVia", "TamedCreatureStats.yaml");
        // The template is written during start-up, so it exists before the first step finishes.
        var template = File.ReadAllText(file);
        Assert.Contains("ConfigVersion: 1", template);
        // Sets the domestication health bonus from 0.50 to 0.80. Replace changes every occurrence
        // of that text.
        Rewrite(file, template.Replace("HealthBonus: 0.50\n    DamageBonus", "HealthBonus: 0.80\n    DamageBonus"), 1);
        Assert.Equal(0.8f, TamedProgression.Rules.Defaults.Domestication.Health);
        // Starts from the original template, which still says 0.50, and adds an unknown field.
        // Health staying at 0.8 proves the whole file was rejected rather than partly applied.
        Rewrite(file, template.Replace("StackingMode: Additive", "Bogus: 1"), 2);
        Assert.Equal(0.8f, TamedProgression.Rules.Defaults.Domestication.Health);
        Assert.Contains(Log, l => l.Level == BepInEx.Logging.LogLevel.Warning &&
            l.Text == "TamedCreatureStats.yaml: keeping last valid settings. Unknown field Defaults.Bogus.");
    }

    /// <summary>
    /// Moves the write time forward by a different number of minutes on each call, so every rewrite
    /// looks newer than the one before. The 250 steps give the reload time to run.
    /// </summary>
    private void Rewrite(string file, string text, int minutes)
    {
        File.WriteAllText(file, text);
        File.SetLastWriteTimeUtc(file, System.DateTime.UtcNow.AddMinutes(minutes));
        World.Step(250);
    }

    [Fact]
    public void NaturalTameGetsHealthAndDamageBonusesKeepingItsHealthFraction()
    {
        // Loyalty is off so that its trust bonuses stay out of the numbers.
        World.Set("Loyalty", "Enabled", "false");
        World.Start();
        var wolf = Spawn("Wolf", 3f);
        wolf.SetLevel(2);
        // Damaged before taming so the test can check the health fraction is kept: 52.5 / 210 =
        // 0.25 after taming, as before.
        wolf.SetHealth(40f);
        Example.World.Tame(wolf.gameObject);
        Assert.Equal(210f, Zdo(wolf).GetFloat(ZDOVars.s_maxHealth));
        Assert.Equal(52.5f, wolf.GetHealth());
        var greyling = Spawn("Greyling", 4f);
        ((Humanoid)wolf).StartAttack(greyling, false);
        // The greyling's remaining health reflects the damage bonus, compared to three decimal
        // places.
        Assert.Equal(12.75f, greyling.GetHealth(), 3);
    }

    [Fact]
    public void DescribeBreaksDownTheBonusesForTheOwner()
    {
        World.Load<Jotunn.Main>();
        World.Start();
        // 1275 is the Xp helper's count for level 50 (50 × 51 / 2), and 6 is the count for level
        // 3. The text shows them as Taming 50 and Leadership 3.
        World.Player.RaiseSkill(TamingSkill, 1275f);
        World.Player.RaiseSkill(LeadershipSkill, 6f);
        var wolf = Tamed("Wolf", 3f, Me);
        var data = Zdo(wolf);
        // Loyalty 50 and a bond gain of 40 make the trust and bond lines appear.
        data.Set("DraleVia.Loyalty", 50f);
        CompanionBond.Gain(data, CompanionState.Read(data), Me, 40f, Loyalty.Now);
        World.Step(150);
        // The total adds up the four lines above it: HP 50 + 25 + 25 + 20 = 120 and attack 20 +
        // 12.5 + 12.5 + 10 = 55.
        Assert.Equal("Naturally tamed\nBase max HP 80 + 96 Dordetor\nOwner Taming 50 (Dordetor) · Leadership 3" +
            "\nDomestication  +50% HP · +20% attack\nTaming  +25% HP · +12.5% attack" +
            "\nTrust bonus  +25% HP · +12.5% attack · +5% move speed · +5% attack speed" +
            "\nBond bonus  +20% HP · +10% attack · +4% move speed · +2% attack speed\nTotal bonus  +120% HP · +55% attack",
            TamedProgression.Describe(wolf, data, Me));
    }

    [Theory]
    [InlineData(true, 120f)]
    [InlineData(false, 80f)]
    public void OlderTamesAreAdoptedOnlyWithApplyToExistingTames(bool adopt, float maximum)
    {
        World.Set("Loyalty", "Enabled", "false");
        World.Set("Tamed Creature Progression", "ApplyToExistingTames", adopt.ToString());
        World.Start();
        var wolf = Spawn("Wolf", 3f);
        // Marks the wolf as tamed directly in its ZDO, with no time left, so no taming event runs.
        // This imitates a tame from before the progression existed.
        Zdo(wolf).Set(ZDOVars.s_tamed, true);
        Zdo(wolf).Set(ZDOVars.s_tameTimeLeft, 0f);
        World.Step(20);
        // An adopted tame is raised from 80 to 120 max health and marked with origin 1; a tame
        // that is not adopted stays at 80 with no origin.
        Assert.Equal(maximum, wolf.GetMaxHealth());
        Assert.Equal(adopt ? 1 : 0, Zdo(wolf).GetInt(Origin, 0));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MergedGroundStackKeepsItsDropperOnlyWhenBothAgree(bool bothMine)
    {
        World.Start();
        DropMeat(1);
        if (bothMine) DropMeat(1);
        else World.Spawn("RawMeat", new Vector3(0f, 1f, 1f));
        World.Step();
        var stack = Assert.Single(Engine.FindAll<ItemDrop>());
        Assert.Equal(2, stack.m_itemData.m_stack);
        // The merged stack keeps the dropper only when both parts had the same one; a mixed stack
        // records 0.
        Assert.Equal(bothMine ? Me : 0L, Zdo(stack).GetLong("DraleVia.TamingFoodDropper"));
    }

    /// <summary>The mother of two tames of the local player, both fed by the player.</summary>
    private Character Parents(string prefab, bool naturalFather = true)
    {
        // Steps once first so the world is running before the parents spawn.
        World.Step();
        var mother = Tamed(prefab, 0f, Me);
        var father = naturalFather ? Tamed(prefab, 0.5f, Me) : Spawn(prefab, 0.5f);
        // A father that is not natural is flagged tamed and claimed directly, so he never gets a
        // domestic origin.
        if (!naturalFather)
        {
            father.SetTamed(true);
            Own(father, Me);
        }
        // Both parents are moved next to where the meat will land, so both of them eat.
        mother.transform.position = new Vector3(0f, 0f, 2f);
        father.transform.position = new Vector3(0.5f, 0f, 1.5f);
        DropMeat(2);
        World.Step();
        // Only the mother can become pregnant, and she is certain to.
        father.GetComponent<Procreation>().m_pregnancyChance = 0f;
        mother.GetComponent<Procreation>().m_pregnancyChance = 1f;
        return mother;
    }

    /// <summary>
    /// The first Procreate makes the mother pregnant. Moving net time forward 11 lets the second
    /// call give birth. Single throws unless exactly one new networked object appeared.
    /// </summary>
    private GameObject Birth(Character mother)
    {
        var before = Engine.FindAll<ZNetView>().ToList();
        mother.GetComponent<Procreation>().Procreate();
        ZNet.instance.m_netTime += 11;
        mother.GetComponent<Procreation>().Procreate();
        return Engine.FindAll<ZNetView>().Except(before).Single().gameObject;
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void NaturalParentsBreedDocumentedOffspring(bool applyToOffspring, bool naturalFather)
    {
        World.Load<Jotunn.Main>();
        World.Set("Tamed Creature Progression", "ApplyToOffspring", applyToOffspring.ToString());
        World.Start();
        var mother = Parents("Wolf", naturalFather);
        // Documented offspring need both the ApplyToOffspring setting and two natural parents.
        var offspring = applyToOffspring && naturalFather;
        var xp = Xp(TamingSkill);
        var cub = Birth(mother).GetComponent<Character>();
        // The cub is tamed in every case; only origin, owner, loyalty, bonuses and XP depend on
        // the condition.
        Assert.True(cub.IsTamed());
        Assert.Equal(offspring ? 2 : 0, Zdo(cub).GetInt(Origin, 0));
        Assert.Equal(offspring ? Me : 0L, Zdo(cub).GetLong(CompanionState.OwnerKey));
        Assert.Equal(offspring, Zdo(cub).GetFloat("DraleVia.Loyalty", -1f) >= 0f);
        Assert.Equal(offspring, cub.GetMaxHealth() > 20f);
        // A documented birth gives the owner exactly 2 Taming XP.
        Assert.Equal(offspring ? 2f : 0f, Xp(TamingSkill) - xp);
    }

    [Fact]
    public void GrowingUpKeepsOriginLoyaltyBondAndHealthFraction()
    {
        World.Start();
        var cub = Birth(Parents("Wolf")).GetComponent<Character>();
        var data = Zdo(cub);
        // Half health, so the test can check the fraction carries over into the grown creature.
        cub.SetHealth(cub.GetMaxHealth() / 2f);
        CompanionBond.Gain(data, CompanionState.Read(data), Me, 40f, Loyalty.Now);
        // Moves net time forward 61 so that GrowUpdate replaces the cub with an adult.
        ZNet.instance.m_netTime += 61;
        var before = Engine.FindAll<Character>().ToList();
        cub.GetComponent<Growup>().GrowUpdate();
        var wolf = Engine.FindAll<Character>().Except(before).Single();
        var grown = Zdo(wolf);
        Assert.Equal((2, Me), (grown.GetInt(Origin, 0), grown.GetLong(CompanionState.OwnerKey)));
        // Loyalty is copied exactly. The two defaults differ, so a key missing on either side
        // cannot produce a match.
        Assert.Equal(data.GetFloat("DraleVia.Loyalty", -1f), grown.GetFloat("DraleVia.Loyalty", -2f));
        Assert.Equal(40f, CompanionBond.Value(grown, Me));
        Assert.True(wolf.GetMaxHealth() > 120f);
        // Compared to four decimal places, since the grown creature's maximum health differs.
        Assert.Equal(0.5f, wolf.GetHealth() / wolf.GetMaxHealth(), 4);
    }

    /// <summary>A hen whose offspring is an egg that hatches into a chick.</summary>
    private void Hens(bool hatch)
    {
        // Hen, chick and egg are built at runtime, all tamed with raw meat.
        var meat = World.Scene.GetPrefab("RawMeat");
        var hen = Example.World.Creature("Hen", 10f, Character.Faction.AnimalsVeg, 1f, meat);
        var chick = Example.World.Creature("Chick", 5f, Character.Faction.AnimalsVeg, 1f, meat);
        var egg = Example.World.Item("Egg", "$item_egg", 20);
        // A hatching egg spawns the chick when Hatch is called; a growing egg turns into it over
        // time.
        if (hatch) egg.AddComponent<EggHatch>().m_spawnPrefab = chick;
        else egg.AddComponent<EggGrow>().m_grownPrefab = chick;
        hen.AddComponent<Procreation>().m_offspring = egg;
        // Registered in the scene and the item list so that spawning and inventory lookups can
        // find them.
        World.Scene.m_prefabs.AddRange(new[] { hen, chick, egg });
        World.Items.m_items.Add(egg);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EggsOfNaturalParentsCarryOriginAndOwnerAndHatchDocumented(bool hatch)
    {
        Hens(hatch);
        World.Start();
        var egg = Birth(Parents("Hen")).GetComponent<ItemDrop>();
        // Origin and owner travel with the egg as custom data, because an item has no creature ZDO
        // state.
        Assert.Equal(new Dictionary<string, string> { ["DraleVia.DomesticEgg"] = "1", ["DraleVia.DomesticEggOwner"] = "100" }, egg.m_itemData.m_customData);
        var before = Engine.FindAll<Character>().ToList();
        if (hatch) egg.GetComponent<EggHatch>().Hatch();
        else
        {
            // The first GrowUpdate starts the clock, and the second, 61 units later, turns the egg
            // into the chick.
            egg.GetComponent<EggGrow>().GrowUpdate();
            ZNet.instance.m_netTime += 61;
            egg.GetComponent<EggGrow>().GrowUpdate();
        }
        var chick = Engine.FindAll<Character>().Except(before).Single();
        Assert.True(chick.IsTamed());
        Assert.Equal((2, Me), (Zdo(chick).GetInt(Origin, 0), Zdo(chick).GetLong(CompanionState.OwnerKey)));
    }

    [Fact]
    public void EggsStackOnlyWithEggsOfTheSameOrigin()
    {
        Hens(false);
        World.Start();
        var egg = Birth(Parents("Hen")).GetComponent<ItemDrop>();
        // A copy that differs only in its owner string.
        var theirs = egg.m_itemData.Clone();
        theirs.m_customData["DraleVia.DomesticEggOwner"] = "200";
        var wild = World.Scene.GetPrefab("Egg").GetComponent<ItemDrop>().m_itemData;
        var inventory = new Inventory("Test", 4, 1);
        Assert.True(inventory.AddItem(egg.m_itemData.Clone()));
        Assert.True(inventory.AddItem(theirs.Clone()));
        // A wild egg is refused on the slot already holding a domestic egg, because their custom
        // data differ.
        Assert.False(inventory.AddItem(wild.Clone(), new Vector2i(0, 0)));
        Assert.False(inventory.AddItem(wild.Clone(), 1, 0, 0, true));
        Assert.True(inventory.AddItem(egg.m_itemData.Clone(), 1, 0, 0, true));
        Assert.True(inventory.AddItem(egg.m_itemData.Clone(), new Vector2i(1, 0)));
        // The player's eggs ended up in one stack of 3, and the other owner's egg stayed alone.
        Assert.Equal(new[] { 3, 1 }, inventory.GetAllItems().Select(i => i.m_stack));

        // Dropped on the same spot as the player's egg.
        var other = ItemDrop.DropItem(theirs, 1, egg.transform.position, Quaternion.identity);
        World.Step();
        // Both objects still exist after a step, so eggs from different owners do not merge on the
        // ground either.
        Assert.True(egg && other);
    }
}
