/*
 * Maps a Leadership level to a follower limit using an ordered list of level:limit milestones
 * parsed from a config string.
 */
using System;
using System.Globalization;

namespace DraleVia
{
    internal sealed class FollowerProgression
    {
        internal const string DefaultMilestones =
            "3:2, 6:3, 10:4, 15:5, 20:6, 30:7, 40:8, 50:9, 60:10, 70:11, " +
            "80:12, 90:13, 100:14, 120:15";
        private readonly (int Level, int Limit)[] milestones;
        private FollowerProgression((int Level, int Limit)[] milestones) => this.milestones = milestones;

        internal static FollowerProgression Parse(string value)
        {
            // Blank input gives an empty table, so Limit returns the base slots; malformed input
            // returns null instead.
            if (string.IsNullOrWhiteSpace(value)) return new FollowerProgression(Array.Empty<(int, int)>());
            var parts = value.Split(',');
            var entries = new (int Level, int Limit)[parts.Length];
            var previousLevel = 0;
            var previousLimit = 0;
            for (var index = 0; index < parts.Length; index++)
            {
                var fields = parts[index].Split(':');
                // Levels must be positive and strictly increasing, and limits must never decrease
                // and stay at or below 10000. Any bad entry rejects the whole string. Integer
                // style tolerates spaces around numbers, so " 6:3" parses.
                if (fields.Length != 2 || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) ||
                    level <= previousLevel || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var limit) ||
                    limit < previousLimit || limit > 10000) return null;
                entries[index] = (level, limit);
                previousLevel = level;
                previousLimit = limit;
            }
            return new FollowerProgression(entries);
        }

        internal int Limit(int level, int baseSlots)
        {
            // A negative base, meaning unlimited, is returned as it is.
            if (baseSlots < 0) return baseSlots;
            var result = baseSlots;
            foreach (var (Level, Limit) in milestones)
            {
                if (level < Level) break;
                // The last milestone reached wins, but never below the base. With the defaults,
                // level 12 on base 1 gives 4, and level 6 on base 5 gives 5.
                result = Math.Max(baseSlots, Limit);
            }
            return result;
        }

        /// <summary>
        /// The default constant parses as valid, so this is never null.
        /// </summary>
        internal static readonly FollowerProgression Default = Parse(DefaultMilestones);
    }
}
