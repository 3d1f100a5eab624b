using System.Windows;
namespace VelriRia {
	/// <summary>
	/// Numeric values start at zero, so Normal is the default.
	/// </summary>
	public enum FontStyle {
		// No slant at all
		Normal = 0,
		// Completely slanted
		Italic = 1,
		// Either Normal or Italic depending on what is available
		Oblique = 2
		} ;
	}
