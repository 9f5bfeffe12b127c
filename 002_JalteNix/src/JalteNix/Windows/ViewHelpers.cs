/*
 * WPF helpers for the views: page and popup enums, a value converter built from delegates, a
 * converter that places the popup's pointer, and one tooltip window shared by the whole program.
 * PopupWindow shows its content, measures itself, then shifts its left edge by CutOffConverter's
 * result so the pointer lines up with the target's horizontal centre. Delayed postpones an action
 * by 400 ms, and each new call replaces the one still waiting; CloseInstance stops that timer and
 * drops the window, so the next GetInstance(true) builds a fresh one.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalteNix.Windows
{
    public enum NewTresorViewPage
    {
        TresorData, Users
    }

    public enum PopupContainerPopups
    {
        /// <summary>
        /// None, the first value, is 0 and so the default.
        /// </summary>
        None, ChooseFolder, DisableSyncing, DeleteTresor, LeaveTresor, MessageBox
    }

    /// <summary>
    /// A converter made of two delegates; without a convertBack the target's changes are not
    /// written back.
    /// </summary>
    public class DelegateConverter<TFrom, TTo> : IValueConverter
    {
        readonly Func<TFrom, TTo> convert;
        readonly Func<TTo, TFrom> convertBack;

        public DelegateConverter(Func<TFrom, TTo> convert, Func<TTo, TFrom> convertBack)
        {
            this.convert = convert;
            this.convertBack = convertBack;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or a value of another type gives default(TTo), such as null for a class or
            // false for a bool.
            return value is TFrom ? convert((TFrom)value) : (object)default(TTo);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (convertBack == null) return Binding.DoNothing;
            // A value of the wrong type is passed on as default(TTo).
            return convertBack(value is TTo ? (TTo)value : default(TTo));
        }
    }

    /// <summary>
    /// The edge of the popup that points at its target: Top puts the popup below the target.
    /// </summary>
    public enum PopupWindowCutoffPosition
    {
        Top, Bottom
    }

    /// <summary>
    /// Where along the popup's edge the pointer sits: Value pixels from the start or the end of
    /// the given length.
    /// </summary>
    public class CutOffConverter : IValueConverter
    {
        public enum Modes
        {
            StartPixels, EndPixels
        }

        public Modes Mode { get; set; }
        public double Value { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var length = System.Convert.ToDouble(value, culture);
            // For a 200-wide popup with Value 20, StartPixels gives 20 and EndPixels gives 180.
            return Mode == Modes.StartPixels ? Value : length - Value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// The one tooltip popup: shown after a short delay next to its target, closed when the
    /// mouse leaves.
    /// </summary>
    public class PopupWindow : Window
    {
        /// <summary>
        /// The shared window that GetInstance hands out, or null while no popup exists.
        /// </summary>
        static PopupWindow instance;
        DispatcherTimer delayTimer;

        public CutOffConverter CutOffConverter { get; protected set; }

        protected PopupWindow()
        {
            CutOffConverter = new CutOffConverter();
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        public static PopupWindow GetInstance(bool create)
        {
            // With create false this only returns the current popup, which may be null.
            if (instance == null && create)
                instance = new PopupWindow();
            return instance;
        }

        public static void CloseInstance()
        {
            if (instance == null) return;
            // Stops the pending timer, so a queued action never runs on the closed window.
            if (instance.delayTimer != null) instance.delayTimer.Stop();
            instance.Close();
            // A closed WPF window cannot be shown again, so the next request needs a new one.
            instance = null;
        }

        public void Delayed(Action<PopupWindow> action)
        {
            // Cancels the action still waiting, so only the last call within 400 ms runs.
            if (delayTimer != null) delayTimer.Stop();
            delayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            delayTimer.Tick += (s, e) =>
            {
                // Stopped first so the action runs only once.
                delayTimer.Stop();
                action(this);
            };
            delayTimer.Start();
        }

        public void ShowPopupAt(FrameworkElement target, PopupWindowCutoffPosition position, object content, bool activate)
        {
            Content = new Border { Background = SystemColors.InfoBrush, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(6), Child = new ContentControl { Content = content } };
            ShowActivated = activate;
            // Show and UpdateLayout come before the positioning, so ActualWidth and ActualHeight
            // hold the measured size.
            Show();
            UpdateLayout();

            var source = PresentationSource.FromVisual(target);
            // A target outside any visual tree leaves the popup wherever Show put it.
            if (source == null) return;
            // PointToScreen gives device pixels; TransformFromDevice turns them into the
            // device-independent units that Left and Top use.
            var origin = source.CompositionTarget.TransformFromDevice.Transform(target.PointToScreen(new Point(0, 0)));
            var cutoff = (double)CutOffConverter.Convert(ActualWidth, typeof(double), null, CultureInfo.CurrentCulture);
            // A target at X 100 and 40 wide with a cutoff of 20 gives Left = 100 + 20 - 20 = 100.
            Left = origin.X + target.ActualWidth / 2 - cutoff;
            // Top places the popup just below the target; Bottom places it above, using the
            // popup's own height.
            Top = position == PopupWindowCutoffPosition.Top ? origin.Y + target.ActualHeight : origin.Y - ActualHeight;
        }
    }
}
