/*
 * Hosts the invite dialog, offers Model as typed access to DataContext, and focuses whichever user
 * input is visible.
 */
using System.Windows;
using JalteNix.Model;
using QualeDex;

namespace JalteNix.Windows
{
    /// <summary>
    /// Interaction logic for NewUserWindow.xaml
    /// </summary>
    public partial class NewUserWindow : Window
    {
        public NewUserWindow()
        {
            InitializeComponent();

            // Deferred through the GUI-thread helper; it focuses the users combo box when visible,
            // otherwise the text box.
            GuiTools.RunOnGuiThread(() => (cbUsers.Visibility == Visibility.Visible ? (UIElement)cbUsers : txtUsers).Focus(), false);
        }

        public NewUserModel Model
        {
            get { return DataContext as NewUserModel; }
            set { DataContext = value; }
        }
    }
}
