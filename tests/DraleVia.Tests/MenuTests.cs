/*
 * Drives the companion menu end to end in a simulated world and checks what each key press or
 * click leaves behind. Each test spawns a tamed wolf under the player's crosshair, then presses
 * keys or clicks drawn buttons. It then checks the drawn lines, the status text and the state
 * stored in the wolf's network data. Tests that change settings call World.Set before Begin,
 * because Begin starts the world. Press and Click step frames after each action so the host's
 * pacing accepts the next command. Deliver feeds packets to the plug-in as if they came from
 * another peer.
 */
using DraleVia.Example;
using UnityEngine;
using Xunit;

namespace DraleVia.Tests;

public sealed class MenuTests : WorldTest
{
    /// <summary>
    /// Set only by Begin, so State and every wolf lookup need Begin to have run first.
    /// </summary>
    private Tameable wolf;

    /// <summary>Starts the plug-in with a tamed wolf 4 m away under the player's crosshair.</summary>
    private void Begin()
    {
        World.Load<Jotunn.Main>();
        World.Start();
        // The wolf sits 4 m along x, near enough for the window to open; the "far" case moves it
        // to 30 m to close it.
        wolf = World.Tame(World.Spawn("Wolf", new Vector3(4f, 0f, 0f)));
        // The hovered object is the target that Inspect and the quick-follow key act on.
        World.Player.m_hovering = wolf.gameObject;
        // A few frames let the plug-in finish starting before the first key press.
        World.Step(5);
    }

    /// <summary>
    /// Re-read from the wolf's network data on each access, so each assert sees the state after the
    /// latest command.
    /// </summary>
    private CompanionState State => CompanionState.Read(GameAccess.Data(wolf));

    /// <summary>One key press or button click, then enough frames for the next command to pass the host's pacing.</summary>
    private void Press(KeyCode key) { Engine.Press(key); World.Step(10); }
    private void Click(string button) { Engine.Click(button); World.Step(10); }

    [Fact]
    public void InspectOpensTheWindowOnTheHoveredCreatureWithItsOwnership()
    {
        // Only this test turns DebugCreatures on, and it is the one that expects an "Inspect Wolf"
        // log line.
        World.Set("General", "DebugCreatures", "true");
        Begin();
        Press(KeyCode.I);

        Assert.True(CompanionMenu.IsOpen);
        // Drawn holds this frame's lines: the bold name comes second, status lines are indented
        // two spaces and buttons four.
        Assert.Contains("<b>Wolf</b>", Engine.Drawn[1]);
        Assert.Contains("  Unclaimed", Engine.Drawn);
        Assert.Contains("    [Claim]", Engine.Drawn);
        Assert.Contains("    {3}", Engine.Drawn);
        Assert.Contains(Log, line => line.Text.StartsWith("Inspect Wolf"));
    }

    [Fact]
    public void EachButtonChangesTheStoredStateAndShowsTheHostsAnswer()
    {
        Begin();
        Press(KeyCode.I);

        Click("Claim");
        // Claim stores the local player's id as Owner, and the drawn ownership line changes from
        // Unclaimed to the player's name.
        Assert.Equal((World.LocalPlayerId, "Wolf is now yours."), (State.Owner, CompanionMenu.Status));
        Assert.Contains("  Claimed by Ragnar", Engine.Drawn);
        Click("Follow");
        Assert.Equal((World.LocalPlayerId, "Wolf follows you."), (State.Controller, CompanionMenu.Status));
        Click("Guard");
        Assert.Equal((CombatMode.Guard, "Wolf is guarding its owner."), (State.Mode, CompanionMenu.Status));
        Assert.Contains("    [Guard (current)]", Engine.Drawn);
        // The typed 5.5 m is stored in whole centimetres, 5.5 × 100 = 550.
        Engine.Type("DraleVia.Distance", "5.5");
        Click("Set distance");
        Assert.Equal((550L, "Wolf: follow distance 5.5 m."), (State.DistanceCm, CompanionMenu.Status));
        // Default stores 0, which the status reports as the 3 m default, so 0 means unset rather
        // than no distance.
        Click("Default");
        Assert.Equal((0L, "Wolf: follow distance 3 m (default)."), (State.DistanceCm, CompanionMenu.Status));
        // Stay clears Controller to 0, the value for no controller.
        Click("Stay");
        Assert.Equal((0L, "Wolf stays."), (State.Controller, CompanionMenu.Status));
    }

