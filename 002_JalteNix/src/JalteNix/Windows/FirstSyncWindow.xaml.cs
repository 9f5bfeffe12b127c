/*
 * Code-behind for the first-sync window. It exposes a ShowError flag that notifies bindings, and
 * lets the keyboard toggle the selection of tresor items in a list box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalteNix.Windows
{
    /// <summary>
    /// Interaction logic for FirstSyncWindow.xaml
    /// </summary>
    public partial class FirstSyncWindow : Window
    {
        public FirstSyncWindow()
        {
            InitializeComponent();
        }

        private bool _showError;

        public bool ShowError
        {
            get { return _showError; }
            set
            {
                // Returns early on an unchanged value, so no redundant PropertyChanged is raised.
                if (_showError == value)
                    return;
                _showError = value;
                NotifyPropertyChanged("ShowError");
            }
        }

        /// <summary>
        /// Space or Return on a focused list item flips IsSelected on its TresorSelector. Other
        /// keys and other sources pass through, and the event is never marked handled.
        /// </summary>
        private void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var originalSource = (e.OriginalSource as ListBoxItem);
            if (originalSource == null)
                return;
            if (e.Key != Key.Space && e.Key != Key.Return)
                return;
            var selected = originalSource.DataContext as TresorSelector; 
            if (selected != null)
                selected.IsSelected = !selected.IsSelected;
        }
    }

  
}
