/*
 * Tests the round trips between a client and the host: requests, host decisions, applies by the
 * owning peer, and the reports sent back. Calls recorded in one world are replayed into the next.
 * Each test starts a peer with Peer and re-creates the same creatures under fixed ids through
 * Arrive, so both sides agree on identities. Sent collects a world's outgoing calls and Pass feeds
 * them to the following world. Results decodes the texts the host sent back. The field w always
 * holds the current world.
 */
using System;
using System.Linq;
using DraleVia.Example;
using UnityEngine;
using Xunit;

namespace DraleVia.Tests;

/// <summary>
/// One process is one peer, so an exchange runs as a chain of worlds: a client world records what
/// it sends, a host world gets those calls delivered from the client's peer and records its
/// answers, and the next client world gets them. The players and creatures keep their object ids
/// from world to world, as they do on every peer.
/// </summary>
public sealed class NetworkTests : WorldTest, IDisposable
{
    /// <summary>
    /// Host and Client are peer uids, and Ragnar and Hilda are player ids; Ragnar is the local
    /// player id, so on a host world it is the client peer's player.
    /// </summary>
    private const long Host = 1, Client = 2, Ragnar = World.LocalPlayerId, Hilda = 300;
    private const string Result = "KC_Result_v12", Bounds = "KC_BoundsResult_v12", Apply = "KC_Apply_v12";
    private static readonly Vector3 Near = new(3f, 0f, 0f);
    /// <summary>
    /// Starts as the base test's world and is replaced by every Peer call, which disposes the
    /// previous one.
    /// </summary>
    private World w;

    public NetworkTests() => w = World;

    void IDisposable.Dispose()
    {
        w.Dispose();
        // Both the current world and the base test's world are released.
        Dispose();
    }

    /// <summary>
    /// Ends this peer's world and starts the next one with the plug-in running: a host whose player
    /// is Hilda and whose client peer is Ragnar, or Ragnar's client whose server peer is Hilda.
    /// </summary>
    private void Peer(bool server, params string[] settings)
    {
        w.Dispose();
        w = new World(server);
        // Settings come as section, key and value triples.
        for (var i = 0; i < settings.Length; i += 3) w.Set(settings[i], settings[i + 1], settings[i + 2]);
        w.Load<Jotunn.Main>();
        if (server) w.Player.SetPlayerID(Hilda, "Hilda");
        // The other peer's player object arrives as object 1 under that peer's uid, so every world
        // sees the same player ids.
        Arrive(new ZDOID(server ? Client : Host, 1), "Player");
        w.AddPeer(server ? Client : Host, server ? "Ragnar" : "Hilda", server ? Ragnar : Hilda, Vector3.zero);
        w.Start();
        w.Step();
    }

    /// <summary>The next spawn is the copy of an object another peer created under this id.</summary>
    private static void Arrive(ZDOID id, string prefab) =>
        ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(id, Near, prefab.GetStableHashCode());

    private GameObject Spawn(string prefab, long owner, ZDOID id = default)
    {
        // With no id given, the world assigns a new one.
        if (id != ZDOID.None) Arrive(id, prefab);
        var creature = w.Spawn(prefab, Near);
        // The owner is the peer that simulates the creature, and so the one that applies changes
        // to it.
        Data(creature.transform).SetOwner(owner);
        return creature;
    }

    /// <summary>A tamed wolf 3 m away, simulated by `owner`, following `controller` if given.</summary>
    private Tameable Wolf(long owner, ZDOID id = default, long controller = 0L)
    {
        var tame = Spawn("Wolf", owner, id).GetComponent<Tameable>();
        Data(tame).Set(ZDOVars.s_tamed, true);
        // Revision 1 gives later applies a written state to be checked against.
        if (controller != 0L) new CompanionState { Controller = controller, Revision = 1 }.Write(Data(tame));
        return tame;
    }

