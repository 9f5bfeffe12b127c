/*
 * Provides a message popup that keeps no logic of its own. It registers three dependency
 * properties: a text message, arbitrary extra content and a command for the OK action. Each
 * property defaults to null, and its CLR wrapper only reads or writes the registered value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalteNix.Windows.Popups
{
    /// <summary>
    /// Interaction logic for PopupMsgBox.xaml
    /// </summary>
    public partial class PopupMsgBox : UserControl
    {
        public PopupMsgBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Storing the text as a dependency property lets it be bound, styled and change-notified.
        /// </summary>
        public static readonly DependencyProperty MessageTextProperty
            = DependencyProperty.Register("MessageText", typeof(string), typeof(PopupMsgBox), new PropertyMetadata(null));

        public string MessageText
        {
            get { return (string)GetValue(MessageTextProperty); }
            set { SetValue(MessageTextProperty, value); }
        }

        /// <summary>
        /// No command exists until one is assigned or bound.
        /// </summary>
        public static readonly DependencyProperty OkCommandProperty
            = DependencyProperty.Register("OkCommand", typeof(ICommand), typeof(PopupMsgBox), new PropertyMetadata(null));

        public ICommand OkCommand
        {
            get { return (ICommand)GetValue(OkCommandProperty); }
            set { SetValue(OkCommandProperty, value); }
        }

        /// <summary>
        /// Typed as object, so any value or element can be supplied as content.
        /// </summary>
        public static readonly DependencyProperty MessageContentProperty
            = DependencyProperty.Register("MessageContent", typeof(object), typeof(PopupMsgBox), new PropertyMetadata(null));

        public object MessageContent
        {
            get { return GetValue(MessageContentProperty); }
            set { SetValue(MessageContentProperty, value); }
        }


    }
}
