using System.Windows;
using JalteNix.Windows.Popups;

namespace JalteNix.Windows
{
    /// <summary>
    /// The signed-in window: the tresor list, the selected tresor, the popups.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        public PopupMsgBox WarningPopup { get { return warningPopup; } }

        void NewTresorClick(object sender, RoutedEventArgs e)
        {
            GuiModel.Instance.NewTresorClicked(null);
        }

        void SettingsClick(object sender, RoutedEventArgs e)
        {
            GuiModel.Instance.WindowsManager.ShowSettingsWindow();
        }
    }
}
