/*
 * Keeps three integer indices H, K and L in step with a preset choice. Choosing PrimitiveCell111
 * or PrimitiveCell110 writes the matching indices, and editing any index by hand turns the preset
 * into Custom. The Updating flag stops that switch while the preset handler writes the indices, so
 * a preset does not undo itself halfway.
 */
using AlreDor.Services;
using AlreDor.Model;
using CMUtils;

namespace AlreDor.ViewModel
{
public class VMSurfaceCell : VMMenuBase
{
// Properties
public int H { get => h; set { if (value == h) return; h = value; OnHChanged(); OnPropertyChanged(WinCM.PropertyNames.H); } }
public int K { get => k; set { if (value == k) return; k = value; OnKChanged(); OnPropertyChanged(WinCM.PropertyNames.K); } }
public int L { get => l; set { if (value == l) return; l = value; OnLChanged(); OnPropertyChanged(WinCM.PropertyNames.L); } }
public SurfaceCellPreset SurfaceCellPreset { get => surfaceCellPreset; set { if (value == surfaceCellPreset) return; surfaceCellPreset = value; OnSurfaceCellPresetChanged(); OnPropertyChanged(WinCM.PropertyNames.SurfaceCellPreset); } }

// Private data
private int h;
private int k;
private int l;
private SurfaceCellPreset surfaceCellPreset;
bool Updating;

// Creation
public VMSurfaceCell() : base("Surface Cell")
{
	OkText = "Generate Surface Cell";
	// Assigning through the property, not the field, runs OnSurfaceCellPresetChanged when the
	// value differs from the field's default, which fills in H = K = L = 1.
	SurfaceCellPreset = SurfaceCellPreset.PrimitiveCell111;
}

// Functions
private void OnHChanged()
{
	// Updating is true only inside OnSurfaceCellPresetChanged, so just user edits mark the preset
	// Custom.
	if (!Updating) SurfaceCellPreset = SurfaceCellPreset.Custom;
}

private void OnKChanged()
{
	if (!Updating) SurfaceCellPreset = SurfaceCellPreset.Custom;
}

private void OnLChanged()
{
	if (!Updating) SurfaceCellPreset = SurfaceCellPreset.Custom;
}

private void OnSurfaceCellPresetChanged()
{
	// Update the H K L when the menu preset changes

	Updating = true;

	// The chained assignment runs each setter, for example PrimitiveCell110 gives H = 1, K = 1, L
	// = 0. Custom, and any other preset, leaves the indices as they are.
	if (SurfaceCellPreset == SurfaceCellPreset.PrimitiveCell111) { H = K = L = 1; }
	else if (SurfaceCellPreset == SurfaceCellPreset.PrimitiveCell110) { H = K = 1; L = 0; }

	Updating = false;
}

}
}
