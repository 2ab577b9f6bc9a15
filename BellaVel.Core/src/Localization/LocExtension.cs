/*
 * The markup form of UiText for the Windows target: {l:Loc UiText.Refresh} gives the text of the
 * key "Refresh". The text is read once, when the element is built.
 */
using System.Windows.Markup;

namespace BellaVel.Core.Localization;

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => UiText.Keyed(key);
}
