/*
 * Holds follow-distance limits in centimeters, forced into 50..10000 with Max at least Min and
 * Default between them. Effective treats a stored 0 as Default and clamps any other value.
 */
using System;

namespace DraleVia
{
    internal struct DistanceBounds
    {
        internal readonly int Min;
        internal readonly int Max;
        internal readonly int Default;
        internal readonly bool Enabled;

        internal DistanceBounds(int min, int max, int defaultCm, bool enabled = true)
        {
            Min = Math.Max(50, Math.Min(10000, min));
            Max = Math.Max(Min, Math.Min(10000, max));
            Default = Math.Max(Min, Math.Min(Max, defaultCm));
            Enabled = enabled;
        }

        internal int Clamp(long value) => (int)Math.Max(Min, Math.Min(Max, value));
        internal int Effective(long value) => value != 0 ? Clamp(value) : Default;
    }
}
