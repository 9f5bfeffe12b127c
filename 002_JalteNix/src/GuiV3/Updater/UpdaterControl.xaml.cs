/*
 * Code-behind for the updater user control; the constructor only loads the XAML-defined content
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MiraVo;
using MiraVo.ExtensionMethods;

namespace GuiV3.Updater
{
    /// <summary>
    /// Interaction logic for UpdaterControl.xaml
    /// </summary>
    public partial class UpdaterControl : UserControl
    {

        public UpdaterControl()
        {
            InitializeComponent();
        }

    }
}
