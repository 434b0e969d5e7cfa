/*
 * Exercises how the plug-in treats staff-summoned skeletons in a simulated world: summoner
 * stamping, staff spawn limits, follower slots granted by the host, unsummoning on distance or
 * logout, loyalty, combat modes, mood and follow distance. The constructor builds a skeleton
 * prefab that starts tamed and registers it with the scene, so staff casts and direct spawns can
 * both create it. Each test sets options with World.Set before World.Start, casts or spawns, then
 * advances time with World.Step. Creature state is read back from each skeleton's ZDO through
 * CompanionState.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DraleVia.Tests;

public sealed class SummonTests : WorldTest
{
    /// <summary>
    /// Local player id, compared against the owner, controller and summoner values stamped on
    /// summons.
    /// </summary>
    private const long Ragnar = Example.World.LocalPlayerId;
    private static readonly Vector3 Near = new Vector3(1f, 0f, 1f);
    private const string LimitFull = "Your staff's summon limit is full.";
    /// <summary>
    /// Prefab template shared by staff casts and direct spawns; Skeletons selects live creatures by
    /// its name.
    /// </summary>
    private readonly GameObject skeleton;

    public SummonTests()
    {
        skeleton = Example.World.Creature("Skeleton_Friendly", 40f, Character.Faction.Undead, 5f);
        var tame = skeleton.GetComponent<Tameable>();
        tame.m_startsTamed = true;
        // The distance and logout tests measure against these values: a roaming summon 40 units
        // away stays, one 60 units away is removed.
        tame.m_unsummonDistance = 50f;
        tame.m_unsummonOnOwnerLogoutSeconds = 2f;
        World.Scene.m_prefabs.Add(skeleton);
    }

    /// <summary>
    /// Matches the character's m_name against the prefab name, so greylings and other creatures are
    /// left out.
    /// </summary>
    private Tameable[] Skeletons => Engine.FindAll<Tameable>().Where(t => t.m_character.m_name == skeleton.name).ToArray();
    private static ZDO Data(Component creature) => creature.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Decodes the companion fields again on every call, so each assertion sees the ZDO's current
    /// values.
    /// </summary>
    private static CompanionState State(Component creature) => CompanionState.Read(Data(creature));
    private static GameObject Followed(Tameable tame) => tame.m_monsterAI.GetFollowTarget();

    /// <summary>Ragnar casts a staff that spawns count skeletons, capped at limit.</summary>
    private void Cast(int limit, int count = 1)
    {
        var staff = Engine.Prefab("staff_skeleton_spawn");
        var ability = staff.AddComponent<SpawnAbility>();
        // One copy of the skeleton per requested spawn, so count sets how many creatures a single
        // cast produces.
        ability.m_spawnPrefab = Enumerable.Repeat(skeleton, count).ToArray();
        ability.m_commandOnSpawn = true;
        // Staff cap that is stamped on each summon; the limit-zero test shows 0 means no cap.
        ability.m_maxSpawned = limit;
        // Only the instantiated copy is set up with the player as caster, so the prefab itself
        // never casts.
        Object.Instantiate(staff, Vector3.zero, Quaternion.identity).GetComponent<SpawnAbility>()
            .Setup(World.Player, new ItemDrop.ItemData());
    }

    /// <summary>Starts the plug-in with this many follower slots, casts, and lets the host settle the casts.</summary>
    private Tameable[] Summoned(int slots, int limit, int count)
    {
        World.Set("Leadership", "BaseFollowerSlots", slots.ToString());
        World.Start();
        Cast(limit, count);
        // Sixty short steps give the host time to settle slots before the summons are collected.
        World.Step(60, 0.05f);
        return Skeletons;
    }

    private static void Hit(Character victim, Character attacker)
    {
        var hit = new HitData { m_damage = { m_slash = 5f } };
        hit.SetAttacker(attacker);
        victim.Damage(hit);
    }

    private Character Greyling(Vector3 position)
    {
        var greyling = World.Spawn("Greyling", position).GetComponent<Character>();
        // With its AI off, the greyling never strikes first, so any damage it shows comes from the
        // summon under test.
        greyling.GetComponent<MonsterAI>().enabled = false;
        return greyling;
    }

    [Fact]
    public void StaffCastStampsTheCasterAndIsRefusedWhenTheLimitIsFull()
    {
        World.Start();
        Cast(1);
        World.Step(3);
        var data = Data(Skeletons.Single());
        // The summon carries the caster's id and the cast's limit in its ZDO.
        Assert.Equal(Ragnar, data.GetLong("DraleVia.OriginalSummoner"));
        Assert.Equal(1, data.GetInt("DraleVia.StaffCastLimit", 0));

        // A second cast at limit 1 is refused: no new skeleton, the limit-full HUD message, and no
        // SpawnAbility left behind.
        Cast(1);
        World.Step(3);
        Assert.Single(Skeletons);
        Assert.Contains(LimitFull, World.Hud.m_messages);
        Assert.Empty(Engine.FindAll<SpawnAbility>());
    }

    [Fact]
    public void StaffWithLimitZeroCastsUncapped()
    {
        World.Start();
        Cast(0);
        World.Step(3);
        Cast(0);
        World.Step(3);
        Assert.Equal(2, Skeletons.Length);
        Assert.DoesNotContain(LimitFull, World.Hud.m_messages);
    }

    [Fact]
    public void NativeCommandAwaitsASlotAndTheHostGivesOneLetsRoamOrUnsummons()
    {
        World.Set("Leadership", "BaseFollowerSlots", "1");
        World.Start();
        // One follower slot, staff limit 2, three spawns: all three first await a slot. The host
        // then lets the first follow, sets the second roaming, and removes the third because it
        // exceeds the limit of 2.
        Cast(2, 3);
        World.Step(4);
        var summons = Skeletons;
        Assert.Equal(3, summons.Length);
        Assert.All(summons, s => Assert.True(State(s).AwaitingSlot && State(s).Owner == Ragnar && !Followed(s)));

        World.Step(60, 0.05f);
        Assert.Equal(World.Player.gameObject, Followed(summons[0]));
        Assert.Equal(Ragnar, State(summons[0]).Controller);
        Assert.False(State(summons[1]).AwaitingSlot);
        Assert.Equal(0L, State(summons[1]).Controller);
        Assert.Contains("Skeleton_Friendly is roaming. Your follower slots are full.", World.Hud.m_messages);
        // A destroyed Unity object converts to false, so this asserts the third skeleton was
        // removed.
        Assert.False(summons[2]);
        Assert.Contains(LimitFull + " Your existing summons still count.", World.Hud.m_messages);
    }

    [Fact]
    public void CommandSentForAnotherPeersPlayerIsNotConverted()
    {
        World.Start();
        World.AddPeer(5, "Bjorn", 200, new Vector3(3f, 0f, 0f));
        var tame = World.Spawn(skeleton.name, Near).GetComponent<Tameable>();
        // Peer 5 sends a command that targets the local player; it runs natively, so the tame
        // follows but gets no revision or summoner stamp.
        ZRoutedRpc.instance.Deliver(5, Data(tame).m_uid, "RPC_Command", World.Player.GetZDOID(), false);
        World.Step(60, 0.05f);
        Assert.Equal(World.Player.gameObject, Followed(tame));
        Assert.Equal(0L, State(tame).Revision);
        Assert.Equal(0L, Data(tame).GetLong("DraleVia.OriginalSummoner"));
    }

    [Fact]
    public void NativeReplacementOfOlderSummonsSparesBondedOnes()
    {
        var summons = Summoned(5, 2, 2);
        Assert.All(summons, s => Assert.Equal(World.Player.gameObject, Followed(s)));

        // Asks the second summon to cull instances down to one; both survive because each is a
        // committed follower.
        summons[1].UnsummonMaxInstances(1);
        World.Step();
        Assert.Equal(2, Skeletons.Length);
    }

    [Fact]
    public void SummonFollowIsRestoredFromItsControllerAndEndsAfterTheSummonerLogsOut()
    {
        var summons = Summoned(1, 2, 2);
        // Clearing the slotted summon's follow target is undone on the next step from its stored
        // controller; the roaming one stays without a target.
        summons[0].m_monsterAI.SetFollowTarget(null);
        World.Step();
        Assert.Equal(World.Player.gameObject, Followed(summons[0]));
        Assert.False(Followed(summons[1]));

        // Destroying the player object ends its session: after 90 steps both summons remain, and
        // after 20 more both are gone.
        Object.Destroy(World.Player.gameObject);
        World.Step(90);
        Assert.Equal(2, Skeletons.Length);
        World.Step(20);
        Assert.Empty(Skeletons);
    }

    [Fact]
    public void RoamingSummonBeyondUnsummonDistanceOfItsSummonerIsUnsummoned()
    {
        var roaming = Summoned(1, 2, 2)[1];
        // Against the unsummon distance of 50, the roaming summon survives at 40 units and is
        // removed at 60.
        World.Player.transform.position = new Vector3(40f, 0f, 0f);
        World.Step(2);
        Assert.True(roaming);
        World.Player.transform.position = new Vector3(60f, 0f, 0f);
        World.Step(2);
        Assert.False(roaming);
    }

    [Fact]
    public void RogueSummonRefusesTamingAndCommands()
    {
        var tame = Summoned(5, 1, 1).Single();
        // Zero loyalty makes the summon rogue within these steps, so it drops its follow target
        // and later taming or commands leave it unfollowing.
        Data(tame).Set("DraleVia.Loyalty", 0f);
        World.Step(21, 0.5f);
        Assert.True(Loyalty.RogueSummon(Data(tame)));
        Assert.False(Followed(tame));

        Example.World.Tame(tame.gameObject);
        Assert.False(tame.m_character.IsTamed());
        tame.Command(World.Player);
        World.Step();
        Assert.False(Followed(tame));
    }

    [Theory]
    [InlineData("Aggressive", "", true)]
    [InlineData("Passive", "self", false)]
    [InlineData("Defensive", "", false)]
    [InlineData("Defensive", "self", true)]
    [InlineData("Guard", "", false)]
    [InlineData("Guard", "owner", true)]
    [InlineData("Guard", "far owner", false)]
    [InlineData("Guard", "owner by itself", false)]
    public void CombatModeChoosesWhatTheSummonAttacks(string mode, string hurt, bool attacks)
    {
        var tame = Summoned(5, 1, 1).Single();
        tame.transform.position = new Vector3(1f, 0f, 0f);
        CompanionNetwork.Request(tame, System.Enum.Parse<Command>(mode));
        var greyling = Greyling(new Vector3(3f, 0f, 0f));
        if (hurt == "self") Hit(tame.m_character, greyling);
        // In the owner-by-itself row the summon hits its own owner, which must not make Guard
        // attack the greyling.
        if (hurt.Contains("owner")) Hit(World.Player, hurt == "owner by itself" ? tame.m_character : greyling);
        // The owner moves 40 units away after being hit, so this Guard row expects no attack.
        if (hurt == "far owner") World.Player.transform.position = new Vector3(-40f, 0f, 0f);
        World.Step(60);
        Assert.Equal(attacks, greyling.GetHealth() < greyling.GetMaxHealth());
        // Only the self rows hurt the summon, so its health must stay full in every other row.
        Assert.Equal(hurt == "self", tame.m_character.GetHealth() < tame.m_character.GetMaxHealth());
    }

    [Fact]
    public void SummonAwaitingASlotNeverAttacks()
    {
        World.Start();
        Cast(1);
        World.Step(2);
        var tame = Skeletons.Single();
        // Forcing Aggressive on a summon that still awaits a slot shows the waiting state
        // overrides the mode, leaving the greyling at full health.
        Data(tame).Set(CompanionState.CombatKey, (long)CombatMode.Aggressive);
        tame.transform.position = new Vector3(2f, 0f, 0f);
        var greyling = Greyling(new Vector3(3f, 0f, 0f));
        World.Step(15);
        Assert.True(State(tame).AwaitingSlot);
        Assert.Equal(greyling.GetMaxHealth(), greyling.GetHealth());
    }

    [Fact]
    public void HostileMoodDamagesOnlyItsVictimAndNoPlayerBuiltPiece()
    {
        var wall = Engine.Prefab("wood_wall");
        wall.AddComponent<ZNetView>();
        wall.AddComponent<Piece>();
        wall.AddComponent<WearNTear>();
        World.Scene.m_prefabs.Add(wall);
        var creature = Summoned(5, 1, 1).Single().m_character;
        var greyling = Greyling(new Vector3(3f, 0f, 0f));
        // A Rebellious mood lets the summon hurt its owner and an unowned piece. Its hits on the
        // greyling and on the piece the local player created are dropped.
        CompanionMood.Start(Data(creature), creature, CreatureMood.Rebellious, null);
        var built = World.Spawn("wood_wall", Near).GetComponent<Piece>();
        built.SetCreator(Ragnar);
        var wild = World.Spawn("wood_wall", Near).GetComponent<Piece>();

        Hit(greyling, creature);
        Hit(World.Player, creature);
        foreach (var piece in new[] { built, wild })
        {
            var hit = new HitData { m_damage = { m_slash = 5f } };
            hit.SetAttacker(creature);
            piece.GetComponent<WearNTear>().Damage(hit);
        }
        Assert.Equal(greyling.GetMaxHealth(), greyling.GetHealth());
        Assert.True(World.Player.GetHealth() < World.Player.GetMaxHealth());
        // Health is read with 100 as the default, so 100 on the owned wall means no damage was
        // recorded for it.
        Assert.Equal(100f, Data(built).GetFloat(ZDOVars.s_health, 100f));
        Assert.True(Data(wild).GetFloat(ZDOVars.s_health, 100f) < 100f);
    }

    [Theory]
    [InlineData(15f, 0f, true)]
    [InlineData(8f, 0f, false)]
    [InlineData(2f, 6f, false)]
    [InlineData(5f, float.NaN, false)]
    public void FollowerKeepsItsOwnDistance(float distance, float destination, bool run)
    {
        var tame = Summoned(5, 1, 1).Single();
        CompanionNetwork.Request(tame, Command.SetDistance, 500);
        tame.transform.position = new Vector3(distance, 0f, 0f);
        World.Step();
        var ai = tame.m_monsterAI;
        // A NaN destination marks a row where the AI must not be moving at all.
        Assert.Equal(!float.IsNaN(destination), ai.m_moving);
        if (ai.m_moving) Assert.Equal(destination, ai.m_destination.x, 2);
        Assert.Equal(run, tame.m_character.m_run);
    }

    [Fact]
    public void WithoutIndividualDistanceTheGamesFollowRuns()
    {
        // With individual distance off, a summon 2 units away stays still, leaving follow spacing
        // to the game's own logic.
        World.Set("General", "IndividualFollowDistance", "false");
        var tame = Summoned(5, 1, 1).Single();
        tame.transform.position = new Vector3(2f, 0f, 0f);
        World.Step();
        Assert.False(tame.m_monsterAI.m_moving);
    }
}
