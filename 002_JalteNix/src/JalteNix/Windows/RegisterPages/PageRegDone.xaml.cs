/*
 * WPF user control whose constructor just builds the content declared in its XAML.
 */
using System.Windows.Controls;

namespace JalteNix.Windows.RegisterPages
{
    public partial class PageRegDone : UserControl
    {
        public PageRegDone()
        {
            InitializeComponent();
        }
    }
}
