/*
 * Runs a stepped spinner from the sbWaitingIcon storyboard resource. The constructor fills the
 * storyboard's first child with twelve discrete rotation steps and its second with 24 alternating
 * opacity steps. It then starts the storyboard, except at design time. Afterwards, hiding the
 * control stops the storyboard and showing it restarts it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace JalteNix.Windows.Parts
{
    /// <summary>
    /// Interaction logic for WaitingIcon.xaml
    /// </summary>
    public partial class WaitingIcon : UserControl
    {
        Storyboard sbWaitingIcon { get { return (Storyboard)Resources["sbWaitingIcon"]; } }

        public WaitingIcon()
        {
            InitializeComponent();
            InitWaitingAnimation();
            
            if (!GuiTools.IsDesignTime)
                sbWaitingIcon.Begin();
        }

        public void InitWaitingAnimation()
        {
            var angleAnimation = sbWaitingIcon.Children[0] as DoubleAnimationUsingKeyFrames;
            for (int i = 0; i < 12; i++)
            {
                // Each step jumps 30 degrees at an even twelfth of the duration: i = 3 gives 90
                // degrees at 25%, so one pass makes a full turn.
                angleAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame(i * 30, KeyTime.FromPercent(i / 12.0f)));
            }

            var opacityAnimation = sbWaitingIcon.Children[1] as DoubleAnimationUsingKeyFrames;
            for (int i = 0; i < 24; i++)
            {
                // Opacity flips between 1 and 0.98 every 1/24 of the duration, with even steps
                // fully opaque.
                opacityAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame((i % 2 == 0) ? 1 : 0.98, KeyTime.FromPercent(i / 24.0f)));
            }

            // Stops the storyboard while hidden and starts it again from the beginning when shown.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible == false)
                {
                    sbWaitingIcon.Stop();
                }
                else
                {
                    sbWaitingIcon.Begin();
                }
            };
        }
    }
}
