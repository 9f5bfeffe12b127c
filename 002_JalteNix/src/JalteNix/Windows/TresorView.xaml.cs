/*
 * User control holding two tab controls that return to their first tab each time it is loaded.
 */
namespace JalteNix.Windows
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;

    using MiraVo.ExtensionMethods;

    /// <summary>
    /// Interaction logic for TresorView.xaml
    /// </summary>
    public partial class TresorView : UserControl
    {
        public TresorView()
        {
            this.InitializeComponent();

            this.Loaded += this.TresorView_Loaded;
        }

        private void TresorView_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing the item first moves the index to -1, so setting 0 is always a real change.
            // The selection is reapplied even when the first tab was already selected, including
            // on a repeated Loaded.
            this.tresorTabs.SelectedItem = null;
            this.tresorTabs.SelectedIndex = 0;

            this.usersTabs.SelectedItem = null;
            this.usersTabs.SelectedIndex = 0;
        }
    }
}
