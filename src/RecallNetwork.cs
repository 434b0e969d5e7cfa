/*
 * Runs companion recall as a host-authoritative transaction over routed RPCs. A client asks the
 * host to list, charge or fire a recall, and the host validates it and records a Recall. The
 * client then pays from its own inventory, or from its health and Eitr, and the host teleports
 * each chosen companion through whichever peer owns its ZDO. Staff recalls pull distant companions
 * to the caster, while monument recalls pull selected companions to a monument and spend Surtling
 * Cores held in a persistent bank ZDO linked to it. Register must run first, and Tick must run
 * every frame so the host can retry moves, enforce deadlines and settle finished recalls.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DraleVia
{
    internal static class RecallNetwork
    {
        /// <summary>
        /// Roster row the host sends and the menu shows; Distance is measured from the recall
        /// origin, the caster or the monument.
        /// </summary>
        internal sealed class Entry { internal ZDOID Id; internal string Name; internal string Label; internal string SelectedLabel; internal bool Following; internal bool Summon; internal float Distance; }
        enum Request { List, Deposit, Monument, Staff }
        /// <summary>
        /// Host-side record of one transaction, keyed in active by Actor. Peer is the requesting
        /// session, Player and Monument are the ZDOs involved, ReservedCores is what Prepare took
        /// from the bank, and Moving is set once teleports have begun.
        /// </summary>
        sealed class Recall
        {
            internal Request Action; internal long Id, Peer, Actor; internal ZDOID Player, Monument; internal int Quality, Deposit, ReservedCores; internal float Health, Eitr, Deadline; internal bool Moving;
            internal readonly List<Arrival> Arrivals = new List<Arrival>();
        }
        /// <summary>
        /// One companion's move: Revision is the state revision captured in Prepare, Peer is the
        /// owner the move was sent to, and NextRetry is when to resend if no answer came.
        /// </summary>
        sealed class Arrival { internal ZDOID Id; internal long Revision, Peer; internal Vector3 Point; internal float NextRetry; internal bool Done, Moved; }
        /// <summary>
        /// Client-side record of what was actually taken for a pending recall, kept so a failed
        /// recall can be refunded exactly.
        /// </summary>
        sealed class Payment { internal long Id, Actor; internal float Health, Eitr; internal int Cores; }
        /// <summary>
        /// BalanceKey holds the core count on a bank ZDO; MoveKey stamps a companion ZDO with the
        /// id of the recall that last moved it.
        /// </summary>
        static readonly int BalanceKey = "DraleVia.StoredCores".GetStableHashCode(), MoveKey = "DraleVia.LastRecall".GetStableHashCode();
        const string RequestRpc = "KC_RecallRequest_v1", RosterRpc = "KC_RecallRoster_v1", PayRpc = "KC_RecallPay_v1", PaidRpc = "KC_RecallPaid_v1", MoveRpc = "KC_RecallMove_v1", MovedRpc = "KC_RecallMoved_v1", FinishRpc = "KC_RecallFinish_v1";
        const string MonumentKey = "DraleVia.BankMonument";
        static ZRoutedRpc rpc;
        /// <summary>
        /// Keyed by player id, so each player has at most one open transaction.
        /// </summary>
        static readonly Dictionary<long, Recall> active = new Dictionary<long, Recall>();
        /// <summary>
        /// Host-side staff cooldowns, player id to the RecallContent.Now value when the staff is
        /// usable again.
        /// </summary>
        static readonly Dictionary<long, long> cooldowns = new Dictionary<long, long>();
        /// <summary>
        /// Monument ZDO id to its bank ZDO id, filled lazily by IndexBanks.
        /// </summary>
        static readonly Dictionary<ZDOID, ZDOID> banks = new Dictionary<ZDOID, ZDOID>();
        static readonly HashSet<ZDOID> orphanedBanks = new HashSet<ZDOID>();
        static bool bankIndexReady;
        /// <summary>
        /// Reused list of recalls to settle, so Finish is not called while active is being
        /// enumerated.
        /// </summary>
        static readonly List<Recall> due = new List<Recall>();
        static long nextId;
        static float nextLocalCast, nextEffectCheck;
        /// <summary>
        /// Non-null from payment until the host's FinishRpc arrives; it also blocks new casts.
        /// </summary>
        static Payment localPayment;

        private static bool Host => ZNet.instance && ZNet.instance.IsServer();
        private static long LocalPeer => ZDOMan.GetSessionID();
        /// <summary>
        /// Ready also requires the stored router to be the live ZRoutedRpc instance, so handlers
        /// left from an earlier session do nothing after the router is replaced.
        /// </summary>
        private static bool Ready => RecallContent.Registered && rpc != null && ZRoutedRpc.instance == rpc;

        /// <summary>
        /// Clears all static state, then hooks every handler on the given router. Ids continue from
        /// the current tick count, so ids issued after a re-registration start above earlier ones.
        /// </summary>
        internal static void Register(ZRoutedRpc routed)
        {
            Reset();
            rpc = routed;
            nextId = System.DateTime.UtcNow.Ticks;
            routed.Register<ZPackage>(RequestRpc, ReceiveRequest);
            routed.Register<ZPackage>(RosterRpc, ReceiveRoster);
            routed.Register<ZPackage>(PayRpc, ReceivePay);
            routed.Register<long,bool>(PaidRpc, ReceivePaid);
            routed.Register<ZPackage>(MoveRpc, ReceiveMove);
            routed.Register<long,ZDOID,bool>(MovedRpc, ReceiveMoved);
            routed.Register<ZPackage>(FinishRpc, ReceiveFinish);
        }

        internal static void Reset()
        {
            // Does nothing until Register has run, so a second Reset is harmless. Clearing active
            // and localPayment drops any in-flight recall without sending a result or a refund.
            if (rpc == null) return;
            rpc = null;
            bankIndexReady = false;
            banks.Clear(); orphanedBanks.Clear(); active.Clear(); cooldowns.Clear(); localPayment = null;
            nextLocalCast = nextEffectCheck = 0f;
        }

        /// <summary>
        /// True only for packets sent by the host. On the host that is its own session id, because
        /// it routes RPCs to itself; on a client it is the server peer's id.
        /// </summary>
        private static bool FromHost(long sender)
        {
            if (!Ready) return false;
            return Host ? sender == LocalPeer : ZNet.instance.GetServerPeer()?.m_uid == sender;
        }

        private static void ToHost(string method, params object[] args)
        {
            // A client with no server peer gets 0, and the call is dropped silently.
            long peer = Host ? LocalPeer : ZNet.instance.GetServerPeer()?.m_uid ?? 0;
            if (peer != 0) rpc.InvokeRoutedRPC(peer, method, args);
        }

        internal static void CastStaff(Player player)
        {
            // Local throttle that allows at most one cast attempt per 0.75 s of unscaled time.
            if (!Ready || Time.unscaledTime < nextLocalCast) return;
            nextLocalCast = Time.unscaledTime + .75f;
            if (localPayment != null) { Plugin.Notify("A recall is in progress."); return; }
            long cooldown = RecallContent.CooldownUntil(player) - RecallContent.Now;
            // The cooldown is shown as minutes and zero-padded seconds, so 125 left reads 2:05.
            // The host still checks its own cooldown table.
            if (cooldown > 0) { Plugin.Notify($"Staff of Recall ready in {cooldown / 60}:{cooldown % 60:00}."); return; }
            // The packet holds the action, the client's Blood Magic factor and candidate ground
            // points around the caster. ReceiveRequest and Prepare read them in that order.
            var request = new ZPackage(); request.Write((int)Request.Staff); request.Write(player.GetSkillFactor(Skills.SkillType.BloodMagic)); WriteGround(request, player.transform.position); ToHost(RequestRpc, request);
        }
        internal static void ListMonument(ZDOID monument) => MonumentRequest(Request.List, monument, null);
        internal static void DepositCore(ZDOID monument, int amount) => MonumentRequest(Request.Deposit, monument, null, amount);
        internal static void CallMonument(ZDOID monument, ICollection<ZDOID> selected) => MonumentRequest(Request.Monument, monument, selected);

        /// <summary>
        /// Checks ward access on the client before sending. Empty selections and selections larger
        /// than MaxBatch are dropped without a message. Ground points are sampled around the
        /// monument, not around the player.
        /// </summary>
        private static void MonumentRequest(Request action, ZDOID monument, ICollection<ZDOID> selected, int amount = 0)
        {
            if (!Ready) { Plugin.Notify("The recall monument is unavailable."); return; }
            GameObject monumentObject = GameAccess.Instance(monument);
            if (!monumentObject || !PrivateArea.CheckAccess(monumentObject.transform.position, 0f, true, false)) return;
            var request = new ZPackage(); request.Write((int)action); request.Write(monument);
            if (action == Request.Deposit) request.Write(amount);
            if (action == Request.Monument)
            {
                if (selected == null || selected.Count == 0 || selected.Count > RecallRules.MaxBatch) return;
                request.Write(selected.Count); foreach (ZDOID id in selected) request.Write(id);
                WriteGround(request, monumentObject.transform.position);
            }
            ToHost(RequestRpc, request);
        }

        /// <summary>
        /// Host entry point for all four actions. List answers at once, while Deposit and Staff
        /// become a Recall and go back to the sender for payment. Monument recalls skip payment,
        /// because Prepare reserves cores from the bank, and they start moving immediately. An
        /// exception from a malformed packet is logged, and the request is dropped.
        /// </summary>
        private static void ReceiveRequest(long sender, ZPackage packet)
        {
            try
            {
                if (!Ready || !Host) return;
                ZDO player = PlayerData(sender);
                long actor = GameAccess.PlayerId(player);
                // Health defaults to 25 when the ZDO has no value, so only a recorded health of
                // zero or below counts as dead.
                if (actor == 0 || player.GetFloat(ZDOVars.s_health, 25f) <= 0) return;
                Request action = (Request)packet.ReadInt();
                // Rejects action numbers outside the enum before anything else is read.
                if (action < Request.List || action > Request.Staff) return;
                ZDO monument = action == Request.Staff ? null : ZDOMan.instance.GetZDO(packet.ReadZDOID());
                Vector3 at = player.GetPosition();
                // AtMonument requires the monument prefab and a squared distance of at most 36,
                // that is, within 6 m of the player.
                if (action != Request.Staff && !AtMonument(monument, at)) { Result(sender, 0, actor, false, 0, 0, "Move within reach of the recall monument.", ZDOID.None); return; }
                if (action == Request.List) { SendRoster(sender, actor, monument); return; }
                // Allows one transaction per player and one per monument, so a deposit on a
                // monument also blocks recalls from it.
                if (active.ContainsKey(actor) || monument != null && MonumentBusy(monument.m_uid)) { Result(sender, 0, actor, false, 0, 0, "A recall transaction is in progress.", ZDOID.None); return; }
                // The 8 s deadline covers the payment round trip; StartMoves later replaces it
                // with a 10 s window.
                var recall = new Recall { Action = action, Id = ++nextId, Peer = sender, Actor = actor, Player = player.m_uid, Monument = monument?.m_uid ?? ZDOID.None, Deadline = Time.unscaledTime + 8f };
                string error = Prepare(recall, player, monument, packet);
                if (error != null) { Result(sender, 0, actor, false, 0, 0, error, ZDOID.None); return; }
                active.Add(actor, recall);
                // The payment packet carries id, actor, health, Eitr and core amount. For Staff
                // the core amount is 0, which sends ReceivePay down the health-and-Eitr branch.
                if (action == Request.Monument) StartMoves(recall);
                else { var payment = new ZPackage(); payment.Write(recall.Id); payment.Write(actor); payment.Write(recall.Health); payment.Write(recall.Eitr); payment.Write(recall.Deposit); rpc.InvokeRoutedRPC(sender, PayRpc, payment); }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Recall request: {e}"); }
        }
        /// <summary>
        /// Resolves the sender's player ZDO. The host uses its own local player, and other peers
        /// use their character ZDO, which must be owned by that same peer.
        /// </summary>
        private static ZDO PlayerData(long sender)
        {
            if (sender == LocalPeer) return GameAccess.Data(Player.m_localPlayer);
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO data = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (data == null || data.GetOwner() != sender) return null; return data;
        }
        private static bool AtMonument(ZDO monument, Vector3 player) => monument != null && monument.GetPrefab() == RecallContent.MonumentHash && (monument.GetPosition() - player).sqrMagnitude <= 36f;
        /// <summary>
        /// Linear scan of active; a monument stays busy while any recall, a deposit included, names
        /// it.
        /// </summary>
        private static bool MonumentBusy(ZDOID monument) { foreach (Recall recall in active.Values) if (recall.Monument == monument) return true; return false; }

        /// <summary>
        /// Validates the rest of the packet, fills the Recall, and returns an error text or null.
        /// Reads must follow the client's write order: Deposit reads an amount, Staff reads the
        /// skill factor and then ground, and Monument reads the selection and then ground.
        /// </summary>
        private static string Prepare(Recall recall, ZDO player, ZDO monument, ZPackage packet)
        {
            if (recall.Action == Request.Deposit)
            {
                int amount = packet.ReadInt();
                if (amount != 1 && amount != 5) return "Choose one or five Surtling Cores.";
                ZDO depositedBank = GetBank(monument, false);
                // Guards the stored balance against int overflow. A missing bank is created later,
                // in ReceivePaid.
                if (depositedBank != null && depositedBank.GetInt(BalanceKey) > int.MaxValue - amount) return "The monument's storage is full.";
                recall.Deposit = amount; return null;
            }
            Vector3 origin = player.GetPosition();
            HashSet<ZDOID> selected = null;
            bool staff = recall.Action == Request.Staff;
            if (staff)
            {
                // When the host casts, it checks the item it really has equipped. For remote
                // casters only the synced right-hand item hash and quality are available.
                ItemDrop.ItemData weapon = recall.Peer == LocalPeer ? Player.m_localPlayer?.GetCurrentWeapon() : null;
                if (weapon != null ? !RecallContent.IsStaff(weapon) : player.GetInt(ZDOVars.s_rightItem) != RecallContent.StaffHash) return "Equip the Staff of Recall first.";
                recall.Quality = RecallRules.Quality(weapon?.m_quality ?? player.GetInt(ZDOVars.s_rightItemQuality, 1));
                // Host-side cooldown check, separate from the client's own check in CastStaff.
                if (cooldowns.TryGetValue(recall.Actor, out long until) && until > RecallContent.Now) return "Your Staff of Recall is still on cooldown.";
                float skill = packet.ReadSingle();
                // The skill value comes from the client, so NaN and infinity are rejected before
                // RecallRules.CostFactor uses it.
                if (float.IsNaN(skill) || float.IsInfinity(skill)) return "Invalid Blood Magic value.";
                float factor = RecallRules.CostFactor(skill);
                recall.Health = Plugin.Settings.RecallHealthCost.Value * factor;
                recall.Eitr = Plugin.Settings.RecallEitrCost.Value * factor;
                // Health must stay above the cost, so a cast that would bring health to zero is
                // refused.
                if (player.GetFloat(ZDOVars.s_health, 25f) <= recall.Health) return "You need more health to cast recall.";
            }
            else
            {
                int count = packet.ReadInt();
                if (count < 1 || count > RecallRules.MaxBatch) return "Choose 1–32 companions.";
                selected = new HashSet<ZDOID>();
                // The HashSet collapses duplicate ids, so the selection can end up smaller than
                // count.
                for (int i = 0; i < count; i++) selected.Add(packet.ReadZDOID());
            }
            // ReadGround discards points that are too far from the destination, too high or low,
            // or too close together.
            List<Vector3> ground = ReadGround(packet, staff ? origin : monument.GetPosition());
            if (ground.Count == 0) return "Recall needs clear ground nearby.";
            List<Entry> candidates = EligibleEntries(recall.Actor, staff, origin, selected);
            if (candidates.Count == 0) return staff ? "You have no distant followers to recall." : "None of the selected companions can be recalled.";
            // Staff recalls take as many of the nearest companions as there are ground points.
            // Monument recalls need one point for every eligible selected companion.
            if (!staff && ground.Count < candidates.Count) return "There is not enough clear ground for that selection.";
            // Candidates are sorted nearest first and ground points come ring by ring from the
            // inside. So the closest companion gets the first, innermost point.
            for (int i = 0; i < candidates.Count && i < ground.Count; i++)
            {
                ZDO data = ZDOMan.instance.GetZDO(candidates[i].Id);
                // The revision is captured now, so Move refuses a companion whose state changed
                // before its turn.
                recall.Arrivals.Add(new Arrival { Id = data.m_uid, Revision = data.GetLong(CompanionState.RevisionKey), Point = ground[i] });
            }
            if (!staff)
            {
                int required = RecallRules.Cores(recall.Arrivals.Count);
                ZDO bank = GetBank(monument, false);
                if (bank == null || bank.GetInt(BalanceKey) < required) return $"The monument needs {required} Surtling Core{(required == 1 ? "" : "s")}.";
                // Cores are reserved by taking them from the bank at once; Finish returns what the
                // moved count did not use.
                bank.Set(BalanceKey, bank.GetInt(BalanceKey) - required);
                recall.ReservedCores = required;
            }
            return null;
        }

        /// <summary>
        /// Lists tamed companions the actor may recall, nearest to origin first. selected limits
        /// the scan to the given ids, and staff also skips companions already within command range.
        /// Companions in another active recall, with a pending command, dead or ridden are skipped.
        /// The dead and ridden checks only apply when the companion is loaded.
        /// </summary>
        private static List<Entry> EligibleEntries(long actor, bool staff, Vector3 origin, HashSet<ZDOID> selected = null)
        {
            var entries = new List<Entry>(); var objects = GameAccess.Objects; if (objects == null) return entries;
            string actorName = GameAccess.PlayerName(actor);
            float range = CompanionNetwork.CommandRange;
            foreach (ZDO data in objects.Values)
            {
                if (selected != null && !selected.Contains(data.m_uid) || !GameAccess.Tamed(data)) continue;
                CompanionState state = RecallState(data, actor, actorName);
                if (!RecallRules.CanRecall(state, actor, staff) || Loyalty.BondBroken(data)) continue;
                float distance = (data.GetPosition() - origin).magnitude;
                if (staff && distance <= range) continue;
                if (!GameAccess.Eligible(data) || TargetBusy(data.m_uid) || CompanionNetwork.HasPendingCommand(data.m_uid)) continue;
                GameObject go = GameAccess.Instance(data.m_uid), prefab = GameAccess.Prefab(data);
                var character = go ? go.GetComponent<Character>() : null; var tameable = go ? go.GetComponent<Tameable>() : null;
                if (character != null && character.IsDead() || tameable != null && tameable.HaveRider()) continue;
                var prefabCharacter = prefab ? prefab.GetComponent<Character>() : null;
                // The name falls back from hover name to tamed name, then to the prefab
                // character's name, the prefab name or "Companion". It is cut to 120 characters
                // for the roster packet.
                string name = character?.GetHoverName() ?? data.GetString(ZDOVars.s_tamedName); if (string.IsNullOrWhiteSpace(name)) name = prefabCharacter?.m_name ?? (prefab ? prefab.name : "Companion"); if (name.Length > 120) name = name.Substring(0, 120);
                entries.Add(new Entry { Id = data.m_uid, Name = name, Following = state.Controller == actor, Summon = state.IsSummon || GameAccess.IsSummon(data), Distance = distance });
            }
            entries.Sort((a, b) => a.Distance.CompareTo(b.Distance)); return entries;
        }
        /// <summary>
        /// For a companion with no recorded revision or handler whose saved follow name equals the
        /// actor's name, builds its state through GameAccess.ControlState; otherwise returns the
        /// stored state.
        /// </summary>
        private static CompanionState RecallState(ZDO data, long actor, string name)
        {
            CompanionState state = CompanionState.Read(data);
            return state.Revision == 0 && state.Handler == 0 && GameAccess.SavedFollow(data) == name ? GameAccess.ControlState(state, GameAccess.IsSummon(data), name, actor, name) : state;
        }
        /// <summary>
        /// True while the companion is an arrival in any active recall, even one already done, so
        /// no companion is claimed twice.
        /// </summary>
        internal static bool TargetBusy(ZDOID id) { foreach (Recall recall in active.Values) foreach (Arrival a in recall.Arrivals) if (a.Id == id) return true; return false; }

        /// <summary>
        /// Roster layout is monument id, bank balance (0 without a bank) and count, then id, name,
        /// following, summon and distance for each entry. ReceiveRoster reads the same order.
        /// </summary>
        private static void SendRoster(long peer, long actor, ZDO monument)
        {
            List<Entry> entries = EligibleEntries(actor, false, monument.GetPosition());
            var roster = new ZPackage(); roster.Write(monument.m_uid); roster.Write(GetBank(monument, false)?.GetInt(BalanceKey) ?? 0); roster.Write(entries.Count);
            foreach (Entry entry in entries) { roster.Write(entry.Id); roster.Write(entry.Name); roster.Write(entry.Following); roster.Write(entry.Summon); roster.Write(entry.Distance); }
            rpc.InvokeRoutedRPC(peer, RosterRpc, roster);
        }
        /// <summary>
        /// Client side: rebuilds the roster and hands it to the menu; a malformed packet is logged.
        /// </summary>
        private static void ReceiveRoster(long sender, ZPackage packet)
        {
            if (!FromHost(sender)) return;
            try
            {
                ZDOID monument = packet.ReadZDOID(); int balance = packet.ReadInt(), count = packet.ReadInt(); var entries = new List<Entry>(count);
                for (int i = 0; i < count; i++) entries.Add(new Entry { Id = packet.ReadZDOID(), Name = packet.ReadString(), Following = packet.ReadBool(), Summon = packet.ReadBool(), Distance = packet.ReadSingle() });
                CompanionMenu.SetMonument(monument, balance, entries);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Recall roster: {e}"); }
        }

        /// <summary>
        /// The client pays for a host-approved recall. A repeated request with the same id is
        /// acknowledged as paid without a second charge. Cores above zero means a deposit taken
        /// from the inventory. Cores of zero means a staff cast, rechecked locally against weapon,
        /// teleporting, cooldown, health and Eitr. The answer always goes back to the host.
        /// </summary>
        private static void ReceivePay(long sender, ZPackage packet)
        {
            if (!FromHost(sender)) return;
            long id = packet.ReadLong(), actor = packet.ReadLong(); float healthNeed = packet.ReadSingle(), eitrNeed = packet.ReadSingle(); int cores = packet.ReadInt();
            var player = Player.m_localPlayer; bool paid = localPayment != null && localPayment.Id == id;
            if (!paid && localPayment == null && player && player.GetPlayerID() == actor && !player.IsDead())
            {
                var inventory = player.GetInventory();
                // The Eitr check scales the cost by Game.m_eitrRate. The recorded Eitr is the
                // actual drop, so a refund returns what UseEitr really removed.
                if (cores > 0 && inventory.CountItems(RecallContent.CoreName) >= cores)
                { inventory.RemoveItem(RecallContent.CoreName, cores); localPayment = new Payment { Id = id, Actor = actor, Cores = cores }; paid = true; }
                else if (cores == 0 && RecallContent.IsStaff(player.GetCurrentWeapon()) && !player.IsTeleporting() && RecallContent.CooldownUntil(player) <= RecallContent.Now && player.GetHealth() > healthNeed && player.GetEitr() >= eitrNeed * Game.m_eitrRate)
                { float oldEitr = player.GetEitr(); player.UseHealth(healthNeed); player.UseEitr(eitrNeed); localPayment = new Payment { Id = id, Actor = actor, Health = healthNeed, Eitr = oldEitr - player.GetEitr() }; paid = true; }
            }
            ToHost(PaidRpc, id, paid);
        }
        /// <summary>
        /// The host receives the payment reply. It must come from the requesting peer, and it is
        /// ignored once moves have started, so late or repeated replies do nothing. A refusal
        /// finishes with moved 0, which makes the client refund.
        /// </summary>
        private static void ReceivePaid(long sender, long id, bool paid)
        {
            if (!Host || !Ready || !FindOperation(sender, id, out Recall recall) || recall.Moving) return;
            if (!paid) { Finish(recall, 0, recall.Action == Request.Deposit ? $"Carry {recall.Deposit} Surtling Core{(recall.Deposit == 1 ? "" : "s")} to charge the monument." : "You need enough health and Eitr to cast recall."); return; }
            ZDO player = ZDOMan.instance.GetZDO(recall.Player), monument = ZDOMan.instance.GetZDO(recall.Monument);
            // The caster is checked again after payment: the sender must still own the player ZDO,
            // and the player must be alive.
            if (player == null || player.GetOwner() != sender || player.GetFloat(ZDOVars.s_health, 25f) <= 0) { Finish(recall, 0, "The recall caster is unavailable."); return; }
            if (recall.Action == Request.Deposit)
            {
                // A deposit needs the player still within reach, and this is the only place a bank
                // is created.
                ZDO bank = AtMonument(monument, player.GetPosition()) ? GetBank(monument, true) : null;
                if (bank != null) { bank.Set(BalanceKey, bank.GetInt(BalanceKey) + recall.Deposit); Finish(recall, recall.Deposit, $"Stored {recall.Deposit} Surtling Core{(recall.Deposit == 1 ? "" : "s")}."); }
                else Finish(recall, 0, "The recall monument is unavailable.");
                return;
            }
            // 625 is 25 squared, so every destination must lie within 25 m of the caster's current
            // position. Moving away during payment cancels the recall.
            if (recall.Arrivals.Exists(a => (a.Point - player.GetPosition()).sqrMagnitude > 625f)) { Finish(recall, 0, "You moved too far from the recall destination."); return; }
            StartMoves(recall);
        }
        /// <summary>
        /// Matches both id and sender, so one peer cannot settle another player's recall.
        /// </summary>
        private static bool FindOperation(long sender, long id, out Recall operation) { foreach (Recall recall in active.Values) if (recall.Id == id && recall.Peer == sender) { operation = recall; return true; } operation = null; return false; }

        /// <summary>
        /// Setting Moving blocks further payment replies, and every arrival gets a 10 s window from
        /// now.
        /// </summary>
        private static void StartMoves(Recall recall) { recall.Moving = true; recall.Deadline = Time.unscaledTime + 10f; foreach (Arrival arrival in recall.Arrivals) Dispatch(recall, arrival); }
        /// <summary>
        /// Sends one companion to its point through the ZDO's owner. A missing ZDO counts as done
        /// but not moved, and a ZDO already stamped with this recall id counts as moved. The host
        /// claims an unowned ZDO and moves it locally. Otherwise a MoveRpc goes to the owner, with
        /// a retry due 1.25 s later.
        /// </summary>
        private static void Dispatch(Recall recall, Arrival arrival)
        {
            ZDO data = ZDOMan.instance.GetZDO(arrival.Id); if (data == null) { arrival.Done = true; return; }
            if (data.GetLong(MoveKey) == recall.Id) { arrival.Done = arrival.Moved = true; return; }
            long owner = data.GetOwner(); if (owner == 0) { owner = LocalPeer; data.SetOwner(owner); }
            arrival.Peer = owner; arrival.NextRetry = Time.unscaledTime + 1.25f;
            if (owner == LocalPeer) { arrival.Moved = Move(data, recall.Id, arrival.Revision, recall.Actor, recall.Action == Request.Staff, arrival.Point); arrival.Done = true; return; }
            var move = new ZPackage(); move.Write(recall.Id); move.Write(arrival.Id); move.Write(arrival.Revision); move.Write(recall.Actor); move.Write(recall.Action == Request.Staff); move.Write(arrival.Point); rpc.InvokeRoutedRPC(owner, MoveRpc, move);
        }
        /// <summary>
        /// Runs on the peer the host thinks owns the companion. If it no longer owns the ZDO it
        /// sends no answer, and the host re-dispatches when ownership changes or the retry time
        /// passes.
        /// </summary>
        private static void ReceiveMove(long sender, ZPackage packet)
        {
            if (!FromHost(sender)) return;
            try
            {
                long id = packet.ReadLong(); ZDOID target = packet.ReadZDOID(); long revision = packet.ReadLong(), actor = packet.ReadLong(); bool staff = packet.ReadBool(); Vector3 point = packet.ReadVector3();
                int moved = -1; ZDO data = ZDOMan.instance.GetZDO(target);
                if (data != null && data.IsOwner()) moved = Move(data, id, revision, actor, staff, point) ? 1 : 0;
                if (moved >= 0) ToHost(MovedRpc, id, target, moved == 1);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Recall teleport: {e}"); }
        }
        /// <summary>
        /// Teleports one owned companion and stamps MoveKey with the recall id. It refuses when the
        /// revision changed since Prepare, the bond is broken, or the actor may no longer recall
        /// it. A repeated call with the same id returns true without moving again, so retries are
        /// idempotent.
        /// </summary>
        private static bool Move(ZDO data, long id, long revision, long actor, bool staff, Vector3 point)
        {
            if (!data.IsOwner() || !GameAccess.Tamed(data) || data.GetLong(CompanionState.RevisionKey) != revision || Loyalty.BondBroken(data) || !RecallRules.CanRecall(RecallState(data, actor, GameAccess.PlayerName(actor)), actor, staff)) return false;
            if (data.GetLong(MoveKey) == id) return true;
            GameObject go = GameAccess.Instance(data.m_uid);
            if (go)
            {
                var character = go.GetComponent<Character>();
                var tameable = go.GetComponent<Tameable>();
                if (character == null || character.IsDead() || tameable != null && tameable.HaveRider()) return false;
                // The Rigidbody position and velocity are set as well, so physics does not carry
                // the old position or momentum past the teleport.
                var body = go.GetComponent<Rigidbody>(); go.transform.position = point; if (body) { body.position = point; if (!body.isKinematic) body.linearVelocity = Vector3.zero; }
                var ai = go.GetComponent<MonsterAI>();
                if (ai != null) BehaviorPatches.ClearTargets(ai);
            }
            else if (data.GetFloat(ZDOVars.s_health, 1f) <= 0f) return false;
            data.SetPosition(point);
            // Patrolling companions get their patrol point moved along with them.
            if (data.GetBool(ZDOVars.s_patrol)) data.Set(ZDOVars.s_patrolPoint, point);
            if (go && data.GetBool(ZDOVars.s_patrol)) go.GetComponent<BaseAI>()?.SetPatrolPoint();
            // ForceSendZDO pushes the new position and stamp out at once, so the host's Tick sees
            // the stamp even if the MovedRpc reply is lost.
            data.Set(MoveKey, id); ZDOMan.instance.ForceSendZDO(data.m_uid); return true;
        }
        /// <summary>
        /// Accepts a move result only from the peer the arrival was sent to, and only once per
        /// arrival.
        /// </summary>
        private static void ReceiveMoved(long sender, long id, ZDOID target, bool moved)
        {
            if (!Host || !Ready) return;
            foreach (Recall recall in active.Values) if (recall.Id == id && recall.Moving)
            foreach (Arrival arrival in recall.Arrivals) if (arrival.Id == target && arrival.Peer == sender && !arrival.Done)
            { arrival.Moved = moved; arrival.Done = true; return; }
        }

        /// <summary>
        /// Runs on every peer each frame, and all peers re-check Blood Magic sickness once a
        /// second. The host then destroys the orphaned bank ZDOs it owns and advances active
        /// recalls. A moving recall finishes once every arrival is done, and any recall finishes at
        /// its deadline.
        /// </summary>
        internal static void Tick()
        {
            if (!Ready) return;
            if (Time.unscaledTime >= nextEffectCheck) { nextEffectCheck = Time.unscaledTime + 1f; RecallContent.RestoreSickness(Player.m_localPlayer); }
            if (!Host) return;
            foreach (ZDOID id in orphanedBanks) { ZDO bank = ZDOMan.instance.GetZDO(id); if (bank != null && bank.IsOwner()) ZDOMan.instance.DestroyZDO(bank); }
            orphanedBanks.Clear();
            if (active.Count == 0) return;
            due.Clear();
            foreach (Recall recall in active.Values)
            {
                // Starting from Moving means a recall still waiting for payment can only become
                // due through its deadline.
                bool finished = recall.Moving;
                if (recall.Moving)
                    foreach (Arrival arrival in recall.Arrivals)
                    if (!arrival.Done)
                    {
                        ZDO data = ZDOMan.instance.GetZDO(arrival.Id);
                        if (data == null) arrival.Done = true;
                        else if (data.GetLong(MoveKey) == recall.Id) arrival.Done = arrival.Moved = true;
                        else if (data.GetOwner() != arrival.Peer || Time.unscaledTime >= arrival.NextRetry) Dispatch(recall, arrival);
                        finished &= arrival.Done;
                    }
                if (finished || Time.unscaledTime >= recall.Deadline) due.Add(recall);
            }
            foreach (Recall recall in due)
            {
                // Counts only arrivals confirmed as moved, so arrivals that timed out count as
                // failures.
                int moved = 0; foreach (Arrival arrival in recall.Arrivals) if (arrival.Moved) moved++;
                Finish(recall, moved, moved == 0 ? "No companions could be recalled." : $"Recalled {moved} companion{(moved == 1 ? "" : "s")}.");
            }
            due.Clear();
        }
        /// <summary>
        /// Settles a recall: removes it, starts the staff cooldown only if at least one companion
        /// moved, returns unused reserved cores, tells the requester and refreshes the monument
        /// roster.
        /// </summary>
        private static void Finish(Recall recall, int moved, string text)
        {
            active.Remove(recall.Actor); int cooldown = 0, sickness = 0;
            if (recall.Action == Request.Staff && moved > 0) { cooldown = RecallRules.Cooldown(recall.Quality); sickness = RecallRules.Sickness(recall.Quality); cooldowns[recall.Actor] = RecallContent.Now + cooldown; }
            if (recall.ReservedCores > 0 && banks.TryGetValue(recall.Monument, out ZDOID bankId))
            {
                // The refund is ReservedCores minus RecallRules.Cores(moved). For example, 5
                // reserved with Cores(moved) of 3 puts 2 back in the bank.
                int used = RecallRules.Cores(moved); ZDO bank = ZDOMan.instance.GetZDO(bankId); if (bank != null) bank.Set(BalanceKey, bank.GetInt(BalanceKey) + recall.ReservedCores - used);
                if (moved > 0) text += $" Used {used} Surtling Core{(used == 1 ? "" : "s")}.";
            }
            Result(recall.Peer, recall.Id, recall.Actor, moved > 0, cooldown, sickness, text, recall.Action == Request.Monument ? recall.Monument : ZDOID.None);
            ZDO monument = ZDOMan.instance.GetZDO(recall.Monument); if (monument != null) SendRoster(recall.Peer, recall.Actor, monument);
        }
        /// <summary>
        /// Id 0 marks a rejection sent before a Recall existed. It never matches a local payment,
        /// so nothing is refunded.
        /// </summary>
        private static void Result(long peer, long id, long actor, bool success, int cooldown, int sickness, string text, ZDOID monument = default)
        { var result = new ZPackage(); result.Write(id); result.Write(actor); result.Write(success); result.Write(cooldown); result.Write(sickness); result.Write(text); result.Write(monument); rpc.InvokeRoutedRPC(peer, FinishRpc, result); }
        /// <summary>
        /// The client settles its side. On failure it gives back the recorded health, Eitr and
        /// cores, and drops cores at its feet when the inventory is full. On a successful staff
        /// cast it applies cooldown and sickness. localPayment is cleared either way, so a new
        /// recall can start.
        /// </summary>
        private static void ReceiveFinish(long sender, ZPackage packet)
        {
            if (!FromHost(sender)) return;
            long id = packet.ReadLong(), actor = packet.ReadLong(); bool success = packet.ReadBool(); int cooldown = packet.ReadInt(), sickness = packet.ReadInt(); string text = packet.ReadString(); ZDOID monument = packet.ReadZDOID();
            var player = Player.m_localPlayer; if (!player || player.GetPlayerID() != actor) return;
            if (localPayment != null && localPayment.Id == id && localPayment.Actor == actor)
            {
                if (!success)
                {
                    if (localPayment.Health > 0) player.Heal(localPayment.Health);
                    if (localPayment.Eitr > 0) player.AddEitr(localPayment.Eitr);
                    if (localPayment.Cores > 0)
                    {
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(RecallContent.CoreItem);
                        if (prefab)
                        {
                            var inventory = player.GetInventory();
                            for (int i = 0; i < localPayment.Cores; i++)
                                if (!inventory.AddItem(prefab, 1))
                                    ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, player.transform.position, Quaternion.identity);
                        }
                    }
                }
                else if (cooldown > 0) RecallContent.FinishCast(player, cooldown, sickness);
                localPayment = null;
            }
            if (success && monument != ZDOID.None) CompanionMenu.ClearMonumentSelection(monument);
            Plugin.Notify(text);
        }

        /// <summary>
        /// Looks up the bank ZDO for a monument, building the index first. Only create makes a new
        /// persistent bank at the monument's position, linked back through MonumentKey.
        /// </summary>
        private static ZDO GetBank(ZDO monument, bool create)
        {
            IndexBanks(); if (banks.TryGetValue(monument.m_uid, out ZDOID id)) return ZDOMan.instance.GetZDO(id);
            if (!create) return null;
            ZDO bank = ZDOMan.instance.CreateNewZDO(monument.GetPosition(), RecallContent.BankHash); bank.SetPrefab(RecallContent.BankHash); bank.Persistent = true; bank.Set(MonumentKey, monument.m_uid);
            banks.Add(monument.m_uid, bank.m_uid); return bank;
        }
        /// <summary>
        /// Runs once until Reset. The host takes ownership of every bank ZDO. A bank whose linked
        /// monument is gone or has another prefab goes into orphanedBanks, and Tick destroys it
        /// along with its balance. If the object table is not available yet, indexing waits for a
        /// later call.
        /// </summary>
        private static void IndexBanks()
        {
            if (bankIndexReady) return;
            var objects = GameAccess.Objects;
            if (objects == null) return;
            foreach (ZDO bank in objects.Values)
            {
                if (bank.GetPrefab() != RecallContent.BankHash) continue;
                ZDOID monumentId = bank.GetZDOID(MonumentKey); bank.SetOwner(LocalPeer);
                if (objects.TryGetValue(monumentId, out ZDO monument) && monument.GetPrefab() == RecallContent.MonumentHash) banks[monumentId] = bank.m_uid;
                else orphanedBanks.Add(bank.m_uid);
            }
            bankIndexReady = true;
        }
        /// <summary>
        /// Host only: unlinks the monument's bank and queues it for destruction on the next Tick.
        /// </summary>
        internal static void MonumentDestroyed(ZDOID id) { if (!Host || !banks.TryGetValue(id, out ZDOID bank)) return; banks.Remove(id); orphanedBanks.Add(bank); }
        /// <summary>
        /// Samples up to MaxBatch landing points on up to four rings 3.5 m apart, with 6, 12, 18
        /// and 24 slots. Odd rings are rotated by half a slot, so ring 1 slot 0 sits at 30 degrees
        /// and 3.5 m, and ring 2 slot 0 at 0 degrees and 7 m.
        /// </summary>
        private static void WriteGround(ZPackage packet, Vector3 origin)
        {
            var points = new List<Vector3>(RecallRules.MaxBatch); int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small"), blocked = mask | LayerMask.GetMask("character", "character_net", "vehicle");
            for (int ring = 1; ring <= 4 && points.Count < RecallRules.MaxBatch; ring++)
            {
                float radius = 3.5f * ring;
                for (int i = 0; i < 6 * ring && points.Count < RecallRules.MaxBatch; i++)
                {
                    float angle = ((i + ring % 2 * .5f) * Mathf.PI * 2) / (6 + 6 * (ring - 1)); Vector3 from = origin + new Vector3(Mathf.Cos(angle) * radius, 1.8f, Mathf.Sin(angle) * radius);
                    // The ray starts 1.8 m up and reaches 3.6 m, so only ground within 1.8 m of
                    // the origin's height counts. Normals with an up component below 0.65 reject
                    // steep slopes.
                    if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 3.6f, mask, QueryTriggerInteraction.Ignore) || hit.normal.y < .65f) continue;
                    Vector3 point = hit.point + Vector3.up * .15f; if (ZoneSystem.instance && point.y <= ZoneSystem.instance.m_waterLevel) continue;
                    // The capsule has a 1 m radius and spans from 0.1 m to 3.7 m above the point,
                    // so spots blocked by solids, characters or vehicles are rejected.
                    if (!Physics.CheckCapsule(point + Vector3.up * 1.1f, point + Vector3.up * 2.7f, 1f, blocked, QueryTriggerInteraction.Ignore)) points.Add(point);
                }
            }
            packet.Write(points.Count); foreach (Vector3 point in points) packet.Write(point);
        }
        /// <summary>
        /// Host-side filter for the client's points, and a count out of range yields an empty list.
        /// Points must lie within MaxArrivalRadius of origin and within 3 m vertically. Each must
        /// also be at least 2.8 m from every point already accepted, since 7.84 is 2.8 squared.
        /// </summary>
        private static List<Vector3> ReadGround(ZPackage packet, Vector3 origin)
        {
            int count = packet.ReadInt(); var points = new List<Vector3>(RecallRules.MaxBatch); if (count < 0 || count > RecallRules.MaxBatch) return points;
            for (int i = 0; i < count; i++)
            {
                Vector3 point = packet.ReadVector3();
                if ((point - origin).sqrMagnitude <= RecallRules.MaxArrivalRadius * RecallRules.MaxArrivalRadius && Mathf.Abs(point.y - origin.y) <= 3f && !points.Exists(other => (point - other).sqrMagnitude < 7.84f)) points.Add(point);
            }
            return points;
        }
    }
}
