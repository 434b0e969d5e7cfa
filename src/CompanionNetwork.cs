/*
 * Runs host-authoritative commands for tamed creatures and summons over the game's routed RPC
 * layer. A local request goes to the host, or is handled in place when this peer is the host.
 * Handle or HandleFollowerOrder checks it against fresh ZDO state and Rules.Decide. Dispatch then
 * records a Pending entry and applies the new CompanionState locally or routes it to the peer that
 * owns the creature's simulation. On clients Tick polls host settings; on the host it drains
 * queued summon slots and confirms or times out pending commands by comparing stored state with
 * the expected result. Register must bind to the live ZRoutedRpc instance first, and every
 * register or Reset clears the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DraleVia
{
    /// <summary>
    /// Routed client/host protocol. The host validates and assigns authority, the
    /// creature's simulation owner applies it, and the client receives the final
    /// result. Any invalid packet fails closed.
    /// </summary>
    internal static class CompanionNetwork
    {
        /// <summary>
        /// Request, apply and result form the three hops of one command: requester to host, host to
        /// simulation owner, host back to requester.
        /// </summary>
        private const string RequestRpc = "KC_Request_v12";
        private const string ApplyRpc = "KC_Apply_v12";
        private const string ResultRpc = "KC_Result_v12";
        /// <summary>
        /// Written first into every package this class sends and checked first on receipt. On a
        /// mismatch most receivers drop the packet, while ReceiveRequest answers "Version
        /// mismatch.".
        /// </summary>
        private const int Protocol = 14;
        private const string BoundsRequestRpc = "KC_BoundsRequest_v12";
        private const string BoundsResultRpc = "KC_BoundsResult_v12";
        private const string SpawnRpc = "KC_Summon_v12";
        private const string KillRpc = "KC_CompanionKill_v12";
        private const string KillXpRpc = "KC_CompanionKillXp_v12";
        private const string FollowerOrderRpc = "KC_FollowerOrder_v1";

        /// <summary>
        /// One in-flight command per creature, keyed by its ZDOID. A present key blocks further
        /// commands for that creature, and CountRoster reads the After state so unconfirmed claims
        /// and follows already count toward limits. Entries leave through CompleteCommand, through
        /// Dispatch's failure path, or through ClearState.
        /// </summary>
        private static readonly Dictionary<ZDOID, Pending> pending = new Dictionary<ZDOID, Pending>();
        /// <summary>
        /// Host-side queue of summon slot requests, keyed by creature id and drained by Tick.
        /// </summary>
        private static readonly Dictionary<ZDOID, SummonRequest> summoning = new Dictionary<ZDOID, SummonRequest>();
        /// <summary>
        /// Requesting-side throttle per summon ZDO. The weak table lets entries disappear together
        /// with their ZDO.
        /// </summary>
        private static readonly ConditionalWeakTable<ZDO, SummonRetry> summonRetries = new ConditionalWeakTable<ZDO, SummonRetry>();
        /// <summary>
        /// Time of the last accepted command per sender, read by BeginCommand. Sender 0 stands for
        /// the host's own local player.
        /// </summary>
        private static readonly Dictionary<long, float> lastRequest = new Dictionary<long, float>();
        /// <summary>
        /// Client copies of host settings from ReceiveBounds. The properties above read them only
        /// while hasBounds is set.
        /// </summary>
        private static DistanceBounds remoteBounds;
        private static bool hasBounds;
        private static bool hasRoster;
        private static bool remoteSummonsEnabled;
        private static bool remoteFollowerOrders;
        private static bool remoteFollowerCombat;
        private static bool remoteAutoFill;
        private static int remoteRange;
        private static RosterUsage remoteRoster;
        private static (float PerMinute, float PerLevel, float PerKill) remoteTraining;
        private static (float Meal, float Daily) remoteNeckHealing;
        /// <summary>
        /// Rules object the host last versioned. The comparison is by reference, so a new rules
        /// instance raises loyaltyVersion even when its contents are unchanged.
        /// </summary>
        private static LoyaltyRules sentLoyalty;
        private static LoyaltyRules remoteLoyalty;
        /// <summary>
        /// The host counts loyaltyVersion up. remoteLoyaltyVersion is what the client last
        /// received, and the client echoes it back so the host resends rules only when the two
        /// differ.
        /// </summary>
        private static int loyaltyVersion, remoteLoyaltyVersion;
        /// <summary>
        /// Earliest realtime for the next client settings request. Resetting it to zero forces a
        /// request on the next Tick.
        /// </summary>
        private static float nextBoundsRequest;
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on. IsReady compares it with the
        /// live instance, so a new session counts as not ready until Register runs again.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Host only, null elsewhere. Keyed by the victim ZDO, so a second report of the same kill
        /// finds its receipt and earns nothing.
        /// </summary>
        private static ConditionalWeakTable<ZDO, KillReceipt> killReceipts;
        private sealed class KillReceipt
        {
            internal ZDOID Victim;
        }

        private sealed class SummonRetry
        {
            internal float Next;
        }

        /// <summary>
        /// Before is the control state the decision was made from and After is the state the owner
        /// should write. Requester 0 means the host's local player. Order links the entry to a
        /// batched follower order, whose summary then replaces the single reply.
        /// </summary>
        private sealed class Pending
        {
            internal CompanionState Before;
            internal CompanionState After;
            internal float Deadline;
            internal long Requester;
            internal string Success;
            internal FollowerOrder Order;
        }

        /// <summary>
        /// Counts and limits for one player, filled by CountRoster on the host and copied to
        /// clients for display.
        /// </summary>
        internal struct RosterUsage
        {
            internal int Followers;
            internal int Claims;
            internal int FollowerLimit;
            internal int ClaimLimit;
        }

        /// <summary>
        /// Null on a client until its first settings sync.
        /// </summary>
        internal static LoyaltyRules LoyaltyRules =>
            IsHost ? Plugin.Settings.Loyalty.Rules
                : hasBounds ? remoteLoyalty : null;

        /// <summary>
        /// Until synced, a client shows its own configured range. Handle still checks distance
        /// against the host's setting.
        /// </summary>
        internal static int CommandRange => IsHost || !hasBounds
            ? Plugin.Settings.NearbyRange.Value : remoteRange;

        /// <summary>
        /// All three rates are zero when leadership is disabled, which also switches off kill
        /// crediting in CreditCompanionKill.
        /// </summary>
        private static (float PerMinute, float PerLevel, float PerKill) HostTraining =>
            !Plugin.Settings.LeadershipEnabled.Value ? default
                : (Plugin.Settings.FollowerXpPerMinute.Value,
                   Plugin.Settings.XpPerTamingLevel.Value,
                   Plugin.Settings.XpPerCompanionKill.Value);

        internal static (float PerMinute, float PerLevel, float PerKill) LeadershipTraining =>
            IsHost ? HostTraining : hasBounds ? remoteTraining : default;

        /// <summary>
        /// An unsynced client reports kills so the host can decide. After sync it reports only when
        /// the host grants a positive per-kill amount.
        /// </summary>
        internal static bool TracksCompanionKills =>
            IsReady && (!IsHost && !hasBounds || LeadershipTraining.PerKill > 0f);

        internal static (float Meal, float Daily) NeckHealing =>
            IsHost ? (Plugin.Settings.NeckMealHealPercent.Value,
                Plugin.Settings.NeckPassiveHealPercentPerDay.Value)
                : hasBounds ? remoteNeckHealing : default;

        /// <summary>
        /// Only when both switches are on does summon slot assignment respect the follower limit;
        /// otherwise ProcessSummon passes -1 as the limit.
        /// </summary>
        private static bool HostSummonGate =>
            Plugin.Settings.Summons.Value && Plugin.Settings.SummonSlotLimit.Value;

        /// <summary>
        /// A client treats summons as tracked until it is ready and has received the host's flag.
        /// </summary>
        internal static bool TracksSummons => IsHost
            ? Plugin.Settings.Summons.Value : !IsReady || !hasBounds || remoteSummonsEnabled;

        /// <summary>
        /// On a client this becomes true only after a host response contained bytes past the roster
        /// block.
        /// </summary>
        internal static bool SupportsFollowerOrders => IsHost || remoteFollowerOrders;

        internal static bool CanOrderFollowers => IsReady && SupportsFollowerOrders;

        internal static bool CanAutoFillFollowers => IsReady && (IsHost || remoteAutoFill);

        internal static bool CanOrderFollowerCombat =>
            CanOrderFollowers && (IsHost ? Plugin.Settings.Combat.Value : remoteFollowerCombat);

        /// <summary>
        /// Converts metre settings to whole centimetres, for example 2.5 m becomes 250 and 1.234 m
        /// becomes 123.
        /// </summary>
        private static DistanceBounds HostBounds => new DistanceBounds(
            Mathf.RoundToInt(Plugin.Settings.MinDistance.Value * 100f),
            Mathf.RoundToInt(Plugin.Settings.MaxDistance.Value * 100f),
            Mathf.RoundToInt(Plugin.Settings.DefaultDistance.Value * 100f),
            Plugin.Settings.IndividualDistance.Value);

        /// <summary>
        /// Returns the host's current limits for local menu display. Clients
        /// use the integer centimeter values last received from the host.
        /// </summary>
        internal static bool TryBounds(out DistanceBounds bounds)
        {
            // Before the first sync a client gets the default struct and false.
            bounds = IsHost ? HostBounds : remoteBounds;
            return IsHost || hasBounds;
        }

        /// <summary>
        /// Returns host-owned roster usage for UI preflight. It is advisory;
        /// the host still validates every confirmed command against fresh state.
        /// </summary>
        internal static bool TryRosterUsage(Player player, out RosterUsage usage)
        {
            // The host counts fresh state. A client returns the last roster the host sent, and
            // false if none has arrived since the last reset.
            if (IsHost)
            {
                usage = CountRoster(player.GetPlayerID(), player.GetPlayerName(),
                    Leadership.Level(player));
                return true;
            }
            usage = remoteRoster;
            return hasRoster;
        }

        /// <summary>
        /// Throttled to one attempt every 2 s. The request carries protocol, whether the menu shows
        /// slots (which asks for roster data), the known loyalty version and two revision numbers
        /// the host uses to decide what to send.
        /// </summary>
        private static void RequestBounds()
        {
            if (IsHost || !IsReady || Time.realtimeSinceStartup < nextBoundsRequest) return;
            // Set before the server lookup, so a missing server peer also waits 2 s before the
            // next attempt.
            nextBoundsRequest = Time.realtimeSinceStartup + 2f;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) return;
            ZPackage request = new ZPackage();
            request.Write(Protocol);
            request.Write(CompanionMenu.ShowsSlots);
            request.Write(remoteLoyaltyVersion);
            request.Write(TamedProgression.Revision);
            request.Write(TamingExperience.Revision);
            registered.InvokeRoutedRPC(server.m_uid, BoundsRequestRpc, new object[] { request });
        }

        /// <summary>
        /// ReceiveBounds must read the response in exactly this order: protocol, four bound fields,
        /// range, summons flag, three training rates, loyalty flag (plus version and rules), two
        /// healing rates, roster flag (plus four ints), combat flag, auto-fill flag, then optional
        /// progression data.
        /// </summary>
        private static void ReceiveBoundsRequest(long sender, ZPackage packet)
        {
            try
            {
                if (!IsHost || packet.ReadInt() != Protocol) return;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return;
                bool includeRoster = packet.ReadBool();
                int knownLoyaltyVersion = packet.ReadInt();
                // A request that ends after the loyalty version is still served. The two revisions
                // are read, and NotePeer called, only when bytes remain.
                bool hasProgressionRequest = packet.GetPos() < packet.Size();
                int knownProgression = hasProgressionRequest ? packet.ReadInt() : 0;
                int knownTaming = hasProgressionRequest ? packet.ReadInt() : 0;
                if (hasProgressionRequest) TamedProgression.NotePeer(peer);
                DistanceBounds bounds = HostBounds;
                ZPackage response = new ZPackage();
                response.Write(Protocol);
                response.Write(bounds.Min); response.Write(bounds.Max);
                response.Write(bounds.Default); response.Write(bounds.Enabled);
                var training = HostTraining;
                response.Write(Plugin.Settings.NearbyRange.Value);
                response.Write(Plugin.Settings.Summons.Value);
                response.Write(training.PerMinute); response.Write(training.PerLevel); response.Write(training.PerKill);
                LoyaltyRules rules = Plugin.Settings.Loyalty.Rules;
                // Starting from zero, the first request finds sentLoyalty null, raises the version
                // to 1, and differs from the client's 0, so the rules are sent.
                if (!ReferenceEquals(sentLoyalty, rules))
                {
                    sentLoyalty = rules;
                    loyaltyVersion++;
                }
                bool sendLoyalty = knownLoyaltyVersion != loyaltyVersion;
                response.Write(sendLoyalty);
                if (sendLoyalty)
                {
                    response.Write(loyaltyVersion);
                    LoyaltyConfig.Write(response, rules);
                }
                var neck = NeckHealing;
                response.Write(neck.Meal);
                response.Write(neck.Daily);

                // Roster data is looked up only when the client asked for it, and is written only
                // when a nonzero player id is found.
                ZDO requester = includeRoster ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                long playerId = GameAccess.PlayerId(requester);
                response.Write(playerId != 0L);
                if (playerId != 0L)
                {
                    RosterUsage usage = CountRoster(playerId, peer.m_playerName,
                        Leadership.Level(requester));
                    response.Write(usage.Followers); response.Write(usage.FollowerLimit);
                    response.Write(usage.Claims); response.Write(usage.ClaimLimit);
                }
                // Both flags are always written here. ReceiveBounds treats bytes at this position
                // as follower-order support, and the constant true is read there as the auto-fill
                // flag.
                response.Write(Plugin.Settings.Combat.Value);
                response.Write(true);
                if (hasProgressionRequest)
                {
                    TamedProgression.WriteSettings(response, knownProgression);
                    TamingExperience.WriteSamples(response, knownTaming);
                }
                registered.InvokeRoutedRPC(sender, BoundsResultRpc, new object[] { response });
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Distance settings request: " + exception); }
        }

        /// <summary>
        /// Accepted only from the current server peer. Each field is read in the order
        /// ReceiveBoundsRequest writes it.
        /// </summary>
        private static void ReceiveBounds(long sender, ZPackage packet)
        {
            if (IsHost || ZNet.instance == null || ZNet.instance.GetServerPeer()?.m_uid != sender) return;
            try
            {
                if (packet.ReadInt() != Protocol) return;
                remoteBounds = new DistanceBounds(packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadBool());
                remoteRange = packet.ReadInt();
                remoteSummonsEnabled = packet.ReadBool();
                remoteTraining = (packet.ReadSingle(), packet.ReadSingle(), packet.ReadSingle());
                if (packet.ReadBool())
                {
                    // The version is stored only after the rules parse. A failed read therefore
                    // leaves the old version, and the host sends the rules again on the next
                    // request.
                    int versionTag = packet.ReadInt();
                    remoteLoyalty = LoyaltyConfig.Read(packet);
                    remoteLoyaltyVersion = versionTag;
                }
                remoteNeckHealing = (packet.ReadSingle(), packet.ReadSingle());
                // When the block is absent, hasRoster and remoteRoster keep their previous values.
                if (packet.ReadBool())
                {
                    remoteRoster = new RosterUsage
                    {
                        Followers = packet.ReadInt(), FollowerLimit = packet.ReadInt(),
                        Claims = packet.ReadInt(), ClaimLimit = packet.ReadInt()
                    };
                    hasRoster = true;
                }
                // Bytes left here mean the host supports follower orders, and the next bool is its
                // combat flag.
                remoteFollowerOrders = packet.GetPos() < packet.Size();
                remoteFollowerCombat = remoteFollowerOrders && packet.ReadBool();
                remoteAutoFill = packet.GetPos() < packet.Size() && packet.ReadBool();
                if (packet.GetPos() < packet.Size())
                {
                    TamedProgression.ReadSettings(packet);
                    TamingExperience.ReadSamples(packet);
                }
                // Set last, so an exception partway through leaves hasBounds unchanged, though
                // fields read before the failure keep their new values.
                hasBounds = true;
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Distance settings sync: " + exception); }
        }

        internal static bool IsReady => registered != null && ReferenceEquals(registered, ZRoutedRpc.instance);

        internal static bool HasPendingCommand(ZDOID id) => pending.ContainsKey(id);

        internal static bool IsHost => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Registers each handler once per ZRoutedRpc instance; a call on an already bound instance
        /// returns at once.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc rpcInstance = ZRoutedRpc.instance;
            if (rpcInstance == null || ReferenceEquals(registered, rpcInstance)) return;
            rpcInstance.Register<ZPackage>(RequestRpc, ReceiveRequest);
            rpcInstance.Register<ZPackage>(ApplyRpc, ReceiveApply);
            rpcInstance.Register<ZPackage>(ResultRpc, ReceiveResult);
            rpcInstance.Register<ZPackage>(BoundsRequestRpc, ReceiveBoundsRequest);
            rpcInstance.Register<ZPackage>(BoundsResultRpc, ReceiveBounds);
            rpcInstance.Register<ZPackage>(SpawnRpc, ReceiveSummon);
            rpcInstance.Register<ZDOID, ZDOID>(KillRpc, ReceiveCompanionKill);
            rpcInstance.Register<long, float>(KillXpRpc, ReceiveKillXp);
            rpcInstance.Register<ZPackage>(FollowerOrderRpc, ReceiveFollowerOrder);
            RecallNetwork.Register(rpcInstance);
            // Clearing after binding drops pending commands, queues and synced settings from any
            // earlier session.
            registered = rpcInstance; ClearState();
            killReceipts = IsHost ? new ConditionalWeakTable<ZDO, KillReceipt>() : null;
            Plugin.Log.LogInfo("Companion RPC protocol " + Protocol + " registered.");
        }

        internal static void Reset() { if (registered != null) { registered = null; killReceipts = null; ClearState(); } }
        /// <summary>
        /// remoteBounds, remoteRoster and the other remote values are not reset, but hasBounds and
        /// hasRoster going false stops them from being used.
        /// </summary>
        private static void ClearState() { pending.Clear(); summoning.Clear(); lastRequest.Clear(); hasBounds=hasRoster=remoteAutoFill=remoteFollowerCombat=remoteFollowerOrders=false; remoteLoyalty=sentLoyalty=null; loyaltyVersion=remoteLoyaltyVersion=0; nextBoundsRequest=0f; TamedProgression.ResetNetwork(); }

        /// <summary>
        /// Authoritative host path. A client can only claim its own assist and
        /// only the host awards leadership experience.
        /// </summary>
        internal static void ReportCompanionKill(ZDO victim, ZDO companion)
        {
            // The host credits directly and treats the victim's current owner as the reporter, so
            // the owner check in CreditCompanionKill passes by construction.
            if (IsHost)
            {
                CreditCompanionKill(victim.GetOwner(), victim, companion);
                return;
            }
            // A client sends both ids, and the host then requires that this client owns the
            // victim's simulation.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null)
                registered.InvokeRoutedRPC(server.m_uid, KillRpc, new object[] { victim.m_uid, companion.m_uid });
        }

        /// <summary>
        /// The sender must be a connected peer. Ids that no longer resolve arrive as null ZDOs,
        /// which CreditCompanionKill rejects.
        /// </summary>
        private static void ReceiveCompanionKill(long sender, ZDOID victim, ZDOID companion)
        {
            if (!IsHost || ZNet.instance.GetPeer(sender) == null) return;
            try { CreditCompanionKill(sender, ZDOMan.instance.GetZDO(victim), ZDOMan.instance.GetZDO(companion)); }
            catch (Exception exception) { Plugin.Log.LogWarning("Companion kill report: " + exception); }
        }

        /// <summary>
        /// Credits only kills of non-player, untamed creatures whose prefab has a Character, made
        /// by an eligible companion other than the victim, while a positive per-kill rate is
        /// configured.
        /// </summary>
        private static void CreditCompanionKill(long sender, ZDO victim, ZDO companion)
        {
            float amount = HostTraining.PerKill;
            if (amount <= 0f || victim == null || companion == null || ReferenceEquals(victim, companion)
                || victim.GetOwner() != sender || GameAccess.PlayerId(victim) != 0L || GameAccess.Tamed(victim)
                || !GameAccess.Eligible(companion))
                return;

            GameObject prefab = GameAccess.Prefab(victim);
            if (!prefab || !prefab.GetComponent<Character>()) return;

            // Companions waiting for a summon slot, with a broken bond, or in a hostile mood earn
            // nothing for their leader.
            CompanionState companionState = CompanionState.Read(companion, false);
            if (companionState.AwaitingSlot || Loyalty.BondBroken(companion)
                || MoodRules.IsHostile(CompanionMood.Current(companion))) return;

            // Normally the handler is credited. A companion never commanded through this system
            // (handler and revision both 0) falls back to the player named in its saved follow
            // data.
            long actor = companionState.Handler;
            if (actor == 0L && companionState.Revision == 0L)
            {
                string followerName = GameAccess.SavedFollow(companion);
                if (followerName.Length == 0) return;
                // If two listed players share the saved name, the second match sees actor already
                // set and returns, so an ambiguous name earns nothing.
                foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
                {
                    if (player.m_name != followerName) continue;
                    if (actor != 0L) return;
                    actor = GameAccess.PlayerId(ZDOMan.instance.GetZDO(player.m_characterID));
                }
                // Falls back to the host's local player when no listed player matched the name.
                if (actor == 0L && Player.m_localPlayer && Player.m_localPlayer.GetPlayerName() == followerName)
                    actor = Player.m_localPlayer.GetPlayerID();
                if (actor != 0L && !GameAccess.UniqueNativeName(followerName, actor)) return;
            }
            if (actor == 0L) return;

            // Only the first report for a victim ZDO passes; a duplicate from host and client for
            // the same kill returns here.
            var receipt = killReceipts.GetValue(victim, _ => new KillReceipt());
            if (receipt.Victim == victim.m_uid) return;
            receipt.Victim = victim.m_uid;

            // Awarded locally when the actor is the host's player, otherwise sent to the first
            // peer whose character carries that player id. An actor who is not online receives
            // nothing.
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == actor)
            {
                Leadership.AwardCompanionKill(actor, amount);
                return;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (GameAccess.PlayerId(ZDOMan.instance.GetZDO(peer.m_characterID)) == actor)
                {
                    registered.InvokeRoutedRPC(peer.m_uid, KillXpRpc, new object[] { actor, amount });
                    break;
                }
        }

        /// <summary>
        /// Only the host may grant this experience; the actor id is passed on unchanged.
        /// </summary>
        private static void ReceiveKillXp(long sender, long actor, float xp)
        {
            if (!IsHost && ZNet.instance && ZNet.instance.GetServerPeer()?.m_uid == sender)
                Leadership.AwardCompanionKill(actor, xp);
        }

        /// <summary>
        /// Counts the actor's claims and followers from host-side state,
        /// including commands that are still pending.
        /// </summary>
        private static RosterUsage CountRoster(long actor, string playerName, int level)
        {
            CompanionConfig settings = Plugin.Settings;
            // With leadership on, both limits scale with the player's level; with it off, the flat
            // configured maxima apply.
            var usage = new RosterUsage
            {
                FollowerLimit = settings.LeadershipEnabled.Value
                    ? settings.FollowerLimits.Limit(level, settings.LeadershipBaseSlots.Value)
                    : settings.MaxFollowers.Value,
                ClaimLimit = settings.LeadershipEnabled.Value
                    ? Rules.LeadershipClaimLimit(settings.MaxClaims.Value, level,
                        settings.LeadershipClaimStep.Value, settings.ClaimsPerStep.Value)
                    : settings.MaxClaims.Value
            };
            var objects = GameAccess.Objects;
            if (objects == null) return usage;

            foreach (var entry in objects)
            {
                ZDO data = entry.Value;
                if (!GameAccess.Tamed(data)) continue;
                // A pending command's After state replaces the stored values. A claim counts when
                // the actor is owner before or after, so a pending release still counts until it
                // is confirmed. Summons never count as claims.
                pending.TryGetValue(entry.Key, out Pending operation);
                long owner = operation?.After.Owner ?? data.GetLong(CompanionState.OwnerKey);
                if ((owner == actor || operation?.Before.Owner == actor) && !GameAccess.IsSummon(data)) usage.Claims++;
                // A creature counts as a follower when the actor controls it before or after a
                // pending change, or when it was never commanded (revision 0), is eligible, and
                // its saved follow name equals playerName.
                long followController = operation?.After.Controller ?? data.GetLong(CompanionState.ControllerKey);
                if (followController != actor && operation?.Before.Controller != actor
                    && ((operation?.After.Revision ?? data.GetLong(CompanionState.RevisionKey)) != 0L || GameAccess.SavedFollow(data) != playerName || !GameAccess.Eligible(data)))
                    continue;
                usage.Followers++;
            }
            return usage;
        }

        /// <summary>
        /// The host calls Handle directly with sender 0 and its own player ZDO. The packet is built
        /// either way but is only sent from a client.
        /// </summary>
        internal static void Request(Tameable tame, Command command, int distanceCm = 0, long expectedBorrower = 0L, long expectedRevision = 0L)
        {
            ZDO data = GameAccess.Data(tame);
            if (data == null || !IsReady || !Player.m_localPlayer) { Plugin.Notify("Companion network not ready."); return; }
            ZPackage packet = new ZPackage();
            packet.Write(Protocol); packet.Write(data.m_uid); packet.Write((int)command); packet.Write(distanceCm);
            // Transfers carry the borrower and revision the user confirmed, so the host can refuse
            // if the loan changed in the meantime.
            if (command == Command.Transfer) { packet.Write(expectedBorrower); packet.Write(expectedRevision); }
            CompanionMenu.Status = "Requesting " + command + "...";
            if (IsHost) Handle(0L, Player.m_localPlayer.GetComponent<ZNetView>()?.GetZDO(), Player.m_localPlayer.GetPlayerName(), data.m_uid, command, distanceCm, expectedBorrower, expectedRevision);
            else
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server == null) { Plugin.Notify("Host connection not ready."); return; }
                registered.InvokeRoutedRPC(server.m_uid, RequestRpc, new object[] { packet });
            }
        }

        /// <summary>
        /// Reads in the same order Request writes: protocol, id, command, distance, then the two
        /// transfer fields for Transfer only.
        /// </summary>
        private static void ReceiveRequest(long sender, ZPackage packet)
        {
            if (!IsHost) return;
            try
            {
                ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == sender);
                if (peer == null) return;
                if (packet.ReadInt() != Protocol) { Reply(sender, "Version mismatch."); return; }
                ZDOID id = packet.ReadZDOID();
                Command command = (Command)packet.ReadInt();
                ZDO player = ZDOMan.instance.GetZDO(peer.m_characterID);
                int distanceCm = packet.ReadInt();
                long expectedBorrower = command == Command.Transfer ? packet.ReadLong() : 0L;
                long expectedRevision = command == Command.Transfer ? packet.ReadLong() : 0L;
                Handle(sender, player, peer.m_playerName, id, command, distanceCm, expectedBorrower, expectedRevision);
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Request rejected: " + exception); Reply(sender, "Request failed; see host log."); }
        }

        /// <summary>
        /// Possessive orders use the same finite per-peer cadence as companion
        /// commands so a modified client cannot flood the host with claim scans.
        /// </summary>
        private static bool BeginCommand(long sender)
        {
            float now = Time.realtimeSinceStartup;
            if (lastRequest.TryGetValue(sender, out float previous) && now - previous < 0.15f)
            {
                Reply(sender, "Please wait between commands.");
                return false;
            }
            lastRequest[sender] = now;
            return true;
        }

        /// <summary>
        /// Follow orders also require the host to support auto-fill; other orders need only
        /// follower-order support.
        /// </summary>
        internal static void RequestFollowerOrder(Command command)
        {
            Player player = Player.m_localPlayer;
            if (!CanOrderFollowers || !player || !Rules.IsFollowerOrder(command)) return;
            if (command == Command.Follow && !CanAutoFillFollowers) return;
            if (IsHost) HandleFollowerOrder(0L, GameAccess.Data(player), player.GetPlayerName(), command);
            else
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server == null) { Plugin.Notify("Host connection not ready."); return; }
                ZPackage packet = new ZPackage(); packet.Write((int)command);
                CompanionMenu.Status = "Sending follower order…";
                registered.InvokeRoutedRPC(server.m_uid, FollowerOrderRpc, new object[] { packet });
            }
        }

        private static void ReceiveFollowerOrder(long sender, ZPackage packet)
        {
            // The host ignores orders while the plugin is inactive, and requires the sender to be
            // a connected peer.
            if (!IsHost || !Plugin.Active) return;
            try
            {
                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return;
                HandleFollowerOrder(sender, ZDOMan.instance.GetZDO(peer.m_characterID), peer.m_playerName, (Command)packet.ReadInt());
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Follower order request: " + exception); }
        }

        /// <summary>
        /// A confirmed possessive command uses the same owner-validated movement
        /// path as ordinary Follow buttons. Only creatures within command range
        /// of the requester are considered.
        /// </summary>
        private static void HandleFollowerOrder(long sender, ZDO player, string playerName, Command command)
        {
            if (!Rules.IsFollowerOrder(command) || !BeginCommand(sender)) return;
            CompanionConfig settings = Plugin.Settings;
            if (Rules.IsCombatOrder(command) && !settings.Combat.Value)
            {
                Reply(sender, "Combat mode changes are disabled by the host."); return;
            }
            // Sender 0 is the host's local player, whose id comes from the live Player object
            // instead of its ZDO.
            Player requesterPlayer = sender == 0L ? Player.m_localPlayer : null;
            long playerId = requesterPlayer
                ? requesterPlayer.GetPlayerID() : GameAccess.PlayerId(player);
            if (playerId == 0L || player == null || string.IsNullOrEmpty(playerName))
            {
                Reply(sender, "Host cannot identify your character yet."); return;
            }
            try
            {
                // Ticking first completes or expires old pending entries so they do not block
                // candidates as busy.
                Tick();
                var objects = GameAccess.Objects; if (objects == null) { Reply(sender, "Companion network not ready."); return; }
                bool follow = command == Command.Follow;
                // Roster usage matters only for Follow, which fills free follower slots.
                RosterUsage usage = follow ? CountRoster(playerId, playerName,
                    requesterPlayer ? Leadership.Level(requesterPlayer) : Leadership.Level(player)) : default;
                if (follow && Rules.Full(usage.Followers, usage.FollowerLimit)) { Reply(sender, "Follower limit reached. Free a slot first."); return; }
                Vector3 origin = player.GetPosition();
                // Compares squared distances to avoid a square root; a 20 m range gives a limit of
                // 400.
                float rangeLimit = settings.NearbyRange.Value; float rangeSq = rangeLimit * rangeLimit;
                var candidates = new List<(ZDO Data, CompanionState Stored, CompanionState State, float Distance)>();
                foreach (ZDO candidate in objects.Values)
                {
                    if (!GameAccess.Tamed(candidate)) continue;
                    float distance = (candidate.GetPosition() - origin).sqrMagnitude;
                    if (distance > rangeSq || candidate.GetBool(ZDOVars.s_dead)) continue;
                    // Follow considers only creatures the requester owns. Other orders consider
                    // creatures the requester controls or that follow the requester by saved name.
                    if (follow && candidate.GetLong(CompanionState.OwnerKey) != playerId) continue;
                    string savedFollow = GameAccess.SavedFollow(candidate);
                    if (!follow && candidate.GetLong(CompanionState.ControllerKey) != playerId && savedFollow != playerName) continue;
                    bool summon = GameAccess.IsSummon(candidate);
                    if (summon && !settings.Summons.Value) continue;
                    if (Loyalty.BondBroken(candidate) || !GameAccess.Eligible(candidate)) continue;
                    CompanionState stored = CompanionState.Read(candidate);
                    CompanionState control = GameAccess.ControlState(stored, summon, savedFollow, playerId, playerName);
                    // For Follow, a summon must be the requester's own, must not refuse to follow,
                    // and a never-commanded creature with a saved native follow target is left
                    // alone.
                    bool eligible = !follow ? Rules.NeedsFollowerOrder(command, playerId, control)
                        : Rules.CanAutoFill(playerId, control)
                          && (!summon || GameAccess.SummonerId(candidate) == playerId)
                          && !Loyalty.RefusesFollow(candidate)
                          && (stored.Revision != 0 || savedFollow.Length == 0);
                    if (!eligible)
                        continue;
                    candidates.Add((candidate, stored, control, distance));
                }
                if (candidates.Count == 0) { Reply(sender, follow ? "No eligible companions in range." : "None of your followers in range need that order."); return; }
                // Nearest first, so when slots run out the closest companions are the ones that
                // follow. Other orders keep the dictionary's order.
                if (follow) candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                var order = new FollowerOrder { Requester = sender };
                foreach (var state in candidates)
                {
                    // usage.Followers grows with each successful Follow dispatch, so this stops
                    // once the limit is reached partway through the list.
                    if (follow && Rules.Full(usage.Followers, usage.FollowerLimit)) break;
                    ZDO candidate = state.Data;
                    ZDOID candidateId = candidate.m_uid;
                    if (HasPendingCommand(candidateId) || RecallNetwork.TargetBusy(candidateId)) { order.Skipped++; continue; }
                    CompanionState next;
                    // A non-null result is a denial text; the candidate is counted as skipped.
                    if (Rules.Decide(command, playerId, state.State, settings.Claiming.Value, settings.UnclaimedFollow.Value,
                            usage.Claims, usage.Followers, usage.ClaimLimit, usage.FollowerLimit, out next, 0,
                            settings.Combat.Value, true, 200, 2000, playerName, 0L, "") != null)
                    { order.Skipped++; continue; }
                    try
                    {
                        // Incremented before Dispatch so a throw or false return can be undone
                        // below. Dispatched stays false throughout the loop, so no completion can
                        // send the summary early.
                        order.Waiting++;
                        if (Dispatch(candidateId, candidate, state.Stored, state.State, next,
                                state.State.Controller != next.Controller, sender, "", command, order))
                        {
                            if (follow) usage.Followers++;
                            continue;
                        }
                    }
                    catch (Exception exception)
                    {
                        Plugin.Log.LogWarning("Could not dispatch follower order: " + exception.Message);
                    }
                    // Reached when Dispatch returns false (owner unreachable) or throws.
                    order.Waiting--;
                    order.Failed++;
                }
                order.Dispatched = true;
                // With nothing waiting the summary goes out now. Otherwise one Tick may already
                // confirm locally applied changes, and the last confirmation sends the summary
                // through CompleteCommand.
                if (order.Waiting == 0) ReportFollowerOrder(order);
                else
                {
                    Tick();
                    if (order.Waiting != 0) Reply(sender, "Waiting for followers to confirm the order…");
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Follower order failed: " + exception); Reply(sender, "Follower order failed. See host log."); }
        }

        /// <summary>
        /// Batch counters. Waiting counts dispatched entries not yet confirmed, and the summary is
        /// sent once it reaches zero after dispatch has finished.
        /// </summary>
        private sealed class FollowerOrder
        {
            internal long Requester;
            internal int Waiting, Updated, Failed, Skipped;
            internal bool Dispatched;
        }

        /// <summary>
        /// For example Updated 3 and Skipped 1 gives "3 follower(s) updated. 1 busy or
        /// unavailable.".
        /// </summary>
        private static void ReportFollowerOrder(FollowerOrder order)
        {
            string text = string.Format("{0} follower(s) updated.", order.Updated);
            if (order.Skipped != 0) text += string.Format(" {0} busy or unavailable.", order.Skipped);
            if (order.Failed != 0) text += string.Format(" {0} could not confirm.", order.Failed);
            Reply(order.Requester, text);
        }

        /// <summary>
        /// Calls Register itself, then throttles to one request per summon ZDO every 2 s.
        /// </summary>
        internal static void RequestSummonSlot(ZDO data)
        {
            Register();
            if (!IsReady) return;
            SummonRetry retry = summonRetries.GetValue(data, _ => new SummonRetry());
            float now = Time.realtimeSinceStartup;
            if (now < retry.Next) return;
            retry.Next = now + 2f;
            ZDOID id = data.m_uid;
            if (IsHost) { QueueSummon(0L, id); return; }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) return;
            ZPackage packet = new ZPackage(); packet.Write(Protocol); packet.Write(id);
            registered.InvokeRoutedRPC(server.m_uid, SpawnRpc, new object[] { packet });
        }

        private static void ReceiveSummon(long sender, ZPackage packet)
        {
            if (!IsHost) return;
            try
            {
                if (packet.ReadInt() != Protocol) return;
                // The sender must be a connected peer.
                if (!ZNet.instance.GetPeers().Any(p => p.m_uid == sender)) return;
                QueueSummon(sender, packet.ReadZDOID());
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Summon slot request: " + exception); }
        }

        /// <summary>
        /// Ignores a creature already queued and caps each sender at 32 queued requests. Timings:
        /// earliest processing 0.5 s out, replacement grace until 2 s, give up at 8 s.
        /// </summary>
        private static void QueueSummon(long sender, ZDOID id)
        {
            if (summoning.ContainsKey(id)) return;
            if (summoning.Values.Count(r => r.Sender == sender) >= 32) return;
            float now = Time.realtimeSinceStartup;
            summoning.Add(id, new SummonRequest
            {
                Sender = sender,
                Earliest = now + 0.5f,
                ReplacementGraceEnd = now + 2f,
                Deadline = now + 8f
            });
        }

        /// <summary>
        /// A value type, so ProcessSummon must write a changed copy back into summoning for the
        /// change to last.
        /// </summary>
        private struct SummonRequest
        {
            internal long Sender;
            internal float Earliest;
            internal float ReplacementGraceEnd;
            internal float Deadline;
            internal bool StaffRejected;
        }

        /// <summary>
        /// Counts genuine staff casts for one character. A limit of zero or
        /// less never counts as full. A cast being decided is excluded so a
        /// replaced old summon can still satisfy a limit of one.
        /// </summary>
        internal static bool StaffCapacityFull(int prefab, string family, long actor,
            string name, int limit, ZDO cast = null)
        {
            var objects = GameAccess.Objects;
            if (limit <= 0 || objects == null) return false;
            // When the name is not unique for this actor, an empty name is passed on to
            // SummonedBy.
            string requestedName = GameAccess.UniqueNativeName(name, actor) ? name : "";
            int count = 0;
            foreach (ZDO candidate in objects.Values)
            {
                // Rogue summons count even though they are no longer tamed; dead creatures and the
                // cast being decided are skipped.
                if (ReferenceEquals(candidate, cast)
                    || (!GameAccess.Tamed(candidate) && !Loyalty.RogueSummon(candidate))
                    || candidate.GetBool(ZDOVars.s_dead)
                    || !GameAccess.SummonedBy(candidate, actor, requestedName)) continue;
                CompanionState stored =
                    pending.TryGetValue(candidate.m_uid, out Pending operation)
                        ? operation.After : CompanionState.Read(candidate, false);
                // While deciding a cast, other summons still awaiting their own slot are left out
                // of the count.
                if (cast != null && stored.AwaitingSlot) continue;
                // A summon counts when it has the same prefab, or, with a non-empty family, the
                // same staff family.
                if (!GameAccess.IsSummon(candidate)
                    || (candidate.GetPrefab() != prefab
                        && (family.Length == 0
                            || GameAccess.StaffSummonFamily(candidate) != family)))
                    continue;
                if (Rules.Full(++count, limit)) return true;
            }
            return false;
        }

        /// <summary>
        /// Completes the brief spawn handshake by assigning a slot or clearly
        /// releasing the summon.
        /// </summary>
        private static bool ProcessSummon(ZDOID id, SummonRequest request)
        {
            // True removes the request from the queue; false keeps it for the next Tick until its
            // deadline. A pending command on the creature postpones processing.
            if (pending.ContainsKey(id)) return false;
            ZDO data = ZDOMan.instance.GetZDO(id);
            // A vanished summon is finished only once the staff limit has already rejected it;
            // otherwise it stays queued until the deadline.
            if (data == null) return request.StaffRejected;
            CompanionState current = CompanionState.Read(data);
            // Already settled: finished if the creature has a command revision, otherwise dropped
            // without assignment.
            if (!current.AwaitingSlot) return current.Revision > 0L;
            if (!current.IsSummon || current.Controller != 0L || !GameAccess.Eligible(data)) return true;

            Player localPlayer = Player.m_localPlayer;
            // The host's own player is used only when it owns the summon; otherwise the owner must
            // be a connected peer, or the request waits.
            if (localPlayer && localPlayer.GetPlayerID() != current.Owner) localPlayer = null;
            ZNetPeer ownerPeer = localPlayer ? null : ZNet.instance.GetPeers().FirstOrDefault(p =>
                GameAccess.PlayerId(ZDOMan.instance.GetZDO(p.m_characterID)) == current.Owner);
            if (!localPlayer && ownerPeer == null) return false;
            long ownerUid = localPlayer ? 0L : ownerPeer.m_uid;
            // A host-local request uses the host's UID. A request from someone other than the
            // owner proceeds only when that sender runs the creature's simulation.
            long sender = request.Sender == 0L ? ZNet.GetUID() : request.Sender;
            if (request.Sender != ownerUid && data.GetOwner() != sender) return true;
            ZDO ownerData = localPlayer ? GameAccess.Data(localPlayer) : ZDOMan.instance.GetZDO(ownerPeer.m_characterID);
            long actor = localPlayer ? localPlayer.GetPlayerID() : GameAccess.PlayerId(ownerData);
            string name = localPlayer ? localPlayer.GetPlayerName() : ownerPeer.m_playerName;
            if (ownerData == null || actor == 0L) return false;
            if (actor != current.Owner || GameAccess.SummonerId(data) != actor) return true;

            // The staff's own cast limit is preferred, falling back to the creature's
            // max-instances value.
            int castLimit = data.GetInt(GameAccess.StaffCastLimitKey, data.GetInt(ZDOVars.s_maxInstances));
            if (request.StaffRejected || StaffCapacityFull(data.GetPrefab(), GameAccess.StaffSummonFamily(data), actor, name, castLimit, data))
            {
                float now = Time.realtimeSinceStartup;
                // During the grace period the game may still be removing an older summon this cast
                // replaces, so the check is postponed until the grace ends.
                if (now < request.ReplacementGraceEnd)
                {
                    request.Earliest = request.ReplacementGraceEnd;
                    summoning[id] = request;
                    return false;
                }
                // Without a simulation owner nothing can unsummon it yet, so the request waits.
                if (data.GetOwner() == 0L) return false;
                // Broadcast to the creature's own object. The owner is told only the first time,
                // and StaffRejected makes a later vanished ZDO count as finished.
                registered.InvokeRoutedRPC(ZNetView.Everybody, id, "RPC_UnSummon");
                if (!request.StaffRejected)
                    Reply(ownerUid, "Your staff's summon limit is full. Your existing summons still count.");
                request.StaffRejected = true;
                request.Earliest = now + 1f;
                summoning[id] = request;
                return false;
            }

            RosterUsage usage = CountRoster(actor, name,
                localPlayer ? Leadership.Level(localPlayer) : Leadership.Level(ownerData));
            // A limit of -1 is passed when the host does not gate summons by follower slots.
            CompanionState next = Rules.AssignSummonSlot(current, usage.Followers,
                HostSummonGate ? usage.FollowerLimit : -1);
            // An empty text means the summon got a slot and no extra reply is sent when it
            // completes.
            string result = next.Controller == 0L
                ? GameAccess.CommandLabel(null, data) + " is roaming. Your follower slots are full."
                : "";
            // A false result (owner unreachable) keeps the request queued.
            return Dispatch(id, data, current, current, next, next.Controller != 0L, ownerUid, result);
        }

        private static void Handle(long sender, ZDO player, string playerName, ZDOID id, Command command, int distanceCm, long expectedBorrower, long expectedRevision)
        {
            try
            {
                if (!IsHost || !Plugin.Active) return;
                if (!BeginCommand(sender)) return;
                // Sender 0 is the host's local player; peers are identified by their character
                // ZDO.
                long actor = sender == 0L && Player.m_localPlayer
                    ? Player.m_localPlayer.GetPlayerID() : GameAccess.PlayerId(player);
                if (actor == 0L || player == null || string.IsNullOrEmpty(playerName)) { Reply(sender, "Host cannot identify your character yet."); return; }
                var objects = GameAccess.Objects; if (objects == null || !objects.TryGetValue(id, out ZDO data) || !GameAccess.Eligible(data)) { Reply(sender, "Not a supported tame or summon."); return; }
                // The host applies its own range, whatever the client displayed.
                if (Vector3.Distance(player.GetPosition(), data.GetPosition()) > Plugin.Settings.NearbyRange.Value) { Reply(sender, "Creature is outside host command range."); return; }
                // Ticking first clears finished or expired commands before the busy check.
                Tick(); if (HasPendingCommand(id) || RecallNetwork.TargetBusy(id)) { Reply(sender, "A command is already pending for this creature."); return; }
                var stored = CompanionState.Read(data);
                string savedFollow = GameAccess.SavedFollow(data); bool summon = GameAccess.IsSummon(data);
                CompanionState control = GameAccess.ControlState(stored, summon, savedFollow, actor, playerName);
                if (summon && !Plugin.Settings.Summons.Value) { Reply(sender, "Summon commands are disabled."); return; }
                if (summon && control.Owner == 0L) { Reply(sender, "The original summoner must manage this summon first."); return; }
                // Re-queues a summon still waiting for a slot when its owner interacts with it;
                // the command itself continues.
                if (summon && control.AwaitingSlot && control.Owner == actor) QueueSummon(sender, id);
                // A creature never commanded through this system that natively follows someone
                // else cannot be taken over.
                if (!summon && stored.Revision == 0 && control.Controller != actor && !string.IsNullOrEmpty(savedFollow)) { Reply(sender, "This creature already has a follow assignment."); return; }

                // Only Claim and Follow need the requester's roster. Transfer replaces it with the
                // recipient's roster below.
                RosterUsage usage = command == Command.Claim || command == Command.Follow
                    ? CountRoster(actor, playerName,
                        sender == 0L ? Leadership.Level(Player.m_localPlayer) : Leadership.Level(player))
                    : default;
                long transferRecipient = 0L;
                string transferName = "";
                if (command == Command.Transfer)
                {
                    if (summon || GameAccess.SummonerId(data) != 0L) { Reply(sender, "Summons may only be loaned."); return; }
                    // Compare-and-set on the confirmed loan: a different borrower or any newer
                    // revision aborts the transfer.
                    if (control.Owner != actor || expectedBorrower == 0L || control.Borrower != expectedBorrower || stored.Revision != expectedRevision)
                    { Reply(sender, "The loan changed. Reopen the transfer confirmation."); return; }
                    transferRecipient = control.Borrower;
                    Player localRecipient = Player.m_localPlayer;
                    if (localRecipient && localRecipient.GetPlayerID() == transferRecipient)
                        usage = CountRoster(transferRecipient, transferName = localRecipient.GetPlayerName(),
                            Leadership.Level(localRecipient));
                    else
                    {
                        ZNetPeer recipient = ZNet.instance.GetPeers().FirstOrDefault(p =>
                            GameAccess.PlayerId(ZDOMan.instance.GetZDO(p.m_characterID)) == transferRecipient);
                        // The borrower must be an online peer that TamedProgression.SupportsPeer
                        // accepts.
                        if (recipient == null || !TamedProgression.SupportsPeer(recipient))
                        { Reply(sender, "The borrower must be online with the same Companions build."); return; }
                        transferName = recipient.m_playerName;
                        usage = CountRoster(transferRecipient, transferName,
                            Leadership.Level(ZDOMan.instance.GetZDO(recipient.m_characterID)));
                    }
                }
                DistanceBounds bounds = HostBounds;
                string denied = Rules.Decide(command, actor, control, Plugin.Settings.Claiming.Value, Plugin.Settings.UnclaimedFollow.Value, usage.Claims, usage.Followers, usage.ClaimLimit,
                    usage.FollowerLimit, out CompanionState next, distanceCm,
                    Plugin.Settings.Combat.Value, bounds.Enabled, bounds.Min, bounds.Max,
                    playerName, transferRecipient, transferName);
                if (denied != null) { Reply(sender, denied); return; }
                if (command == Command.Follow && Loyalty.RefusesFollow(data)) { Reply(sender, "This companion is doing its own thing. Try again when it settles."); return; }
                if (command == Command.Reassure && !MoodRules.IsMild(CompanionMood.Current(data))) { Reply(sender, "This companion has no mild mood to reassure."); return; }
                GameObject instance = GameAccess.Instance(id);
                string target = GameAccess.CommandLabel(instance ? instance.GetComponent<Tameable>() : null, data);
                // Movement is reapplied when the controller changes or a loan is offered.
                bool movement = control.Controller != next.Controller || command == Command.OfferLoan;
                if (!Dispatch(id, data, stored, control, next, movement, sender, SuccessMessage(command, target, next, bounds), command))
                    Reply(sender, "Creature simulation owner unavailable. Move closer and retry.");
                else Tick();
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Command failure: " + exception); Reply(sender, "Command failed; see host log."); }
        }

        /// <summary>
        /// Records the pending command and applies it directly when this peer
        /// owns the creature's simulation, otherwise routes it to the owner.
        /// </summary>
        private static bool Dispatch(ZDOID id, ZDO data, CompanionState stored, CompanionState current, CompanionState next, bool movement, long sender, string result, Command command = default(Command), FollowerOrder order = null)
        {
            // Requires either local simulation ownership or an owner UID matching a connected
            // peer; otherwise nothing is recorded.
            long ownerPeer = data.GetOwner();
            GameObject instance = GameAccess.Instance(id);
            ZNetView view = instance ? instance.GetComponent<ZNetView>() : null;
            bool ownsSimulation = view && view.IsOwner();
            if (!ownsSimulation && (ownerPeer == 0L || !ZNet.instance.GetPeers().Any(p => p.m_uid == ownerPeer))) return false;
            // Recorded before applying so Tick can confirm by comparison. Dictionary.Add throws on
            // a duplicate key, so callers check HasPendingCommand or pending first.
            pending.Add(id, new Pending { Before = current, After = next, Deadline = Time.realtimeSinceStartup + 12f, Requester = sender, Success = result, Order = order });
            try
            {
                if (ownsSimulation)
                    Apply(id, stored.Revision, next, movement, command);
                else
                {
                    // Field order must match ReceiveApply exactly; null names are sent as empty
                    // strings.
                    ZPackage packet = new ZPackage(); packet.Write(Protocol); packet.Write(id); packet.Write(stored.Revision);
                    packet.Write(next.Owner); packet.Write(next.Controller); packet.Write(next.Revision);
                    packet.Write(next.Combat); packet.Write(next.DistanceCm); packet.Write(next.Summon);
                    packet.Write(next.Borrower); packet.Write(next.Loanable); packet.Write(next.AwaitingSlot);
                    packet.Write(next.OwnerName ?? ""); packet.Write(next.BorrowerName ?? ""); packet.Write(movement); packet.Write((int)command);
                    registered.InvokeRoutedRPC(ownerPeer, ApplyRpc, new object[] { packet });
                }
                return true;
            }
            catch { pending.Remove(id); throw; }
        }

        private static void ReceiveApply(long sender, ZPackage payload)
        {
            // Only the host may order a simulation owner to write state.
            if (IsHost || ZNet.instance == null || ZNet.instance.GetServerPeer()?.m_uid != sender) return;
            try
            {
                if (payload.ReadInt() != Protocol) return;
                ZDOID id = payload.ReadZDOID(); long revision = payload.ReadLong();
                CompanionState state = new CompanionState
                {
                    Owner = payload.ReadLong(), Controller = payload.ReadLong(), Revision = payload.ReadLong(),
                    Combat = payload.ReadLong(), DistanceCm = payload.ReadLong(), Summon = payload.ReadLong(),
                    Borrower = payload.ReadLong(), Loanable = payload.ReadBool(), AwaitingSlot = payload.ReadBool(),
                    OwnerName = payload.ReadString(), BorrowerName = payload.ReadString()
                };
                Apply(id, revision, state, payload.ReadBool(), (Command)payload.ReadInt());
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Owner could not apply host command: " + exception); }
        }

        /// <summary>
        /// Writes only if this peer still owns the simulation and the stored revision equals the
        /// one the host decided from; otherwise it throws, and on the host Dispatch then drops the
        /// pending entry. A remote failure is only logged, and the host times the command out.
        /// </summary>
        private static void Apply(ZDOID id, long previous, CompanionState state, bool movement, Command command)
        {
            GameObject instance = GameAccess.Instance(id);
            Tameable tame = instance ? instance.GetComponent<Tameable>() : null;
            ZNetView view = GameAccess.View(tame);
            if (!view || !view.IsValid() || !view.IsOwner() || !GameAccess.Eligible(tame)) throw new InvalidOperationException("Creature simulation owner changed or creature unloaded.");
            ZDO data = view.GetZDO(); CompanionState current = CompanionState.Read(data);
            if (!GameAccess.Tamed(data) || current.Revision != previous) throw new InvalidOperationException("Creature state changed.");
            if (state.IsSummon != GameAccess.IsSummon(tame, data)) throw new InvalidOperationException("Summon classification differs between host and simulation owner.");
            // Movement runs before the state write; a controller that is not loaded here aborts
            // the whole apply.
            if (movement)
            {
                Player target = state.Controller == 0L ? null : GameAccess.FindPlayer(state.Controller);
                if (state.Controller != 0L && !target)
                    throw new InvalidOperationException("Follow target is not loaded by simulation owner.");
                GameAccess.ApplyMovement(tame, target, state.IsSummon, true);
            }
            Loyalty.SootheByCommand(data, command);
            // On an owner change, skills tied to the old owner are dropped before the write and
            // progression is refreshed after it.
            bool ownerChanged = current.Owner != state.Owner;
            if (ownerChanged) TamedProgression.ForgetOwnerSkills(data);
            state.Write(data);
            if (ownerChanged)
                TamedProgression.Refresh(tame.GetComponent<Character>());
        }

        private static string SuccessMessage(Command action, string name, CompanionState state, DistanceBounds bounds)
        {
            switch (action)
            {
                case Command.Follow: return name + " follows you.";
                case Command.Wander: return name + " stays.";
                case Command.Claim: return name + " is now yours.";
                case Command.Release: return name + " is now unclaimed.";
                case Command.Transfer: return name + " now belongs to " + state.OwnerName + ".";
                case Command.Passive: return name + " is passive.";
                case Command.Aggressive: return name + " is aggressive.";
                case Command.Defensive: return name + " is defensive.";
                case Command.Guard: return name + " is guarding its owner.";
                case Command.Reassure: return "Tried to reassure " + name + ".";
                case Command.OfferLoan: return name + " is loanable.";
                case Command.RecallLoan: return name + " is no longer loanable.";
                case Command.ReturnLoan: return name + " was returned.";
                // bounds.Effective turns the stored centimetres into the distance in use, and the
                // 0.## format trims zeros: 250 gives "2.5", 300 gives "3". A stored 0 adds
                // "(default)".
                case Command.SetDistance: return string.Format("{0}: follow distance {1:0.##} m", name, bounds.Effective(state.DistanceCm) / 100f) + (state.DistanceCm == 0 ? " (default)." : ".");
                default: return name + " updated.";
            }
        }

        internal static void Tick()
        {
            // Clients only poll settings; all queue and pending work happens on the host.
            if (!IsHost) { RequestBounds(); return; }
            if (summoning.Count != 0)
            {
                float now = Time.realtimeSinceStartup;
                // Iterates a copy because ProcessSummon writes back to and Tick removes from the
                // dictionary.
                foreach (var request in summoning.ToArray())
                {
                    var current = request.Value;
                    if (now < current.Earliest) continue;
                    try
                    {
                        // Expired requests are dropped without processing; a request that throws
                        // is dropped as well.
                        if (now >= current.Deadline || ProcessSummon(request.Key, current))
                            summoning.Remove(request.Key);
                    }
                    catch (Exception exception)
                    {
                        summoning.Remove(request.Key);
                        Plugin.Log.LogWarning("Summon slot assignment: " + exception);
                    }
                }
            }
            if (pending.Count == 0) return;
            var objects = GameAccess.Objects; if (objects == null) return;
            // Iterates a copy because CompleteCommand removes entries.
            foreach (var request in pending.ToArray())
            {
                Pending operation = request.Value;
                if (objects.TryGetValue(request.Key, out ZDO data))
                {
                    CompanionState state = CompanionState.Read(data);
                    // A revision above the expected one means something else wrote the creature
                    // after this command.
                    if (!GameAccess.Tamed(data) || state.Revision > operation.After.Revision) { CompleteCommand(request.Key, operation, false, "The creature changed before the command finished."); continue; }
                    // Confirmed only when every field equals the expected state, with null
                    // expected names compared as empty strings.
                    if (state.Revision == operation.After.Revision && state.Owner == operation.After.Owner && state.Controller == operation.After.Controller
                        && state.Combat == operation.After.Combat && state.DistanceCm == operation.After.DistanceCm
                        && state.Summon == operation.After.Summon && state.Borrower == operation.After.Borrower
                        && state.Loanable == operation.After.Loanable && state.AwaitingSlot == operation.After.AwaitingSlot
                        && state.OwnerName == (operation.After.OwnerName ?? "") && state.BorrowerName == (operation.After.BorrowerName ?? ""))
                    { CompleteCommand(request.Key, operation, true, operation.Success); continue; }
                }
                // A missing creature or unmatched state completes as failed once the 12 s deadline
                // passes.
                if (Time.realtimeSinceStartup >= operation.Deadline) CompleteCommand(request.Key, operation, false, "No confirmation from creature owner. Check state before retrying.");
            }
        }

        private static void CompleteCommand(ZDOID id, Pending request, bool updated, string message)
        {
            // A single command replies with its message when it has one. A batched one updates the
            // order's counters, and the last to finish reports the summary.
            pending.Remove(id);
            FollowerOrder order = request.Order;
            if (order == null)
            {
                if (!string.IsNullOrEmpty(message)) Reply(request.Requester, message);
                return;
            }
            if (updated) order.Updated++; else order.Failed++;
            if (--order.Waiting == 0 && order.Dispatched) ReportFollowerOrder(order);
        }

        private static void Reply(long target, string text)
        {
            // Target 0 is the host's local player, who is notified directly.
            if (target == 0L) { Plugin.Notify(text); return; }
            ZPackage packet = new ZPackage(); packet.Write(Protocol); packet.Write(text);
            registered?.InvokeRoutedRPC(target, ResultRpc, new object[] { packet });
        }

        private static void ReceiveResult(long sender, ZPackage packet)
        {
            if (IsHost || ZNet.instance == null || ZNet.instance.GetServerPeer()?.m_uid != sender) return;
            // When the slot display is open, any result forces a fresh settings and roster request
            // on the next Tick.
            try { if (packet.ReadInt() != Protocol) return; if (CompanionMenu.ShowsSlots) nextBoundsRequest=0f; Plugin.Notify(packet.ReadString()); }
            catch (Exception exception) { Plugin.Log.LogWarning(exception); }
        }
    }
}
