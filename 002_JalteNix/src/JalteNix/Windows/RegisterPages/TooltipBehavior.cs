/*
 * Attached properties that give a FrameworkElement a hover tooltip shown in the shared
 * PopupWindow. Setting Content hooks MouseEnter and MouseLeave on the element. On enter, if
 * IsEnabled is true, a delayed popup action copies the element's DataContext to FrameworkElement
 * content. It then applies the cutoff mode and value to the popup's CutOffConverter and shows the
 * content at the element with the chosen cutoff position. Leaving the element closes the popup
 * instance.
 */
using System.Windows;
using System.Windows.Input;

namespace JalteNix.Windows.RegisterPages
{
    public static class TooltipBehavior
    {
        /// <summary>
        /// Defaults to true, so tooltips are active unless an element turns them off.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(TooltipBehavior), new PropertyMetadata(true));
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.RegisterAttached("Content", typeof(object), typeof(TooltipBehavior),
            new PropertyMetadata(null, ContentChanged));
        public static readonly DependencyProperty CutoffPositionProperty =
            DependencyProperty.RegisterAttached("CutoffPosition", typeof(PopupWindowCutoffPosition), typeof(TooltipBehavior), new PropertyMetadata(PopupWindowCutoffPosition.Top));
        public static readonly DependencyProperty CutoffPlacementModeProperty =
            DependencyProperty.RegisterAttached("CutoffPlacementMode", typeof(CutOffConverter.Modes), typeof(TooltipBehavior), new PropertyMetadata(CutOffConverter.Modes.StartPixels));
        /// <summary>
        /// Defaults to 16, paired with the StartPixels mode default.
        /// </summary>
        public static readonly DependencyProperty CutoffPlacementValueProperty =
            DependencyProperty.RegisterAttached("CutoffPlacementValue", typeof(double), typeof(TooltipBehavior), new PropertyMetadata(16d));

        public static void SetIsEnabled(UIElement element, bool value)
        {
            element.SetValue(IsEnabledProperty, value);
        }

        public static bool GetIsEnabled(UIElement element)
        {
            return (bool)element.GetValue(IsEnabledProperty);
        }

        /// <summary>
        /// Runs on each change of Content; elements that are not FrameworkElements are ignored.
        /// </summary>
        private static void ContentChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs args)
        {
            var el = depObj as FrameworkElement;
            if (el == null) return;

            MouseEventHandler enter = (_, __) =>
            {
                if (!GetIsEnabled(el)) return;

                // Content and cutoff settings are read when the delayed callback runs, not at
                // mouse enter, so later changes to them are used.
                PopupWindow.GetInstance(true).Delayed(popup =>
                {
                    var cont = el.GetValue(ContentProperty);

                    // Only FrameworkElement content gets the host's DataContext, so its bindings
                    // resolve against the hovered element's data.
                    if (cont is FrameworkElement)
                        (cont as FrameworkElement).DataContext = el.DataContext;

                    popup.CutOffConverter.Mode = GetCutoffPlacementMode(el);
                    popup.CutOffConverter.Value = GetCutoffPlacementValue(el);

                    popup.ShowPopupAt(el, GetCutoffPosition(el), cont, false);
                });
            };

            // Leaving closes the shared instance no matter which element opened it.
            MouseEventHandler exit = (_, __) => PopupWindow.CloseInstance();

            // Setting Content to null takes the unhooking branch; any non-null value attaches the
            // handlers.
            if (args.NewValue == null)
            {
                el.MouseEnter -= enter;
                el.MouseLeave -= exit;
            }
            else
            {
                el.MouseEnter += enter;
                el.MouseLeave += exit;
            }
        }

        public static void SetContent(UIElement element, object value) { element.SetValue(ContentProperty, value); }
        public static object GetContent(UIElement element) { return element.GetValue(ContentProperty); }
        public static void SetCutoffPosition(UIElement element, PopupWindowCutoffPosition value) { element.SetValue(CutoffPositionProperty, value); }
        public static PopupWindowCutoffPosition GetCutoffPosition(UIElement element) { return (PopupWindowCutoffPosition)element.GetValue(CutoffPositionProperty); }
        public static void SetCutoffPlacementMode(UIElement element, CutOffConverter.Modes value) { element.SetValue(CutoffPlacementModeProperty, value); }
        public static CutOffConverter.Modes GetCutoffPlacementMode(UIElement element) { return (CutOffConverter.Modes)element.GetValue(CutoffPlacementModeProperty); }
        public static void SetCutoffPlacementValue(UIElement element, double value) { element.SetValue(CutoffPlacementValueProperty, value); }
        public static double GetCutoffPlacementValue(UIElement element) { return (double)element.GetValue(CutoffPlacementValueProperty); }
    }

}
