/*
 * Declares how managed code talks to a native modelling library. It has mirror structs for
 * matrices, vectors, cells, sites, atoms, molecules, symmetry operators and dispersion data, Cdecl
 * entry points, and helpers that copy native row-pointer matrices into jagged arrays. The static
 * constructor loads the library from the program directory before any entry point runs, so the
 * imports bind to that copy. Most native calls take an IntPtr to a simulation block whose layout
 * SimulationDataRec mirrors field by field. That struct's helpers follow its pointers to reach the
 * unit cell and the atom array.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.ViewModel
{
	/// <summary>
	/// Wrapper class for the C++ code.
	/// </summary>
	internal static class CMModelingCalculationWrapper
    {
		/// <summary>
		/// Nine doubles laid out in declaration order, m11 through m33, so a native 3x3 matrix of
		/// doubles maps onto it directly; it is passed and returned by value in several imports.
		/// </summary>
		public struct CMMatrixRec
		{
			public double m11;
			public double m12;
			public double m13;
			public double m21;
			public double m22;
			public double m23;
			public double m31;
			public double m32;
			public double m33;

			/// <summary>
			/// Passes the nine fields to CMMatrix in the same m11..m33 order they are stored, so
			/// the managed matrix keeps the native element order.
			/// </summary>
			public CMMatrix ToMatrix()
            {
                return new CMMatrix(m11, m12, m13, m21, m22, m23, m31, m32, m33);
            }
		}
		
		
		/// <summary>
		/// Three doubles matching a native x, y, z vector; it also sits inline inside
		/// CMDispersionPointRec, so field order matters there too.
		/// </summary>
		public struct CMVectorRec
		{
			public CMVectorRec(double x,double y,double z)
			{
				this.x = x;
				this.y = y;
				this.z = z;
			}
			
			public double x;
			public double y;
			public double z;

            public CMVector ToVector()
            {
                return new CMVector(x, y, z);
            }
        }
        
 
		/// <summary>
		/// Mirrors the native simulation block byte for byte, using the default sequential layout.
		/// Private fields are declared only to hold their place, so every later field lands at its
		/// native offset; adding, removing or reordering any field shifts all fields after it.
		/// Instances are read from and written to native memory rather than built in managed code.
		/// </summary>
		public struct SimulationDataRec
		{
            /// <summary>
            /// Static, so it takes no space in the marshaled layout; it holds the native size of
            /// one RelaxAtomRec and is the stride GetAtom and SetAtom use to step through the atoms
            /// array.
            /// </summary>
            static public int szRelaxAtom = Marshal.SizeOf(typeof(RelaxAtomRec));
		
            /// <summary>
            /// GetUnitCell and SetUnitCell read and write a RelaxCellRec at this address.
            /// </summary>
            public IntPtr unitCell; /* For fixed unit cell, this store the cell vectors */
			public IntPtr sites;
			private int numSites;
			
			private IntPtr geps; // element parameters
			public int numGeps;
			
			public int numAtomsInCell;

			/// <summary>
			/// ByValArray stores the three doubles inline in the block rather than as a pointer, so
			/// the array must hold exactly three values when written back.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public double[] originShift;
		
			/// <summary>
			/// I1 makes each of these flags a single byte; without it a bool field would marshal as
			/// a four-byte value and shift every later offset.
			/// </summary>
			[MarshalAs(UnmanagedType.I1)]
			public bool isMolecule;
		
			[MarshalAs(UnmanagedType.I1)]
			private bool isSlab;
			
			/// <summary>
			/// Start of a native array of numAtoms RelaxAtomRec records, indexed by GetAtom and
			/// SetAtom.
			/// </summary>
			public IntPtr atoms;
			public int numAtoms;
			
			private IntPtr cavityMap;
			/// <summary>
			/// Three counts stored inline, one per axis.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			private int[] voxelNumXYZ;
   			private int numVoxels;

			private IntPtr GCMCAtoms;
			private int numGCMCatoms;
			private int maxNumGCMCatoms;
		
			private IntPtr molecules;
			public int numMolecules;
			
			private IntPtr rigidBodies;
			private int numRigidBodies;
			
			[MarshalAs(UnmanagedType.I1)]
			public bool excludeBondedDispersion;
			
			[MarshalAs(UnmanagedType.I1)]
			public bool useGeneralPairs;
			
			[MarshalAs(UnmanagedType.I1)]
			public bool excludeBondedCoulomb;
			
			[MarshalAs(UnmanagedType.I1)]
			public bool EwaldSumC6;
			public double ewaldRadius;
			public double selfStructureFactor; // the Ewald self scale factor
			
			private IntPtr potentials;
			
			private double pairsEnergy;
			private double threesEnergy;
			private double inversionsEnergy;
			private double dihedralsEnergy;
			private double electrostaticRealEnergy;
			private double electrostaticRecipEnergy;
			private double electrostaticSelfEnergy;
			private double electrostaticExcludedEnergy;
			private double dispersionRepulsiveEnergy;
			private double dispersionRealEnergy;
			private double dispersionRecipEnergy;
			private double dispersionSelfEnergy;
			private double dispersionExcludedEnergy;
			private double bondOrderEnergy;
			
			/// <summary>
			/// Public, so callers can read the total energy after a native calculation without
			/// going through the private energy terms above it.
			/// </summary>
			public double totalEnergy;

			/* Old matrix used to captured changed sites/atoms */
			public CMMatrixRec oriMat;
			
			private int stepID; /* slave compute node must use the same ID for the same unit cell for normal modes calculation, and also, for metropolis calculations */
			
			/// <summary>
			/// A string field in a structure marshals as a pointer-sized char pointer, not inline
			/// characters.
			/// </summary>
			public string status;
			
			[MarshalAs(UnmanagedType.I1)]
			public bool isComplete;
			
			[MarshalAs(UnmanagedType.I1)]
			public bool hasChanged;
			
			[MarshalAs(UnmanagedType.I1)]
			public bool hasMessage;
			
			/// <summary>
			/// These six floats line up with the six float arguments of CreateSimulationData, in
			/// the same order.
			/// </summary>
			private float monteCarloMinRatio;
			private float monteCarloMaxRatio;
			private float leastSquaresGradientConvergence;
			private float leastSquaresDisplacementConvergence;
			private float monteCarloMinAcceptanceRatio;
			private float monteCarloMaxAcceptanceRatio;

			/// <summary>
			/// Raw pointers, so the block records the callback and context without managed code
			/// dereferencing them here.
			/// </summary>
			private IntPtr newMessageCallback;
			private IntPtr context;

			/// <summary>
			/// Copies the RelaxCellRec at unitCell into a new managed value; later changes to the
			/// returned value do not reach native memory until SetUnitCell writes them back.
			/// </summary>
			public RelaxCellRec GetUnitCell()
			{
				return (RelaxCellRec)Marshal.PtrToStructure(unitCell, typeof(RelaxCellRec));
			}

			/// <summary>
			/// Overwrites the cell at unitCell in place. With true, the marshaler first releases
			/// marshaler-owned data in the old block before the new value is written.
			/// </summary>
			public void SetUnitCell(RelaxCellRec newUnitCell)
			{
				Marshal.StructureToPtr(newUnitCell, unitCell, true);
			}

			/// <summary>
			/// Index must lie in 0..numAtoms-1; nothing here checks it. The address is the base
			/// plus index times stride: with a stride of S bytes, index 3 reads at atoms + 3S.
			/// </summary>
			public RelaxAtomRec GetAtom(int atomIndex)
			{
				// Uses 64-bit arithmetic in a 64-bit process and 32-bit arithmetic in a 32-bit
				// one, so the sum fits the pointer width of the running process.
				IntPtr ptr = new IntPtr((IntPtr.Size == 8) ? atoms.ToInt64() + szRelaxAtom * atomIndex : atoms.ToInt32() + szRelaxAtom * atomIndex);

				return (RelaxAtomRec)Marshal.PtrToStructure(ptr, typeof(RelaxAtomRec));
			}

			/// <summary>
			/// Writes one atom back at the same offset GetAtom reads. IntPtr fields such as bonds
			/// and rings are copied as plain values and are not freed or reallocated.
			/// </summary>
			public void SetAtom(RelaxAtomRec atom, int atomIndex)
			{
				IntPtr ptr = new IntPtr((IntPtr.Size == 8) ? atoms.ToInt64() + szRelaxAtom * atomIndex : atoms.ToInt32() + szRelaxAtom * atomIndex);

				Marshal.StructureToPtr(atom, ptr, true);
			}

		}

		/// <summary>
		/// numPoints records sit behind points; szDispersionPoint below gives the stride between
		/// them.
		/// </summary>
		public struct CMDispersionCurveRec
		{
			public int numModes;
			public int numPoints;
			public IntPtr points;
		}

		/// <summary>
		/// The waveVector is inline as three doubles, while the phase and eigenvector data are
		/// pointers to separate native storage.
		/// </summary>
		public struct CMDispersionPointRec
		{
			public double frequency;
			public CMVectorRec waveVector;
			public int numEigenvectors;
			public IntPtr initialPhases;
			public IntPtr realEigenvectors;
			public IntPtr imagEigenvectors;
		}

		public struct CMVibrationRec
		{
			public double frequency;
			public IntPtr realEigenvectors;
			public IntPtr imagEigenvectors;
			/// <summary>
			/// Floats, unlike the double frequency, so this record's layout depends on keeping
			/// these two at four bytes each.
			/// </summary>
			public float infraredIntensity;
			public float ramanIntensity;
		}

		/// <summary>
		/// Five characters plus a terminator is the room that the six-character inline symbol in
		/// RelaxAtomRec gives.
		/// </summary>
		private const int kMaxNumElementSymbolChars = 5;

		/// <summary>
		/// Native sizes of the dispersion records, so callers can step through native arrays of
		/// them by byte offset, as GetAtom does with szRelaxAtom.
		/// </summary>
		public static int szDispersionCurve = Marshal.SizeOf(typeof(CMDispersionCurveRec));
		public static int szDispersionPoint = Marshal.SizeOf(typeof(CMDispersionPointRec));

		/// <summary>
		/// Cdecl callback; the message arrives as a native char pointer converted to a managed
		/// string. A delegate handed to native code must stay referenced in managed code for as
		/// long as native code may call it, or the garbage collector can reclaim it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void NewMessageFunctionDelegate(IntPtr context, string message);
		
		/// <summary>
		/// A bare file name, so the runtime resolves it by name; the static constructor loads it
		/// from the program directory first so that lookup finds the already loaded module.
		/// </summary>
		private const string DllName = "CMModelingCalculation.dll";
		
		[DllImport(DllName, EntryPoint = "DisposeVibrationalFrequencies", CallingConvention = CallingConvention.Cdecl)]
		public static extern void DisposeVibrationalFrequencies(IntPtr vibrations, int numVibrations);
		
		/// <summary>
		/// Returns a raw pointer; the caller reads the records through it with Marshal and must not
		/// treat it as managed memory.
		/// </summary>
		[DllImport(DllName, EntryPoint = "CalculateVibrations", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr CalculateVibrations(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "RelaxCrystalMonteCarlo", CallingConvention = CallingConvention.Cdecl)]
		public static extern int RelaxCrystalMonteCarlo(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "CrystalEnergySetupAndCalculation", CallingConvention = CallingConvention.Cdecl)]
		public static extern int CrystalEnergySetupAndCalculation(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "PrintCrystalEnergySetup", CallingConvention = CallingConvention.Cdecl)]
		public static extern int PrintCrystalEnergySetup(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "UpdatePotentialRecordsForFullCell", CallingConvention = CallingConvention.Cdecl)]
		public static extern void UpdatePotentialRecordsForFullCell(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "CreatePrimitiveSessionDataFromConvCell", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr CreatePrimitiveSessionDataFromConvCell(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "ExternalControlSetup", CallingConvention = CallingConvention.Cdecl)]
		public static extern void ExternalControlSetup(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "MolecularCrystalPotentialSetup", CallingConvention = CallingConvention.Cdecl)]
		public static extern void MolecularCrystalPotentialSetup(IntPtr sessionData, int sourceNumber);
		
		[DllImport(DllName, EntryPoint = "AssignAtomKeysForMolecularCrystal", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AssignAtomKeysForMolecularCrystal(IntPtr sessionData);
		
		/// <summary>
		/// The char argument marshals as a single Ansi byte, and the matrix comes back by value as
		/// nine doubles.
		/// </summary>
		[DllImport(DllName, EntryPoint = "ConventionalToPrimitiveTransMatrix", CallingConvention = CallingConvention.Cdecl)]
		public static extern CMMatrixRec ConventionalToPrimitiveTransMatrix(char latticeType);
		
		[DllImport(DllName, EntryPoint = "RelaxCrystalLeastSquares", CallingConvention = CallingConvention.Cdecl)]
		public static extern void RelaxCrystalLeastSquares(IntPtr sessionPtr);
		
		[DllImport(DllName, EntryPoint = "MoleculeEnergySetupAndCalculation", CallingConvention = CallingConvention.Cdecl)]
		public static extern int MoleculeEnergySetupAndCalculation(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "RelaxMoleculeMonteCarlo", CallingConvention = CallingConvention.Cdecl)]
		public static extern int RelaxMoleculeMonteCarlo(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "RelaxMoleculeLeastSquares", CallingConvention = CallingConvention.Cdecl)]
		public static extern int RelaxMoleculeLeastSquares(IntPtr sessionData);
		
		/// <summary>
		/// The cell goes by reference, so native code reads the caller's copy. Arrays of structs
		/// holding inline arrays are copied in only by default, so native changes to sites, atoms
		/// or molecules are not copied back into these managed arrays. isSlab marshals as a
		/// four-byte BOOL because it has no I1 attribute.
		/// </summary>
		[DllImport(DllName, EntryPoint = "CreateSimulationData", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr CreateSimulationData(ref RelaxCellRec cellToRelax, RelaxSiteRec[] sitesToRelax, int numSitesToRelax, SymmOpRec[]symmetryOperators, int numSymmetryOperators, double[] originShift, int numAtomsInCell, RelaxAtomRec[] atomsToRelax, int numAtomsToRelax, RelaxMoleculeRec[] moleculesToRelax, int numMoleculesToRelax, bool isSlab, CMMatrixRec oriMat, float monteCarloMinRatio, float monteCarloMaxRatio, float leastSquaresGradientConvergence, float leastSquaresDisplacementConvergence, float monteCarloMinAcceptanceRatio, float monteCarloMaxAcceptanceRatio, NewMessageFunctionDelegate functionCallback, IntPtr context);
		
		[DllImport(DllName, EntryPoint = "DisposeSimulationData", CallingConvention = CallingConvention.Cdecl)]
		public static extern void DisposeSimulationData(IntPtr sessionPtr);
		
		[DllImport(DllName, EntryPoint = "CleanStatus", CallingConvention = CallingConvention.Cdecl)]
		public static extern void CleanStatus(IntPtr sessionPtr);
		
		/// <summary>
		/// Each string becomes an Ansi char pointer in a native array; SizeParamIndex 1 ties the
		/// array length to numLines. The bool result is read as a four-byte BOOL, so any nonzero
		/// return becomes true.
		/// </summary>
		[DllImport(DllName, EntryPoint = "LoadAtomTypes", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadAtomTypes([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		[DllImport(DllName, EntryPoint = "LoadPairPotentials", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadPairPotentials([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		[DllImport(DllName, EntryPoint = "LoadThreeBodyPotentials", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadThreeBodyPotentials([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		[DllImport(DllName, EntryPoint = "LoadDihedralPotentials", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadDihedralPotentials([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		[DllImport(DllName, EntryPoint = "LoadInverPotentials", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadInverPotentials([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		[DllImport(DllName, EntryPoint = "LoadIonicCharges", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadIonicCharges([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		[DllImport(DllName, EntryPoint = "LoadTersoffPotentials", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadTersoffPotentials([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		[DllImport(DllName, EntryPoint = "LoadTersoffBondOrders", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadTersoffBondOrders([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		[DllImport(DllName, EntryPoint = "LoadElementSourceNumbers", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadElementSourceNumbers([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		[DllImport(DllName, EntryPoint = "LoadSources", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool LoadSources([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)] string[] lines, int numLines);
		
		/// <summary>
		/// Temperature in kelvin and pressure in bars, both as doubles, as the parameter names
		/// state.
		/// </summary>
		[DllImport(DllName, EntryPoint = "SimulateCrystalMonteCarlo", CallingConvention = CallingConvention.Cdecl)]
		public static extern int SimulateCrystalMonteCarlo(IntPtr sessionData, double temperatureInKelvin, double pressureInBars);
		
		[DllImport(DllName, EntryPoint = "AssignElementDataForOneAtom", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AssignElementDataForOneAtom(IntPtr atomPTr);
		
		[DllImport(DllName, EntryPoint = "FindPairsForSiteInCrystal", CallingConvention = CallingConvention.Cdecl)]
		public static extern void FindPairsForSiteInCrystal(IntPtr sessionData, int sourceNumber);

		// calculate energy
		[DllImport(DllName, EntryPoint = "CrystalEnergy", CallingConvention = CallingConvention.Cdecl)]
		public static extern void CrystalEnergy(IntPtr sessionData);
		
		[DllImport(DllName, EntryPoint = "CalculateElasticConstants", CallingConvention = CallingConvention.Cdecl)]
		public static extern void CalculateElasticConstants(IntPtr sessionData, IntPtr elasticConstants);
		
		/// <summary>
		/// The double arrays are blittable, so they are pinned and native writes into them are
		/// visible to the caller afterwards. Each array must already be large enough for what
		/// native code writes; nothing here sizes them.
		/// </summary>
		[DllImport(DllName, EntryPoint = "CalculatePropertiesFromElasticConstants", CallingConvention = CallingConvention.Cdecl)]
		public static extern void CalculatePropertiesFromElasticConstants(IntPtr sessionData, IntPtr elasticConstants, double[] bulkModulus, double[] shearModulus, double[] YoungsModuli, IntPtr PoissonRatio, double[] sWave, double[] pWave);

		[DllImport(DllName, EntryPoint = "CalculateDielectricConstants", CallingConvention = CallingConvention.Cdecl)]
		public static extern void CalculateDielectricConstants(IntPtr sessionData, IntPtr dielectricConstants);

		/// <summary>
		/// Returns native storage read through PointerToMatrix; the same n must be passed to
		/// DestroySquareMatrix.
		/// </summary>
		[DllImport(DllName, EntryPoint="CreateSquareMatrix", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr CreateSquareMatrix(int n);
		
		[DllImport(DllName, EntryPoint="DestroySquareMatrix", CallingConvention=CallingConvention.Cdecl)]
		public static extern void DestroySquareMatrix(IntPtr m, int n);
		
		[DllImport(DllName, EntryPoint="CreateArbitraryMatrix", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr CreateArbitraryMatrix(int numRows, int numCols);
		
		[DllImport(DllName, EntryPoint="DestroyArbitraryMatrix", CallingConvention=CallingConvention.Cdecl)]
		public static extern void DestroyArbitraryMatrix(IntPtr m, int numRows, int numCols);
	
		/// <summary>
		/// Converts six lattice parameters into cell vectors, written into the caller's matrix
		/// through the ref argument.
		/// </summary>
		[DllImport(DllName, EntryPoint="GetCellVectors", CallingConvention=CallingConvention.Cdecl)]
		public static extern void GetCellVectors(double a, double b, double c, double alpha, double beta, double gamma, ref CMMatrixRec cellVectors);
	
		[DllImport(DllName, EntryPoint="CreateListOfAtomPositionsInHessianMatrix", CallingConvention=CallingConvention.Cdecl)]
		public static extern void CreateListOfAtomPositionsInHessianMatrix(IntPtr sessionData, int[] movingAtoms);
	
		/// <summary>
		/// kPoint, frequencies and movingAtoms are pinned blittable arrays, so output written into
		/// frequencies is seen by the caller; eigenvector buffers are raw pointers the caller
		/// provides.
		/// </summary>
		[DllImport(DllName, EntryPoint="CalculatePhonons", CallingConvention=CallingConvention.Cdecl)]
		public static extern void CalculatePhonons(IntPtr sessionData, int[] movingAtoms, double[] kPoint, double[] frequencies, IntPtr eigenvectorsReal, IntPtr eigenvectorsImag);
	
		[DllImport(DllName, EntryPoint="DisposeDispersionCurves", CallingConvention=CallingConvention.Cdecl)]
		public static extern void DisposeDispersionCurves(IntPtr dispersionCurves, int numDispersionCurves, int numPointsPerDispersionCurve);

		[DllImport(DllName, EntryPoint="CreateDispersionCurves", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr CreateDispersionCurves(IntPtr sessionData, int numDispersionCurves, int numPointsPerDispersionCurve);
	
		[DllImport(DllName, EntryPoint="SortDispersionCurves", CallingConvention=CallingConvention.Cdecl)]
		public static extern void SortDispersionCurves(IntPtr dispersionCurves, int numDispersionCurves, int numPointsPerDispersionCurve);
	
		/// <summary>
		/// The counts and index are C# long, which is always 64 bits, matching a 64-bit integer on
		/// the native side.
		/// </summary>
		[DllImport(DllName, EntryPoint="CopyPhonons", CallingConvention=CallingConvention.Cdecl)]
		public static extern void CopyPhonons(IntPtr dispersionCurves, long numDispersionCurves, long numAtomsInCellP, long iPoint, double[] point, double[] frequencies, IntPtr eigenvectorsReal, IntPtr eigenvectorsImag);
	
		/// <summary>
		/// The invert flag marshals as a four-byte BOOL; the matrix goes by value.
		/// </summary>
		[DllImport(DllName, EntryPoint="ConvertEigenvectors", CallingConvention=CallingConvention.Cdecl)]
		public static extern void ConvertEigenvectors(IntPtr dispersionCurves, long numDispersionCurves, long numPointsPerCurve, long numAtomsInCellP, CMMatrixRec invCellVectors, bool invert);
	
		[DllImport(DllName, EntryPoint="CopyFromPrimitive", CallingConvention=CallingConvention.Cdecl)]
		public static extern void CopyFromPrimitive(IntPtr dispersionCurves,IntPtr dispersionCurvesNew, IntPtr sessionData, IntPtr sessionDataPrimv, long numDispersionCurves, long numPointsPerCurve, long numAtomsInCellP, CMMatrixRec cellVectors);

		/// <summary>
		/// SetLastError lets the static constructor read the Win32 error code with
		/// GetLastWin32Error after a failed load.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
		private static extern IntPtr LoadLibrary(string dllToLoad);

		/// <summary>
		/// Runs before the first use of any static member of this class, including any extern call,
		/// so the library is already loaded when the first import is bound.
		/// </summary>
		static CMModelingCalculationWrapper()
		{
			// This executes once for the class CMModelingCalculationWrapper, the first time the class is used...

			// Load the DLL from the program directory.  Need to do this once only...
			
			string DLLPath = Path.Combine(VMUtils.GetExecutingPath(), DllName);
			
			// Use modeling DLL...

			IntPtr hMod = LoadLibrary(DLLPath);
			// A failed load is only logged, so the constructor does not throw; the first extern
			// call then falls back to the normal search for the file name and fails there if it is
			// not found.
			if (hMod == IntPtr.Zero)
			{
				int err = Marshal.GetLastWin32Error();
				Logger.Instance.WarnFormat("Cannot load modeling library error {0}", err);
			}
		}


        /// <summary>
        /// m is an array of n row pointers, each to n doubles. For n = 3 in a 64-bit process the
        /// row pointers are read at byte offsets 0, 8 and 16. matrix must have at least n slots;
        /// each row is replaced by a fresh array.
        /// </summary>
        public static void PointerToMatrix(IntPtr m, double[][] matrix, int n)
		{
			for (int i = 0; i < n; i++)
			{
				matrix[i] = new double[n];
				IntPtr rowptr = Marshal.ReadIntPtr(m, IntPtr.Size * i);
				Marshal.Copy(rowptr, matrix[i], 0, n);
			}
		}

		/// <summary>
		/// The reverse copy: writes each managed row into the native row already allocated at m.
		/// Rows are not allocated here, so m must hold n valid row pointers and each matrix[i] at
		/// least n values.
		/// </summary>
		public static void MatrixToPointer(double[][] matrix, int n, IntPtr m)
		{
			for (int i = 0; i < n; i++)
			{
				IntPtr rowptr = Marshal.ReadIntPtr(m, IntPtr.Size * i);
				Marshal.Copy(matrix[i], 0, rowptr, n);
			}
		}

		/// <summary>
		/// Same as the square version but for nrows row pointers of ncols doubles each, as returned
		/// by CreateArbitraryMatrix.
		/// </summary>
		public static void PointerToMatrix(IntPtr m, double[][] matrix, int nrows, int ncols)
		{
			for (int i = 0; i < nrows; i++)
			{
				matrix[i] = new double[ncols];

				IntPtr rowptr = Marshal.ReadIntPtr(m, IntPtr.Size * i);
				Marshal.Copy(rowptr, matrix[i], 0, ncols);
			}
		}

		/// <summary>
		/// Replaces the caller's array with a new one of exactly size doubles, so any earlier
		/// contents and length are discarded.
		/// </summary>
		public static void PointerToArray(IntPtr ptr, ref double[] array, int size)
		{
			array = new double[size];
			Marshal.Copy(ptr, array, 0, size);
		}


		/// <summary>
		/// Sequential Ansi layout, so the char ltyp at the end marshals as one byte.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct RelaxCellRec
		{
			public CMMatrixRec cellVectors;

            public double cellVolume;
            
            public double a;
            public double b;
            public double c;
            public double alpha;
            public double beta;
            public double gamma;

            /// <summary>
            /// The six inline constraint integers are stored in the struct itself; the array must
            /// hold exactly six values when marshaled to native memory.
            /// </summary>
            public int crystalFamily;

			// CPU uses constraints for each cell vector
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=6)]
			public int[] constraints;
			
			public char ltyp;
		}
		
		/// <summary>
		/// One symmetry-distinct site: three inline coordinates, a one-byte fixed flag, three
		/// inline constraint integers, a weight, and a 64-bit atom number.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct RelaxSiteRec
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
			public double[]x;
			[MarshalAs(UnmanagedType.I1)]
			public bool isFixed;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
			public int[]constraints;
			
			/// <summary>
			/// A double rather than an integer, so a site can count as a fraction of a full site.
			/// </summary>
			public double multiplicity; /* nonintegral multiplicities are OK, as 
			there are surface layers where there may be less atoms at that site: this will be used when comparing surface to bulk energies */
			
			public long atomNum;
		}
		
		/// <summary>
		/// indices is a native pointer to numIndices entries.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct RelaxAtomRingRec
		{
			public /* long* */ IntPtr indices;
			public int numIndices;
		}
		
		/// <summary>
		/// Layout must match the native atom record exactly, since GetAtom and SetAtom step through
		/// native memory by its marshaled size. Every ByValArray here must hold exactly three
		/// values before SetAtom writes it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct RelaxAtomRec
		{
			public int siteIndex;
			[MarshalAs(UnmanagedType.I1)]
			public bool insideCell;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
			public double[] x;
			public int gepIndex; //for atomType
			/// <summary>
			/// Stored inline as six Ansi bytes including the terminator, so at most five characters
			/// fit; longer symbols are truncated when marshaled.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=6)]
			public string symbol;
			public double mass;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
			public double[] xo;
			public float covalentRadius;
			
			public double cosineBondAngle;         /* cos of 1/2 bond-angle. for UFF forces[only] */
			
			public float  uffEffectiveCharge;
			public double ionicCharge;
			
			public float vdWDistance;  // Amber LJ6
			public double vdWWellDepth; // Amber LJ6
			
			public double electronegativity; // Charge Equilibrium
			
			/// <summary>
			/// Raw native pointers with counts beside them; managed code copies the address only
			/// and does not own the memory behind it.
			/// </summary>
			public /* atomKeyRec* */ IntPtr bonds;
			public int numBonds;
			
			public int atomOption;
			[MarshalAs(UnmanagedType.I1)]
			public bool isFixed;
			[MarshalAs(UnmanagedType.I1)]
			public bool dummy;
			
			public /* RelaxAtomRingRec* */ IntPtr rings;
			public int numRings;
			
			public int chargeKey;
			public int primaryKey;
			public int secondaryKey;
			public int dihedralkey;
			public int nonbondedKey;
		}
		
		/// <summary>
		/// Counts paired with native arrays of atom, moving-atom and rigid-body indices, plus an
		/// inline three-double centre of mass and a one-byte flag.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct RelaxMoleculeRec
		{
			public int numAtoms;
			public IntPtr atomsInMolecule; // long*
			public int numBonds;
			public int numMovingAtoms;
			public IntPtr movingAtomsInMolecule; // long*
			public int numRigidbodies;
			public IntPtr rigidsInMolecule; // long*
			public double moleculeMass;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
			public double[] centreOfMass;
			[MarshalAs(UnmanagedType.I1)]
			public bool insideCell;
		}
		
		
		/// <summary>
		/// rot holds nine integers inline, a 3x3 rotation, and trans three doubles inline; both
		/// arrays must have exactly these lengths when marshaled.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct SymmOpRec
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=9)]
			public int[] rot; /* CM_SYM_OPER_ROT */
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
			public double[] trans; /* CM_SYM_OPER_TRANS */
		}
    }
}
