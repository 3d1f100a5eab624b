/*
 * Edits a 3x3 cell transformation matrix through nine element properties and checks it against the
 * current lattice type. Each element change first raises TransformationMatrix, then, unless a
 * preset is being applied, sets the preset to Custom, re-verifies and refreshes commands. Setting
 * LatticeType rebuilds the cached matrices from the inverse of that type's fixed matrix and then
 * picks a default preset. Picking a preset writes all nine elements through
 * SetTransformationMatrix under the Updating flag, which validates once at the end. The OK command
 * is enabled only while ValidMatrix is true.
 */
using System.Windows.Input;
using Prism.Ioc;
using Prism.Commands;
using AlreDor.Services;
using AlreDor.Model;
using CMUtils;

namespace AlreDor.ViewModel
{
public class VMTransformCell : VMMenuBase
{
// Properties
public double M11 { get => m11; set { if (value == m11) return; m11 = value; OnPropertyChanged(WinCM.PropertyNames.TransformationMatrix); OnM11Changed(); OnPropertyChanged(WinCM.PropertyNames.M11); } }
public double M12 { get => m12; set { if (value == m12) return; m12 = value; OnPropertyChanged(WinCM.PropertyNames.TransformationMatrix); OnM12Changed(); OnPropertyChanged(WinCM.PropertyNames.M12); } }
public double M13 { get => m13; set { if (value == m13) return; m13 = value; OnPropertyChanged(WinCM.PropertyNames.TransformationMatrix); OnM13Changed(); OnPropertyChanged(WinCM.PropertyNames.M13); } }

public double M21 { get => m21; set { if (value == m21) return; m21 = value; OnPropertyChanged(WinCM.PropertyNames.TransformationMatrix); OnM21Changed(); OnPropertyChanged(WinCM.PropertyNames.M21); } }
public double M22 { get => m22; set { if (value == m22) return; m22 = value; OnPropertyChanged(WinCM.PropertyNames.TransformationMatrix); OnM22Changed(); OnPropertyChanged(WinCM.PropertyNames.M22); } }
public double M23 { get => m23; set { if (value == m23) return; m23 = value; OnPropertyChanged(WinCM.PropertyNames.TransformationMatrix); OnM23Changed(); OnPropertyChanged(WinCM.PropertyNames.M23); } }

public double M31 { get => m31; set { if (value == m31) return; m31 = value; OnPropertyChanged(WinCM.PropertyNames.TransformationMatrix); OnM31Changed(); OnPropertyChanged(WinCM.PropertyNames.M31); } }
public double M32 { get => m32; set { if (value == m32) return; m32 = value; OnPropertyChanged(WinCM.PropertyNames.TransformationMatrix); OnM32Changed(); OnPropertyChanged(WinCM.PropertyNames.M32); } }
public double M33 { get => m33; set { if (value == m33) return; m33 = value; OnPropertyChanged(WinCM.PropertyNames.TransformationMatrix); OnM33Changed(); OnPropertyChanged(WinCM.PropertyNames.M33); } }

public TransformCellPreset TransformCellPreset { get => transformCellPreset; set { if (value == transformCellPreset) return; transformCellPreset = value; OnTransformCellPresetChanged(); OnPropertyChanged(WinCM.PropertyNames.TransformCellPreset); } }
public bool ValidMatrix { get => validMatrix; private set { if (value == validMatrix) return; validMatrix = value; OnPropertyChanged(WinCM.PropertyNames.ValidMatrix); } }
public char LatticeType { get => latticeType; set { if (value == latticeType) return; latticeType = value; OnLatticeTypeChanged(); OnPropertyChanged(WinCM.PropertyNames.LatticeType); } }
/// <summary>
/// Built fresh from the nine fields on each read, with M&lt;row&gt;&lt;column&gt; placed in
/// row-major order, matching the m[row,col] reads in SetTransformationMatrix.
/// </summary>
public CMMatrix TransformationMatrix => new CMMatrix(M11, M12, M13, M21, M22, M23, M31, M32, M33);

public ICommand ResetMatrixCommand { get => resetMatrixCommand; private set { if (Equals(resetMatrixCommand, value)) return; resetMatrixCommand = value; OnPropertyChanged(WinCM.PropertyNames.ResetMatrixCommand); } }

// Input data
private readonly CMMatrix kMatrixTransformNone = new CMMatrix(1,0,0, 0,1,0, 0,0,1);
/// <summary>
/// Fixed matrices per lattice type. PrimitiveTransformationMatrix inverts the one for the current
/// LatticeType, and TransformationMatrixForLatticeType multiplies one of them by that inverse.
/// </summary>
private readonly CMMatrix kMatrixTransformP2A = new CMMatrix(1,0,0, 0,1,1, 0,-1,1);
private readonly CMMatrix kMatrixTransformP2B = new CMMatrix(1,0,1, 0,1,0, -1,0,1);
private readonly CMMatrix kMatrixTransformP2C = new CMMatrix(1,1,0, -1,1,0, 0,0,1);
private readonly CMMatrix kMatrixTransformP2I = new CMMatrix(1,0,1, 1,1,0, 0,1,1);
private readonly CMMatrix kMatrixTransformP2F = new CMMatrix(1,-1,1, 1,1,-1, -1,1,1);
private readonly CMMatrix kMatrixTransformP2R = new CMMatrix(1,-1,0, -1,0,1, -1,-1,-1);
// Private data
private double m11, m12, m13;
private double m21, m22, m23;
private double m31, m32, m33;
private TransformCellPreset transformCellPreset;
private bool validMatrix;
private char latticeType;
private ICommand resetMatrixCommand;

/// <summary>
/// kMatrixTransformP holds the inverse computed for the current LatticeType, or the identity for
/// 'P' and unlisted types. Every other per-type matrix is derived from it.
/// </summary>
private CMMatrix kMatrixTransformP;
private CMMatrix kMatrixTransformA;
private CMMatrix kMatrixTransformB;
private CMMatrix kMatrixTransformC;
private CMMatrix kMatrixTransformI;
private CMMatrix kMatrixTransformF;
private CMMatrix kMatrixTransformR;

/// <summary>
/// Set while a preset writes the elements, so CellMatrixChanged neither sets the preset back to
/// Custom, which would re-enter the preset handler, nor validates a half-written matrix.
/// </summary>
bool Updating;

// Services
IDisplayMessage DisplayMessage;

// Creation
public VMTransformCell() : base("Transform Cell")
{
	// Resolved from the Prism container, so the container must be set up before this view model is
	// created.
	DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
	OkText = "Apply Transformation";
	// Updating is not set on this path, so each element that actually changes runs
	// CellMatrixChanged, and a reset leaves the preset as Custom.
	ResetMatrixCommand = new DelegateCommand(() => SetTransformationMatrix(kMatrixTransformNone));
}

// Functions
private void CellMatrixChanged()
{
	// During a preset update this is skipped, because SetTransformationMatrix validates and
	// refreshes once after all nine writes.
	if (!Updating) { 
		TransformCellPreset = TransformCellPreset.Custom;
		ValidMatrix = VerifyTransformationMatrix();
		RefreshCommands();
	}
}

private void OnM11Changed() { CellMatrixChanged(); }
private void OnM12Changed() { CellMatrixChanged(); }
private void OnM13Changed() { CellMatrixChanged(); }

private void OnM21Changed() { CellMatrixChanged(); }
private void OnM22Changed() { CellMatrixChanged(); }
private void OnM23Changed() { CellMatrixChanged(); }

private void OnM31Changed() { CellMatrixChanged(); }
private void OnM32Changed() { CellMatrixChanged(); }
private void OnM33Changed() { CellMatrixChanged(); }

private void OnTransformCellPresetChanged()
{
	Updating = true;
	
	// Update the cell matrix when the preset changes

	switch (TransformCellPreset) {
		case TransformCellPreset.Custom: break;
		// None uses the current type's inverse. For LatticeType 'P' that is the identity, so the
		// elements become 1,0,0 / 0,1,0 / 0,0,1.
		case TransformCellPreset.None: SetTransformationMatrix(TransformationMatrixForLatticeType('P')); break;
		case TransformCellPreset.P2A: SetTransformationMatrix(TransformationMatrixForLatticeType('A')); break;
		case TransformCellPreset.P2B: SetTransformationMatrix(TransformationMatrixForLatticeType('B')); break;
		case TransformCellPreset.P2C: SetTransformationMatrix(TransformationMatrixForLatticeType('C')); break;
		case TransformCellPreset.P2I: SetTransformationMatrix(TransformationMatrixForLatticeType('I')); break;
		case TransformCellPreset.P2F: SetTransformationMatrix(TransformationMatrixForLatticeType('F')); break;
		case TransformCellPreset.P2R: SetTransformationMatrix(TransformationMatrixForLatticeType('R')); break;
		// The reflection presets are fixed and do not depend on LatticeType.
		case TransformCellPreset.Reflection100: SetTransformationMatrix(new CMMatrix(-1,0,0, 0,1,0, 0,0,1)); break;
		case TransformCellPreset.Reflection010: SetTransformationMatrix(new CMMatrix( 1,0,0, 0,-1,0, 0,0,1)); break;
		case TransformCellPreset.Reflection001: SetTransformationMatrix(new CMMatrix( 1,0,0, 0,1,0, 0,0,-1)); break;
	}

	Updating = false;
}

private void OnLatticeTypeChanged()
{
	// Create a matrix to transform the new lattice type into the old
	kMatrixTransformP = PrimitiveTransformationMatrix();
	// Must follow the kMatrixTransformP assignment above, since each call multiplies by
	// kMatrixTransformP. The old value would give matrices for the previous lattice type.
	kMatrixTransformA = TransformationMatrixForLatticeType('A');
	kMatrixTransformB = TransformationMatrixForLatticeType('B');
	kMatrixTransformC = TransformationMatrixForLatticeType('C');
	kMatrixTransformI = TransformationMatrixForLatticeType('I');
	kMatrixTransformF = TransformationMatrixForLatticeType('F');
	kMatrixTransformR = TransformationMatrixForLatticeType('R');
	
	// The preset setter runs OnTransformCellPresetChanged only when the value differs, and that
	// handler writes the matrix elements.
	if (LatticeType == 'P') TransformCellPreset = TransformCellPreset.P2F;
	else TransformCellPreset = TransformCellPreset.None;
}

/// <summary>
/// Returns P2X multiplied by the inverse held in kMatrixTransformP. For example, with LatticeType
/// 'I' and ltypNew 'F' the result is P2F times inverse(P2I). An unlisted character gives the
/// identity.
/// </summary>
private CMMatrix TransformationMatrixForLatticeType(char ltypNew)
{
	switch (ltypNew) {
		case 'P': return kMatrixTransformP;
		case 'A': return CMMatrixMath.MultiplyMatrix(kMatrixTransformP2A, kMatrixTransformP);
		case 'B': return CMMatrixMath.MultiplyMatrix(kMatrixTransformP2B, kMatrixTransformP);
		case 'C': return CMMatrixMath.MultiplyMatrix(kMatrixTransformP2C, kMatrixTransformP);
		case 'I': return CMMatrixMath.MultiplyMatrix(kMatrixTransformP2I, kMatrixTransformP);
		case 'F': return CMMatrixMath.MultiplyMatrix(kMatrixTransformP2F, kMatrixTransformP);
		case 'R': return CMMatrixMath.MultiplyMatrix(kMatrixTransformP2R, kMatrixTransformP);
	}

	return kMatrixTransformNone;
}

/// <summary>
/// Returns the inverse of the current type's fixed matrix as written by Invert. 'P' and any
/// unlisted type fall through to the identity.
/// </summary>
private CMMatrix PrimitiveTransformationMatrix()
{
	CMMatrix matInv;
	switch (LatticeType) {
		case 'A': CMMatrixMath.Invert(kMatrixTransformP2A, out matInv); return matInv;
		case 'B': CMMatrixMath.Invert(kMatrixTransformP2B, out matInv); return matInv;
		case 'C': CMMatrixMath.Invert(kMatrixTransformP2C, out matInv); return matInv;
		case 'I': CMMatrixMath.Invert(kMatrixTransformP2I, out matInv); return matInv;
		case 'F': CMMatrixMath.Invert(kMatrixTransformP2F, out matInv); return matInv;
		case 'R': CMMatrixMath.Invert(kMatrixTransformP2R, out matInv); return matInv;
	}

	return kMatrixTransformNone;
}

/// <summary>
/// Writes the elements row by row. Under Updating the per-element handlers skip validation, so it
/// is done once here.
/// </summary>
private void SetTransformationMatrix(CMMatrix m)
{
	// Update
	M11 = m[0,0]; M12 = m[0,1]; M13 = m[0,2];
	M21 = m[1,0]; M22 = m[1,1]; M23 = m[1,2];
	M31 = m[2,0]; M32 = m[2,1]; M33 = m[2,2];	
	
	// Runs after all nine writes, so it never checks a mix of old and new rows.
	ValidMatrix = VerifyTransformationMatrix();

	RefreshCommands();	
}

/// <summary>
/// This reads the stored flag rather than re-verifying, which is why ValidMatrix is recomputed
/// before each RefreshCommands call.
/// </summary>
protected override bool CanExecuteOkCommand()
{
	return ValidMatrix;
}

private bool VerifyTransformationMatrix()
{
	var m = TransformationMatrix;
	return CMCrystal.VerifyTransformationMatrix(m, LatticeType);
}

protected override void OnOkCommand()
{
	base.OnOkCommand();

	// The matrix is checked again after the base OK handling, and an alert explains why it was
	// rejected.
	if (VerifyTransformationMatrix()==false)
		DisplayMessage.ShowAlert("Invalid transformation matrix", "Note that the new unit cell must either be an integral multiple of existing cells (supercell), or be a sub-cell with an integral number of lattice points.");
	
}

}
}
