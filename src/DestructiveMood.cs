/*
 * Moves a monster that is in destructive mood toward nearby props and damages them. Once a second
 * it scans an 8-unit sphere for the nearest collider that Prop accepts. It walks toward the
 * closest point on that collider until it is within 2 units. It then stands still and strikes for
 * 20 blunt and 20 pickaxe damage, at most once every 1.25 seconds. Each AI's target and timers
 * live in a ConditionalWeakTable entry, so they are dropped along with the MonsterAI.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DraleVia;

internal static class DestructiveMood
{
    /// <summary>
    /// Per-monster state; both times are Time.time deadlines that start at zero, so the first
    /// update searches at once.
    /// </summary>
    private sealed class Search
    {
        internal Collider Target;
        internal float NextSearch;
        internal float NextStrike;
    }

    private const float SearchRadius = 8f;
    private const float StrikeRange = 2f;
    /// <summary>
    /// Shared result buffer; the query returns at most 96 colliders, and any beyond that are never
    /// considered.
    /// </summary>
    private static readonly Collider[] nearby = new Collider[96];
    private static readonly ConditionalWeakTable<MonsterAI, Search> searches = new();

    internal static void Update(MonsterAI ai, float dt, MoodOptions options)
    {
        if (!options.DestructiveEnabled) return;
        var search = searches.GetValue(ai, _ => new Search());
        var position = ai.transform.position;
        var now = Time.time;
        if (now >= search.NextSearch)
        {
            search.Target = Find(position, options.Targets);
            search.NextSearch = now + 1f;
        }
        var target = search.Target;
        // Unity's bool check also treats a destroyed collider as missing, so the monster idles
        // until the next search, up to a second later.
        if (!target)
        {
            ai.StopMoving();
            return;
        }
        var point = target.bounds.ClosestPoint(position);
        // Squared distances are compared: a point 3 units away gives 9 > 4, so the monster keeps
        // moving.
        if ((point - position).sqrMagnitude > StrikeRange * StrikeRange)
        {
            BehaviorPatches.MoveForMood(ai, dt, point, 1f);
            return;
        }
        ai.StopMoving();
        if (now < search.NextStrike) return;
        search.NextStrike = now + 1.25f;
        // Prop is checked again at strike time, so a target that is no longer allowed is not hit;
        // the cooldown is spent either way.
        if (Prop(target, options.Targets) is not { } damageable) return;
        var hit = new HitData
        {
            m_point = point, m_dir = (point - position).normalized,
            m_hitCollider = target, m_toolTier = 1
        };
        hit.m_damage.m_blunt = hit.m_damage.m_pickaxe = 20f;
        damageable.Damage(hit);
    }

    private static Collider Find(Vector3 origin, DestructiveTargets targets)
    {
        // The mask ~4 covers every layer except layer 2, and trigger colliders are skipped.
        var found = Physics.OverlapSphereNonAlloc(origin, SearchRadius, nearby, ~4,
            QueryTriggerInteraction.Ignore);
        Collider best = null;
        // With candidates at squared distances 9 and 25, 9 wins; anything at 64 or more is never
        // chosen.
        var bestDistance = SearchRadius * SearchRadius;
        for (var i = 0; i < found; ++i)
        {
            var candidate = nearby[i];
            var distance = (candidate.bounds.ClosestPoint(origin) - origin).sqrMagnitude;
            if (distance >= bestDistance || Prop(candidate, targets) == null) continue;
            bestDistance = distance;
            best = candidate;
        }
        // Clears only the filled slots, so the static buffer does not keep collider references.
        Array.Clear(nearby, 0, found);
        return best;
    }

    /// <summary>
    /// Rejects characters, trees and logs. Pieces must pass MoodRules.CanTargetPiece, and WearNTear
    /// counts only as part of a Piece. Destructibles count only if they spawn nothing on damage or
    /// destruction; otherwise a MineRock5 is returned, or null.
    /// </summary>
    private static IDestructible Prop(Collider collider, DestructiveTargets targets)
    {
        if (collider.GetComponentInParent<Character>()
            || collider.GetComponentInParent<TreeBase>()
            || collider.GetComponentInParent<TreeLog>()) return null;
        var piece = collider.GetComponentInParent<Piece>();
        if (piece && !MoodRules.CanTargetPiece(
            targets, piece.IsPlacedByPlayer(), piece.GetComponent<CraftingStation>() != null))
            return null;
        if (collider.GetComponentInParent<WearNTear>() is { } structure)
            return piece ? structure : null;
        if (collider.GetComponentInParent<Destructible>() is { } destructible
            && destructible.m_spawnWhenDamaged == null
            && destructible.m_spawnWhenDestroyed == null) return destructible;
        return collider.GetComponentInParent<MineRock5>();
    }
}
