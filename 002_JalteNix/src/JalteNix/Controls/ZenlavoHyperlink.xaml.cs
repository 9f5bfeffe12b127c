/*
 * Shows text as a link-style control whose brush follows the pointer: pressed, hovered or idle.
 * RefreshHyperlinkColor picks one of three state brushes and writes it into HyperlinkColor, which
 * serves as the single output brush. Mouse events update IsPressed and then refresh. Changing any
 * state brush refreshes through a shared property-changed callback, so the output follows both
 * kinds of change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JalteNix.Controls
{
    public partial class ZenlavoHyperlink : UserControl
    {
        /// <summary>
        /// The default brush is created once in the metadata, so every instance without its own
        /// value shares that same brush object.
        /// </summary>
        public static readonly DependencyProperty DefaultColorProperty =
            DependencyProperty.Register("DefaultColor", typeof(Brush), typeof(ZenlavoHyperlink),
                                        new FrameworkPropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ee7c19")), ColorChangedCallback));
        public Brush DefaultColor
        {
            get { return (Brush)GetValue(DefaultColorProperty); }
            set { SetValue(DefaultColorProperty, value); }
        }

        public static readonly DependencyProperty PressedColorProperty =
            DependencyProperty.Register("PressedColor", typeof(Brush), typeof(ZenlavoHyperlink),
                                        new FrameworkPropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#545454")), ColorChangedCallback));
        public Brush PressedColor
        {
            get { return (Brush)GetValue(PressedColorProperty); }
            set { SetValue(PressedColorProperty, value); }
        }

        public static readonly DependencyProperty MouseOverColorProperty =
            DependencyProperty.Register("MouseOverColor", typeof(Brush), typeof(ZenlavoHyperlink),
                                        new FrameworkPropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#706f6f")), ColorChangedCallback));
        public Brush MouseOverColor
        {
            get { return (Brush)GetValue(MouseOverColorProperty); }
            set { SetValue(MouseOverColorProperty, value); }
        }

        /// <summary>
        /// Written by RefreshHyperlinkColor, so a value set here from outside lasts only until the
        /// next mouse event or state-brush change.
        /// </summary>
        public static readonly DependencyProperty HyperlinkColorProperty =
            DependencyProperty.Register("HyperlinkColor", typeof(Brush), typeof(ZenlavoHyperlink),
                                        new FrameworkPropertyMetadata(null));
        public Brush HyperlinkColor
        {
            get { return (Brush)GetValue(HyperlinkColorProperty); }
            set { SetValue(HyperlinkColorProperty, value); }
        }

        /// <summary>
        /// Has no change callback, so setting it alone does not update HyperlinkColor; each handler
        /// below pairs it with a refresh.
        /// </summary>
        public static readonly DependencyProperty IsPressedProperty =
            DependencyProperty.Register("IsPressed", typeof(bool), typeof(ZenlavoHyperlink),
                                        new FrameworkPropertyMetadata(false));
        public bool IsPressed
        {
            get { return (bool)GetValue(IsPressedProperty); }
            set { SetValue(IsPressedProperty, value); }
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(ZenlavoHyperlink),
                                        new FrameworkPropertyMetadata(null));
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Defaults to a Thickness with all four sides zero.
        /// </summary>
        public static readonly DependencyProperty LetterSpacingProperty =
            DependencyProperty.Register("LetterSpacing", typeof(Thickness), typeof(ZenlavoHyperlink),
                                        new FrameworkPropertyMetadata(new Thickness()));
        public Thickness LetterSpacing
        {
            get { return (Thickness)GetValue(LetterSpacingProperty); }
            set { SetValue(LetterSpacingProperty, value); }
        }

        public static readonly DependencyProperty ClickCommandProperty =
            DependencyProperty.Register("ClickCommand", typeof(ICommand), typeof(ZenlavoHyperlink));
        public ICommand ClickCommand
        {
            get { return (ICommand)GetValue(ClickCommandProperty); }
            set { SetValue(ClickCommandProperty, value); }
        }

        public ZenlavoHyperlink()
        {
            InitializeComponent();
            // Property-changed callbacks do not run for metadata defaults, so without this call
            // HyperlinkColor would stay null until the first mouse event or brush change.
            RefreshHyperlinkColor();

            // Preview events tunnel, so the press is seen even when an inner element handles the
            // mouse; any button counts, not only the left one.
            PreviewMouseDown += delegate { IsPressed = true; RefreshHyperlinkColor(); };
            PreviewMouseUp += delegate { IsPressed = false; RefreshHyperlinkColor(); };
            MouseEnter += delegate { RefreshHyperlinkColor(); };
            // Without capture the release outside the link is not seen, so leaving ends the press.
            MouseLeave += delegate { IsPressed = false; RefreshHyperlinkColor(); };
        }

        public void RefreshHyperlinkColor()
        {
            // Pressed takes priority over hover, and hover over idle: a press while hovering gives
            // PressedColor, and a release with the pointer still inside gives MouseOverColor.
            HyperlinkColor = IsPressed ? PressedColor : IsMouseOver ? MouseOverColor : DefaultColor;
        }

        /// <summary>
        /// Registered on DefaultColor, PressedColor and MouseOverColor, so a new brush for any
        /// state takes effect at once if that state is current.
        /// </summary>
        private static void ColorChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // Any other object type makes the callback return without doing anything.
            ZenlavoHyperlink zenlavoHyperlink = dependencyObject as ZenlavoHyperlink;
            if (zenlavoHyperlink == null)
                return;

            zenlavoHyperlink.RefreshHyperlinkColor();
        }
    }
}
