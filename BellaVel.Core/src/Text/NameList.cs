/*
 * Joins names for a sentence: "Ana", "Ana and Ben", "Ana, Ben and Cleo".
 */
using BellaVel.Core.Localization;

namespace BellaVel.Core.Text;

public static class NameList
{
    public static string Join(IReadOnlyList<string> names) => names.Count < 2
        ? string.Join("", names)
        : string.Join(", ", names.Take(names.Count - 1)) + UiText.L(" and ") + names[^1];
}
