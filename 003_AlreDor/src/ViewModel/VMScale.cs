/*
 * Holds the scale dialog's settings and keeps ScaleFrac as Scale divided by the scale the dialog
 * opened with. For example, opening at 2 and setting Scale to 3 gives 1.5. Setting ScaleFrac alone
 * leaves Scale unchanged.
 */
using System.Diagnostics;
using AlreDor.Model;
using CMUtils.Internal;
using Microsoft.Win32;
using PropertyNames = WinCM.PropertyNames;

namespace AlreDor.ViewModel;

public class VMScale : VMMenuBase {
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double scale;
	public double Scale { get => scale; set { if (scale == value) return; scale = value; OnScaleChanged(); OnPropertyChanged(PropertyNames.Scale); } }

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double scaleFrac;
	public double ScaleFrac { get => scaleFrac; set { if (scaleFrac == value) return; scaleFrac = value; OnPropertyChanged(PropertyNames.ScaleFrac); } }

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool scaleAllViews;
	public bool ScaleAllViews { get => scaleAllViews; set { if (scaleAllViews == value) return; scaleAllViews = value; OnPropertyChanged(PropertyNames.ScaleAllViews); } }

	private double SavedScale;

	public VMScale(double scale) : base("Set Scale") {
		// SavedScale is assigned before the Scale setter runs, so ScaleFrac starts at 1. For a
		// scale of 0 the setter returns early, so ScaleFrac stays 0.
		Scale = SavedScale = scale;
		ScaleAllViews = false;
	}

	private void OnScaleChanged() => ScaleFrac = Scale / SavedScale;
}
