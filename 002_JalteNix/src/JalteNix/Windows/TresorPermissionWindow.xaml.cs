/*
 * Code-behind for the tresor permission window. Its Model property reads DataContext as a
 * TresorPermissionModel, giving null for any other type, and setting Model replaces the
 * DataContext.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using JalteNix.ViewModels;
using MessageBox = System.Windows.MessageBox;

namespace JalteNix.Windows
{
    /// <summary>
    /// Interaction logic for TresorPermissionWindow.xaml
    /// </summary>
    public partial class TresorPermissionWindow : Window
    {
        public TresorPermissionWindow()
        {
            InitializeComponent();
        }

        public TresorPermissionModel Model { get { return (DataContext as TresorPermissionModel); } set { DataContext = value; } }
    }
}
