/*
 * Plays a five-frame puff image animation centred on a point. SetLocation centres the 56 by 69
 * image on the point and resets the frame to 0. Each Update call advances one frame, and OnRender
 * draws the current frame until all five have passed.
 */
namespace AlreDor.View.Overlays
{
	using System;
	using System.ComponentModel;
	using System.Windows;
	using System.Windows.Documents;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;

	internal class CMPuffOverlay : Adorner
	{
		public int Frame { get; private set; }
		private BitmapImage[] PuffImages;
		private Point Location;
		public const int kNumberOfFrames = 5;
		private Size PuffSize;

		public CMPuffOverlay(UIElement adornedElement) : base(adornedElement)
		{
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				PuffImages = new BitmapImage[kNumberOfFrames];
				for (int i = 0; i < kNumberOfFrames; i++)
				{
					// Loads one image per frame, numbered 0 to 4.
					PuffImages[i] = new BitmapImage(new Uri(String.Format("pack://application:,,,/AlreDor;component/Resources/CMZapperPuff{0}.png", i)));
				}
				IsHitTestVisible = false;
				// Starting at kNumberOfFrames means nothing is drawn until SetLocation is called.
				Frame = kNumberOfFrames;
				PuffSize = new Size(56.0, 69.0);
			}
		}

		public void SetLocation(Point location)
		{
			Location = new Point(location.X - PuffSize.Width / 2.0, location.Y - PuffSize.Height / 2.0);
			Frame = 0;
		}

		public void Update()
		{
			Frame++;
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			if (Frame >= kNumberOfFrames) return;
			drawingContext.DrawImage(PuffImages[Frame], new Rect(Location.X, Location.Y, PuffSize.Width, PuffSize.Height));
		}
	}
}
