/*
 * WPF user control whose constructor only loads its XAML-defined layout, with no further logic.
 */
using System.Windows.Controls;

namespace JalteNix.Windows.RegisterPages
{
    public partial class PageRegAccountActivation : UserControl
    {
        public PageRegAccountActivation()
        {
            InitializeComponent();
        }
    }
}
