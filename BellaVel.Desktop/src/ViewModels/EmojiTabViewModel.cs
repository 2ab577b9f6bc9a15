/*
 * One filter tab. All and Unsorted get fixed localized labels and no Category. A category tab
 * holds its name in both Name and Category, and filtering and tab matching go by Category only.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BellaVel.Core.Localization;

namespace BellaVel.Desktop.ViewModels;

public sealed partial class EmojiTabViewModel : ObservableObject
{
    public EmojiTabViewModel(EmojiTabKind kind, string name)
    {
        Kind     = kind;
        Name     = kind switch
        {
            EmojiTabKind.All      => UiText.L("All"),
            EmojiTabKind.Unsorted => UiText.L("Unsorted"),
            _                     => name,
        };
        Category = kind == EmojiTabKind.Category ? name : null;
    }

    public EmojiTabKind Kind { get; }
    public string? Category { get; }

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private bool isSelected;
}
