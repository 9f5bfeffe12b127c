/*
 * Code-behind for the general tab; a mouse press on its hyperlink opens that element's context
 * menu.
 */
namespace JalteNix.Windows.TresorViewTabs
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Zenlavo.NullExtensionHelpers;

    /// <summary>
    /// Interaction logic for TresorViewTabGeneral.xaml
    /// </summary>
    public partial class TresorViewTabGeneral
    {
        public TresorViewTabGeneral()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// MouseDown fires for any button, so the menu opens on a left click too, not only on the
        /// usual right click.
        /// </summary>
        void ZenlavoHyperlink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement).With(x => x.ContextMenu).Do(x => x.IsOpen = true); 
        }
    }
}