    private static ZDO Data(Component creature) => creature.GetComponent<ZNetView>().GetZDO();
    private static ZDOID Id(Component creature) => Data(creature).m_uid;
    /// <summary>
    /// Filters the whole record of calls this world has sent, keeping send order.
    /// </summary>
    private static ZRoutedRpc.Call[] Sent(string method) => ZRoutedRpc.instance.Sent.Where(c => c.Method == method).ToArray();
    private static void Pass(ZRoutedRpc.Call call, long from = 0L) =>
        ZRoutedRpc.instance.Deliver(from != 0L ? from : call.Sender, call.Object, call.Method, call.Arguments);

    /// <summary>The texts of the command results this host sent to Ragnar's peer.</summary>
    private static string[] Results() => Sent(Result).Select(call =>
    {
        Assert.Equal(Client, call.Target);
        var packet = (ZPackage)call.Arguments[0];
        // An int comes before each result's text and is skipped.
        packet.ReadInt();
        return packet.ReadString();
    }).ToArray();

    /// <summary>The host's answer to a client's first settings request; the host world stays on.</summary>
    private ZRoutedRpc.Call HostBounds(params string[] settings)
    {
        // The client world records its first settings request, then a host world answers it; the
        // answer can be passed to a later client world.
        Peer(false);
        var request = Sent("KC_BoundsRequest_v12").Single();
        Peer(true, settings);
        Pass(request);
        return Sent(Bounds).Single();
    }

    [Fact]
    public void ClientCommandIsDecidedByTheHostAppliedByTheOwnerAndShown()
    {
        // The client's own limit would allow a second follower; the host's allows one.
        Peer(false, "Leadership", "BaseFollowerSlots", "5");
        // Both wolves start simulated by the client: the first is followed without a claim, the
        // second is claimed and then followed.
        var roaming = Wolf(Client);
        var resting = Wolf(Client);
        CompanionNetwork.Request(roaming, Command.Follow);
        CompanionNetwork.Request(resting, Command.Claim);
        CompanionNetwork.Request(resting, Command.Follow);
        // The calls are in send order: follow, claim, then the second follow.
        var (follow, claim, second) = (Sent("KC_Request_v12")[0], Sent("KC_Request_v12")[1], Sent("KC_Request_v12")[2]);
        Assert.Equal(Host, follow.Target);
        var (roamingId, restingId) = (Id(roaming), Id(resting));

        Peer(true);
        // On the host, the first wolf stays simulated by the client, and the claimed one is
        // simulated by the host itself.
        Wolf(Client, roamingId);
        var claimed = Wolf(Host, restingId);
        // A follow on a wolf the client simulates is decided here and sent back to the client as
        // an apply call.
        Pass(follow);
        var apply = Sent(Apply).Single();
        Assert.Equal(Client, apply.Target);
        // Ten frames pass the host's pacing before the next command.
        w.Step(10);
        Pass(claim);
        Assert.Equal(Ragnar, CompanionState.Read(Data(claimed)).Owner);
        // Sent right after the claim, the second follow is refused as too soon.
        Pass(second);
        w.Step(10);
        // After the pause it reaches the limit check, where the host's single follower slot is
        // already taken by the pending follow.
        Pass(second);
        w.Step(10);
        // Repeating the first follow while its apply is unanswered is refused as pending.
        Pass(follow);
        // Twelve seconds, 24 × 0.5, without the client's confirmation end the pending follow with
        // the timeout text.
        w.Step(24, 0.5f);
        string[] texts =
        [
            "Wolf is now yours.", "Please wait between commands.", "Follower limit reached. Free a slot first.",
            "A command is already pending for this creature.", "No confirmation from creature owner. Check state before retrying."
        ];
        Assert.Equal(texts, Results());
        var results = Sent(Result);

        Peer(false);
        var copy = Wolf(Client, roamingId);
        // The client, which simulates the wolf, applies the decision: controller set to the local
        // player, revision 1, and its AI following the player.
        Pass(apply);
        var state = CompanionState.Read(Data(copy));
        Assert.Equal((Ragnar, 1L), (state.Controller, state.Revision));
        Assert.Same(w.Player.gameObject, copy.m_monsterAI.GetFollowTarget());
        // Each result passed to the client shows as a HUD message in the same order.
        foreach (var result in results) Pass(result);
        Assert.Equal(texts, w.Hud.m_messages);
    }

