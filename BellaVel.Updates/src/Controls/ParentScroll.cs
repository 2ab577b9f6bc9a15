/*
 * When switched on for a ScrollViewer, the outer viewer catches wheel events in the tunnelling
 * phase, before text boxes, password boxes or selectors inside it can take them, and scrolls
 * itself instead. Changed adds or removes the handler. Wheel climbs from the event source towards
 * the viewer and acts only if it meets one of those controls on the way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BellaVel.Updates.Controls
{
    public static class ParentScroll
    {
        public static readonly DependencyProperty ThroughControlsProperty = DependencyProperty.RegisterAttached(
            "ThroughControls",
            typeof(bool),
            typeof(ParentScroll),
            new PropertyMetadata(false, Changed));

        public static bool GetThroughControls(DependencyObject target) => (bool)target.GetValue(ThroughControlsProperty);
        public static void SetThroughControls(DependencyObject target, bool value) => target.SetValue(ThroughControlsProperty, value);

        private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            // Elements that are not scroll viewers are ignored, so the property has no effect on
            // them.
            if (target is not ScrollViewer scrollViewer)
            {
                return;
            }

            // The callback runs only when the value actually changes, so repeated true settings do
            // not attach the handler twice.
            if ((bool)args.NewValue)
            {
                scrollViewer.PreviewMouseWheel += Wheel;
            }
            else
            {
                scrollViewer.PreviewMouseWheel -= Wheel;
            }
        }

        private static void Wheel(object sender, MouseWheelEventArgs args)
        {
            if (sender is not ScrollViewer scrollViewer ||
                args.OriginalSource is not DependencyObject source)
            {
                return;
            }

            // The climb stops at the viewer itself, so only controls inside it count; if none is
            // found, the event goes on unchanged.
            for (DependencyObject? parent = source; parent is not null && parent != scrollViewer; parent = Parent(parent))
            {
                if (parent is TextBoxBase or PasswordBox or Selector)
                {
                    var lines = SystemParameters.WheelScrollLines;
                    // A negative line count scrolls a whole viewport per notch; otherwise, with 3
                    // lines, one 120-unit notch moves the offset by 3 × 16 = 48 pixels.
                    var height = lines < 0 ? scrollViewer.ViewportHeight : lines * 16;
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - args.Delta / 120d * height);
                    // Marking the event handled keeps the inner control from also scrolling or
                    // changing its selection.
                    args.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Content elements such as Run are not visuals, so the climb switches to the logical tree
        /// for them.
        /// </summary>
        private static DependencyObject? Parent(DependencyObject element) =>
            element is Visual or Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
    }
}
