/*
 * Mirrors a creature's ownership, loan and command settings between its network data and a struct.
 * Read loads every field, callers edit the copy, and Write stores it back with Revision written
 * last. Being a struct, each copy is independent until it is written. Handler, CanControl and
 * CanFollow work out who commands the creature from Owner, Borrower and Controller, where 0 means
 * nobody.
 */
namespace DraleVia
{
    internal struct CompanionState
    {
        internal static readonly int OwnerKey = "DraleVia.Owner".GetStableHashCode();
        internal static readonly int ControllerKey = "DraleVia.Controller".GetStableHashCode();
        internal static readonly int RevisionKey = "DraleVia.Revision".GetStableHashCode();
        internal static readonly int CombatKey = "DraleVia.Combat".GetStableHashCode();
        internal static readonly int DistanceKey = "DraleVia.DistanceCm".GetStableHashCode();
        internal static readonly int SummonKey = "DraleVia.Summon".GetStableHashCode();
        internal static readonly int LoanableKey = "DraleVia.Loanable".GetStableHashCode();
        internal static readonly int BorrowerKey = "DraleVia.Borrower".GetStableHashCode();
        internal static readonly int OwnerNameKey = "DraleVia.OwnerName".GetStableHashCode();
        internal static readonly int BorrowerNameKey = "DraleVia.BorrowerName".GetStableHashCode();
        internal static readonly int AwaitingSlotKey = "DraleVia.AwaitingSlot".GetStableHashCode();
        internal long Owner;
        internal long Controller;
        internal long Revision;
        internal long Combat;
        internal long DistanceCm;
        internal long Summon;
        internal long Borrower;
        internal bool Loanable;
        internal bool AwaitingSlot;
        internal string OwnerName;
        internal string BorrowerName;
        internal bool IsSummon { get { return Summon == 1; } }
        /// <summary>
        /// Handler priority is Controller, then Borrower, then Owner; it is 0 when all three are
        /// empty.
        /// </summary>
        internal long Handler { get { return Controller != 0 ? Controller : Borrower != 0 ? Borrower : Owner; } }
        internal CombatMode Mode { get { return (CombatMode)Combat; } }
        internal bool IsPassive { get { return Mode == CombatMode.Passive; } }

        // A normal owned companion (Owner non-zero) is never changed here;
        // only the inconsistent "unowned but borrowed" shape is cleared.
        internal bool ClearOrphanedLoan()
        {
            if (Owner != 0 || Borrower == 0) return false;
            // Controller is dropped only when it was the borrower; any other controller stays.
            if (Controller == Borrower) Controller = 0;
            Borrower = 0;
            BorrowerName = "";
            Loanable = false;
            return true;
        }

        /// <summary>
        /// With readNames false, both names stay null, and Write stores them as empty strings.
        /// </summary>
        internal static CompanionState Read(ZDO zdo, bool readNames = true)
        {
            return new CompanionState
            {
                Owner = zdo.GetLong(OwnerKey),
                Controller = zdo.GetLong(ControllerKey),
                Revision = zdo.GetLong(RevisionKey),
                Combat = zdo.GetLong(CombatKey),
                DistanceCm = zdo.GetLong(DistanceKey),
                Summon = zdo.GetLong(SummonKey),
                Borrower = zdo.GetLong(BorrowerKey),
                Loanable = zdo.GetLong(LoanableKey) == 1,
                AwaitingSlot = zdo.GetLong(AwaitingSlotKey) == 1,
                OwnerName = readNames ? zdo.GetString(OwnerNameKey) : null,
                BorrowerName = readNames ? zdo.GetString(BorrowerNameKey) : null
            };
        }

        internal void Write(ZDO zdo)
        {
            // Flags are stored as 1 or 0 longs, and Read treats only an exact 1 as true.
            zdo.Set(OwnerKey, Owner);
            zdo.Set(ControllerKey, Controller);
            zdo.Set(CombatKey, Combat);
            zdo.Set(DistanceKey, DistanceCm);
            zdo.Set(SummonKey, Summon);
            zdo.Set(BorrowerKey, Borrower);
            zdo.Set(LoanableKey, Loanable ? 1L : 0L);
            zdo.Set(AwaitingSlotKey, AwaitingSlot ? 1L : 0L);
            zdo.Set(OwnerNameKey, OwnerName ?? "");
            zdo.Set(BorrowerNameKey, BorrowerName ?? "");
            // Revision is written after every other field.
            zdo.Set(RevisionKey, Revision);
        }

        internal bool CanControl(long player)
        {
            if (player == 0) return false;
            // While the creature is borrowed, only the borrower passes. Otherwise the owner
            // passes, or any player if it is unowned. For example, with Owner 5 and Borrower 7,
            // player 7 passes and player 5 fails.
            if ((Borrower != 0 ? Borrower != player : Owner != 0 && Owner != player)) return false;
            // A set controller blocks every other player, the owner included.
            return Controller == 0 || Controller == player;
        }

        /// <summary>
        /// The second branch lets any nonzero player follow an owned, loanable creature that has no
        /// borrower and no controller, even when CanControl fails. An unowned creature can be
        /// followed only when unclaimedFollow is set.
        /// </summary>
        internal bool CanFollow(long player, bool unclaimedFollow) =>
            player != 0 && (CanControl(player) && (Owner != 0 || unclaimedFollow) ||
                            Owner != 0 && Borrower == 0 && Controller == 0 && Loanable);
    }

    /// <summary>
    /// The stored combat codes that Rules.Decide writes.
    /// </summary>
    internal enum CombatMode { Aggressive = 0, Passive = 1, Defensive = 2, Guard = 3 }
}
