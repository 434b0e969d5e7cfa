/*
 * Exercises the loyalty features of tamed creatures end to end. Each test starts the plug-in
 * through Begin with optional settings, spawns and tames creatures in the shared World, and moves
 * time forward either with World.Step frames or by raising World.Net.m_netTime directly. It then
 * reads the outcome back from the creature's ZDO, its AI and components, or the HUD messages.
 * Trust is read from the ZDO with -1 as the default, so a missing value shows up as -1 rather than
 * 0. Where a test depends on a particular roll, it reseeds UnityEngine.Random first.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DraleVia.Tests;

/// <summary>Trust, moods, bonds, neck care and follower bodies on tamed creatures.</summary>
public sealed class LoyaltyTests : WorldTest
{
    /// <summary>
    /// The local player's id. Bonds, ownership and piece creators in these tests are keyed by it.
    /// </summary>
    private const long Me = DraleVia.Example.World.LocalPlayerId;

    private static ZDO Data(Component c) => c.GetComponent<ZNetView>().GetZDO();
    private static float Trust(Component c) => Data(c).GetFloat("DraleVia.Loyalty", -1f);
    /// <summary>
    /// The newest HUD message, or null when none has been shown. A test that may see several
    /// messages checks m_messages with Contains instead.
    /// </summary>
    private string Said => World.Hud.m_messages.LastOrDefault();

    /// <summary>Starts the plug-in with the given Section/Key=Value settings, seeded rolls and a running clock.</summary>
    private void Begin(params string[] settings)
    {
        // Seeding before Start keeps the rolls made while taming, such as the starting trust, the
        // same on every run.
        UnityEngine.Random.InitState(1);
        foreach (var setting in settings)
        {
            // Splitting on both '/' and '=' turns "Loyalty/BehaviorCheckSeconds=15" into section,
            // key and value. Only the first three parts are used, so a value containing '/' or '='
            // would be cut short.
            var parts = setting.Split('/', '=');
            World.Set(parts[0], parts[1], parts[2]);
        }
        World.Start();
        // The network clock starts at 10000 s. Tests push it forward from here to pass cooldowns,
        // mood deadlines and grace periods without running frames.
        World.Net.m_netTime = 10000;
        World.Step();
    }

    /// <summary>
    /// Spawns the prefab on the ground x metres along the x axis and tames it. By default this is a
    /// wolf at x = 3.
    /// </summary>
    private Tameable Tame(string prefab = "Wolf", float x = 3f) => DraleVia.Example.World.Tame(World.Spawn(prefab, new Vector3(x, 0f, 0f)));

    /// <summary>
    /// Ten frames after the request give the command time to be handled before the caller checks
    /// its effect.
    /// </summary>
    private void Order(Tameable tame, Command command)
    {
        CompanionNetwork.Request(tame, command);
        World.Step(10);
    }

    /// <summary>A wolf claimed by the local player and following it.</summary>
    private Tameable Companion(float x = 3f)
    {
        var tame = Tame("Wolf", x);
        Order(tame, Command.Claim);
        Order(tame, Command.Follow);
        return tame;
    }

    /// <summary>
    /// The damage is slash only and carries its attacker, so the loyalty code can tell the handler,
    /// another player and a wild creature apart.
    /// </summary>
    private static void Hit(Character target, Character attacker, float damage)
    {
        var hit = new HitData();
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    /// <summary>
    /// Writes the mood straight into the creature's ZDO, skipping the behaviour-check roll. In
    /// these tests only Scared is given a threat.
    /// </summary>
    private void Mood(Tameable tame, CreatureMood mood, Character threat = null) =>
        CompanionMood.Start(Data(tame), tame.GetComponent<Character>(), mood, threat);

    [Fact]
    public void TamingRollsTrustFromTheShippedRosterRow()
    {
        Begin();
        var tame = Tame();

        // The shipped Wolf row (40..48 trust, 60..80 effectiveness) wins over the domestic 50..66 and 85..98.
        Assert.InRange(Trust(tame), 40f, 48f);
        Assert.InRange(Data(tame).GetFloat("DraleVia.LoyaltyEffectiveness", -1f), 60f, 80f);
    }

    [Fact]
    public void PettingRaisesTrustOncePerCooldownAndAnswersWithTheMood()
    {
        Begin();
        var tame = Tame();
        var before = Trust(tame);

        // The first pet adds 0.4 trust and answers with a line describing how the wolf feels.
        tame.Interact(World.Player, false, false);
        Assert.Equal(before + 0.4f, Trust(tame), 3);
        Assert.Equal("Wolf is unsure of you.", Said);

        // Sixty frames do not move the network clock, so the pet cooldown still blocks this second
        // pet and trust stays at +0.4.
        World.Step(60);
        tame.Interact(World.Player, false, false);
        Assert.Equal(before + 0.4f, Trust(tame), 3);

        // Moving the clock 600 s past the first pet clears the cooldown, so the third pet brings
        // the total to +0.8.
        World.Net.m_netTime += 600;
        World.Step(60);
        tame.Interact(World.Player, false, false);
        Assert.Equal(before + 0.8f, Trust(tame), 3);
    }

    [Fact]
    public void EatingRaisesTrustAndContents()
    {
        Begin();
        var tame = Tame();
        var before = Trust(tame);

        // Feeding raw meat adds 0.75 trust and sets the mood text to end in "is content".
        tame.OnConsumedItem(World.Spawn("RawMeat", new Vector3(3f, 0f, 1f)).GetComponent<ItemDrop>());

        Assert.Equal(before + 0.75f, Trust(tame), 3);
        Assert.EndsWith("is content", CompanionMood.Text(tame.GetComponent<Character>(), Data(tame)));
    }

    [Fact]
    public void RealDamageLowersTrustMoreFromTheHandler()
    {
        Begin();
        var tame = Companion();
        var wolf = tame.GetComponent<Character>();
        var stranger = World.AddPeer(3, "Astrid", 200, new Vector3(0f, 0f, 3f));
        var greyling = World.Spawn("Greyling", new Vector3(6f, 0f, 0f)).GetComponent<Character>();
        // Returns the trust one hit removed, comparing the ZDO value before and after the hit.
        float Loss(Character attacker, float damage)
        {
            var before = Trust(tame);
            Hit(wolf, attacker, damage);
            return before - Trust(tame);
        }

        // A hit with zero damage costs nothing, so only real damage lowers trust.
        Assert.Equal(0f, Loss(greyling, 0f));
        var wild = Loss(greyling, 8f);
        Assert.True(wild > 0f);
        // The handler's hit costs the wild loss plus a fixed 6. A stranger's hit costs the same as
        // a wild one, so the extra applies only to the handler.
        Assert.Equal(wild + 6f, Loss(World.Player, 8f), 2);
        Assert.Equal(wild, Loss(stranger, 8f), 2);
    }

    [Fact]
    public void NeglectPastTheGracePeriodLowersTrustDownTo30()
    {
        Begin();
        var tame = Tame();
        var before = Trust(tame);

        // An hour of neglect is still inside the grace period, so one 11 s frame leaves trust
        // unchanged.
        World.Net.m_netTime += 3600;
        World.Step(1, 11f);
        Assert.Equal(before, Trust(tame));

        // A hundred more hours would drive trust much lower, but it stops at the floor of 30.
        World.Net.m_netTime += 3600 * 100;
        World.Step(1, 11f);
        Assert.Equal(30f, Trust(tame));
    }

    [Fact]
    public void FollowingItsHandlerRaisesTrust()
    {
        Begin();
        var tame = Companion();
        var before = Trust(tame);

        // 300 frames of 0.1 s, 30 s in all, spent following the handler must add more than 0.1
        // trust.
        World.Step(300, 0.1f);

        Assert.True(Trust(tame) > before + 0.1f);
    }

    [Fact]
    public void AtZeroTheBondBreaksAndTheCreatureGoesWild()
    {
        // Overrides the wolf's roster row so that it starts with so little trust that a single hit
        // from its handler takes it to zero.
        Begin("Loyalty/Species=Wolf:1,1,50,50,1,1");
        var tame = Companion();
        var wolf = tame.GetComponent<Character>();
        // Faction, saddle item and saddle flag are set first, so the asserts below can show that
        // breaking the bond resets each of them.
        wolf.m_faction = Character.Faction.Players;
        tame.m_saddleItem = World.Spawn("RawMeat", Vector3.zero).GetComponent<ItemDrop>();
        Data(tame).Set(ZDOVars.s_haveSaddle, true);

        Hit(wolf, World.Player, 1f);

        Assert.False(wolf.IsTamed());
        Assert.Equal(Character.Faction.ForestMonsters, wolf.m_faction);
        Assert.False(Data(tame).GetBool(ZDOVars.s_haveSaddle));
        Assert.Equal(0L, CompanionState.Read(Data(tame)).Owner);
        Assert.Null(tame.GetComponent<MonsterAI>().GetFollowTarget());
        Assert.Equal("Wolf broke its bond and went wild.", Said);
    }

    [Fact]
    public void ARiddenCreatureBreaksOnlyOnceItsRiderLeaves()
    {
        Begin("Loyalty/Species=Wolf:1,1,50,50,1,1");
        var tame = Companion();
        var wolf = tame.GetComponent<Character>();
        // While a rider is set, trust can reach 0 without breaking the bond. The break only
        // happens on the first frame after the rider is cleared.
        tame.m_rider = World.Player;

        Hit(wolf, World.Player, 1f);
        World.Step(1, 11f);
        Assert.True(wolf.IsTamed());
        Assert.Equal(0f, Trust(tame));

        tame.m_rider = null;
        World.Step(1, 11f);
        Assert.False(wolf.IsTamed());
    }

    [Fact]
    public void AfterBehaviorCheckSecondsAMoodStartsAndAnIndependentOneStopsFollowing()
    {
        Begin("Loyalty/Species=Wolf:5,5,0,0,1,1,10", "Loyalty/BehaviorCheckSeconds=15", "Loyalty/BaseMisbehaviorChance=100");
        var tame = Companion();
        // The roll passes (0.43 against 0.9) and draws 45, Independent at trust below 20.
        UnityEngine.Random.InitState(9);

        // 95 frames of 0.1 s make 9.5 s, which is under the 15 s check interval, so the mood must
        // still be Normal. The next 20 s pass the check.
        World.Step(95, 0.1f);
        Assert.Equal(CreatureMood.Normal, CompanionMood.Current(Data(tame)));
        World.Step(200, 0.1f);

        Assert.Equal(CreatureMood.Independent, CompanionMood.Current(Data(tame)));
        Assert.Contains("Wolf is doing its own thing.", World.Hud.m_messages);
        Assert.Null(tame.GetComponent<MonsterAI>().GetFollowTarget());
        // An Independent companion refuses the Follow order and explains why.
        Order(tame, Command.Follow);
        Assert.Equal("This companion is doing its own thing. Try again when it settles.", Said);
    }

    [Fact]
    public void MildMoodsActThroughTheAi()
    {
        Begin();
        var tame = Companion(8f);
        var ai = tame.GetComponent<MonsterAI>();

        Mood(tame, CreatureMood.Lazy);
        // One frame lets the Lazy mood take hold before the position is recorded. The wolf then
        // stays put for 25 frames even though it was ordered to follow.
        World.Step();
        var at = tame.transform.position;
        World.Step(25);
        Assert.Equal(at, tame.transform.position);

        Mood(tame, CreatureMood.Distracted);
        World.Step(25);
        // A distracted wolf heads for the destination its mood stored in the ZDO.
        Assert.Equal(CompanionMood.Destination(Data(tame), Vector3.zero), ai.m_destination);

        var greyling = World.Spawn("Greyling", tame.transform.position + new Vector3(2f, 0f, 0f)).GetComponent<Character>();
        // The greyling spawned 2 m away becomes the threat. A scared wolf flees and ends up more
        // than 2 m from it.
        Mood(tame, CreatureMood.Scared, greyling);
        World.Step(25);
        Assert.True(ai.m_fleeing);
        Assert.True(Vector3.Distance(greyling.transform.position, tame.transform.position) > 2f);
    }

    [Theory]
    [InlineData("Vicious", true)]
    [InlineData("Rebellious", false)]
    [InlineData("Angry", false)]
    public void HostileMoodsAttackTheirVictim(string mood, bool once)
    {
        Begin();
        var tame = Companion();
        Mood(tame, Enum.Parse<CreatureMood>(mood));
        var hits = 0;
        var health = World.Player.GetHealth();

        // Counts each frame, over 250 frames, in which the player's health dropped. Vicious must
        // land exactly one hit and return to Normal, while Rebellious and Angry keep hitting.
        for (var frame = 0; frame < 250; frame++, World.Step())
            if (World.Player.GetHealth() < health) { hits++; health = World.Player.GetHealth(); }

        if (once) Assert.Equal(CreatureMood.Normal, CompanionMood.Current(Data(tame)));
        Assert.True(once ? hits == 1 : hits > 1, hits + " hits");
    }

    [Theory]
    [InlineData("EnvironmentOnly", "rock", true)]
    [InlineData("EnvironmentOnly", "ore", true)]
    [InlineData("EnvironmentOnly", "wall", false)]
    [InlineData("CraftingStations", "station", true)]
    [InlineData("CraftingStations", "wall", false)]
    [InlineData("PlayerStructures", "wall", true)]
    public void DestructiveMoodStrikesTheNearestBreakablePropItMay(string targets, string kind, bool struck)
    {
        Begin("Moods/DestructiveTargets=" + targets);
        // Builds a breakable prop prefab. A rock gets Destructible and ore gets MineRock5. A wall
        // or station becomes a piece with WearNTear, and a station also carries a CraftingStation.
        var prefab = Engine.Prefab(kind);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<BoxCollider>();
        if (kind == "rock") prefab.AddComponent<Destructible>();
        else if (kind == "ore") prefab.AddComponent<MineRock5>();
        else { prefab.AddComponent<Piece>(); prefab.AddComponent<WearNTear>(); }
        if (kind == "station") prefab.AddComponent<CraftingStation>();
        World.Scene.m_prefabs.Add(prefab);
        var prop = World.Spawn(kind, new Vector3(3f, 0f, 5f));
        // Only the pieces have a Piece component, so only they record the local player as their
        // creator.
        prop.GetComponent<Piece>()?.SetCreator(Me);
        var tame = Companion();

        Mood(tame, CreatureMood.Destructive);
        World.Step(200);

        // A strike counts if the prop was destroyed outright or if its ZDO health fell below 100,
        // the value read when none has been stored.
        Assert.Equal(struck, !prop || Data(prop.transform).GetFloat(ZDOVars.s_health, 100f) < 100f);
    }

    [Fact]
    public void MoodsEndAtTheirDeadlineByPettingOrByACommand()
    {
        Begin();
        var tame = Companion();
        CreatureMood Current() => CompanionMood.Current(Data(tame));

        Mood(tame, CreatureMood.Lazy);
        // Moving the clock 26 s without running a frame is enough for Current to report Normal, so
        // the deadline is checked when the mood is read.
        World.Net.m_netTime += 26;
        Assert.Equal(CreatureMood.Normal, Current());

        Mood(tame, CreatureMood.Lazy);
        World.Step(60);
        // Reseeds before the pet so the roll that settles the mood comes out the same on every
        // run.
        UnityEngine.Random.InitState(1);
        tame.Interact(World.Player, false, false);
        Assert.Equal("Wolf settles down.", Said);
        Assert.Equal(CreatureMood.Normal, Current());

        Mood(tame, CreatureMood.Independent);
        // Reassure refuses Independent because it is not a mild mood. Passive does not end it
        // either.
        Order(tame, Command.Reassure);
        Assert.Equal("This companion has no mild mood to reassure.", Said);
        Order(tame, Command.Passive);
        Assert.Equal(CreatureMood.Independent, Current());

        // After a reseed, both Reassure and Aggressive end a Lazy mood.
        foreach (var command in new[] { Command.Reassure, Command.Aggressive })
        {
            Mood(tame, CreatureMood.Lazy);
            UnityEngine.Random.InitState(1);
            Order(tame, command);
            Assert.Equal(CreatureMood.Normal, Current());
        }
    }

    [Fact]
    public void BondGrowsWithPresencePettingFeedingAndCombatAndDecaysAway()
    {
        Begin();
        var tame = Companion();
        float Bond() => CompanionBond.Value(Data(tame), Me);
        var start = Bond();

        // Two 11 s frames spent with the handler raise the bond above its starting value.
        World.Step(2, 11f);
        var present = Bond();
        Assert.True(present > start);

        tame.Interact(World.Player, false, false);
        // Petting adds 0.75 bond. Feeding adds 0.5 more, for 1.25, and an attack the wolf starts
        // adds 0.25 more, for 1.5.
        Assert.Equal(present + 0.75f, Bond(), 3);

        var inventory = World.Player.GetInventory();
        inventory.AddItem(World.Items.GetItemPrefab("RawMeat"), 1);
        World.Player.DropItem(inventory, inventory.GetAllItems()[0], 1);
        // Single also confirms that the drop left exactly one item on the ground.
        tame.OnConsumedItem(Engine.FindAll<ItemDrop>().Single());
        Assert.Equal(present + 1.25f, Bond(), 3);

        var greyling = World.Spawn("Greyling", new Vector3(4f, 0f, 0f)).GetComponent<Character>();
        Assert.True(tame.GetComponent<Humanoid>().StartAttack(greyling, false));
        Assert.Equal(present + 1.5f, Bond(), 3);

        // A tenth of a day past the three-day grace costs half a point at five a day.
        World.Net.m_netTime += 3.1 * 1200;
        Assert.Equal(present + 1f, Bond(), 0.001f);
    }

    [Fact]
    public void BondSpeedsUpWalkingAndAttacks()
    {
        Begin();
        var tame = Companion(8f);
        var wolf = tame.GetComponent<Humanoid>();
        var animator = tame.GetComponent<Animator>();
        // Gives Me 100 bond at once, at the current loyalty time.
        CompanionBond.Gain(Data(tame), CompanionState.Read(Data(tame)), Me, 100f, Loyalty.Now);

        World.Step(20);
        // With that bond, after 20 frames the wolf walks at 10% above its base speed.
        Assert.Equal(wolf.m_speed * 1.1f, wolf.m_currentSpeed, 4);

        // Starting an attack sets the animator speed to 1.05 for a short while. Sixty frames later
        // it is back at 1.
        wolf.StartAttack(null, false);
        World.Step();
        Assert.Equal(1.05f, animator.speed, 4);
        World.Step(60);
        Assert.Equal(1f, animator.speed);
    }

    [Fact]
    public void BondSlotEvictionKeepsPartners()
    {
        Begin();
        var data = Data(Tame());
        var now = Loyalty.Now;
        // Fills every slot: player p gains 10 at time now − 100 + p. Player 1 therefore holds the
        // oldest slot (now − 99), player 2 the next (now − 98), and so on.
        for (long player = 1; player <= CompanionBond.Capacity; player++)
            CompanionBond.Gain(data, new CompanionState { Owner = player }, player, 10f, now - 100 + player);

        // Player 1 holds the oldest slot but borrows the creature now, so player 2 gives up its slot.
        CompanionBond.Gain(data, new CompanionState { Owner = 99, Borrower = 1 }, 99, 10f, now);

        Assert.Equal(10f, CompanionBond.Value(data, 1));
        Assert.Equal(0f, CompanionBond.Value(data, 2));
        Assert.Equal(10f, CompanionBond.Value(data, 99));
    }

    [Fact]
    public void TamedNecksEatFishHealPerMealAndRegeneratePerDay()
    {
        Begin();
        var tame = Tame("BMP_NeckFriendly");
        var neck = tame.GetComponent<Character>();
        Assert.Contains(tame.GetComponent<MonsterAI>().m_consumeItems, food => food.name == "FishRaw");
        Assert.Equal(300f, tame.m_fedDuration);

        neck.SetHealth(10f);
        tame.OnConsumedItem(World.Spawn("FishRaw", new Vector3(3f, 0f, 1f)).GetComponent<ItemDrop>());
        // The fish heals a quarter of max health on top of the 10 set just before.
        Assert.Equal(10f + neck.GetMaxHealth() * 0.25f, neck.GetHealth(), 3);

        World.Step(20);
        // The health reached after 20 settling frames is the base for the regeneration check that
        // follows.
        var fed = neck.GetHealth();
        tame.GetComponent<MonsterAI>().m_regenTimer = 0f;
        World.Step(1, 10f);
        // 50% a day: ten seconds of a 1200 s day.
        Assert.Equal(fed + neck.GetMaxHealth() * 0.5f * 10f / 1200f, neck.GetHealth(), 3);
    }

    [Fact]
    public void BloodMagicShortensTheNeckTotemCooldown()
    {
        Begin();
        // Raising the skill by 1275 points reaches level 50, as the first assert checks. The 600 s
        // cooldown then comes out at 450 s, a quarter shorter.
        World.Player.RaiseSkill(Skills.SkillType.BloodMagic, 1275f);
        var cooldown = ScriptableObject.CreateInstance<StatusEffect>();
        cooldown.name = "necktotem_cooldown";
        cooldown.m_ttl = 600f;

        Assert.Equal(50f, World.Player.GetSkills().GetSkillLevel(Skills.SkillType.BloodMagic));
        Assert.Equal(450f, World.Player.GetSEMan().AddStatusEffect(cooldown, true, 0, 0f, 0).m_ttl);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FollowerBodiesStaySolidOnOtherPeers(bool keep)
    {
        Begin("General/KeepFollowerCollision=" + keep.ToString().ToLowerInvariant());
        World.AddPeer(3, "Astrid", 200, new Vector3(0f, 0f, 30f));
        var riding = Tame();
        var loose = Tame("Wolf", 6f);
        // Repair leaves attached bodies alone, so only the owner filter keeps this one solid.
        riding.GetComponent<Character>().m_attached = true;
        // The loose wolf starts as a trigger so the test can see whether the plug-in makes it
        // solid again.
        loose.GetComponent<CapsuleCollider>().isTrigger = true;
        // Both wolves are handed to peer 3, Astrid, so on this peer they are another player's
        // followers.
        Data(riding).SetOwner(3);
        Data(loose).SetOwner(3);

        World.Step();

        // With KeepFollowerCollision on, both bodies stay enabled on the character layer. With it
        // off, they are disabled and moved to character_ghost, and the loose wolf stays a trigger.
        foreach (var body in new[] { riding, loose }.Select(tame => tame.GetComponent<CapsuleCollider>()))
        {
            Assert.Equal(keep, body.enabled);
            Assert.Equal(LayerMask.NameToLayer(keep ? "character" : "character_ghost"), body.gameObject.layer);
        }
        Assert.Equal(!keep, loose.GetComponent<CapsuleCollider>().isTrigger);
    }
}
