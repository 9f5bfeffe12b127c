/*
 * Code-behind for a busy overlay control that exposes two bindable dependency properties: whether
 * it is busy, and the text to show while busy.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalteNix.Windows
{
    /// <summary>
    /// Interaction logic for BusyIndicator.xaml
    /// </summary>
    public partial class BusyIndicator : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty IsBusyProperty =
          DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));
        /// <summary>
        /// Until a binding or setter supplies another string, BusyContent holds the fixed default
        /// text.
        /// </summary>
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register("BusyContent", typeof(string), typeof(BusyIndicator), new PropertyMetadata("Please wait..."));
        public BusyIndicator()
            : base()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The wrappers only call GetValue and SetValue, so values set by bindings, styles and code
        /// all land in the same dependency property store.
        /// </summary>
        public bool IsBusy { get { return (bool)GetValue(IsBusyProperty); } set { SetValue(IsBusyProperty, value); } }

        public string BusyContent { get { return (string)GetValue(BusyContentProperty); } set { SetValue(BusyContentProperty, value); } }
    }
}
