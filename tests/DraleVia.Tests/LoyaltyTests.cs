using System.Linq;
using UnityEngine;
using Xunit;

namespace DraleVia.Tests;

/// <summary>Trust, moods, bonds, neck care and follower bodies on tamed creatures.</summary>
public sealed class LoyaltyTests : WorldTest
{
    private const long Me = DraleVia.Example.World.LocalPlayerId;

    private static ZDO Data(Component c) => c.GetComponent<ZNetView>().GetZDO();
    private static float Trust(Component c) => Data(c).GetFloat("DraleVia.Loyalty", -1f);
    private string Said => World.Hud.m_messages.LastOrDefault();

    /// <summary>Starts the plug-in with the given Section/Key=Value settings on a running clock.</summary>
    private void Begin(params string[] settings)
    {
        foreach (var setting in settings)
        {
            var parts = setting.Split('/', '=');
            World.Set(parts[0], parts[1], parts[2]);
        }
        World.Start();
        World.Net.m_netTime = 10000;
        World.Step();
    }

    private Tameable Tame(string prefab = "Wolf", float x = 3f) => DraleVia.Example.World.Tame(World.Spawn(prefab, new Vector3(x, 0f, 0f)));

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

    private static void Hit(Character target, Character attacker, float damage)
    {
        var hit = new HitData();
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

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

        tame.Interact(World.Player, false, false);
        Assert.Equal(before + 0.4f, Trust(tame), 3);
        Assert.Equal("Wolf " + CompanionMood.Text(tame.GetComponent<Character>(), Data(tame)) + ".", Said);

        World.Step(60);
        tame.Interact(World.Player, false, false);
        Assert.Equal(before + 0.4f, Trust(tame), 3);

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
        float Loss(Character attacker, float damage)
        {
            var before = Trust(tame);
            Hit(wolf, attacker, damage);
            return before - Trust(tame);
        }

        Assert.Equal(0f, Loss(greyling, 0f));
        var wild = Loss(greyling, 8f);
        Assert.True(wild > 0f);
        Assert.Equal(wild + 6f, Loss(World.Player, 8f), 2);
        Assert.Equal(wild, Loss(stranger, 8f), 2);
    }

    [Fact]
    public void NeglectPastTheGracePeriodLowersTrustDownTo30()
    {
        Begin();
        var tame = Tame();
        var before = Trust(tame);

        World.Net.m_netTime += 3600;
        World.Step(1, 11f);
        Assert.Equal(before, Trust(tame));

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

        World.Step(300, 0.1f);

        Assert.True(Trust(tame) > before + 0.1f);
    }

    [Fact]
    public void AtZeroTheBondBreaksAndTheCreatureGoesWild()
    {
        Begin("Loyalty/Species=Wolf:1,1,50,50,1,1");
        var tame = Companion();
        var wolf = tame.GetComponent<Character>();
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
        tame.m_rider = World.Player;

        Hit(wolf, World.Player, 1f);
        World.Step(1, 11f);
        Assert.True(wolf.IsTamed());
        Assert.Equal(0f, Trust(tame));

        tame.m_rider = null;
        World.Step(1, 11f);
        Assert.False(wolf.IsTamed());
    }
}
