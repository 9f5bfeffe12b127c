/*
 * Code-behind for the window that creates a new tresor. It binds the selected tab to the model's
 * CurrentPage, puts focus into the local path box, and records when the user types a path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalteNix.ViewModels;
using System.Windows.Forms;
using JalteNix.Model;
using JalteNix.MvvmFw;
using MessageBox = System.Windows.MessageBox;
using Zenlavo.NullExtensionHelpers;

namespace JalteNix.Windows
{
    /// <summary>
    /// Interaction logic for NewTresorWindow.xaml
    /// </summary>
    public partial class NewTresorWindow : Window
    {
        public NewTresorWindow()
        {
            InitializeComponent();
            
            // The lambda maps each page value to its tab: Users to tabUsers, and TresorData to
            // tabTresorData.
            tabs.SetTabEnumBinding(this.Model, d => d.CurrentPage, (s) => {
                switch(s) {
                    case NewTresorViewPage.Users: return tabUsers;
                    case NewTresorViewPage.TresorData: return tabTresorData;
                }
                // Any other page value maps to no tab.
                return null;
            });

            // The focus call is queued on the dispatcher, so it runs after the constructor has
            // returned.
            this.BeginInvoke(() => txtLocalPath.Focus());
        }


        public NewTresorModel Model { get { return DataContext as NewTresorModel; } set { DataContext = value; } }

        private void txtLocalPathKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Any key down sets the flag, including navigation keys that leave the text unchanged.
            Model.UserEditedLocalPath = true;
        }
    }
}
