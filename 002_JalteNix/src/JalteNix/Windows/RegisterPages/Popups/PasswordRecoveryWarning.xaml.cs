/*
 * Code-behind for the password-recovery warning popup; it only loads its XAML.
 */
using System.Windows.Controls;

namespace JalteNix.Windows.RegisterPages.Popups
{
    public partial class PasswordRecoveryWarning : UserControl
    {
        public PasswordRecoveryWarning()
        {
            InitializeComponent();
        }
    }
}
