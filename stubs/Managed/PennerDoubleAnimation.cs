// Stand-in for LookOrFeel's PennerDoubleAnimation (not available here): a double animation with
// Robert Penner's easing equations; only the one the program uses.
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace LookOrFeel.Animation
{
    public class PennerDoubleAnimation : DoubleAnimationBase
    {
        public enum Equations
        {
            CubicEaseInOut
        }

        public static readonly DependencyProperty FromProperty = DependencyProperty.Register("From", typeof(double?), typeof(PennerDoubleAnimation));
        public static readonly DependencyProperty ToProperty = DependencyProperty.Register("To", typeof(double?), typeof(PennerDoubleAnimation));
        public static readonly DependencyProperty EquationProperty = DependencyProperty.Register("Equation", typeof(Equations), typeof(PennerDoubleAnimation));

        public double? From { get { return (double?)GetValue(FromProperty); } set { SetValue(FromProperty, value); } }
        public double? To { get { return (double?)GetValue(ToProperty); } set { SetValue(ToProperty, value); } }
        public Equations Equation { get { return (Equations)GetValue(EquationProperty); } set { SetValue(EquationProperty, value); } }

        /// <summary>
        /// Equation is ignored in this stub, and the curve is always cubic ease in-out. The
        /// library's PennerDoubleAnimation picks its easing curve by the Equation value.
        /// </summary>
        protected override double GetCurrentValueCore(double defaultOriginValue, double defaultDestinationValue, AnimationClock animationClock)
        {
            double from = From ?? defaultOriginValue;
            double change = (To ?? defaultDestinationValue) - from;
            double t = animationClock.CurrentProgress ?? 0;
            // Cubic ease in-out: accelerate through the first half, decelerate through the second.
            t *= 2;
            if (t < 1) return change / 2 * t * t * t + from;
            t -= 2;
            return change / 2 * (t * t * t + 2) + from;
        }

        protected override Freezable CreateInstanceCore()
        {
            return new PennerDoubleAnimation();
        }
    }
}
