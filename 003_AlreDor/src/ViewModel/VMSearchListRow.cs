/*
 * Holds one row of a search list tree: a label, descriptor, color, selection flag and child rows,
 * with change notification woven in. Rows sort by label. Labels of equal length are compared
 * directly, and others through padded sorting labels from CMAtomDescriptor. Element-pair labels
 * join two symbols with " - " and can be split back apart.
 */
using AlreDor.Model;

using CMUtils;

using PropertyChanged;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AlreDor.ViewModel {
	[AddINotifyPropertyChangedInterface]
	public class VMSearchListRow : INotifyPropertyChanged {
		public bool Selected { get; set; }
		public string Label { get; set; }
		public CMAtomDescriptor Descriptor { get; set; }
		public List<VMSearchListRow> Children { get; set; }
		public CMColor Color { get; set; }

		const string CMElementPairSeparatorString = " - ";

		public event PropertyChangedEventHandler PropertyChanged;

		public VMSearchListRow() {}

		public string AdjustedLabel() => CMAtomDescriptor.StringForSortingLabel(Label);

		/// <summary>
		/// A null second row sorts after any row, but the first row and both labels must be
		/// non-null.
		/// </summary>
		public static int CompareByAdjustedLabel(VMSearchListRow row, VMSearchListRow aRow) {
			if (aRow == null)
				return 1;

			// Equal lengths compare directly, for example "C1" before "C2". Unequal lengths are
			// padded first.
			if (row.Label.Length == aRow.Label.Length)
				return row.Label.CompareTo(aRow.Label);                       // alpha and numer labels compared directly

			string rowPaddedLabel = row.AdjustedLabel();                      // synthesize labels of the same length
			string aRowPaddedLabel = aRow.AdjustedLabel();

			return rowPaddedLabel.CompareTo(aRowPaddedLabel);
		}

		/// <summary>
		/// This uses no instance state, so it only builds the pair text.
		/// </summary>
		public string LabelWithFromSymbol(string fromSymbol, string toSymbol) => fromSymbol + CMElementPairSeparatorString + toSymbol;

		public List<string> ElementSymbols() {
			if (Label.Contains(CMElementPairSeparatorString)) {
				// For example, "Fe - O" becomes ["Fe", "O"]. A label without the separator returns
				// null, not an empty list.
				return Label.Split(new string[] { CMElementPairSeparatorString }, StringSplitOptions.RemoveEmptyEntries).ToList();
			}

			return null;
		}
	}
}
