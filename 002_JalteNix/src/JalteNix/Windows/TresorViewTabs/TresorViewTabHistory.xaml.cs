/*
 * Code-behind for the history tab that only loads its XAML layout and has no logic of its own.
 */
namespace JalteNix.Windows.TresorViewTabs
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for TresorViewTabHistory.xaml
    /// </summary>
    public partial class TresorViewTabHistory
    {
        public TresorViewTabHistory()
        {
            this.InitializeComponent();
        }
    }
}
