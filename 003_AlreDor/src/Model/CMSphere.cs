namespace AlreDor.Model
{
	using System.Windows.Media;

	/// <summary>
	/// Class CMSphere
	/// It defines the features of a sphere (color, radius and style).
	/// </summary>
	public class CMSphere
	{
		// Public properties

        public CMUtils.CMColor Color { get; set; }
		public CMSphereStyle SphereStyle { get; set; }
        public double Radius { get; set; }

		/// <summary>
		/// Stores colour, radius and style as given; no value is checked or normalised.
		/// </summary>
		public CMSphere(CMUtils.CMColor color, double radius, CMSphereStyle style)
		{
			this.Color = color;
            this.Radius = radius;
			this.SphereStyle = style;
		}
	}
}
