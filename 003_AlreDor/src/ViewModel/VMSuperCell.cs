/*
 * Holds the supercell dimensions chosen in a dialog and keeps them in step with a preset. Choosing
 * the 2x2x2 or 3x3x3 preset writes those sizes into X, Y and Z. Editing any dimension by hand
 * switches the preset to Custom. The Updating flag stops the preset's own writes from flipping it
 * back to Custom.
 */
using AlreDor.ViewModel;
using CMUtils;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Media3D;


namespace AlreDor.ViewModel
{
	public class VMSuperCell : VMMenuBase
	{

		public int X { 
			get { return x; }
			set { 
				// Returning on equal values suppresses redundant notifications and keeps the
				// preset and dimensions from re-triggering each other.
				if (x==value) return;
				x = value;
				OnXChanged();
				OnPropertyChanged(WinCM.PropertyNames.X);
		 }
		}
		public int Y {
			get { return y; }
			set { 
				if (y==value) return;
				y = value;
				OnYChanged();
				OnPropertyChanged(WinCM.PropertyNames.Y);
		 }
		}
		public int Z {
			get { return z; }
			set { 
				if (z==value) return;
				z = value;
				OnZChanged();
				OnPropertyChanged(WinCM.PropertyNames.Z);
		 }
		}
		public SuperCellPreset SuperCellPreset {
			get { return superCellPreset; }
			set { 
				if (superCellPreset==value) return;
				superCellPreset = value;
				OnSuperCellPresetChanged();
				OnPropertyChanged(WinCM.PropertyNames.SuperCellPreset);
		 }
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int x;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int y;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int z;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private SuperCellPreset superCellPreset;



		public VMSuperCell( ) : base("Define Supercell"){
			OkText = "Generate Supercell"; 
			// Setting the preset through the property also fills X, Y and Z with 2 from the start.
			SuperCellPreset = SuperCellPreset.Supercell2x2x2;
		}

		private bool Updating;

		private void OnXChanged()
		{
			if (!Updating) SuperCellPreset = SuperCellPreset.Custom;
		}
		private void OnYChanged( )
		{
			if (!Updating) SuperCellPreset = SuperCellPreset.Custom;
		}
		private void OnZChanged()
		{
			if (!Updating) SuperCellPreset = SuperCellPreset.Custom;
		}
		private void OnSuperCellPresetChanged()
		{
			Updating = true;
			// Example: picking Supercell3x3x3 sets X, Y and Z to 3 while Updating is true, so the
			// preset stays as chosen. Custom matches neither branch and keeps the current sizes.
			if (SuperCellPreset == SuperCellPreset.Supercell2x2x2)
				X = Y = Z = 2;
			else if (SuperCellPreset == SuperCellPreset.Supercell3x3x3)
				X = Y = Z = 3; 
			Updating = false;
		}
	}






}
