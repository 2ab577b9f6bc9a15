/*
 * Attached properties take a text key from markup, look it up through UiText.L and write the
 * translated string into the matching property of the element they are attached to. Every string
 * property shares one change handler, which picks the target by the registered property name and
 * the element's runtime type; a pairing that is not listed is ignored without error. The separate
 * Apply flag sets reading direction from UiText.IsRightToLeft and language from the current UI
 * culture. Texts are resolved only when a key is set or changed, so elements already shown keep
 * their text if the culture changes later.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using BellaVel.Core.Localization;

namespace BellaVel.Updates.Localization;

public static class Localize
{
    public static readonly DependencyProperty TextProperty = Register("Text");
    public static readonly DependencyProperty ContentProperty = Register("Content");
    public static readonly DependencyProperty HeaderProperty = Register("Header");
    public static readonly DependencyProperty TitleProperty = Register("Title");
    public static readonly DependencyProperty ToolTipProperty = Register("ToolTip");
    public static readonly DependencyProperty AutomationNameProperty = Register("AutomationName");
    /// <summary>
    /// Acts only when the value becomes true and only on a FrameworkElement; setting it back to
    /// false leaves the direction and language that were applied before.
    /// </summary>
    public static readonly DependencyProperty ApplyProperty = DependencyProperty.RegisterAttached(
        "Apply", typeof(bool), typeof(Localize),
        new PropertyMetadata(false, (d, e) =>
        {
            if (e.NewValue is true && d is FrameworkElement element)
            {
                element.FlowDirection = UiText.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                // The language comes from the current UI culture's IETF tag, so a culture of
                // "de-DE" gives the element the language "de-DE".
                element.Language = XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
            }
        }));

    /// <summary>
    /// The name given here is what Changed switches on, so each string passed in must match one of
    /// its case labels exactly; the default is null, which Changed ignores.
    /// </summary>
    private static DependencyProperty Register(string property) => DependencyProperty.RegisterAttached(
        property, typeof(string), typeof(Localize), new PropertyMetadata(null, Changed));
    public static void SetApply(DependencyObject d, bool value) => d.SetValue(ApplyProperty, value);
    public static bool GetApply(DependencyObject d) => (bool)d.GetValue(ApplyProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);
    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetContent(DependencyObject d, string? value) => d.SetValue(ContentProperty, value);
    public static string? GetContent(DependencyObject d) => (string?)d.GetValue(ContentProperty);
    public static void SetHeader(DependencyObject d, string? value) => d.SetValue(HeaderProperty, value);
    public static string? GetHeader(DependencyObject d) => (string?)d.GetValue(HeaderProperty);
    public static void SetTitle(DependencyObject d, string? value) => d.SetValue(TitleProperty, value);
    public static string? GetTitle(DependencyObject d) => (string?)d.GetValue(TitleProperty);
    public static void SetToolTip(DependencyObject d, string? value) => d.SetValue(ToolTipProperty, value);
    public static string? GetToolTip(DependencyObject d) => (string?)d.GetValue(ToolTipProperty);
    public static void SetAutomationName(DependencyObject d, string? value) => d.SetValue(AutomationNameProperty, value);
    public static string? GetAutomationName(DependencyObject d) => (string?)d.GetValue(AutomationNameProperty);

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null or non-string value, as when a key is cleared, returns early and leaves the last
        // translated text in place.
        if (e.NewValue is not string key) return;
        var value = UiText.L(key);
        switch (e.Property.Name)
        {
            case "Text" when d is TextBlock textBlock:
                // SetCurrentValue changes the shown value without replacing a binding, style or
                // template value on the target property, as a local SetValue would.
                textBlock.SetCurrentValue(TextBlock.TextProperty, value);
                break;
            case "Text" when d is TextBox textBox:
                textBox.SetCurrentValue(TextBox.TextProperty, value);
                break;
            case "Text" when d is Run run:
                run.SetCurrentValue(Run.TextProperty, value);
                break;
            case "Content" when d is ContentControl contentControl:
                contentControl.SetCurrentValue(ContentControl.ContentProperty, value);
                break;
            // Header keys reach data grid columns as well as headered content and items controls;
            // any other element with a header is skipped.
            case "Header" when d is DataGridColumn column:
                column.SetCurrentValue(DataGridColumn.HeaderProperty, value);
                break;
            case "Header" when d is HeaderedContentControl headered:
                headered.SetCurrentValue(HeaderedContentControl.HeaderProperty, value);
                break;
            case "Header" when d is HeaderedItemsControl headeredItems:
                headeredItems.SetCurrentValue(HeaderedItemsControl.HeaderProperty, value);
                break;
            case "Title" when d is Window window:
                window.SetCurrentValue(Window.TitleProperty, value);
                break;
            // The tooltip becomes the plain translated string, replacing any tooltip object set
            // before.
            case "ToolTip" when d is FrameworkElement element:
                element.SetCurrentValue(FrameworkElement.ToolTipProperty, value);
                break;
            // No type check here: the accessibility name is set on any dependency object the key
            // is attached to.
            case "AutomationName":
                System.Windows.Automation.AutomationProperties.SetName(d, value);
                break;
        }
    }
}
