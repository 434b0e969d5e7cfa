/*
 * Keeps the menu's whole state in static fields. Update runs each frame: it closes the window when
 * the player dies, when Escape is pressed, or when the inspected creature dies or leaves command
 * range; it opens the window on the inspect or menu key and sends the quick-follow order. Draw
 * builds the background style on first use and lays out either the monument view or the creature
 * and follower panels. Buttons never change a companion directly; they send requests through
 * CompanionNetwork or RecallNetwork. The monument listing arrives later through SetMonument, which
 * accepts only the monument last opened. Every Open first calls Close, so nothing carries over
 * from a previous window.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace DraleVia;

/// <summary>
/// The player's window onto companions: the inspected creature's state and commands, the follower
/// panel with roster counts and follower orders, and the recall monument view. Drawn with Unity's
/// immediate-mode GUI from Plugin.OnGUI; its keys are read in Update.
/// </summary>
internal static class CompanionMenu
{
    private const string DistanceField = "DraleVia.Distance";
    /// <summary>
    /// open means the window is shown. onCreature means it was opened on a creature rather than on
    /// the follower panel alone. confirmTransfer means the first transfer click is waiting for
    /// confirmation.
    /// </summary>
    private static bool open, onCreature, confirmTransfer;
    private static Tameable target;
    private static string distanceText = "";
    /// <summary>
    /// ZDOID.None except while the monument view is open.
    /// </summary>
    private static ZDOID monument = ZDOID.None;
    /// <summary>
    /// escapeFrame holds the frame in which Escape closed the window, and is -1 until then.
    /// </summary>
    private static int monumentBalance, escapeFrame = -1;
    private static List<RecallNetwork.Entry> monumentEntries = new();
    /// <summary>
    /// Monument entries chosen for recall; trimmed to the ids still listed whenever a new listing
    /// arrives.
    /// </summary>
    private static readonly HashSet<ZDOID> selected = new();
    private static GUIStyle windowStyle;
    private static Texture2D background;

    /// <summary>The last text Plugin.Notify or CompanionNetwork set.</summary>
    internal static string Status { get; set; } = "";
    internal static bool IsOpen => open;
    /// <summary>True while the roster line is on screen, so clients ask the host for the counts.</summary>
    internal static bool ShowsSlots { get; private set; }
    /// <summary>Also true for the rest of the frame in which Escape closed the window, so the game's menu does not open too.</summary>
    internal static bool BlockInput => open || escapeFrame == Time.frameCount;
    internal static bool BlocksMouseButtons => open;
    internal static bool BlocksMovement => open;

    internal static void Close()
    {
        // The entry list gets a fresh object rather than being cleared, because SetMonument stores
        // the caller's own list. Status, distanceText and escapeFrame are left as they are.
        open = onCreature = confirmTransfer = ShowsSlots = false;
        target = null;
        monument = ZDOID.None;
        monumentEntries = new();
        selected.Clear();
    }

    internal static void UnlockCursor()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    internal static void DisposeStyles()
    {
        // A destroyed texture counts as false in Unity, and the style is dropped with it, so Draw
        // rebuilds both.
        if (background) Object.Destroy(background);
        background = null;
        windowStyle = null;
    }

    /// <summary>
    /// The tameable creature under the crosshair within command range, or null.
    /// </summary>
    private static Tameable Hovered(Player player)
    {
        // Distance is measured between the two transforms. A targeted character without a Tameable
        // also gives null, through GetComponent.
        var character = GameAccess.Target(player);
        if (!character || character.IsDead() ||
            Vector3.Distance(character.transform.position, player.transform.position) > CompanionNetwork.CommandRange) return null;
        return character.GetComponent<Tameable>();
    }

    /// <summary>
    /// Inspect opens only on a tamed creature this plug-in manages.
    /// </summary>
    private static bool Inspectable(Tameable tame) => tame && GameAccess.Eligible(tame) && GameAccess.Tamed(GameAccess.Data(tame));

    /// <summary>
    /// Compares only the shortcut's main key with key, ignoring modifiers. It also needs the menu
    /// setting on, a live player and an inspectable creature under the crosshair.
    /// </summary>
    internal static bool HandlesSharedInspectKey(Player player, KeyCode key) =>
        Plugin.Settings.Menu.Value && key == Plugin.Settings.Inspect.Value.MainKey && player && Inspectable(Hovered(player));

    private static void Open(Tameable tame)
    {
        Close();
        open = true;
        // Takes Unity's bool of tame, so Open(null) shows only the follower panel.
        onCreature = tame;
        target = tame;
        var data = GameAccess.Data(tame);
        // Pre-fills the field in metres: the centimetre value returned by bounds.Effective,
        // divided by 100. For example, 350 shows as "3.5". The field stays empty while the bounds
        // are not known.
        distanceText = data != null && CompanionNetwork.TryBounds(out var bounds)
            ? (bounds.Effective(data.GetLong(CompanionState.DistanceKey)) / 100f).ToString("0.##", CultureInfo.InvariantCulture) : "";
    }

    internal static void OpenMonument(ZDOID id)
    {
        Close();
        open = true;
        monument = id;
        // This only asks for the listing; the view stays empty until SetMonument receives the
        // reply.
        RecallNetwork.ListMonument(id);
    }

    /// <summary>
    /// Fills the open monument's view; a listing for another monument is ignored.
    /// </summary>
    internal static void SetMonument(ZDOID id, int balance, List<RecallNetwork.Entry> entries)
    {
        if (!open || id != monument) return;
        foreach (var entry in entries)
        {
            // Labels are built once per listing rather than on every GUI pass. For example, a
            // companion named Wolf at 12.4 m that is following becomes "Wolf · 12 m · following",
            // shown with ○ or ● depending on selection.
            var text = entry.Name + " · " + entry.Distance.ToString("0", CultureInfo.InvariantCulture) + " m" +
                (entry.Following ? " · following" : "") + (entry.Summon ? " · summon" : "");
            entry.Label = "○ " + text;
            entry.SelectedLabel = "● " + text;
        }
        monumentBalance = balance;
        monumentEntries = entries;
        // Drops selected ids that are no longer listed, so a recall never names a companion that
        // has gone from the list.
        selected.IntersectWith(entries.Select(e => e.Id));
    }

    internal static void ClearMonumentSelection(ZDOID id)
    {
        // Clears the selection only when it belongs to the monument currently shown.
        if (id == monument) selected.Clear();
    }

    internal static void Update()
    {
        var player = Player.m_localPlayer;
        if (!player || player.IsDead()) { Close(); return; }
        // Returns at once so no other key is handled this frame, while escapeFrame keeps
        // BlockInput true for the rest of that frame.
        if (open && Input.GetKeyDown(KeyCode.Escape)) { Close(); escapeFrame = Time.frameCount; return; }
        // The window on a creature closes once the creature is gone, dead or out of range.
        if (open && onCreature && (!target || !target.GetComponent<Character>() || target.GetComponent<Character>().IsDead() ||
            Vector3.Distance(target.transform.position, player.transform.position) > CompanionNetwork.CommandRange)) Close();
        var settings = Plugin.Settings;
        var hovered = Hovered(player);
        // Inspect takes priority over the menu key in the same frame. The menu key toggles the
        // window: it closes an open window, or else opens on the hovered companion, or on the
        // follower panel when there is none.
        if (settings.Menu.Value && settings.Inspect.Value.IsDown() && Inspectable(hovered))
        {
            Open(hovered);
            GameAccess.LogInspection(hovered);
        }
        else if (settings.Menu.Value && settings.OpenMenu.Value.IsDown())
        {
            if (open) Close();
            else if (Inspectable(hovered)) Open(hovered);
            else Open(null);
        }
        // Quick follow ignores the Menu setting and whether the window is open. It sends only when
        // Commands allows control and FollowToggle returns a command.
        if (settings.QuickFollow.Value.IsDown() && hovered && Commands(hovered, player, out var data, out var state) &&
            FollowToggle(data, state, player.GetPlayerID()) is { } command)
            CompanionNetwork.Request(hovered, command);
    }

    /// <summary>
    /// The state as this player may command it, as the hover text decides.
    /// </summary>
    private static bool Commands(Tameable tame, Player player, out ZDO data, out CompanionState state)
    {
        data = GameAccess.Data(tame);
        state = default;
        // An untamed creature returns false with the default state, but data is still set;
        // DrawCreature checks that data for null.
        if (!GameAccess.Tamed(data)) return false;
        var id = player.GetPlayerID();
        var fallback = GameAccess.SavedFollow(data);
        state = GameAccess.ControlState(CompanionState.Read(data, true), GameAccess.IsSummon(tame, data), fallback, id, player.GetPlayerName());
        return GameAccess.AllowsCommands(tame, state, fallback, id);
    }

    /// <summary>
    /// Stay for the controller, Follow where the hover offers "Follow me" or "Borrow and follow".
    /// </summary>
    private static Command? FollowToggle(ZDO data, CompanionState state, long id) =>
        state.Controller == id ? (state.CanControl(id) ? Command.Wander : null)
        : !Loyalty.RefusesFollow(data) && state.CanFollow(id, Plugin.Settings.UnclaimedFollow.Value) ? Command.Follow : null;

    internal static void Draw()
    {
        // Reset on every pass and set again only by DrawFollowers, so it is true only while the
        // roster line is drawn.
        ShowsSlots = false;
        var player = Player.m_localPlayer;
        if (!open || !player) return;
        if (!background)
        {
            // A single dark pixel with alpha 225 of 255 serves as the window background. Apply
            // with makeNoLongerReadable set to true frees the pixel copy kept in memory.
            background = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            background.SetPixels32(new[] { new Color32(20, 18, 16, 225) });
            background.Apply(false, true);
            windowStyle = new GUIStyle { normal = { background = background }, wordWrap = true };
        }
        GUILayout.BeginArea(new Rect(40f, 80f, 440f, 720f), windowStyle);
        // The monument view replaces both panels; when there is no target, only the follower panel
        // is drawn.
        if (monument != ZDOID.None) DrawMonument();
        else
        {
            if (target) DrawCreature(player);
            DrawFollowers(player);
        }
        if (!string.IsNullOrEmpty(Status)) GUILayout.Label(Status);
        if (GUILayout.Button("Close")) Close();
        GUILayout.EndArea();
    }

    private static void Send(Command command, int distanceCm = 0, long expectedBorrower = 0L, long expectedRevision = 0L) =>
        CompanionNetwork.Request(target, command, distanceCm, expectedBorrower, expectedRevision);

    private static void DrawCreature(Player player)
    {
        var id = player.GetPlayerID();
        // The information lines below are drawn even when allowed is false; the command buttons
        // come only after the check further down.
        var allowed = Commands(target, player, out var data, out var state);
        if (data == null) return;
        var character = target.GetComponent<Character>();
        GUILayout.Label("<b>" + GameAccess.CommandLabel(target, data) + "</b>");
        GUILayout.Label(GameAccess.OwnershipText(state));
        var loan = GameAccess.LoanText(state);
        if (loan.Length != 0) GUILayout.Label(loan);
        var trust = Loyalty.Display(character, data);
        if (trust is not null)
        {
            GUILayout.Label("Trust " + trust.Value + "%");
            GUILayout.Label(character.GetHoverName() + " " + CompanionMood.Text(character, data));
        }
        if (Loyalty.DisplayEffectiveness(data) is { } effectiveness) GUILayout.Label("Effectiveness " + effectiveness + "%");
        GUILayout.Label("Diet: " + GameAccess.Diet(character));
        if (TamedProgression.Describe(character, data, id) is { } stats) GUILayout.Label(stats);
        if (!allowed) return;
        var owner = state.Owner == id;
        var control = state.CanControl(id);
        GUILayout.BeginHorizontal();
        // Claim appears only for an unowned creature that is not a summon and that the player can
        // control.
        if (state.Owner == 0 && !state.IsSummon && control && GUILayout.Button("Claim")) Send(Command.Claim);
        if (owner && !state.IsSummon && GUILayout.Button("Release")) Send(Command.Release);
        // The button label is "Stay" for the controller, "Borrow and follow" when someone else
        // owns the creature and nobody borrows it, and "Follow" otherwise.
        if (FollowToggle(data, state, id) is { } toggle && GUILayout.Button(toggle == Command.Wander ? "Stay"
                : state.Owner != 0 && !owner && state.Borrower == 0 ? "Borrow and follow" : "Follow")) Send(toggle);
        if (control && MoodRules.IsMild(CompanionMood.Current(data)) && GUILayout.Button("Reassure")) Send(Command.Reassure);
        GUILayout.EndHorizontal();
        if (control && CompanionNetwork.CanOrderFollowerCombat)
        {
            GUILayout.BeginHorizontal();
            foreach (var (mode, command) in new[] { (CombatMode.Aggressive, Command.Aggressive), (CombatMode.Passive, Command.Passive),
                         (CombatMode.Defensive, Command.Defensive), (CombatMode.Guard, Command.Guard) })
                if (GUILayout.Button(mode == state.Mode ? mode + " (current)" : mode.ToString()) && mode != state.Mode) Send(command);
            GUILayout.EndHorizontal();
        }
        GUILayout.BeginHorizontal();
        // Offer appears while the creature is neither offered nor lent, Recall while it is offered
        // or lent, and Return only for the current borrower.
        if (owner && control && !state.Loanable && state.Borrower == 0 && GUILayout.Button("Offer loan")) Send(Command.OfferLoan);
        if (owner && (state.Loanable || state.Borrower != 0) && GUILayout.Button("Recall loan")) Send(Command.RecallLoan);
        if (state.Borrower == id && GUILayout.Button("Return loan")) Send(Command.ReturnLoan);
        GUILayout.EndHorizontal();
        if (owner && state.Borrower != 0 && !state.IsSummon)
        {
            var borrower = GameAccess.PlayerName(state.Borrower, state.BorrowerName);
            // Transfer takes two clicks: the first sets confirmTransfer, and the second sends the
            // request.
            if (!confirmTransfer) { if (GUILayout.Button("Transfer to " + borrower)) confirmTransfer = true; }
            else
            {
                GUILayout.Label("Give " + GameAccess.CommandLabel(target, data) + " to " + borrower + " for good?");
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Confirm transfer"))
                {
                    confirmTransfer = false;
                    // Passes the borrower and revision seen at this moment as the expected values.
                    Send(Command.Transfer, 0, state.Borrower, CompanionState.Read(data, false).Revision);
                }
                if (GUILayout.Button("Cancel")) confirmTransfer = false;
                GUILayout.EndHorizontal();
            }
        }
        // The distance controls appear only to a player who can control the creature, and only
        // once the bounds are known and enabled.
        if (!control || !CompanionNetwork.TryBounds(out var bounds) || !bounds.Enabled) return;
        GUILayout.Label(string.Format(CultureInfo.InvariantCulture, "Follow distance {0:0.##} m ({1:0.##}–{2:0.##} m)",
            bounds.Effective(state.DistanceCm) / 100f, bounds.Min / 100f, bounds.Max / 100f));
        GUILayout.BeginHorizontal();
        GUI.SetNextControlName(DistanceField);
        distanceText = GUILayout.TextField(distanceText);
        if (GUILayout.Button("Set distance"))
        {
            // Parsed with the invariant culture, so "2.5" means 2.5 m under any locale and is
            // rounded to 250 cm. "2,5" fails to parse and sets Status instead of sending.
            if (float.TryParse(distanceText, NumberStyles.Float, CultureInfo.InvariantCulture, out var metres))
                Send(Command.SetDistance, Mathf.RoundToInt(metres * 100f));
            else Status = "Enter the follow distance in meters.";
        }
        // Sends a distance of 0, the same default that Send uses.
        if (GUILayout.Button("Default")) Send(Command.SetDistance);
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// A negative limit is shown as "unlimited".
    /// </summary>
    private static string Limit(int limit) => limit < 0 ? "unlimited" : limit.ToString(CultureInfo.InvariantCulture);

    private static void DrawFollowers(Player player)
    {
        ShowsSlots = true;
        // For example, "Followers 2/3 · Claims 1/unlimited" when ClaimLimit is -1. Until the
        // counts are known, the waiting text is shown instead.
        GUILayout.Label(CompanionNetwork.TryRosterUsage(player, out var usage)
            ? "Followers " + usage.Followers + "/" + Limit(usage.FollowerLimit) + " · Claims " + usage.Claims + "/" + Limit(usage.ClaimLimit)
            : "Followers and claims: waiting for the host.");
        if (!CompanionNetwork.CanOrderFollowers) return;
        GUILayout.BeginHorizontal();
        if (CompanionNetwork.CanAutoFillFollowers && GUILayout.Button("Follow all")) CompanionNetwork.RequestFollowerOrder(Command.Follow);
        if (GUILayout.Button("Stay all")) CompanionNetwork.RequestFollowerOrder(Command.Wander);
        GUILayout.EndHorizontal();
        if (!CompanionNetwork.CanOrderFollowerCombat) return;
        GUILayout.BeginHorizontal();
        foreach (var command in new[] { Command.Aggressive, Command.Passive, Command.Defensive, Command.Guard })
            if (GUILayout.Button("All " + command.ToString().ToLowerInvariant())) CompanionNetwork.RequestFollowerOrder(command);
        GUILayout.EndHorizontal();
    }

    private static void DrawMonument()
    {
        GUILayout.Label("<b>Creature Recall Monument</b>");
        GUILayout.Label("Stored Surtling Cores: " + monumentBalance);
        if (monumentEntries.Count == 0) GUILayout.Label("None of your companions can be called here.");
        foreach (var entry in monumentEntries)
            if (GUILayout.Button(selected.Contains(entry.Id) ? entry.SelectedLabel : entry.Label) && !selected.Remove(entry.Id))
                selected.Add(entry.Id);
        var cost = RecallRules.Cores(selected.Count);
        // Only a cost of exactly 1 drops the plural "s".
        GUILayout.Label("Cost: " + cost + " Surtling Core" + (cost == 1 ? "" : "s"));
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Deposit 1")) RecallNetwork.DepositCore(monument, 1);
        if (GUILayout.Button("Deposit 5")) RecallNetwork.DepositCore(monument, 5);
        if (GUILayout.Button("Recall selected"))
        {
            // Sends a copy of the selection only when it holds 1 to MaxBatch companions. The
            // selection is not cleared here; ClearMonumentSelection does that.
            if (selected.Count is > 0 and <= RecallRules.MaxBatch) RecallNetwork.CallMonument(monument, selected.ToList());
            else Status = "Choose 1–" + RecallRules.MaxBatch + " companions.";
        }
        GUILayout.EndHorizontal();
    }
}
