/*
 * Switches the window between dark and light palettes by writing one brush per fixed resource key
 * into the given resource dictionary.
 */
using System.Windows;
using System.Windows.Media;

namespace BellaVel.ServerManager;

internal static class ManagerTheme
{
    private static readonly (string Key, string Dark, string Light)[] Colors =
    [
        ("WindowBackground", "#1E2127", "#EFF2F6"), ("CardBackground", "#252A32", "#FFFFFF"),
        ("FieldSurface", "#303741", "#F3F6FA"), ("CardBorder", "#414B59", "#A0AABB"),
        ("WindowForeground", "#E7EBF1", "#202A39"), ("SecondaryText", "#ABB6C6", "#4A5A6F"),
        ("Accent", "#6495ED", "#225BB2"), ("AccentText", "#101925", "#FFFFFF"),
        ("WarningText", "#F0C77A", "#805000"), ("PositiveText", "#91DABE", "#176349"),
        ("FocusLine", "#FFFFFF", "#174784")
    ];

    internal static void Apply(ResourceDictionary resources, bool lightTheme)
    {
        foreach (var (key, dark, light) in Colors)
        {
            var brush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(lightTheme ? light : dark));
            // Freezing makes each brush immutable and usable across threads. Entries are replaced
            // rather than mutated, so DynamicResource references pick up the new brushes.
            brush.Freeze();
            resources[key] = brush;
        }
    }
}
