/*
 * Code-behind for a compact view whose data context is the GuiModel. A left click on a tresor icon
 * browses the tresor of the clicked element's TresorViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using JalteNix.ViewModels;
using Zenlavo.NullExtensionHelpers;

namespace JalteNix.Windows
{
    /// <summary>
    /// Interaction logic for CompactView.xaml
    /// </summary>
    public partial class CompactView : System.Windows.Controls.UserControl
    {
        public CompactView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Model returns null whenever DataContext holds another type.
        /// </summary>
        public GuiModel Model { get { return DataContext as GuiModel; } set { DataContext = value; } }

        private void ListBox_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void TresorIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement).With(x => x.DataContext as TresorViewModel)
              .Do(tvm => {
                  tvm.Tresor.Browse();
                  // Marking the event as handled stops the routed mouse event from bubbling
                  // further, e.g. to the surrounding list box.
                  e.Handled = true;
              });
        }
        
    }
}