    [Fact]
    public void QuickFollowKeyTogglesFollowAndStayWithoutTheWindow()
    {
        Begin();
        // G toggles: the first press sets the local player as controller, the second sends Stay
        // and clears it.
        Press(KeyCode.G);
        Assert.Equal((World.LocalPlayerId, "Wolf follows you."), (State.Controller, CompanionMenu.Status));
        Press(KeyCode.G);
        Assert.Equal((0L, "Wolf stays."), (State.Controller, CompanionMenu.Status));
        Assert.False(CompanionMenu.IsOpen);
    }

    [Fact]
    public void ARefusedCommandShowsTheHostsReason()
    {
        // A claim limit of 0 makes the host refuse Claim, so Owner stays 0 and the refusal is
        // drawn as a status line.
        World.Set("Limits", "MaxClaims", "0");
        Begin();
        Press(KeyCode.I);
        Click("Claim");

        Assert.Equal(0L, State.Owner);
        Assert.Contains("  Claim limit reached.", Engine.Drawn);
    }

    [Fact]
    public void OpenMenuKeyShowsTheFollowerPanelWhoseStayAllStopsFollowers()
    {
        // A limit of -1 is drawn as "unlimited" in the slot line.
        World.Set("Limits", "MaxClaims", "-1");
        Begin();
        Press(KeyCode.G);
        // With nothing hovered, F8 opens the follower panel instead of a creature window, so no
        // Claim button is drawn.
        World.Player.m_hovering = null;
        Press(KeyCode.F8);

        Assert.DoesNotContain("[Claim]", string.Join("\n", Engine.Drawn));
        // The follower count is 1 because of the earlier G press; the slot limit depends on
        // settings, hence the \d+.
        Assert.Matches(@"^  Followers 1/\d+ · Claims 0/unlimited$", Engine.Drawn[1]);
        Assert.True(CompanionMenu.ShowsSlots);
        Click("Stay all");
        Assert.Equal((0L, "1 follower(s) updated."), (State.Controller, CompanionMenu.Status));
        // F8 toggles, so a second press closes the panel.
        Press(KeyCode.F8);
        Assert.False(CompanionMenu.IsOpen);
    }

    [Fact]
    public void OpenWindowBlocksPlayerInputUntilEscapeClosesIt()
    {
        Begin();
        var controller = World.Player.GetComponent<PlayerController>();
        // Before the window opens, both the player and its controller accept input.
        Assert.True(World.Player.TakeInput() && controller.TakeInput(false));
        Press(KeyCode.I);

        Assert.False(World.Player.TakeInput() || controller.TakeInput(false));
        // An open window unlocks the cursor and shows it.
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Press(KeyCode.Escape);
        // Escape closes the companion window, and the same press must not also open the game's
        // menu.
        Assert.False(CompanionMenu.IsOpen || Menu.instance.IsVisible());
        Assert.True(World.Player.TakeInput() && controller.TakeInput(false));

        // The game's menu object, created after the plug-in's, updates after it in the same frame.
        Object.Destroy(Menu.instance);
        // With the recreated menu updating later in the frame, the same Escape press must still
        // leave the game menu hidden.
        new GameObject("_Menu").AddComponent<Menu>();
        Press(KeyCode.I);
        Press(KeyCode.Escape);
        Assert.False(CompanionMenu.IsOpen || Menu.instance.IsVisible());
    }

    [Fact]
    public void OwnerLendsTheCreatureThenTransfersItToTheBorrowerAfterConfirming()
    {
        Begin();
        // The peer has uid 5 and player id 200 and stands 2 m away; Deliver sends as uid 5, so its
        // packets count as that player's.
        World.AddPeer(5, "Bjorn", 200, new Vector3(0f, 0f, 2f));
        // Bjorn's client asks for the host's settings with its progression revisions, as a current build does.
        Deliver("KC_BoundsRequest_v12", true, 0, 0, 0);
        Press(KeyCode.I);
        Click("Claim");
        Click("Offer loan");
        Assert.True(State.Loanable);
        // A Follow request from that peer on a loanable wolf records its player, id 200, as the
        // borrower.
        Deliver("KC_Request_v12", GameAccess.Data(wolf).m_uid, (int)Command.Follow, 0);
        Assert.Equal(200L, State.Borrower);

        // Transfer first asks for confirmation; only Confirm transfer changes the owner.
        Click("Transfer to Bjorn");
        Assert.Contains("  Give Wolf to Bjorn for good?", Engine.Drawn);
        Click("Confirm transfer");
        Assert.Equal((200L, "Wolf now belongs to Bjorn."), (State.Owner, CompanionMenu.Status));
    }

