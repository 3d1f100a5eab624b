/*
 * Holds one editable string, Symbol, for the "Add Molecular Centroids" menu dialog. It starts as
 * "Zz", and the setter raises a change notification only when an ordinal comparison finds a
 * different value.
 */
using System;
using System.Diagnostics;
using AlreDor.Model;
using CMUtils.Internal;
using Microsoft.Win32;
using PropertyNames = WinCM.PropertyNames;

namespace AlreDor.ViewModel;

public class VMAddMolecularCentroids : VMMenuBase {
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string symbol;
	public string Symbol { get => symbol; set { if (string.Equals(symbol, value, StringComparison.Ordinal)) return; symbol = value; OnPropertyChanged(PropertyNames.Symbol); } }

	public VMAddMolecularCentroids() : base("Add Molecular Centroids") {
		Symbol = "Zz";
	}
}
