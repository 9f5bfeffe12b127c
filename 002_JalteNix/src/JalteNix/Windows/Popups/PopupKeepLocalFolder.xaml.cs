/*
 * A WPF user control that confirms disconnecting a named tresor and lets the host read whether the
 * local folder should be kept. Its texts are plain properties preset in the constructor, while
 * TresorName, KeepLocalFolder, ShowMountedText and the two commands are dependency properties for
 * the host to bind. DescriptionText is rebuilt from DescriptionFormatString and TresorName on
 * every read, and both the TresorName setter and its change callback announce it, the callback
 * covering writes that arrive through bindings.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalteNix.MvvmFw;

namespace JalteNix.Windows.Popups
{
    /// <summary>
    /// Interaction logic for PopupKeepLocalFolder.xaml
    /// </summary>
    public partial class PopupKeepLocalFolder : UserControl, IPublicNotifyPropertyChanged {
        public PopupKeepLocalFolder() {
            // These run before InitializeComponent, so the bindings created from the XAML already
            // find the preset texts when they first read them; the PropertyChanged events raised
            // here have no subscribers yet.
            DescriptionFormatString = "YOU ARE ABOUT TO DISCONNECT '{0}' FROM THIS COMPUTER.";
            AcceptButtonText = "DISCONNECT TRESOR";
            QuestionText = "ARE YOU SURE YOU WANT TO LEAVE THIS TRESOR?";
            InitializeComponent();
        }


        public static readonly DependencyProperty TresorNameProperty = DependencyProperty.Register(
          "TresorName",
          typeof(string),
          typeof(PopupKeepLocalFolder),
          new PropertyMetadata(null, (sender, args) => TresorNameChangedCallback(sender, args))
          );

        /// <summary>
        /// Only re-announces DescriptionText; unlike the folder chooser, a new name changes no
        /// other property here.
        /// </summary>
        private static void TresorNameChangedCallback(DependencyObject depObj, DependencyPropertyChangedEventArgs args) {
            var popup = depObj as PopupKeepLocalFolder;
            if (popup == null) {
                return;
            }
            popup.NotifyPropertyChanged(() => popup.DescriptionText);
        }

        public string TresorName {
            get { return (string)GetValue(TresorNameProperty); }
            set {
                // String.Equals treats two nulls as equal, so re-assigning the same name, or null
                // twice, raises nothing.
                if (String.Equals(TresorName, value))
                    return;

                SetValue(TresorNameProperty, value);
                NotifyPropertyChanged("DescriptionText");
                NotifyPropertyChanged("TresorName");
            }
        }

        /// <summary>
        /// Defaults to true, so KeepLocalFolder reads true until the host or a binding sets it to
        /// false.
        /// </summary>
        public static readonly DependencyProperty KeepLocalFolderProperty = DependencyProperty.Register(
           "KeepLocalFolder",
           typeof(bool),
           typeof(PopupKeepLocalFolder),
           new PropertyMetadata(true)
           );

        public bool KeepLocalFolder {
            get { return (bool)GetValue(KeepLocalFolderProperty); }
            set {
                if (KeepLocalFolder == value)
                    return;

                SetValue(KeepLocalFolderProperty, value);
                NotifyPropertyChanged("KeepLocalFolder");
            }
        }

        public static readonly DependencyProperty OkCommandProperty = DependencyProperty.Register(
           "OkCommand",
           typeof(ICommand),
           typeof(PopupKeepLocalFolder),
           new PropertyMetadata(null)
           );

        public ICommand OkCommand {
            get { return (ICommand)GetValue(OkCommandProperty); }
            set {
                if (OkCommand == value)
                    return;

                SetValue(OkCommandProperty, value);
                NotifyPropertyChanged("OkCommand");
            }
        }

        public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register(
            "CancelCommand",
            typeof(ICommand),
            typeof(PopupKeepLocalFolder),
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
        /// <summary>
        /// Defaults to false; only the host or a binding turns it on.
        /// </summary>
        public static readonly DependencyProperty ShowMountedTextProperty = DependencyProperty.Register(
          "ShowMountedText",
          typeof(bool),
          typeof(PopupKeepLocalFolder),
          new PropertyMetadata(false)
          );

        public bool ShowMountedText {
            get { return (bool)GetValue(ShowMountedTextProperty); }
            set {
                if (ShowMountedText == value)
                    return;

                SetValue(ShowMountedTextProperty, value);
                NotifyPropertyChanged("ShowMountedText");
            }
        }

        /// <summary>
        /// Plain field-backed text; the host can replace it after construction, and bound elements
        /// refresh through the PropertyChanged event raised below.
        /// </summary>
        private string _acceptButtonText;
        public string AcceptButtonText {
            get { return _acceptButtonText; }
            set {
                if (String.Equals(_acceptButtonText, value)) {
                    return;
                }
                _acceptButtonText = value;
                NotifyPropertyChanged("AcceptButtonText");
            }
        }

        private string _descriptionFormatString;
        public string DescriptionFormatString {
            get { return _descriptionFormatString; }
            set {
                if (String.Equals(_descriptionFormatString, value)) {
                    return;
                }
                _descriptionFormatString = value;
                NotifyPropertyChanged("DescriptionText");
                NotifyPropertyChanged("DescriptionFormatString");
            }
        }

        public string DescriptionText {
            // With TresorName "Photos" this reads "YOU ARE ABOUT TO DISCONNECT 'Photos' FROM THIS
            // COMPUTER."; a null name formats as "''", and a format string holding {1} would throw
            // FormatException.
            get { return (DescriptionFormatString != null) ? String.Format(DescriptionFormatString, TresorName) : ""; }
        }

        private string _questionText;
        public string QuestionText {
            get { return _questionText; }
            set {
                if (String.Equals(_questionText, value)) {
                    return;
                }
                _questionText = value;
                NotifyPropertyChanged("QuestionText");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter routes through here with a literal name, so each string must match its
        /// property name exactly, such as "DescriptionText", or bindings on that property are not
        /// refreshed.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName) {
            PropertyChanged.Raise(propertyName, this);
        }
    }
}
