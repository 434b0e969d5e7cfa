/*
 * Tests the Staff of Recall and the Creature Recall Monument. They cover how the content is
 * registered, staff casts that move distant followers and apply a cooldown and magic sickness, the
 * refusals, and the monument's ward-gated panel with its Surtling Core bank. Begin loads Jotunn
 * and starts the world, Equip puts the staff in the right hand, Pet places tamed wolves that
 * cannot move, Monument opens the panel, and Click presses drawn buttons. A companion owned by
 * another peer is moved through a KC_RecallMove_v1 request to that peer. The tests answer it by
 * hand with KC_RecallMoved_v1.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using W = DraleVia.Example.World;

namespace DraleVia.Tests;

public sealed class RecallTests : WorldTest
{
    /// <summary>
    /// Hashed key on the bank ZDO that holds the number of stored cores.
    /// </summary>
    private static readonly int Balance = "DraleVia.StoredCores".GetStableHashCode();
    /// <summary>
    /// The newest HUD message, or null if there is none yet.
    /// </summary>
    private string Said => World.Hud.m_messages.LastOrDefault();

    private void Begin()
    {
        World.Load<Jotunn.Main>();
        World.Start();
        World.Step(2);
    }

    private void Equip(int quality = 1)
    {
        // Placed straight into the right hand rather than going through equipping.
        var item = World.Items.GetItemPrefab(RecallContent.Staff).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_quality = quality;
        World.Player.m_rightItem = item;
    }

    /// <summary>A tamed wolf claimed by owner, following it unless told otherwise.</summary>
    private ZDO Pet(float x, float z = 0, long owner = 100, bool follow = true)
    {
        var wolf = World.Spawn("Wolf", new Vector3(x, 0, z));
        W.Tame(wolf);
        // Run and walk speeds of zero keep each wolf where it was placed, so positions can be
        // compared exactly.
        wolf.GetComponent<Character>().m_speed = wolf.GetComponent<Character>().m_runSpeed = 0;
        var data = wolf.GetComponent<ZNetView>().GetZDO();
        // Controller 0 marks a wolf that is owned but not following.
        new CompanionState { Owner = owner, Controller = follow ? owner : 0, Revision = 1 }.Write(data);
        return data;
    }

    /// <summary>
    /// The first steps let the world settle; the last ones let the cast resolve.
    /// </summary>
    private void Cast()
    {
        World.Step(40);
        World.Player.StartAttack(null, false);
        World.Step(20);
    }

    /// <summary>
    /// Null when no bank exists, and SingleOrDefault throws if there are several.
    /// </summary>
    private ZDO Bank => GameAccess.Objects.Values.SingleOrDefault(z => z.GetPrefab() == RecallContent.BankHash);
    private static string[] Drawn => Engine.Drawn.Select(line => line.Trim()).ToArray();

    /// <summary>
    /// Kept so a test can hand the ward to another creator afterwards.
    /// </summary>
    private Piece ward;

    /// <summary>A monument 3 m from the player, inside a ward the player built; its view is opened.</summary>
    private RecallMonument Monument(int cores)
    {
        World.Player.GetInventory().AddItem(World.Items.GetItemPrefab("SurtlingCore"), cores);
        (ward = World.Spawn("guard_stone", new Vector3(0, 0, -5)).GetComponent<Piece>()).SetCreator(100);
        var monument = World.Spawn(RecallContent.Monument, new Vector3(3, 0, 0)).GetComponent<RecallMonument>();
        Assert.True(monument.Interact(World.Player, false, false));
        World.Step();
        return monument;
    }

    private void Click(params string[] buttons)
    {
        foreach (var button in buttons) Engine.Click(button);
        World.Step(15);
    }

    /// <summary>
    /// Surtling Cores the player still carries.
    /// </summary>
    private int Cores => World.Player.GetInventory().CountItems(RecallContent.CoreName);

    /// <summary>
    /// Seconds of cooldown left, matched against the 9:00 text later.
    /// </summary>
    private static long Left(Player player) => RecallContent.CooldownUntil(player) - RecallContent.Now;

    [Fact]
    public void RegistrationClonesStaffMonumentBankAndSickness()
    {
        // The source staff gets pierce damage first, so the test can show the clone does not keep
        // it.
        World.Items.GetItemPrefab("StaffSkeleton").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce = 30;
        World.Set("Recall", "StaffHealthCost", "30");
        World.Set("Recall", "StaffEitrCost", "50");
        Begin();

        Assert.Contains(Log, line => line.Text == "Staff of Recall and Creature Recall Monument registered.");
        var recipe = World.Items.m_recipes.Single(r => r.name == "Recipe_" + RecallContent.Staff);
        var shared = recipe.m_item.m_itemData.m_shared;
        Assert.Equal("forge", recipe.m_craftingStation.name);
        Assert.Equal(new[] { "SurtlingCore", "ElderBark", "Iron", "Crystal", "Upgrader0Weapon" }, recipe.m_resources.Select(r => r.m_resItem.name));
        Assert.True(recipe.m_resources[^1].m_upgraderResource);
        Assert.Equal((20, Skills.SkillType.BloodMagic, 0f, 30f, 50f), (shared.m_maxQuality, shared.m_skillType, shared.m_damages.m_pierce, shared.m_attack.m_attackHealth, shared.m_attack.m_attackEitr));
        Assert.Equal("Staff of Recall", Localization.instance.Localize(shared.m_name));
        var monument = World.Items.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single();
        // The monument piece has no PrivateArea of its own; the guard stone keeps its own.
        Assert.True(monument.GetComponent<RecallMonument>() && !monument.GetComponent<PrivateArea>());
        Assert.True(World.Scene.GetPrefab("guard_stone").GetComponent<PrivateArea>());
        var bank = World.Scene.GetPrefab(RecallContent.Bank);
        // The bank is persistent and has no collider.
        Assert.True(bank.GetComponent<ZNetView>().m_persistent && !bank.GetComponent<Collider>());
        var sickness = (SE_Stats)World.Items.GetStatusEffect("Dordetor_MagicSickness".GetStableHashCode());
        Assert.Equal((180f, .1f, .1f), (sickness.m_ttl, sickness.m_healthRegenMultiplier, sickness.m_eitrRegenMultiplier));
    }

    [Fact]
    public void StaffRecallsDistantFollowersAndSetsCooldownAndSickness()
    {
        Begin();
        Equip(3);
        World.Player.RaiseSkill(Skills.SkillType.BloodMagic, 465); // level 30: costs * 0.9
        var local = Pet(40);
        var remote = Pet(0, 40);
        World.AddPeer(7, "Bjorn", 200, new Vector3(0, 0, 60));
        remote.SetOwner(7);
        // A secondary attack; health is still 100 afterwards, so it cost nothing.
        World.Player.StartAttack(null, true);
        World.Step(20);
        Assert.Equal(100f, World.Player.GetHealth());

        Cast();
        // The move request for the remote wolf goes to its owner, peer 7. Its id and ZDOID are
        // read back and answered with success.
        var move = ZRoutedRpc.instance.Sent.Single(c => c.Method == "KC_RecallMove_v1" && c.Target == 7);
        var package = (ZPackage)move.Arguments[0];
        ZRoutedRpc.instance.Deliver(7, "KC_RecallMoved_v1", package.ReadLong(), package.ReadZDOID(), true);
        World.Step(20);

        Assert.Equal("Recalled 2 companions.", Said);
        // The local wolf at 40 m ends up between 3 and 16 m from the player.
        Assert.InRange(local.GetPosition().magnitude, 3f, 16f);
        Assert.Equal((77.5f, 64f), (World.Player.GetHealth(), World.Player.GetEitr()));
        // 540 matches the 9:00 shown in the later message.
        Assert.InRange(Left(World.Player), 539, 540);
        // A new session of the same character finds the sickness in its custom data.
        var data = World.Player.m_customData;
        UnityEngine.Object.Destroy(World.Player.gameObject);
        var again = World.Spawn("Player", Vector3.zero).GetComponent<Player>();
        again.SetPlayerID(100, "Ragnar");
        again.m_customData = data;
        Player.m_localPlayer = again;
        again.m_rightItem = World.Player.m_rightItem;
        World.Step(60);
        Assert.InRange(again.GetSEMan().AddStatusEffect("Dordetor_MagicSickness".GetStableHashCode()).m_ttl, 159, 160);

        again.StartAttack(null, false);
        Assert.Matches(@"^Staff of Recall ready in (9:00|8:59)\.$", Said);
    }

    /// <summary>
    /// Clearing the player's custom data erases the client's record, yet the host still refuses and
    /// the wolf stays at 40 m.
    /// </summary>
    [Fact]
    public void HostRefusesCastDuringCooldownItRemembers()
    {
        Begin();
        Equip();
        Pet(40);
        Cast();
        Assert.Equal("Recalled 1 companion.", Said);
        World.Player.m_customData.Clear();
        var pet = Pet(0, 40);

        Cast();

        Assert.Equal("Your Staff of Recall is still on cooldown.", Said);
        Assert.Equal(new Vector3(0, 0, 40), pet.GetPosition());
    }

    [Fact]
    public void StaffNeedsClearGround()
    {
        Begin();
        Equip();
        var pet = Pet(40);
        // A 40 × 40 collider around the player blocks all nearby ground.
        World.Spawn("forge", Vector3.zero).GetComponent<BoxCollider>().size = new Vector3(40, 10, 40);

        Cast();

        Assert.Equal("Recall needs clear ground nearby.", Said);
        Assert.Equal(new Vector3(40, 0, 0), pet.GetPosition());
    }

    [Fact]
    public void StaffLeavesFollowersWithinRange()
    {
        Begin();
        Equip();
        // 15 m counts as within range, so the cast neither moves the wolf nor costs health.
        var pet = Pet(15);

        Cast();

        Assert.Equal("You have no distant followers to recall.", Said);
        Assert.Equal(new Vector3(15, 0, 0), pet.GetPosition());
        Assert.Equal(100f, World.Player.GetHealth());
    }

    [Fact]
    public void MonumentOpensInsideWardAccessAndListsOwnCompanions()
    {
        Begin();
        Pet(40);
        Pet(0, 40, owner: 200);
        var monument = Monument(0);

        Assert.Contains("Stored Surtling Cores: 0", Drawn);
        // Only the player's own wolf is listed, 40 − 3 = 37 m from the monument; player 200's wolf
        // is left out.
        Assert.Equal("[○ Wolf · 37 m · following]", Assert.Single(Drawn, line => line.StartsWith("[○")));
        // Once the ward's creator is someone else, the player loses access and the monument will
        // not open.
        ward.SetCreator(200);
        Assert.False(monument.Interact(World.Player, false, false));
    }

    [Fact]
    public void MonumentStoresDepositedCoresInItsBank()
    {
        Begin();
        Monument(7);

        Click("Deposit 1");
        Click("Deposit 5");

        // 7 carried, 1 + 5 deposited, so 6 are stored and 1 is left.
        Assert.Equal(6, Bank.GetInt(Balance));
        Assert.Equal(1, Cores);
        Assert.Equal("Stored 5 Surtling Cores.", Said);
        Assert.Contains("Stored Surtling Cores: 6", Drawn);
    }

    [Theory]
    [InlineData(3, "Choose one or five Surtling Cores.")]
    [InlineData(5, "Carry 5 Surtling Cores to charge the monument.")]
    public void MonumentRefusesOtherDeposits(int amount, string refusal)
    {
        Begin();
        var monument = Monument(1);

        // Sends the deposit directly, since the panel has no buttons for these amounts.
        RecallNetwork.DepositCore(GameAccess.Data(monument).m_uid, amount);
        World.Step(2);

        Assert.Equal(refusal, Said);
        Assert.Equal(1, Cores);
        Assert.Equal(0, Bank?.GetInt(Balance) ?? 0);
    }

    [Fact]
    public void MonumentRecallsSelectedCompanionsForCores()
    {
        Begin();
        // Wolves at 40, 43, 46, 49 and 52 m; the first two are not following but can still be
        // selected.
        var pets = Enumerable.Range(0, 5).Select(i => Pet(40 + 3 * i, 0, follow: i > 1)).ToArray();
        Monument(6);
        Click("Deposit 1");
        Click(Drawn.Where(l => l.StartsWith("[○")).Take(4).Select(l => l.Trim('[', ']')).ToArray());

        Click("Recall selected");
        // With only 1 core stored, recalling four wolves is refused for needing 2.
        Assert.Equal("The monument needs 2 Surtling Cores.", Said);
        Click("Deposit 5");
        Click("Recall selected");

        Assert.Equal("Recalled 4 companions. Used 2 Surtling Cores.", Said);
        // 1 + 5 = 6 stored, minus the 2 used, leaves 4.
        Assert.Equal(4, Bank.GetInt(Balance));
        Assert.All(pets[..4], pet => Assert.InRange((pet.GetPosition() - new Vector3(3, 0, 0)).magnitude, 3f, 16f));
        // The unselected fifth wolf stays at 40 + 3 × 4 = 52.
        Assert.Equal(new Vector3(52, 0, 0), pets[4].GetPosition());
    }

    [Fact]
    public void MonumentRecallThatMovesNobodyRefundsTheCores()
    {
        Begin();
        World.AddPeer(7, "Bjorn", 200, new Vector3(0, 0, 60));
        Pet(40).SetOwner(7);
        Monument(1);
        Click("Deposit 1");
        Click(Drawn.Single(l => l.StartsWith("[○")).Trim('[', ']'));

        Click("Recall selected");
        // The core is taken when the recall is requested, before the remote peer answers.
        Assert.Equal(0, Bank.GetInt(Balance));
        var package = (ZPackage)ZRoutedRpc.instance.Sent.Single(c => c.Method == "KC_RecallMove_v1").Arguments[0];
        ZRoutedRpc.instance.Deliver(7, "KC_RecallMoved_v1", package.ReadLong(), package.ReadZDOID(), false);
        World.Step(20);

        Assert.Equal("No companions could be recalled.", Said);
        // The peer reported failure, so nobody moved and the core is returned.
        Assert.Equal(1, Bank.GetInt(Balance));
    }

    [Fact]
    public void BankKeepsItsOwnerAndGoesWithItsMonument()
    {
        Begin();
        var monument = Monument(1);
        Click("Deposit 1");
        var bank = Bank;

        // Releases the zone at 500 m, far from both objects, and then checks the two owners.
        ZDOMan.instance.ReleaseNearbyZDOS(new Vector3(500, 0, 0), 1);
        Assert.Equal((1L, 0L), (bank.GetOwner(), GameAccess.Data(monument).GetOwner()));
        monument.GetComponent<ZNetView>().Destroy();
        World.Step(20);

        // Destroying the monument takes its bank with it.
        Assert.Null(Bank);
    }
}
