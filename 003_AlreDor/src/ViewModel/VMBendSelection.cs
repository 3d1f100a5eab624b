/*
 * Holds the four settings of the "Bend Selection" menu dialog: radius, offset, maximum overlap
 * distance and whether to delete overlaps. Each setter returns early on an equal value and
 * otherwise raises a change notification under the matching PropertyNames entry.
 */
using System.Diagnostics;
using AlreDor.Model;
using CMUtils.Internal;
using Microsoft.Win32;
using PropertyNames = WinCM.PropertyNames;

namespace AlreDor.ViewModel;

public class VMBendSelection : VMMenuBase {
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double radius;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double offset;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double maxOverlapDistance;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool deleteOverlaps;

	public double Radius { get => radius; set { if (radius == value) return; radius = value; OnPropertyChanged(PropertyNames.Radius); } }

	public double Offset { get => offset; set { if (offset == value) return; offset = value; OnPropertyChanged(PropertyNames.Offset); } }

	public double MaxOverlapDistance { get => maxOverlapDistance; set { if (maxOverlapDistance == value) return; maxOverlapDistance = value; OnPropertyChanged(PropertyNames.MaxOverlapDistance); } }

	public bool DeleteOverlaps { get => deleteOverlaps; set { if (deleteOverlaps == value) return; deleteOverlaps = value; OnPropertyChanged(PropertyNames.DeleteOverlaps); } }

	/// <summary>
	/// The fields start at 0 and false, so Offset = 0 raises no notification, while the other three
	/// assignments do.
	/// </summary>
	public VMBendSelection() : base("Bend Selection") {
		Radius = 10;
		Offset = 0;
		DeleteOverlaps = true;
		MaxOverlapDistance = 0.1;
	}
}
