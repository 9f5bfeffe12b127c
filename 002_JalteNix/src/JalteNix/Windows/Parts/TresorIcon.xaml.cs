using System.Windows.Controls;

namespace JalteNix.Windows.Parts
{
    /// <summary>
    /// Interaction logic for TresorIcon.xaml
    /// </summary>
    public partial class TresorIcon : UserControl
    {
        /// <summary>
        /// The constructor only loads the XAML. There is no code-behind logic.
        /// </summary>
        public TresorIcon()
        {
            InitializeComponent();
        }
    }
}
