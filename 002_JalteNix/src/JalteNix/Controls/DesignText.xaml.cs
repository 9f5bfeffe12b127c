  /*
   * Splits the Text property into the Lines array and tracks whether the left mouse button is held
   * on the control in IsPressed. Lines is recomputed only by the change callback on Text, so a
   * direct assignment to Lines lasts until the next Text change. LetterSpacing and LineSpacing are
   * plain Thickness values kept for the markup to use. Because of the ContentProperty attribute,
   * text written between the element's tags sets Text.
   */
  using System;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Markup;

  namespace JalteNix.Controls
  {
  	[ContentProperty("Text")]
  	public partial class DesignText : UserControl
  	{
  		public DesignText()
  		{
  			InitializeComponent();
  			// IsPressed turns true on a left-button press on the control and false on the
  			// tunnelling preview release.
  			this.MouseLeftButtonDown += (s, e) => IsPressed = true;
  			this.PreviewMouseLeftButtonUp += (s, e) => IsPressed = false;
  		}

  		public string[] Lines {
  			get { return (string[])GetValue(LinesProperty); }
  			set { SetValue(LinesProperty, value); }
  		}

  		public static readonly DependencyProperty LinesProperty =
  			DependencyProperty.Register("Lines", typeof(string[]), typeof(DesignText), new PropertyMetadata(null));

  		private static void TextChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
  		{
  			var designText = dependencyObject as DesignText;
  			if (designText == null)
  				return;
  			// Splits on "\r\n", "\r" and the literal marker, keeping empty segments and turning
  			// each one into a single space. For example, "Ab\r\n\r\nCd" gives ["Ab", " ", "Cd"],
  			// and a null Text gives [" "].
  			designText.Lines = (designText.Text ?? "").Split(new[] { "\r\n", "\r", "|TRESNL|" }, StringSplitOptions.None).Select(x => x == "" ? " " : x).ToArray();
  		}

  		public string Text {
  			get { return (string)GetValue(TextProperty); }
  			set { SetValue(TextProperty, value); }
  		}
  		public Thickness LetterSpacing {
  			get { return (Thickness)GetValue(LetterSpacingProperty); }
  			set { SetValue(LetterSpacingProperty, value); }
  		}
  		public Thickness LineSpacing {
  			get { return (Thickness)GetValue(LineSpacingProperty); }
  			set { SetValue(LineSpacingProperty, value); }
  		}
  		public bool IsPressed {
  			get { return (bool)GetValue(IsPressedProperty); }
  			set { SetValue(IsPressedProperty, value); }
  		}

  		/// <summary>
  		/// Only Text carries a change callback, and its null default never triggers it, so Lines
  		/// stays null until Text is first set.
  		/// </summary>
  		public static readonly DependencyProperty TextProperty =
  			DependencyProperty.Register("Text", typeof(string), typeof(DesignText), new PropertyMetadata(null, TextChangedCallback));
  		public static readonly DependencyProperty LetterSpacingProperty =
  			DependencyProperty.Register("LetterSpacing", typeof(Thickness), typeof(DesignText), new PropertyMetadata(new Thickness()));
  		public static readonly DependencyProperty LineSpacingProperty =
  			DependencyProperty.Register("LineSpacing", typeof(Thickness), typeof(DesignText), new PropertyMetadata(new Thickness()));
  		public static readonly DependencyProperty IsPressedProperty =
  			DependencyProperty.Register("IsPressed", typeof(bool), typeof(DesignText), new PropertyMetadata(false));
  	}
  }
