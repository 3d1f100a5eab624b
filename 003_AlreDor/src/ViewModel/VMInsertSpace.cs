/*
 * Holds the two widths of the "Insert space at lattice plane" menu dialog, with Width starting at
 * 5 and MinWidth at 0.1. The setters use exact double comparison and notify only on a real change.
 */
using System.Diagnostics;
using CMUtils.Internal;
using PropertyNames = WinCM.PropertyNames;

namespace AlreDor.ViewModel;

public class VMInsertSpace : VMMenuBase {
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double minWidth;
	public double MinWidth { get => minWidth; set { if (minWidth == value) return; minWidth = value; OnPropertyChanged(PropertyNames.MinWidth); } }

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double width;
	public double Width { get => width; set { if (width == value) return; width = value; OnPropertyChanged(PropertyNames.Width); } }

	public VMInsertSpace() : base("Insert space at lattice plane") {
		Width = 5;
		MinWidth = 0.1;
	}
}
