/*
 * A page part for waiting on a code. Its label texts are dependency properties, and three messages
 * are composed from CodeNameText and CodeSourceText. The code changes both through the CLR setters
 * and through property-changed callbacks. A change that bypasses the setter, such as a binding or
 * style, still raises PropertyChanged for the composed texts, because those are plain getters with
 * no change notification of their own. The class raises its own PropertyChanged for these and for
 * HideWaitingIcon. A tab is chosen from the model's State.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using JalteNix.MvvmFw;

namespace JalteNix.Windows.RegisterPages
{
    public partial class PageRegPartWaiting : IPublicNotifyPropertyChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// The callback covers changes made directly on the dependency property. A change made
        /// through the CLR setter raises the composed-text notifications from both the callback and
        /// the setter.
        /// </summary>
        public static readonly DependencyProperty CodeNameTextProperty = DependencyProperty.Register(
            "CodeNameText",
            typeof(string),
            typeof(PageRegPartWaiting),
            new PropertyMetadata(
                "AUTHORIZATION CODE", 
                CodeNameTextChanged));

        public static readonly DependencyProperty WaitingForTextProperty = DependencyProperty.Register(
            "WaitingForText",
            typeof(string),
            typeof(PageRegPartWaiting),
            new PropertyMetadata("WAITING..."));

        public static readonly DependencyProperty RetryTextProperty = DependencyProperty.Register(
            "RetryText",
            typeof(string),
            typeof(PageRegPartWaiting),
            new PropertyMetadata("RETRY"));

        /// <summary>
        /// The default is empty, so PleaseEnterCodeText ends with just the code name and a trailing
        /// space.
        /// </summary>
        public static readonly DependencyProperty CodeSourceTextProperty = DependencyProperty.Register(
            "CodeSourceText",
            typeof(string),
            typeof(PageRegPartWaiting),
            new PropertyMetadata("", CodeSourceTextChanged));

        /// <summary>
        /// A left-only margin of 0.57, with the other sides at zero.
        /// </summary>
        public static readonly DependencyProperty LinkLetterSpacingProperty =
            DependencyProperty.Register(
                "LinkLetterSpacing",
                typeof(Thickness),
                typeof(PageRegPartWaiting),
                new PropertyMetadata(new Thickness(0.57, 0, 0, 0)));

        public PageRegPartWaiting()
        {
            InitializeComponent();

            tabs.SetTabEnumBinding(
                Model,
                x => x.State,
                s => 
                {
                    // Only Error and EnterCode have tabs; every other state maps to null.
                    switch (s)
                    {
                        case WaitingControlModel.States.Error:      return tabError;
                        case WaitingControlModel.States.EnterCode:  return tabEnterCode;
                    }

                    return null;
                });
        }

        public WaitingControlModel Model
        {
            // The as-cast returns null when DataContext is not a WaitingControlModel.
            get { return DataContext as WaitingControlModel; }
            set
            {
                // Assigning the same instance again raises no notification.
                if (Model == value)
                    return;

                DataContext = value;
                NotifyPropertyChanged("Model");
            }
        }

        private static void CodeNameTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var view = dependencyObject as PageRegPartWaiting;
            // The callback is registered only for this type, but the cast is still checked so that
            // any other DependencyObject is ignored.
            if (view == null)
                return;

            view.NotifyPropertyChanged(x => x.IncorrectCodeText);
            view.NotifyPropertyChanged(x => x.EnterCodeManuallyText);
            view.NotifyPropertyChanged(x => x.PleaseEnterCodeText);
        }

        public string CodeNameText
        {
            get { return (string)GetValue(CodeNameTextProperty); }
            set
            {
                // string.Equals treats two nulls as equal, so setting null over null does nothing.
                if (string.Equals(CodeNameText, value))
                    return;

                SetValue(CodeNameTextProperty, value);

                // The three composed texts embed CodeNameText, so their bindings must refresh
                // whenever it changes.
                NotifyPropertyChanged("IncorrectCodeText");
                NotifyPropertyChanged("EnterCodeManuallyText");
                NotifyPropertyChanged("PleaseEnterCodeText");

                NotifyPropertyChanged("CodeNameText");
            }
        }

        public string WaitingForText
        {
            get { return (string)GetValue(WaitingForTextProperty); }
            set
            {
                if (string.Equals(WaitingForText, value))
                    return;

                SetValue(WaitingForTextProperty, value);
                NotifyPropertyChanged("WaitingForText");
            }
        }

        public string RetryText
        {
            get { return (string)GetValue(RetryTextProperty); }
            set
            {
                if (string.Equals(RetryText, value))
                    return;

                SetValue(RetryTextProperty, value);
                NotifyPropertyChanged("RetryText");
            }
        }

        private static void CodeSourceTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var view = dependencyObject as PageRegPartWaiting;
            if (view == null)
                return;

            view.NotifyPropertyChanged(x => x.PleaseEnterCodeText);
        }

        public string CodeSourceText
        {
            get { return (string)GetValue(CodeSourceTextProperty); }
            set
            {
                if (string.Equals(CodeSourceText, value))
                    return;

                SetValue(CodeSourceTextProperty, value);

                // Of the composed texts, only PleaseEnterCodeText uses CodeSourceText.
                NotifyPropertyChanged("PleaseEnterCodeText");

                NotifyPropertyChanged("CodeSourceText");
            }
        }

        public Thickness LinkLetterSpacing
        {
            get { return (Thickness)GetValue(LinkLetterSpacingProperty); }
            set
            {
                if (LinkLetterSpacing == value) 
                    return;

                SetValue(LinkLetterSpacingProperty, value);
                NotifyPropertyChanged("LinkLetterSpacing");
            }
        }

        /// <summary>
        /// A null name is formatted as empty. For example, with the default name the text reads
        /// "THE AUTHORIZATION CODE YOU HAVE ENTERED IS INCORRECT!".
        /// </summary>
        public string IncorrectCodeText { get { return string.Format("THE {0} YOU HAVE ENTERED IS INCORRECT!", CodeNameText ?? ""); } }
        public string EnterCodeManuallyText { get { return string.Format("ENTER {0} MANUALLY", CodeNameText ?? ""); } }
        /// <summary>
        /// With CodeNameText "AUTHORIZATION CODE" and CodeSourceText "", the result is "PLEASE
        /// ENTER THE AUTHORIZATION CODE " with a trailing space.
        /// </summary>
        public string PleaseEnterCodeText { get { return string.Format("PLEASE ENTER THE {0} {1}", CodeNameText ?? "", CodeSourceText ?? ""); } }

        /// <summary>
        /// A plain backing field rather than a dependency property, so it can be a binding source
        /// but not a binding target.
        /// </summary>
        private bool _hideWaitingIcon;
        public bool HideWaitingIcon
        {
            get { return _hideWaitingIcon; }
            set
            {
                if (_hideWaitingIcon == value) 
                    return;

                _hideWaitingIcon = value;

                NotifyPropertyChanged("HideWaitingIcon");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// All notifications here go through this method, which passes this instance as the sender.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            MvvmFw.ExtensionMethods.Raise(PropertyChanged, propertyName, this);
        }
    }
}