    [Fact]
    public void FollowerOrderFromAClientIsAnsweredWithOneSummary()
    {
        var bounds = HostBounds();
        Peer(false);
        Pass(bounds);
        CompanionNetwork.RequestFollowerOrder(Command.Wander);
        var order = Sent("KC_FollowerOrder_v1").Single();

        Peer(true);
        // One follower is simulated by the host and one by the client; the host changes its own at
        // once, and the client's follower is never confirmed because no client world answers.
        var near = Wolf(Host, controller: Ragnar);
        Wolf(Client, controller: Ragnar);
        Pass(order);
        Assert.Equal(0L, CompanionState.Read(Data(near)).Controller);
        // After 12.5 s the host sends a single summary counting one updated and one unconfirmed
        // follower.
        w.Step(25, 0.5f);
        Assert.Equal(["Waiting for followers to confirm the order…", "1 follower(s) updated. 1 could not confirm."], Results());
    }

    [Fact]
    public void ClientAsksForSettingsEveryTwoSecondsAndThenUsesTheHosts()
    {
        Peer(false);
        // Opening the panel starts the settings requests; the frames that follow decide when the
        // second request goes out.
        Engine.Press(KeyCode.F8);
        w.Step(90);
        Assert.Single(Sent("KC_BoundsRequest_v12"));
        w.Step(15);
        var request = Sent("KC_BoundsRequest_v12")[1];

        Peer(true, "Limits", "CommandRange", "33", "Limits", "MaxClaims", "7", "Follow", "MinDistance", "1.5",
            "Follow", "MaxDistance", "12", "Follow", "DefaultDistance", "4", "General", "Summons", "false",
            "General", "CombatModes", "false", "Leadership", "XpPerCompanionKill", "2.5", "Loyalty", "PetCooldownSeconds", "60",
            "Neck", "MealHealPercent", "10", "Bond", "GraceDays", "7");
        Pass(request);
        // Progression starts once every peer has asked, so the next answer carries it.
        w.Step(20);
        Pass(request);
        var reply = Sent(Bounds)[1];

        Peer(false);
        Pass(reply);
        Assert.True(CompanionNetwork.TryBounds(out var bounds));
        // Distances come in centimetres: 1.5 m is 150, 12 m is 1200 and 4 m is 400.
        Assert.Equal((150, 1200, 400, true), (bounds.Min, bounds.Max, bounds.Default, bounds.Enabled));
        Assert.Equal(33, CompanionNetwork.CommandRange);
        Assert.False(CompanionNetwork.TracksSummons);
        // The last item of the tuple is the host's XpPerCompanionKill of 2.5.
        Assert.Equal((6f, 0.5f, 2.5f), CompanionNetwork.LeadershipTraining);
        Assert.Equal(60, CompanionNetwork.LoyaltyRules.PetSeconds);
        Assert.Equal((10f, 50f), CompanionNetwork.NeckHealing);
        Assert.True(CompanionNetwork.TryRosterUsage(w.Player, out var roster));
        Assert.Equal(7, roster.ClaimLimit);
        // CombatModes false removes follower combat orders on the client.
        Assert.False(CompanionNetwork.CanOrderFollowerCombat);
        Assert.True(CompanionNetwork.CanAutoFillFollowers);
        Assert.True(TamedProgression.Enabled);
        // The host's 7 grace days come across unchanged.
        Assert.Equal(7f, TamedProgression.BondDecay.Grace);
        // After the reply, the client also knows the host player's Taming skills.
        Assert.True(TamingExperience.TrySkills(Hilda, out _));
    }

