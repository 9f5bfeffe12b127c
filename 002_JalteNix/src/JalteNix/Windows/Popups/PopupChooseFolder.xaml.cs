/*
 * A WPF user control that asks for a new destination folder for a named tresor and exposes its
 * state as dependency properties plus a few plain properties. When TresorName changes, its change
 * callback resets SelectedFolder to FolderBrowserUtil's default path for that name and
 * re-announces DescriptionText, which is formatted from DescriptionFormatString and TresorName on
 * every read. The constructor installs BrowseCommand, which replaces SelectedFolder with
 * FolderBrowserUtil.GetTresorPath's result unless that result is null. OkCommand and CancelCommand
 * are supplied by the host, and every setter announces its change through NotifyPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalteNix.MvvmFw;
using QualeDex;

namespace JalteNix.Windows.Popups
{
    public partial class PopupChooseFolder : UserControl, IPublicNotifyPropertyChanged {
        public PopupChooseFolder() {
            InitializeComponent();
            DescriptionFormatString = "PLEASE SELECT A NEW DESTINATION FOLDER FOR '{0}':";
            // The command ignores its parameter; the ?? keeps the previous SelectedFolder when
            // GetTresorPath returns null, so a null result never clears the current selection.
            BrowseCommand = new DelegateCommand(_ =>
            {
                SelectedFolder = FolderBrowserUtil.GetTresorPath(TresorName) ?? SelectedFolder;
            });
        }
        /// <summary>
        /// Only forwards to the localPathBrowser element named in the XAML; SelectedFolder,
        /// TresorName and the commands are left as they are.
        /// </summary>
        public void Reset() {
            localPathBrowser.Reset();
        }

        /// <summary>
        /// Bindings and XAML write this property through SetValue and bypass the CLR setter below,
        /// so this change callback is what keeps SelectedFolder and DescriptionText in step for
        /// those writes.
        /// </summary>
        public static readonly DependencyProperty TresorNameProperty = DependencyProperty.Register(
            "TresorName",
            typeof(string),
            typeof(PopupChooseFolder),
            new PropertyMetadata(null, (sender, args) => TresorNameChangedCallback(sender, args))
            );

        private static void TresorNameChangedCallback(DependencyObject depObj, DependencyPropertyChangedEventArgs args) {
            var popup = depObj as PopupChooseFolder;
            if (popup == null) {
                return;
            }
            // Overwrites whatever folder was chosen, so each new TresorName starts from its
            // default path; when both are assigned, TresorName must come first or the chosen
            // folder is lost.
            popup.SelectedFolder = FolderBrowserUtil.GetDefaultTresorPath(popup.TresorName);
            popup.NotifyPropertyChanged(() => popup.DescriptionText);
        }

        public string TresorName {
            get { return (string)GetValue(TresorNameProperty); }
            set {
                // String.Equals treats two nulls as equal, so assigning null to an already null
                // name raises nothing.
                if (String.Equals(TresorName, value))
                    return;

                SetValue(TresorNameProperty, value);
                NotifyPropertyChanged("DescriptionText");
                NotifyPropertyChanged("TresorName");
            }
        }

        public static readonly DependencyProperty OkCommandProperty = DependencyProperty.Register(
           "OkCommand",
           typeof(ICommand),
           typeof(PopupChooseFolder),
           new PropertyMetadata(null)
           );

        public ICommand OkCommand {
            get { return (ICommand)GetValue(OkCommandProperty); }
            set {
                // ICommand has no overloaded ==, so this is a reference comparison and only the
                // same command instance counts as unchanged.
                if (OkCommand == value)
                    return;

                SetValue(OkCommandProperty, value);
                NotifyPropertyChanged("OkCommand");
            }
        }

        public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register(
            "CancelCommand",
            typeof(ICommand),
            typeof(PopupChooseFolder),
            new PropertyMetadata(null)
            );

        public ICommand CancelCommand {
            get { return (ICommand)GetValue(CancelCommandProperty); }
            set {
                if (CancelCommand == value)
                    return;

                SetValue(CancelCommandProperty, value);
                NotifyPropertyChanged("CancelCommand");
            }
        }

        public static readonly DependencyProperty BrowseCommandProperty = DependencyProperty.Register(
            "BrowseCommand",
            typeof(ICommand),
            typeof(PopupChooseFolder),
            new PropertyMetadata(null)
            );

        public ICommand BrowseCommand {
            get { return (ICommand)GetValue(BrowseCommandProperty); }
            set {
                if (BrowseCommand == value)
                    return;

                SetValue(BrowseCommandProperty, value);
                NotifyPropertyChanged("BrowseCommand");
            }
        }

        /// <summary>
        /// BindsTwoWayByDefault lets a plain binding on SelectedFolder push browse results and
        /// default paths back to its source without Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty SelectedFolderProperty = DependencyProperty.Register(
            "SelectedFolder",
            typeof(string),
            typeof(PopupChooseFolder),
            new FrameworkPropertyMetadata(null) {
                BindsTwoWayByDefault = true,
                PropertyChangedCallback = (o, args) => SelectedFolderChanged(o, args)
            }
        );

        private static void SelectedFolderChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs) {
            var selectFolderDialog = dependencyObject as PopupChooseFolder;
            if (selectFolderDialog == null)
                return;

        }

        public string SelectedFolder {
            get { return (string)GetValue(SelectedFolderProperty); }
            set {
                if (String.Equals(SelectedFolder, value))
                    return;

                SetValue(SelectedFolderProperty, value);
                NotifyPropertyChanged("SelectedFolder");
            }
        }

        private string _descriptionFormatString;
        public string DescriptionFormatString {
            get { return _descriptionFormatString; }
            set {
                if (String.Equals(_descriptionFormatString, value))
                    return;
                _descriptionFormatString = value;
                NotifyPropertyChanged("DescriptionText");
                NotifyPropertyChanged("DescriptionFormatString");
            }
        }

        public string DescriptionText
        {
            // With TresorName "Photos" this reads "PLEASE SELECT A NEW DESTINATION FOLDER FOR
            // 'Photos':"; a null name formats as "''", and a format string holding {1} would throw
            // FormatException.
            get { return (DescriptionFormatString != null) ? String.Format(DescriptionFormatString, TresorName) : ""; }
        }

        private bool _selectedPathValid;
        /// <summary>
        /// Unlike the dependency properties above, changes to this value reach bindings only
        /// through the PropertyChanged event, and the equality check keeps repeated assignments
        /// silent.
        /// </summary>
        public bool IsSelectedPathValid
        {
            get { return _selectedPathValid; }
            set {
                if (_selectedPathValid == value)
                    return;

                _selectedPathValid = value;
                NotifyPropertyChanged("IsSelectedPathValid");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName) {
            PropertyChanged.Raise(propertyName, this);
        }
    }
}
