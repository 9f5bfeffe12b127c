/*
 * Settings window code-behind. On load it selects the first tab and binds tab selection to
 * Model.CurrentPage through a map from page to tab, and pressing Escape closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using JalteNix.MvvmFw;
using System.Windows.Input;

namespace JalteNix.Windows
{
    public partial class SettingsWindow
    {
        public SettingsWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Clearing the selection before choosing index 0 forces a change of selection even
            // when the first tab was already selected.
            tabs.SelectedItem = null;
            tabs.SelectedIndex = 0;

            tabs.SetTabEnumBinding(Model, x => x.CurrentPage, new Dictionary<SettingsViewModel.Pages, TabItem>
            {
                { SettingsViewModel.Pages.General, tabGeneral },
                { SettingsViewModel.Pages.Proxy, tabProxy },
                { SettingsViewModel.Pages.About, tabAbout }
            });
        }

        /// <summary>
        /// Model is only the DataContext cast, so it is null whenever the DataContext is not a
        /// SettingsViewModel.
        /// </summary>
        public SettingsViewModel Model { get { return DataContext as SettingsViewModel; } set { DataContext = value; } }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
