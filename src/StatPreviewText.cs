/*
 * Formats stat bonus previews as a label line followed by each positive bonus as a percentage, and
 * drops the line entirely when no bonus is positive.
 */
using System.Text;

namespace DraleVia;

internal static class StatPreviewText
{
    internal static string Amount(float value)
    {
        // Tiny positive values show as "<0.01" instead of rounding to "0".
        return value is > 0 and < .01f ? "<0.01" : value.ToString("0.##");
    }

    internal static void AppendBonus(StringBuilder text, string label, StatBonus bonus)
    {
        // Saving the start position lets the whole line, including its newline, be rolled back
        // when nothing is added.
        int start = text.Length;
        text.Append('\n').Append(label);
        int values = text.Length;
        AppendAmount(text, bonus.Health, "HP", values);
        AppendAmount(text, bonus.Damage, "attack", values);
        AppendAmount(text, bonus.Movement, "move speed", values);
        AppendAmount(text, bonus.AttackSpeed, "attack speed", values);
        if (text.Length == values) text.Length = start;
    }

    private static void AppendAmount(StringBuilder text, float value, string stat, int valuesAt)
    {
        if (value <= 0) return;
        // The first value is preceded by two spaces and later ones by a middle dot.
        text.Append(text.Length == valuesAt ? "  " : " · ");
        float percent = value * 100;
        // A percent below 0.01 gets no plus sign: 0.0000005 becomes 0.00005% and prints as "<0.01%
        // HP".
        if (percent >= .01f) text.Append('+');
        text.Append(Amount(percent)).Append("% ").Append(stat);
    }
}
