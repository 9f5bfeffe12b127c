/*
 * Hosts two content areas side by side in a templated grid and animates the control's own width to
 * show or hide the right area. Collapse and open requests come from IsCollapsed changes or from a
 * press on the imgCollapse template part. A collapse moves State through Closing and an open
 * through Opening; each runs the width storyboard through WidthAnimation, and on completion the
 * grid columns are settled as Closed or Opened. The State setter writes IsCollapsed back, so
 * bindings follow the animation. OnApplyTemplate must run first, since it builds the storyboards
 * and sets isLoaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;

namespace JalteNix.src.Controls
{
    public class CollapsablePanel : ContentControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Opening and Closing last while the width storyboard runs; AnimationInProgress is true
        /// exactly in those two states.
        /// </summary>
        public enum States
        {
            Opened,
            Opening,
            Closed,
            Closing
        }

        static CollapsablePanel()
        {
            // Points the default style key at this type, so the theme style that supplies the
            // template with the named parts is found by type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CollapsablePanel), new FrameworkPropertyMetadata(typeof(CollapsablePanel)));
        }

        public CollapsablePanel()
        {
            // Keeps WidthAnimation equal to the laid-out Width and reapplies the column limits on
            // every resize. When Width is NaN the inequality is always true, because NaN never
            // equals itself.
            this.SizeChanged += (s, e) =>
            {
                if (WidthAnimation != Width) WidthAnimation = Width;
                RefreshMinWidths();
            };
        }

        #region Storyboards & co.

        Boolean isLoaded = false;
        Storyboard sb;
        Storyboard sbFadeIn;
        /// <summary>
        /// Stays null when the template has no imgCollapse part, which is why CollapseRightPanel
        /// checks it before use.
        /// </summary>
        Storyboard sbFadeOut;

        /// <summary>
        /// The field starts at Opened, the first enum value, until InitPanelAnimation or its Loaded
        /// handler sets a state.
        /// </summary>
        private States _State;
        public States State
        {
            get { return _State; }
            protected set
            {
                if (_State == value) return;
                _State = value;
                NotifyPropertyChanged("AnimationInProgress");
                NotifyPropertyChanged("State");
                // Writing IsCollapsed here re-enters IsCollapsedChanged, which calls
                // CollapseRightPanel or OpenRightPanel. Both return at once because State is then
                // Closing, Opening or already settled, so this echo only updates bindings.
                IsCollapsed = _State == States.Closed || _State == States.Closing;
            }
        }

        public Boolean AnimationInProgress { get { return ((_State == States.Opening) || (_State == States.Closing)); } }
        private Boolean _FollowMySize = false;
        /// <summary>
        /// True from ResizeTo until the width storyboard completes; this class only sets it and
        /// raises the change.
        /// </summary>
        public Boolean FollowMySize
        {
            get { return _FollowMySize; }
            protected set
            {
                if (_FollowMySize == value) return;
                _FollowMySize = value;
                NotifyPropertyChanged("FollowMySize");
            }
        }


        /// <summary>
        /// Runs once the template is applied, the earliest point at which GetTemplateChild finds
        /// the named parts used by InitPanelAnimation and the handler below.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Init collapse button
            var btnCollapse = imgCollapse;
            // A press on the collapse part goes straight to CollapseRightPanel, which ignores it
            // unless State is Opened.
            if (btnCollapse != null) btnCollapse.PreviewMouseLeftButtonDown += (s, e) => CollapseRightPanel();

            // Init panel animation
            InitPanelAnimation();
        }

        /// <summary>
        /// An intermediate double that the width storyboard animates. Its change callback copies
        /// each value into Width, since the storyboard targets this property rather than Width.
        /// </summary>
        public static readonly DependencyProperty WidthAnimationProperty =
            DependencyProperty.Register("WidthAnimation",
                typeof(Double), typeof(CollapsablePanel), new PropertyMetadata(0d, PropertyChangedCallback));
        private static void PropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var c = (CollapsablePanel)dependencyObject;
            c.Width = c.WidthAnimation;
        }

        public Double WidthAnimation
        {
            get { return (Double)GetValue(WidthAnimationProperty); }
            // Animations write the dependency property directly, so this setter and its
            // notification run only for assignments from code, such as in the SizeChanged and
            // Completed handlers.
            set
            {
                if (WidthAnimation == value) return;
                SetValue(WidthAnimationProperty, value);
                NotifyPropertyChanged("WidthAnimation");
            }
        }

        #endregion

        #region RightPanelMinWidth
        /// <summary>
        /// Changes here and to LeftPanelMinWidth reapply the left column limits through
        /// RefreshMinWidths, which does nothing unless the panel is Opened.
        /// </summary>
        public static readonly DependencyProperty RightPanelMinWidthProperty =
            DependencyProperty.Register("RightPanelMinWidth",
                typeof(Double), typeof(CollapsablePanel), new PropertyMetadata(0d, (o, args) =>
                {
                    ((CollapsablePanel)o).RefreshMinWidths();
                }));
        public Double RightPanelMinWidth
        {
            get { return (Double)GetValue(RightPanelMinWidthProperty); }
            set
            {
                if (RightPanelMinWidth == value) return;
                SetValue(RightPanelMinWidthProperty, value);
                NotifyPropertyChanged("RightPanelMinWidth");
            }
        }
        #endregion

        #region LeftPanelMinWidth
        public static readonly DependencyProperty LeftPanelMinWidthProperty =
            DependencyProperty.Register("LeftPanelMinWidth",
                typeof(Double), typeof(CollapsablePanel), new PropertyMetadata(0d, (o, args) =>
                {
                    ((CollapsablePanel)o).RefreshMinWidths();
                }));
        public Double LeftPanelMinWidth
        {
            get { return (Double)GetValue(LeftPanelMinWidthProperty); }
            set
            {
                if (LeftPanelMinWidth == value) return;
                SetValue(LeftPanelMinWidthProperty, value);
                NotifyPropertyChanged("LeftPanelMinWidth");
            }
        }
        #endregion

        #region LeftPanelContentProperty
        public static readonly DependencyProperty LeftPanelContentProperty =
            DependencyProperty.Register("LeftPanelContent",
                typeof(Object), typeof(CollapsablePanel), new PropertyMetadata("Left Panel"));
        public Object LeftPanelContent
        {
            get { return GetValue(LeftPanelContentProperty); }
            set
            {
                if (Object.Equals(LeftPanelContent, value)) return;
                SetValue(LeftPanelContentProperty, value);
                NotifyPropertyChanged("LeftPanelContent");
            }
        }
        #endregion

        #region RightPanelContentProperty
        public static readonly DependencyProperty RightPanelContentProperty =
            DependencyProperty.Register("RightPanelContent",
                typeof(Object), typeof(CollapsablePanel), new PropertyMetadata("RightPanel"));
        public Object RightPanelContent
        {
            get { return GetValue(RightPanelContentProperty); }
            set
            {
                if (Object.Equals(RightPanelContent, value)) return;
                SetValue(RightPanelContentProperty, value);
                NotifyPropertyChanged("RightPanelContent");
            }
        }
        #endregion

        #region SplitterStyleProperty
        public static readonly DependencyProperty SplitterStyleProperty =
            DependencyProperty.Register("SplitterStyle",
                typeof(Style), typeof(CollapsablePanel), new PropertyMetadata(null));
        public Style SplitterStyle
        {
            get { return (Style)GetValue(SplitterStyleProperty); }
            set
            {
                if (SplitterStyle == value) return;
                SetValue(SplitterStyleProperty, value);
                NotifyPropertyChanged("SplitterStyle");
            }
        }
        #endregion

        #region IsCollapsedProperty
        /// <summary>
        /// Binds two-way by default, so bound sources see the values the State setter writes back.
        /// A change started by the source triggers IsCollapsedChanged and the matching animation.
        /// </summary>
        public static readonly DependencyProperty IsCollapsedProperty =
            DependencyProperty.Register("IsCollapsed",
                typeof(Boolean), typeof(CollapsablePanel),

                new FrameworkPropertyMetadata(
                    false /* default value */,
                    IsCollapsedChanged /* property changed callback */
                ) { BindsTwoWayByDefault = true /* defaul binding mode */});

        private static void IsCollapsedChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs args)
        {
            var that = depObj as CollapsablePanel;
            if (that == null) return;

            if (that.IsCollapsed) that.CollapseRightPanel();
            else that.OpenRightPanel();
        }


        public Boolean IsCollapsed
        {
            get { return (Boolean)GetValue(IsCollapsedProperty); }
            set
            {
                if (IsCollapsed == value) return;
                SetValue(IsCollapsedProperty, value);
                NotifyPropertyChanged("IsCollapsed");
            }
        }
        #endregion

        #region UI

        // Grid
        private ColumnDefinition colRightPanel { get { return (ColumnDefinition)GetTemplateChild("colRightPanel"); } }
        /// <summary>
        /// Each part getter calls GetTemplateChild on every access and yields null before the
        /// template is applied or when the part is missing. Only imgCollapse, and colLeftPanel
        /// inside RefreshMinWidths, are checked before use.
        /// </summary>
        private ColumnDefinition colSplitter { get { return (ColumnDefinition)GetTemplateChild("colSplitter"); } }
        private ColumnDefinition colLeftPanel { get { return (ColumnDefinition)GetTemplateChild("colLeftPanel"); } }

        // Panels
        private FrameworkElement panelLeft { get { return (FrameworkElement)GetTemplateChild("panelLeft"); } }
        private FrameworkElement panelRight { get { return (FrameworkElement)GetTemplateChild("panelRight"); } }
        private GridSplitter splMain { get { return (GridSplitter)GetTemplateChild("splMain"); } }

        private Grid imgCollapse { get { return (Grid)GetTemplateChild("imgCollapse"); } }

        /// <summary>
        /// Snaps to the collapsed layout without animation: the right and splitter columns get zero
        /// width and the left column takes all the space. It also runs as the final step of a
        /// collapse animation.
        /// </summary>
        public void CollapseNow()
        {
            if (GuiTools.IsDesignTime) return;
            colRightPanel.Width = new GridLength(0);
            colSplitter.Width = new GridLength(0);
            colLeftPanel.Width = new GridLength(1, GridUnitType.Star);
            State = States.Closed;
        }

        private void InitPanelAnimation()
        {
            // Store Width in WidthAnimation to enable animation
            var da = new LookOrFeel.Animation.PennerDoubleAnimation { From = 0, To = 600, Equation = LookOrFeel.Animation.PennerDoubleAnimation.Equations.CubicEaseInOut, Duration = TimeSpan.FromMilliseconds(500) };
            // The From and To just set are replaced by ResizeTo before every run. Only the 500 ms
            // duration and the easing carry over, and the target is WidthAnimation on this
            // control.
            Storyboard.SetTargetProperty(da, new PropertyPath("WidthAnimation"));
            Storyboard.SetTarget(da, this);

            sb = new Storyboard { Children = { da } };
            // On completion the grid is settled for the state being entered. Opening returns the
            // pinned right-panel width to auto and applies the column limits; closing collapses
            // the columns.
            sb.Completed += (s, e) =>
            {
                if (_State == States.Opening)
                {
                    panelRight.Width = Double.NaN;
                    State = States.Opened;
                    RefreshMinWidths();
                }
                else if (_State == States.Closing) CollapseNow();
                FollowMySize = false;
                // Afterwards both widths return to NaN, so the control sizes automatically again
                // instead of keeping the last animated value.
                Dispatcher.Invoke(
                    new Action(delegate()
                    {
                        WidthAnimation = Double.NaN;
                        Width = Double.NaN;
                    }));
            };


            // Create AnimOpacity Storyboard
            var ani = new DoubleAnimationUsingKeyFrames()
            {
                KeyFrames =
                {
                  new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))),
                  new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500)))
                }
            };

            // Fades the right panel in from transparent over 500 ms, matching the width animation.
            Storyboard.SetTargetProperty(ani, new PropertyPath("Opacity"));
            Storyboard.SetTarget(ani, panelRight);
            sbFadeIn = new Storyboard() { Children = { ani } };

            if (imgCollapse != null)
            {
                var aniCollapse = new DoubleAnimationUsingKeyFrames()
                {
                    KeyFrames =
                {
                  new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))),
                  new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500)))
                }
                };
                Storyboard.SetTargetProperty(aniCollapse, new PropertyPath("Opacity"));
                Storyboard.SetTarget(aniCollapse, imgCollapse);
                // With an imgCollapse part, the fade-in storyboard is rebuilt to fade that part in
                // together with the right panel, and a fade-out storyboard for the part alone is
                // built next.
                sbFadeIn = new Storyboard() { Children = { ani, aniCollapse } };

                // Create AnimOpacity Storyboard
                var aniout = new DoubleAnimationUsingKeyFrames()
                {
                    KeyFrames =
                  {
                    new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))),
                    new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500)))
                  }
                };

                Storyboard.SetTargetProperty(aniout, new PropertyPath("Opacity"));
                Storyboard.SetTarget(aniout, imgCollapse);
                sbFadeOut = new Storyboard() { Children = { aniout } };
            }
            isLoaded = true;
            // When starting collapsed, the right pane gets a fixed 530 width so the first
            // OpenRightPanel has a width to grow to. Otherwise the opened column layout waits for
            // Loaded, when the left column has an actual width; no animation runs, so it is
            // Opened at once.
            if (IsCollapsed)
            {
                panelRight.Width = 530;
                CollapseNow();
            }
            else Loaded += (s, e) => { SetOpenedState(); State = States.Opened; RefreshMinWidths(); };
        }
        #endregion

        public void CollapseRightPanel()
        {
            if ((isLoaded == false) || (State != States.Opened) || GuiTools.IsDesignTime)
                return;
            State = States.Closing;
            // Pinning the right panel at its current width keeps it from squeezing as the control
            // narrows. OpenRightPanel later reads this width to know how wide to grow.
            panelRight.Width = panelRight.ActualWidth;
            // The target is one pixel less than the left panel; for example, a left panel 400 wide
            // animates the control down to 399.
            ResizeTo(panelLeft.ActualWidth - 1);
            if (sbFadeOut != null) sbFadeOut.Begin();
        }

        protected void SetOpenedState()
        {
            State = States.Opening;

            // Lifts any width cap so the grow animation can pass the control's previous size.
            MaxWidth = Int32.MaxValue;

            // The left column is fixed at its current pixel width so that added width goes to the
            // right column, which takes the star share.
            colLeftPanel.Width = new GridLength(colLeftPanel.ActualWidth);
            colSplitter.Width = GridLength.Auto;
            colRightPanel.Width = new GridLength(1, GridUnitType.Star);
        }

        public void OpenRightPanel()
        {
            if ((!isLoaded) || (State != States.Closed) || GuiTools.IsDesignTime)
                return;
            // The target width adds the left panel, the splitter width and its left margin, the
            // remembered right-panel width and 5 spare pixels; for example, 400 + 5 + 0 + 530 + 5
            // gives 940.
            Double NewWidth = panelLeft.ActualWidth + splMain.Width + splMain.Margin.Left + panelRight.Width + 5;
            SetOpenedState();
            Width = panelLeft.ActualWidth;
            ResizeTo(NewWidth);

            sbFadeIn.Begin();
        }

        private void ClearMinWidths()
        {
            // Removes the left column limits so they cannot clamp the layout while the width
            // animates; RefreshMinWidths restores them once Opened.
            colLeftPanel.MinWidth = 0;
            colLeftPanel.MaxWidth = Double.MaxValue;
        }

        private void ResizeTo(Double newWidth)
        {
            ClearMinWidths();

            var da = (LookOrFeel.Animation.PennerDoubleAnimation)sb.Children[0];
            // Starts from the current rendered width and reuses the one animation object, so each
            // Begin restarts the storyboard with new end points.
            da.From = ActualWidth;
            da.To = newWidth;
            FollowMySize = true;
            sb.Begin();
        }

        private void RefreshMinWidths()
        {
            if ((State != States.Opened) || (colLeftPanel == null)) return;
            colLeftPanel.MinWidth = LeftPanelMinWidth;
            // Caps the left column so the right column keeps at least RightPanelMinWidth; for
            // example, 900 - 300 gives a cap of 600. A zero or negative result leaves the previous
            // cap in place.
            Double leftMax = ActualWidth - RightPanelMinWidth;
            if (leftMax > 0) colLeftPanel.MaxWidth = leftMax;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged(String propertyName)
        {
            // Copies the handler to a local first, so a subscriber removed between the null check
            // and the call cannot cause a null invocation.
            var pc = PropertyChanged;
            if (pc != null)
                pc(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
