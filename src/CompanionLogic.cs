/*
 * Decides and applies companion commands for tamed creatures and summons. Rules holds the pure
 * checks over a CompanionState (owner, controller, borrower, loan flag, summon slot), and Decide
 * turns a Command from an actor into a refusal message or into the next state. GameAccess reaches
 * the game's network data and components, partly through reflected private fields. It sorts
 * creatures into eligible creatures and summons, seeds control from the game's saved follow name,
 * moves creatures between following and patrolling, and formats ownership, loan and diet text. A
 * stored Revision of zero marks state that Decide has never changed, and several GameAccess checks
 * depend on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace DraleVia
{
    /// Pure decisions that do not require the game types.
    internal static class Rules
    {
        /// <summary>
        /// A negative limit means unlimited and is never full, while a limit of 0 is always full;
        /// for example, limit 3 with count 3 is full.
        /// </summary>
        internal static bool Full(int count, int limit) { return limit >= 0 && count >= limit; }
        internal static bool IsCombatOrder(Command command) { return command == Command.Aggressive || command == Command.Passive || command == Command.Defensive || command == Command.Guard; }
        /// <summary>
        /// Follower orders are Follow, Wander and the four combat orders; claim, loan and distance
        /// commands are not.
        /// </summary>
        internal static bool IsFollowerOrder(Command command) { return command == Command.Follow || command == Command.Wander || IsCombatOrder(command); }
        /// <summary>
        /// Only an owner with a nonzero id qualifies, and only while nobody controls or borrows the
        /// creature, it is not offered for loan and it is not waiting for a summon slot.
        /// </summary>
        internal static bool CanAutoFill(long actor, CompanionState state) { return actor != 0 && state.Owner == actor && state.Controller == 0 && state.Borrower == 0 && !state.Loanable && !state.AwaitingSlot; }
        internal static bool NeedsFollowerOrder(Command command, long actor, CompanionState state)
        {
            // The actor must already be the controller and still allowed control, and summons that
            // are waiting for a slot or have no owner are excluded.
            if (state.Controller != actor || !state.CanControl(actor) || (state.IsSummon && (state.AwaitingSlot || state.Owner == 0))) return false;
            switch (command)
            {
                // Wander always needs the order, each combat order needs it only when the current
                // mode differs, and Follow and every other command return false.
                case Command.Wander: return true;
                case Command.Aggressive: return state.Mode != CombatMode.Aggressive;
                case Command.Passive: return state.Mode != CombatMode.Passive;
                case Command.Defensive: return state.Mode != CombatMode.Defensive;
                case Command.Guard: return state.Mode != CombatMode.Guard;
                default: return false;
            }
        }
        /// <summary>
        /// Heals a percent of maximum, capped at the missing health and never below zero: maximum
        /// 200, health 150, percent 40 gives min(50, 80) = 50.
        /// </summary>
        internal static float NeckHealingAmount(float health, float maximum, float percent) { return Math.Max(0f, Math.Min(maximum - health, maximum * percent / 100f)); }
        internal static FollowMovement FollowSpacing(float distance, float desired)
        {
            // A dead band of 0.5 on each side of the desired distance: with desired 3, a distance
            // of 3.6 approaches, 2.4 backs off and 3.2 holds.
            if (distance > desired + 0.5f) return FollowMovement.Approach;
            return distance < desired - 0.5f ? FollowMovement.BackOff : FollowMovement.Hold;
        }
        /// <summary>
        /// bloodMagic is clamped to 0–100, so 0 gives factor 1, 40 gives 0.8 and 100 or more gives
        /// 0.5.
        /// </summary>
        internal static float NeckCooldownFactor(float bloodMagic) { return 1f - 0.5f * Math.Max(0f, Math.Min(100f, bloodMagic)) / 100f; }
        internal static bool SameSummoner(long original, long actor, string savedName, string legacyName)
        {
            // A recorded summoner id is compared directly, and only when it is zero does the saved
            // name decide, which must then be non-empty and equal; actor 0 never matches.
            return actor != 0 && (original == 0 ? (!string.IsNullOrEmpty(legacyName) && savedName == legacyName) : original == actor);
        }
        internal static int LeadershipClaimLimit(int limit, int level, int levelsPerBonus, int slotsPerBonus)
        {
            // A negative limit passes through unchanged as unlimited; level is clamped to 0–500
            // and integer-divided, so limit 2, level 37, 10 levels per bonus and 1 slot per bonus
            // gives 2 + 3 = 5.
            return limit < 0 ? limit : limit + Math.Min(500, Math.Max(0, level)) / levelsPerBonus * slotsPerBonus;
        }
        internal static CompanionState AssignSummonSlot(CompanionState summon, int followers, int limit)
        {
            // The owner takes control only if a follower slot is free; otherwise the summon stays
            // without a controller, but it no longer waits for a slot in either case.
            summon.Controller = Full(followers, limit) ? 0 : summon.Owner;
            summon.AwaitingSlot = false;
            summon.Revision++;
            return summon;
        }

        internal static string Decide(Command action, long actor, CompanionState current, bool claiming, bool unclaimedFollow, int claims, int followers, int maxClaims, int maxFollowers, out CompanionState next, int distanceCm = 0, bool combatEnabled = true, bool distanceEnabled = true, int minDistanceCm = 200, int maxDistanceCm = 2000, string actorName = "", long recipient = 0, string recipientName = "")
        {
            // Every refusal below returns before any field of next is changed, so on refusal next
            // holds current.
            next = current;
            bool owner = actor != 0 && current.Owner == actor;
            // Checked before the access test so an owner who has lent the creature gets this
            // specific message.
            if (action == Command.Release && owner && current.Borrower != 0) return "Recall the loan before releasing this claim.";
            // RecallLoan and Transfer require ownership, Follow uses CanFollow with the
            // unclaimed-follow setting, and every other command uses CanControl.
            if (!(action == Command.RecallLoan || action == Command.Transfer ? owner : (action == Command.Follow ? current.CanFollow(actor, unclaimedFollow) : current.CanControl(actor)))) return "This creature is unavailable to you.";
            // A summon's owner is set from its staff, so summons with no owner refuse every
            // command, and claiming, releasing or transferring a summon is always refused.
            if (current.IsSummon && (current.Owner == 0 || action == Command.Claim || action == Command.Release || action == Command.Transfer)) return "Summon ownership comes from the summoning staff.";
            if (current.IsSummon && current.AwaitingSlot) return "This summon is waiting for its staff limit check.";
            switch (action)
            {
                case Command.Claim:
                    if (!claiming) return "Claiming is disabled by the host.";
                    if (current.Owner != 0) return "Already claimed.";
                    if (Full(claims, maxClaims)) return "Claim limit reached.";
                    // Every successful case jumps to Reassure, which refreshes the owner name,
                    // clears AwaitingSlot for Follow and OfferLoan, increments Revision and
                    // returns null.
                    next.Owner = actor; next.OwnerName = actorName; goto case Command.Reassure;
                case Command.Release:
                    if (current.Owner != actor) return "Only the owner can release a claim.";
                    if (!claiming) return "Claiming is disabled by the host.";
                    next.Owner = 0; next.OwnerName = ""; next.Borrower = 0; next.BorrowerName = ""; next.Loanable = false;
                    // When unclaimed creatures may not be followed, releasing also drops the
                    // current leader.
                    if (!unclaimedFollow) next.Controller = 0;
                    goto case Command.Reassure;
                case Command.Transfer:
                    if (!claiming) return "Claiming is disabled by the host.";
                    // The recipient must be the current borrower and not the actor, and any
                    // controller must be that borrower; anything else means the loan moved since
                    // the request was made.
                    if (recipient == 0 || recipient == actor || current.Borrower != recipient || current.Controller != 0 && current.Controller != recipient) return "The active loan changed.";
                    // claims is compared with maxClaims, and the refusal text names the borrower.
                    if (Full(claims, maxClaims)) return "The borrower has no free claim slot.";
                    next.Owner = recipient; next.OwnerName = recipientName; next.Borrower = 0; next.BorrowerName = "";
                    next.Loanable = false; goto case Command.Reassure;
                case Command.Follow:
                    if (current.Controller == actor) return "Already following you.";
                    if (Full(followers, maxFollowers)) return "Follower limit reached. Free a slot first.";
                    next.Controller = actor;
                    // A non-owner following a claimed creature becomes its borrower, while an
                    // owner or anyone following an unclaimed creature ends the loan offer instead.
                    if (current.Owner != 0 && !owner) { next.Borrower = actor; next.BorrowerName = actorName; }
                    else next.Loanable = false;
                    goto case Command.Reassure;
                case Command.Aggressive: case Command.Passive: case Command.Defensive: case Command.Guard:
                    if (!combatEnabled) return "Combat mode changes are disabled by the host.";
                    // Stored as 0 Aggressive, 1 Passive, 2 Defensive, 3 Guard.
                    next.Combat = action == Command.Guard ? 3 : action == Command.Defensive ? 2 : action == Command.Passive ? 1 : 0;
                    goto case Command.Reassure;
                case Command.SetDistance:
                    if (!distanceEnabled) return "Individual follow distance is disabled by the host.";
                    // 0 selects the default distance and skips the range check; with the 200–2000
                    // cm defaults, 150 is refused with a message giving 2–20 m.
                    if (distanceCm != 0 && (distanceCm < minDistanceCm || distanceCm > maxDistanceCm))
                        return string.Format("Follow distance must be {0:0.##}–{1:0.##} m, or use Default.", minDistanceCm / 100f, maxDistanceCm / 100f);
                    next.DistanceCm = distanceCm;
                    goto case Command.Reassure;
                case Command.Wander:
                    if (current.Controller != actor) return "This creature is already staying.";
                    next.Controller = 0;
                    goto case Command.Reassure;
                case Command.OfferLoan:
                    if (!owner) return "Only the owner can make a companion loanable.";
                    // Offering a loan also drops whoever is currently leading the creature.
                    next.Loanable = true; next.Controller = 0;
                    goto case Command.Reassure;
                case Command.RecallLoan: case Command.ReturnLoan:
                    if (action == Command.ReturnLoan && current.Borrower != actor) return "Only the borrower can return a loan.";
                    // Control is cleared only if someone was borrowing; ReturnLoan leaves the
                    // creature loanable again, while RecallLoan ends the offer.
                    if (current.Borrower != 0) next.Controller = 0;
                    next.Borrower = 0; next.BorrowerName = ""; next.Loanable = action == Command.ReturnLoan;
                    goto case Command.Reassure;
                // Reassure sits after default, so it runs both as a goto target and as a command
                // of its own that only renews the name and Revision.
                default: return "Unknown command.";
                case Command.Reassure:
                    if (next.Owner == actor && !string.IsNullOrEmpty(actorName)) next.OwnerName = actorName;
                    if (action == Command.Follow || action == Command.OfferLoan) next.AwaitingSlot = false;
                    // Every accepted command increments Revision, so a nonzero value marks state
                    // that Decide has written at least once.
                    next.Revision++;
                    return null;
            }
        }
    }

    /// Bridges used by Harmony patches. Individual access remains isolated for upstream API changes.
    internal static class GameAccess
    {
        /// <summary>
        /// Ready and Objects depend on this lookup; Objects is null when the field was not found or
        /// no ZDOMan exists.
        /// </summary>
        internal static readonly FieldInfo ObjectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, ZNetView> TameView = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, MonsterAI> MonsterField = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> TameField = AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");
        /// <summary>
        /// Written only for creatures whose prefab has no Tameable, so the creature can still be
        /// recognised while it is not loaded.
        /// </summary>
        private const string RuntimeTameableKey = "DraleVia.RuntimeTameable"; // 1 = tameable, 2 = tameable summon
        internal const string OriginalSummonerKey = "DraleVia.OriginalSummoner";
        internal const string StaffCastLimitKey = "DraleVia.StaffCastLimit";
        /// <summary>
        /// The reflected field can be unset, so both helpers fall back to GetComponent.
        /// </summary>
        internal static MonsterAI Monster(Tameable tame) { var value = MonsterField(tame); return value ? value : tame.GetComponent<MonsterAI>(); }
        internal static Tameable Tame(BaseAI ai) { var value = TameField(ai); return value ? value : ai.GetComponent<Tameable>(); }
        internal static bool Tamed(ZDO zdo) { return zdo != null && zdo.GetBool(ZDOVars.s_tamed, false); }
        internal static string SavedFollow(ZDO zdo) { return zdo.GetString(ZDOVars.s_follow, ""); }
        internal static long PlayerId(ZDO zdo) { return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L); }
        /// <summary>
        /// A recorded original summoner wins; without one, a state flagged as a summon uses its
        /// stored owner id.
        /// </summary>
        internal static long SummonerId(ZDO data) { long original = data.GetLong(OriginalSummonerKey, 0L); return original == 0 && data.GetLong(CompanionState.SummonKey, 0L) == 1L ? data.GetLong(CompanionState.OwnerKey, 0L) : original; }
        internal static bool SummonedBy(ZDO data, long actor, string legacyName)
        {
            long original = SummonerId(data);
            // The saved follow name is passed only when no summoner id exists, matching
            // SameSummoner's name fallback.
            return Rules.SameSummoner(original, actor, original == 0 ? SavedFollow(data) : "", legacyName);
        }
        internal static string StaffSummonFamily(ZDO data)
        {
            // The live instance is preferred over the prefab, and the result is empty if neither
            // carries a Character.
            GameObject instance = Instance(data.m_uid), prefab = instance ? instance : Prefab(data);
            Character character = prefab ? prefab.GetComponent<Character>() : null;
            return character ? character.m_name : "";
        }
        internal static bool Ready { get { return ObjectsField != null; } }
        internal static Dictionary<ZDOID, ZDO> Objects { get { return ZDOMan.instance == null ? null : ObjectsField?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>; } }
        internal static GameObject Instance(ZDOID id) { return !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(id); }
        internal static GameObject Prefab(ZDO zdo) { return !ZNetScene.instance ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab()); }
        /// <summary>
        /// The hovered object's parent Character is preferred, then the game's hover creature.
        /// </summary>
        internal static Character Target(Player player) { GameObject hover = player.GetHoverObject(); Character character = hover ? hover.GetComponentInParent<Character>() : null; return character ? character : player.GetHoverCreature(); }
        internal static ZNetView View(Component creature)
        {
            if (!creature) return null;
            // Each known type reads its own reflected view field, and an unset field falls back to
            // GetComponent.
            ZNetView view = creature is Character c ? CharacterView(c) : creature is BaseAI ai ? AiView(ai) : creature is Tameable tame ? TameView(tame) : creature.GetComponent<ZNetView>();
            return view ? view : creature.GetComponent<ZNetView>();
        }
        /// <summary>
        /// Null unless the view exists and is valid.
        /// </summary>
        internal static ZDO Data(Component creature) { ZNetView view = View(creature); return view && view.IsValid() ? view.GetZDO() : null; }
        internal static bool IsSummon(Tameable tame, ZDO data = null)
        {
            data = data ?? Data(tame);
            // Any summon marker in the data counts, or the component's unsummon settings, or the
            // configured extra summon prefab list.
            return (data != null && (data.GetInt(ZDOVars.s_maxInstances, 0) > 0 || data.GetInt(StaffCastLimitKey, 0) > 0 || data.GetLong(CompanionState.SummonKey, 0L) == 1L)) ||
                   (tame && (tame.m_unsummonDistance > 0f || tame.m_unsummonOnOwnerLogoutSeconds > 0f || Listed(tame.gameObject, Plugin.Settings.ExtraSummonPrefabs)));
        }
        internal static bool Eligible(Tameable tame)
        {
            if (!tame || !Monster(tame)) return false;
            return !Listed(tame.gameObject, Plugin.Settings.ExcludedPrefabs);
        }
        /// <summary>
        /// Summons also need the summon setting on, an owner and no pending slot check; untouched
        /// state (Revision 0) allows commands only to its controller or when no native follow name
        /// is saved.
        /// </summary>
        internal static bool AllowsCommands(Tameable tame, CompanionState state, string nativeFollow, long actor) { return Eligible(tame) && (!state.IsSummon || (Plugin.Settings.Summons.Value && state.Owner != 0 && !state.AwaitingSlot)) && (state.Revision != 0 || state.Controller == actor || string.IsNullOrEmpty(nativeFollow)); }
        /// <summary>
        /// Clone suffixes are stripped before matching, and an empty list matches nothing.
        /// </summary>
        private static bool Listed(GameObject obj, HashSet<string> list) { return list.Count != 0 && list.Contains(obj.name.Replace("(Clone)", "").Trim()); }
        internal static bool Eligible(ZDO zdo)
        {
            if (zdo == null || !Tamed(zdo)) return false;
            var instance = Instance(zdo.m_uid);
            if (instance) return Eligible(instance.GetComponent<Tameable>());
            var prefab = Prefab(zdo);
            // For unloaded creatures the prefab decides; a prefab without Tameable qualifies only
            // if runtime taming was recorded, it has MonsterAI and it is not excluded.
            return prefab && (Eligible(prefab.GetComponent<Tameable>()) || (zdo.GetInt(RuntimeTameableKey, 0) != 0 && prefab.GetComponent<MonsterAI>() && !Listed(prefab, Plugin.Settings.ExcludedPrefabs)));
        }
        internal static void RecordRuntimeTameable(Tameable tame, ZDO data)
        {
            if (!Tamed(data) || !Eligible(tame)) return;
            var prefab = Prefab(data);
            // Records 2 for a summon and 1 otherwise.
            if (prefab && !prefab.GetComponent<Tameable>()) data.Set(RuntimeTameableKey, IsSummon(tame, data) ? 2 : 1);
        }
        internal static bool IsSummon(ZDO zdo)
        {
            if (zdo == null) return false;
            if (zdo.GetLong(CompanionState.SummonKey, 0L) == 1L || zdo.GetInt(ZDOVars.s_maxInstances, 0) > 0 || zdo.GetInt(StaffCastLimitKey, 0) > 0 ||
                zdo.GetInt(RuntimeTameableKey, 0) == 2) return true;
            // Without data markers, the live instance and then the prefab are asked through the
            // component-based check.
            var instance = Instance(zdo.m_uid); var prefab = Prefab(zdo);
            return (instance && IsSummon(instance.GetComponent<Tameable>(), zdo)) || (prefab && IsSummon(prefab.GetComponent<Tameable>(), zdo));
        }
        internal static void ApplyMovement(Tameable tame, Player player, bool summon, bool patrol = true)
        {
            MonsterAI monster = Monster(tame); ZDO data = Data(tame);
            // Both the AI and the network data are required; a missing one throws instead of
            // moving the creature partly.
            if (!monster || data == null) throw new InvalidOperationException("Missing creature AI or ZDO");
            monster.SetFollowTarget(player ? player.gameObject : null);
            // Following, or stopping with patrol off, clears the patrol point; stopping with
            // patrol on sets a new one.
            if (player || !patrol) monster.ResetPatrolPoint();
            else monster.SetPatrolPoint();
            // Summons never get the saved follow name written, so their ownership stays with Rules
            // state.
            if (!summon) data.Set(ZDOVars.s_follow, player ? player.GetPlayerName() : "");
        }
        internal static CompanionState ControlState(CompanionState stored, bool summon, string nativeFollow, long actor, string actorName)
        {
            // Decided state is used as stored unless the creature is now a summon but the state
            // lacks the summon flag.
            if (stored.Revision != 0 && (!summon || stored.IsSummon)) return stored;
            // A summon's claim and loan fields are cleared, and its native follow name is kept as
            // the owner name.
            if (summon) { stored.Summon = 1; stored.Owner = stored.Controller = stored.Borrower = 0; stored.Loanable = false; stored.OwnerName = nativeFollow; stored.BorrowerName = ""; }
            // A native follow name grants control only when no other player shares it, since names
            // are not unique ids.
            if (!string.IsNullOrEmpty(nativeFollow) && nativeFollow == actorName && UniqueNativeName(actorName, actor)) { stored.Controller = actor; if (summon) stored.Owner = actor; }
            return stored;
        }
        internal static bool UniqueNativeName(string name, long playerId)
        {
            // Both loaded players and the network peer list are checked for a different player
            // with the same name.
            foreach (Player other in Player.GetAllPlayers()) if (other && other.GetPlayerID() != playerId && other.GetPlayerName() == name) return false;
            if (ZNet.instance && ZDOMan.instance != null) foreach (var peer in ZNet.instance.GetPlayerList()) if (peer.m_name == name && PlayerId(ZDOMan.instance.GetZDO(peer.m_characterID)) != playerId) return false;
            return true;
        }
        internal static string PlayerName(long playerId, string saved = null)
        {
            // Lookup order is loaded player, saved name, network peer list, then a "player <id>"
            // fallback.
            var player = FindPlayer(playerId); if (player) return player.GetPlayerName();
            if (!string.IsNullOrEmpty(saved)) return saved;
            if (ZNet.instance && ZDOMan.instance != null) foreach (var peer in ZNet.instance.GetPlayerList()) if (PlayerId(ZDOMan.instance.GetZDO(peer.m_characterID)) == playerId) return peer.m_name;
            return "player " + playerId;
        }
        internal static void LogInspection(Tameable tame)
        {
            if (!Plugin.Settings.DebugCreatures.Value) return;
            var data = Data(tame); if (data == null) return;
            Plugin.Log.LogInfo(string.Format("Inspect {0}: summon={1}, maxInstances={2}, unsummonDistance={3}, logout={4}, savedFollow={5}, owner={6}",
                tame.gameObject.name, IsSummon(tame, null), data.GetInt(ZDOVars.s_maxInstances, 0), tame.m_unsummonDistance, tame.m_unsummonOnOwnerLogoutSeconds, SavedFollow(data), CompanionState.Read(data, true).Owner));
        }
        internal static Player FindPlayer(long id) { foreach (var player in Player.GetAllPlayers()) if (player && player.GetPlayerID() == id) return player; return null; }
        /// <summary>
        /// Summons read "Summoned by" or "Summoner unknown"; other creatures read "Claimed by" or
        /// "Unclaimed".
        /// </summary>
        internal static string OwnershipText(CompanionState state) { return state.IsSummon ? (state.Owner != 0 ? "Summoned by " + PlayerName(state.Owner, state.OwnerName) : (!string.IsNullOrEmpty(state.OwnerName) ? "Summoned by " + state.OwnerName : "Summoner unknown")) : (state.Owner != 0 ? "Claimed by " + PlayerName(state.Owner, state.OwnerName) : "Unclaimed"); }
        /// <summary>
        /// Empty when there is no borrower and no loan offer.
        /// </summary>
        internal static string LoanText(CompanionState state) { return state.Borrower == 0 ? (!state.Loanable ? "" : "Loanable") : "Loaned to " + PlayerName(state.Borrower, state.BorrowerName); }
        internal static string CommandLabel(Tameable tame, ZDO data)
        {
            // Any exception from the hover name is swallowed, falling back to the tamed name and
            // then the prefab name.
            if (tame) try { return Label(tame); } catch { }
            var name = data.GetString(ZDOVars.s_tamedName, "");
            if (!string.IsNullOrEmpty(name)) return name;
            var prefab = Prefab(data);
            return !prefab ? "Creature" : prefab.name.Replace("(Clone)", "").Trim();
        }
        internal static string Diet(Character creature)
        {
            var ai = creature.GetComponent<MonsterAI>(); if (!ai) return "Unknown (custom AI)";
            var items = ai.m_consumeItems;
            // A null food list and a list with no usable items produce the same message.
            if (items == null) return "No standard foods configured";
            List<string> names = new List<string>();
            var localization = Localization.instance;
            foreach (var item in items)
            {
                if (!item) continue;
                string key = item.m_itemData?.m_shared?.m_name;
                // Localized item names are preferred, then the raw key, then the object name;
                // duplicates are removed when joining.
                names.Add(!string.IsNullOrEmpty(key) ? (localization?.Localize(key) ?? key) : item.name);
            }
            return names.Count == 0 ? "No standard foods configured" : string.Join(", ", names.Distinct());
        }
        internal static string Label(Tameable tame) { return tame.GetHoverName(); }
    }

    /// Player commands; the wire carries their int values.
    internal enum Command { Claim, Release, Transfer, Follow, Wander, Aggressive, Passive, Defensive, Guard, SetDistance, OfferLoan, RecallLoan, ReturnLoan, Reassure }

    /// <summary>
    /// The spacing decision that FollowSpacing returns.
    /// </summary>
    internal enum FollowMovement { Approach, BackOff, Hold }
}