    [Fact]
    public void CompanionKillIsCreditedToItsHandlerOncePerVictim()
    {
        Peer(false);
        // One wolf is handled by the local player and one by the Hilda id; both are simulated by
        // the client.
        Tameable[] wolves = [Wolf(Client, controller: Ragnar), Wolf(Client, controller: Hilda)];
        GameObject[] boars = [Spawn("Boar", Client), Spawn("Boar", Client)];
        var ids = wolves.Select(Id).Concat(boars.Select(b => Id(b.transform))).ToArray();
        for (var i = 0; i < 2; i++)
            boars[i].GetComponent<Character>().Damage(new HitData { m_attacker = ids[i], m_damage = { m_slash = 100f } });
        var reports = Sent("KC_CompanionKill_v12");
        Assert.Equal(2, reports.Length);

        Peer(true);
        Wolf(Client, ids[0], Ragnar);
        Wolf(Client, ids[1], Hilda);
        Spawn("Boar", Client, ids[2]);
        Spawn("Boar", Client, ids[3]);
        Pass(reports[0]);
        // The first report arrives twice, but its victim is credited only once.
        Pass(reports[0]);
        Pass(reports[1]);
        // The kill by the Hilda wolf credits the host's own player directly, so the only
        // experience call goes to the client's player, with 1.
        var credit = Sent("KC_CompanionKillXp_v12").Single();
        Assert.Equal((Client, Ragnar, 1f), (credit.Target, credit.Arguments[0], credit.Arguments[1]));
        Assert.Equal(1, Leadership.Level(w.Player));

        Peer(false);
        Pass(credit);
        // The credit passed to the client gives its player Leadership level 1.
        Assert.Equal(1, Leadership.Level(w.Player));
    }

    [Fact]
    public void PetIsAppliedByTheCreaturesOwnerAndNoticedByThePettingPlayer()
    {
        var bounds = HostBounds();
        var wolf = Wolf(Client);
        var id = Id(wolf);
        // The host pets a wolf the client simulates, so the pet goes to that owner instead of
        // being applied here.
        Assert.True(wolf.Interact(w.Player, false, false));
        var pet = Sent("KC_LoyaltyPet_v8").Single();
        Assert.Equal((Client, id), (pet.Target, pet.Object));

        Peer(false);
        Pass(bounds);
        var copy = Wolf(Client, id);
        Pass(pet);
        // The stored loyalty lies within 0 to 100, and the -1 default shows up if it is missing.
        Assert.InRange(Data(copy).GetFloat("DraleVia.Loyalty", -1f), 0f, 100f);
        var notice = Sent("KC_LoyaltyNotice_v8").Single();
        // The owner then tells the petting player's peer, the host, with a notice.
        Assert.Equal(Host, notice.Target);

        Peer(true);
        Wolf(Client, id);
        Pass(notice);
        // The notice's first argument is the text the host shows.
        Assert.Equal(notice.Arguments[0], w.Hud.m_messages.Last());
    }

    [Fact]
    public void RequestWithAnotherProtocolNumberIsAnsweredVersionMismatch()
    {
        Peer(true);
        var older = new ZPackage();
        // 13 differs from the 14 that requests carry, so the host answers with a mismatch.
        older.Write(13);
        ZRoutedRpc.instance.Deliver(Client, "KC_Request_v12", older);
        Assert.Equal(["Version mismatch."], Results());
    }

    [Fact]
    public void SettingsFromAPeerThatIsNotTheServerAreIgnored()
    {
        var bounds = HostBounds("Limits", "CommandRange", "33");
        Peer(false);
        // Settings from peer 3, which is not the server, are dropped, and the command range stays
        // at 20.
        Pass(bounds, from: 3L);
        Assert.False(CompanionNetwork.TryBounds(out _));
        Assert.Equal(20, CompanionNetwork.CommandRange);
    }

    [Fact]
    public void ApplyWhoseRevisionNoLongerMatchesChangesNothing()
    {
        Peer(true);
        var wolf = Wolf(Client);
        var id = Id(wolf);
        // On the host, a follow on a wolf the client simulates produces an apply call.
        CompanionNetwork.Request(wolf, Command.Follow);
        var apply = Sent(Apply).Single();

        Peer(false);
        // The client's copy already has a controller and revision 1 before the apply arrives, so
        // the apply no longer matches.
        var copy = Wolf(Client, id, controller: Ragnar);
        Pass(apply);
        var state = CompanionState.Read(Data(copy));
        Assert.Equal((Ragnar, 1L), (state.Controller, state.Revision));
        // The apply leaves no follow target behind, and a log line reports that the state had
        // changed.
        Assert.Null(copy.m_monsterAI.GetFollowTarget());
        Assert.Contains(Log, line => line.Text.Contains("Creature state changed."));
    }
}
