/*
 * Draws a horizontal length ruler in ångström units whose zero sits at the centre of the control.
 * Scale converts units to pixels, TickLabelInterval sets the units between major ticks, and
 * NumMinorTicks splits each interval. A change to any of the three runs OnScaleChanged, which
 * makes OnRender draw again. Brushes and the pen are built once and frozen in the constructor, and
 * a left click runs ClickCommand.
 */
namespace AlreDor.View
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;

	/// <summary>
	/// Interaction logic for Ruler.xaml
	/// </summary>
	public partial class Ruler : UserControl
	{
		#region dependency properties

		/// <summary>
		/// Pixels per unit. The default of 50 is replaced with 0 in the constructor, and 0 leaves
		/// the ruler drawing only its background and baseline.
		/// </summary>
		public static readonly DependencyProperty ScaleProperty
						   = DependencyProperty.Register ("Scale", typeof (float), typeof (Ruler),
						new PropertyMetadata (50f,
											  OnScaleChanged));

		public float Scale
		{
			get => (float) this.GetValue (Ruler.ScaleProperty);

			set => this.SetValue (Ruler.ScaleProperty, value);
		}

		/// <summary>
		/// Number of steps each major interval is split into; the last step lands on the major tick
		/// itself, so 5 gives four short ticks and one full one.
		/// </summary>
		public static readonly DependencyProperty NumMinorTicksProperty
			= DependencyProperty.Register ("NumMinorTicks", typeof (int), typeof (Ruler),
										   new PropertyMetadata (0,
																 Ruler.OnScaleChanged));

		public int NumMinorTicks
		{
			get => (int) this.GetValue (Ruler.NumMinorTicksProperty);

			set => this.SetValue (Ruler.NumMinorTicksProperty, value);
		}

		/// <summary>
		/// Units between major ticks; below 1 the labels show one decimal, otherwise none.
		/// </summary>
		public static readonly DependencyProperty TickLabelIntervalProperty
			= DependencyProperty.Register ("TickLabelInterval", typeof (float), typeof (Ruler),
										   new PropertyMetadata (0f,
																 Ruler.OnScaleChanged));

		public float TickLabelInterval
		{
			get => (float) this.GetValue (Ruler.TickLabelIntervalProperty);

			set => this.SetValue (Ruler.TickLabelIntervalProperty, value);
		}

		#endregion dependency properties

		#region commands

		public static readonly DependencyProperty ClickCommandProperty
			= DependencyProperty.Register ("ClickCommand", typeof (System.Windows.Input.ICommand), typeof (Ruler),
										   new PropertyMetadata (null));

		public System.Windows.Input.ICommand ClickCommand
		{
			get => (System.Windows.Input.ICommand) this.GetValue (Ruler.ClickCommandProperty);

			set => this.SetValue (Ruler.ClickCommandProperty, value);
		}

		#endregion commands

		/// <summary>
		/// Colour components in scRGB, from 0 to 1, turned into Color values by Color.FromScRgb in
		/// the constructor.
		/// </summary>
		private static readonly float[] CMRulerTextColor = new float[3];

		private static readonly float[] CMRulerTickColor = { 0.375f, 0.375f, 0.375f };

		private static readonly float[] CMRulerBackColor = { 0.9775f, 0.9775f, 0.9775f };

		private Color TextColor;
		private Color TickColor;
		private Color BackColor;

		private SolidColorBrush BackBrush;
		private SolidColorBrush TextBrush;

		private Pen TickPen;
		private Typeface Typeface;

		/// <summary>
		/// Tick heights as fractions of the ruler's height: short ticks take a quarter, the halfway
		/// tick half, major ticks the full height.
		/// </summary>
		private const double CMRulerTickHeightFrac = 0.25;

		private const double CMRulerHalfwayTickHeightFrac = 0.5;

		private const double CMRulerFullTickHeightFrac = 1.0;

		/// <summary>
		/// Scale thresholds: below the first only the background and baseline are drawn, and at or
		/// below the second no numbers are written on major ticks.
		/// </summary>
		private const double CMRulerMinScaleForTickmarks = 0.001;

		private const double CMRulerMinScaleForLabels = 0.02;

		public static void OnScaleChanged (DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var ruler = d as Ruler;
			if (ruler == null)
				return;

			ruler.InvalidateVisual ();
		}

		public Ruler ()
		{
			this.InitializeComponent ();

			// these should likely be dependency properties in case the OS appearance were to change
			this.TextColor = Color.FromScRgb (1.0f, Ruler.CMRulerTextColor[0], Ruler.CMRulerTextColor[1], Ruler.CMRulerTextColor[2]);
			this.TickColor = Color.FromScRgb (1.0f, Ruler.CMRulerTickColor[0], Ruler.CMRulerTickColor[1], Ruler.CMRulerTickColor[2]);
			this.BackColor = Color.FromScRgb (1.0f, Ruler.CMRulerBackColor[0], Ruler.CMRulerBackColor[1], Ruler.CMRulerBackColor[2]);

			this.Scale = 0;
			this.TickPen = new Pen (new SolidColorBrush (this.TickColor), 1);
			// Freezing makes the pen and brushes read-only, so every render reuses them as they
			// are.
			this.TickPen.Freeze ();
			this.Typeface = new Typeface ("Console");
			this.TextBrush = new SolidColorBrush (this.TextColor);
			this.TextBrush.Freeze ();
			this.BackBrush = new SolidColorBrush (this.BackColor);
			this.BackBrush.Freeze ();

			// Runs ClickCommand with a null parameter, and only when the command reports it can
			// execute.
			this.MouseLeftButtonDown += (s, e) =>
			{
				if (this.ClickCommand != null && this.ClickCommand.CanExecute (null))
					this.ClickCommand.Execute (null);
			};
		}

		protected override void OnRender (DrawingContext drawingContext)
		{
			base.OnRender (drawingContext);

			// draw a line the entire length of the ruler (along the bottom)
			// skip ruler drawing entirely if width is 0 (empty ruler)
			if (this.ActualWidth <= 0)
				return;

			drawingContext.DrawRectangle (this.BackBrush, null, new Rect (new Size (this.ActualWidth, this.ActualHeight)));
			// The half-pixel offset centres the 1-pixel pen on the bottom row of pixels.
			drawingContext.DrawLine (this.TickPen, new Point (0, this.ActualHeight - 0.5), new Point (this.ActualWidth, this.ActualHeight - 0.5));

			var scale = this.Scale;

			if (scale == 0)
				return;

			if (scale < Ruler.CMRulerMinScaleForTickmarks)
				return;

			// Both values divide or bound the tick loop, so zero or negative ones stop drawing
			// here.
			if (this.NumMinorTicks <= 0 || this.TickLabelInterval <= 0)
				return;

			// cod code "units" are Å!
			double xStart = 0;
			double xEnd = this.ActualWidth;

			// screen space gives you final length units
			double y = this.ActualHeight;
			double yl = this.ActualHeight;
			double ucum = 0;

			double xu;
			double xd;

			// xu stands for x-units
			xd = xu = this.ActualWidth * 0.5;
			// now screen units are in the middle of the ruler

			// draw one for zero
			drawingContext.DrawLine (this.TickPen,
									 new Point (xd, y - Ruler.CMRulerFullTickHeightFrac * yl),
									 new Point (xd, y));
			this.ShowTickLabel (drawingContext, "0", xd, TextAlignment.Left);

			if (scale > Ruler.CMRulerMinScaleForLabels) {
				this.ShowTickLabel (drawingContext, "0", xd, TextAlignment.Left);
			}

			double height = 0;

			// Example: width 200, Scale 10, TickLabelInterval 5, NumMinorTicks 5. Each inner step
			// adds 1 unit to ucum, so xd runs 10, 20, 30 and so on; minor ticks fall at 110 to 140
			// and, mirrored, at 90 to 60, and the fifth step draws full ticks at 150 and 50
			// labelled "5". When xu + xd reaches 200 the inner loop breaks, but ucum still grows
			// on each outer pass, and the outer loop ends once xd itself reaches 200.
			while (xd < xEnd) {
				for (int i = 1; i <= this.NumMinorTicks; ++i) {
					ucum += this.TickLabelInterval / this.NumMinorTicks;
					xd = ucum * scale;
					if (xu + xd >= xEnd)
						// pixel coordinate of tick
						// further than end of ruler, stop drawing ahah
						break;

					if (i < this.NumMinorTicks) {
						// Only an even NumMinorTicks has a middle step; with 10, step 5 gets the
						// half-height tick.
						if (i == 0.5 * this.NumMinorTicks)
							height = Ruler.CMRulerHalfwayTickHeightFrac;
						else
							height = Ruler.CMRulerTickHeightFrac;
						drawingContext.DrawLine (this.TickPen,
												 new Point (xu + xd, y - height * yl),
												 new Point (xu + xd, y));
						if (xu > 0) {
							// draw negative values tick with props.. same thing
							drawingContext.DrawLine (this.TickPen,
													 new Point (xu - xd, y - height * yl),
													 new Point (xu - xd, y));
						}
					} else          // i == cmNumMinorTicks
					{
						drawingContext.DrawLine (this.TickPen,
												 new Point (xu + xd, y - Ruler.CMRulerFullTickHeightFrac * yl),
												 new Point (xu + xd, y));
						// draw MAJOR tick...
						if (xu > 0) {
							drawingContext.DrawLine (this.TickPen,
													 new Point (xu - xd, y - Ruler.CMRulerFullTickHeightFrac * yl),
													 new Point (xu - xd, y));
						}
						// The mirrored label on the left repeats the same unsigned value and is
						// drawn only when more than 20 pixels from the left edge.
						if (scale > Ruler.CMRulerMinScaleForLabels) {
							string format = string.Empty;
							if (this.TickLabelInterval < 1.0f)
								format = "{0:F1}";
							// one decimal
							else
								format = "{0:F0}";
							// no decimal

							double value = (ucum);

							var str = string.Format (System.Globalization.CultureInfo.InvariantCulture, format, value);

							this.ShowTickLabel (drawingContext, str, xu + xd, TextAlignment.Left);
							if (xu > 0) {
								if (xu - xd > 20) // little bit of space before ticker x2
									this.ShowTickLabel (drawingContext, str, xu - xd, TextAlignment.Left);
							}
						}
					}
				}
			}

			// visually indicate the units too
			this.ShowTickLabel (drawingContext, "Å", xStart, TextAlignment.Left);
		}

		/// <summary>
		/// Writes the label at size 11 with its top at y = 5; the default left alignment moves it 3
		/// pixels right of x so it clears the tick, while Center and Right leave x unchanged.
		/// </summary>
		private void ShowTickLabel (DrawingContext drawingContext, string label, double x, TextAlignment textAlignment)
		{
			var formattedText = new FormattedText (label, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, this.Typeface, 11, this.TextBrush);

			var point = new Point (x, 5);
			switch (textAlignment) {
				case TextAlignment.Center:
					break;

				case TextAlignment.Right:
					break;

				default:
					point.X += 3;
					break;
			}

			drawingContext.DrawText (formattedText, point);
		}
	}
}