    /// <summary>A call from Bjorn's peer (uid 5) with a packet of the protocol version and these values.</summary>
    private static void Deliver(string rpc, params object[] values)
    {
        // The protocol number 14 comes first, then the values in order: bools and ints as
        // themselves, and anything else unboxed as a ZDOID, which throws for any other type.
        var packet = new ZPackage();
        packet.Write(14);
        foreach (var value in values)
            if (value is bool flag) packet.Write(flag);
            else if (value is int number) packet.Write(number);
            else packet.Write((ZDOID)value);
        // Uid 5 is the peer added in the loan test.
        ZRoutedRpc.instance.Deliver(5, rpc, packet);
    }

    [Fact]
    public void MonumentViewSelectsListedCompanionsAndClearsThemAfterARecall()
    {
        Begin();
        Press(KeyCode.I);
        Click("Claim");
        Press(KeyCode.Escape);
        // Pressing E while hovering the monument opens its view, and the surtling core in the
        // inventory is what gets deposited.
        World.Player.m_hovering = World.Spawn("Dordetor_RecallMonument", new Vector3(0f, 0f, 3f));
        World.Player.GetInventory().AddItem(World.Scene.GetPrefab("SurtlingCore"), 1);
        Press(KeyCode.E);
        Click("Deposit 1");
        Assert.Equal(new[] { "  Stored Surtling Cores: 1", "  [○ Wolf · 5 m]", "  Cost: 0 Surtling Cores" }, Engine.Drawn.GetRange(2, 3));

        Click("○ Wolf · 5 m");
        // Selecting the entry fills its mark and raises the cost to 1 core for the one selected
        // companion.
        Assert.Equal(new[] { "  [● Wolf · 5 m]", "  Cost: 1 Surtling Core" }, Engine.Drawn.GetRange(3, 2));
        Click("Recall selected");
        // The recall finishes over later frames, so the test steps before reading the status.
        World.Step(50);
        Assert.Equal("Recalled 1 companion. Used 1 Surtling Core.", CompanionMenu.Status);
        // After the recall, the selection is cleared back to an empty mark.
        Assert.StartsWith("  [○ Wolf", Engine.Drawn[3]);
    }

    [Theory]
    [InlineData("far")]
    [InlineData("dead")]
    [InlineData("gone")]
    [InlineData("player dead")]
    public void WindowClosesWhenItsCreatureOrThePlayerIsLost(string loss)
    {
        Begin();
        Press(KeyCode.I);
        World.Player.m_hovering = null;
        // Each case takes away the window's target or the player: the wolf is moved to 30 m,
        // marked dead in its data or destroyed, or the player is marked dead.
        if (loss == "far") wolf.transform.position = new Vector3(30f, 0f, 0f);
        else if (loss == "dead") GameAccess.Data(wolf).Set(ZDOVars.s_dead, true);
        else if (loss == "gone") Object.Destroy(wolf.gameObject);
        else World.Player.m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        World.Step();

        Assert.False(CompanionMenu.IsOpen);
        // The window closes, but the plug-in stays active.
        Assert.True(Plugin.Active);
    }

    [Theory]
    [InlineData(true, KeyCode.I, true, true)]
    [InlineData(true, KeyCode.E, true, false)]
    [InlineData(false, KeyCode.I, true, false)]
    [InlineData(true, KeyCode.I, false, false)]
    public void SharedInspectKeyIsTakenOnlyForACreatureInspectWouldOpen(bool menu, KeyCode key, bool tamed, bool handled)
    {
        // The key is taken only with the menu on, the Inspect key pressed and a tame hovered;
        // another key, the menu off or an untamed creature leave it to others.
        World.Set("General", "Menu", menu.ToString());
        Begin();
        // An untamed wolf replaces the tame as the hovered object.
        if (!tamed) World.Player.m_hovering = World.Spawn("Wolf", new Vector3(0f, 0f, 3f));

        Assert.Equal(handled, CompanionMenu.HandlesSharedInspectKey(World.Player, key));
    }
}
