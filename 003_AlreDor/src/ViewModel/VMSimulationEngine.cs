using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using AlreDor.Model;
using AlreDor.Services;

using AlreDor.Utils;
using CMUtils;

using Prism.Events;
using Prism.Ioc;

namespace AlreDor.ViewModel
{
	public class VMSimulationEngine : IDisposable
	{
		private VMStructure VMStructure = null;
		private CMStructure Structure = null;

		private IntPtr SessionPtr = IntPtr.Zero;
		private CMModelingCalculationWrapper.SimulationDataRec SessionData;
		
		private Stopwatch StartTime = null;
		
		private IEventAggregator EventAggregator = null;
		private IDisplayMessage DisplayMessage = null;
		
		private ReplotStructureModellingEvent ReplotStructureEvent = null;
		private StructureInfoEvent StructureInfoEvent = null;
		private SimulationEnergyEvent SimulationEnergyEvent = null;

		private static Lazy<Preferences<CMPreferences>> LazyPreferences = new Lazy<Preferences<CMPreferences>> (() => Preferences<CMPreferences>.Load(false));
		private static Preferences<CMPreferences> Preferences => LazyPreferences.Value;
		private static CMPreferences UserPreferences => Preferences.UserPreferences;
		
		private const int kMaxNumElementSymbolChars = 5;
		
		private const int kMinPlotRelaxedIntervalMillisecs = 100;

		private AutoResetEvent TimerEvent = new AutoResetEvent(initialState: false);
		
		public bool IsRelaxing { get; set; }
		public event EventHandler RelaxationEndEvent;
		
		private CMModelingCalculationWrapper.NewMessageFunctionDelegate NewMessageCallbackReference = null;
		private System.Runtime.InteropServices.GCHandle GCThisHandle;


		private CMIProgressManager ProgressManager = null;
		
		private double TemperatureKelvin;
		private double PressureBars;
		
		public VMSimulationEngine (VMStructure aStructure)
		{
			EventAggregator = Prism.Ioc.ContainerLocator.Container.Resolve<IEventAggregator>();
			DisplayMessage = Prism.Ioc.ContainerLocator.Container.Resolve<IDisplayMessage>();
			
			ReplotStructureEvent = EventAggregator.GetEvent<ReplotStructureModellingEvent>();
			StructureInfoEvent = EventAggregator.GetEvent<StructureInfoEvent>();
			SimulationEnergyEvent = EventAggregator.GetEvent<SimulationEnergyEvent>();

			VMStructure = aStructure;
			Structure = aStructure.Structure;
			
			// The delegate is stored in a field so it is not collected while native code can still
			// call it.
			NewMessageCallbackReference = new CMModelingCalculationWrapper.NewMessageFunctionDelegate (NewMessageCallback);
			// The handle keeps this instance reachable while native code holds its pointer as
			// callback context. It is released in Dispose.
			GCThisHandle = System.Runtime.InteropServices.GCHandle.Alloc(this);
			
			SessionPtr = IntPtr.Zero;

			LoadPotentialsData();
		}

		//------------ PotentialsData ------

		private void LoadPotentialsData()
		{
			
			var potentialsDir = Path.Combine ( VMUtils.GetExecutingPath(), "Simulation Potentials");
			var filePaths = Directory.EnumerateFiles(potentialsDir);

			// Only the exact file names below are loaded, and each is matched case-sensitively;
			// any other .txt or .csv file is ignored.
			foreach (var file in filePaths.Where(p => Path.GetExtension(p) == ".txt"))
			{
				var fileName = Path.GetFileNameWithoutExtension(file);
				if (fileName.Equals("Inversion Potentials"))
				{
					bool isLoaded = LoadInverPotentialsFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading inversion potentials!");
					}
				}else if (fileName.Equals("Ionic Charges"))
				{
					bool isLoaded = LoadIonicChargesFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading ionic charges!");
					}
				}
			}
			
			foreach (var file in filePaths.Where(p => Path.GetExtension(p) == ".csv"))
			{
				var fileName = Path.GetFileNameWithoutExtension(file);
				if (fileName.Equals("Atom Types"))
				{
					bool isLoaded = LoadAtomTypesFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading atom types!");
					}
				}else if (fileName.Equals("Pair Potentials"))
				{
					bool isLoaded = LoadPairPotentialsFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading pair potentials!");
					}
				}else if (fileName.Equals("Three-Body Potentials") )
				{
					bool isLoaded = LoadThreeBodyPotentialsFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading three-body potentials!");
					}
				}else if (fileName.Equals("Dihedral Potentials"))
				{
					bool isLoaded = LoadDihedralPotentialsFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading dihedral potentials!");
					}
				}else if (fileName.Equals("Tersoffs"))
				{
					bool isLoaded = LoadTersoffPotentialsFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading tersoff potentials!");
					}
				}else if (fileName.Equals("TersoffBondOrders"))
				{
					bool isLoaded = LoadTersoffBondOrdersFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading tersoff bond order potentials!");
					}
				}else if (fileName.Equals("ElementSourceNumber") )
				{
					bool isLoaded = LoadElementSourceNumbersFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading source number for the elements!");
					}
				}else if (fileName.Equals("Sources"))
				{
					bool isLoaded = LoadSourcesFromPath(file);

					if (isLoaded == false)
					{
						Logger.Instance.Debug("Error loading source details!");
					}
				}
			}
		}

		private bool LoadAtomTypesFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadAtomTypes);
		}

		private bool LoadPairPotentialsFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadPairPotentials);
		}

		private bool LoadThreeBodyPotentialsFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadThreeBodyPotentials);
		}

		private bool LoadDihedralPotentialsFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadDihedralPotentials);
		}

		private bool LoadInverPotentialsFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadInverPotentials);
		}

		private bool LoadIonicChargesFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadIonicCharges);
		}

		private bool LoadPotential(string path, Func<string[], int, bool> loadFunction)
		{
			var potentialLines = new List<string>();
			
			using (var sr = new StreamReader(path))
			{
				while (sr.EndOfStream == false)
				{
					potentialLines.Add(sr.ReadLine());
				}
			}

			// The load function's result is ignored, so this always reports success. A missing
			// file throws instead.
			loadFunction( potentialLines.ToArray(), potentialLines.Count );
			
			return true;
		}

		private bool LoadTersoffPotentialsFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadTersoffPotentials);
		}

		private bool LoadTersoffBondOrdersFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadTersoffBondOrders);
		}

		private bool LoadElementSourceNumbersFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadElementSourceNumbers);
		}

		private bool LoadSourcesFromPath(string path)
		{
			return LoadPotential(path, CMModelingCalculationWrapper.LoadSources);
		}

		private IntPtr CreateSimulationDataWithFixedAtomsOrSites (IEnumerable<CMAtomDescriptor> fixedAtomsOrSites, bool fixUnitCell)
		{
			int numAtoms = 0;
			var atoms = default (CMModelingCalculationWrapper.RelaxAtomRec[]);
			var cell = new CMModelingCalculationWrapper.RelaxCellRec ();
			var sites = default (CMModelingCalculationWrapper.RelaxSiteRec[]);
			var molecules = default (CMModelingCalculationWrapper.RelaxMoleculeRec[]);
			var symmetries = default (CMModelingCalculationWrapper.SymmOpRec[]);
			int numMolecules = 0;
			int numSymmetries = 0;
			int numSites = 0;
			int numUnitCellAtoms = 0;
			var shift = new double[3];
			
			CMModelingCalculationWrapper.CMMatrixRec oriMat = GetOriMat ();
			
			if (Structure.IsMolecule) {
				atoms = AtomsToRelaxWithFixedAtoms (fixedAtomsOrSites != null ? fixedAtomsOrSites.Cast<CMAtom>().ToList() : null, ref numAtoms);
				if (atoms == null || numAtoms == 0)
					return IntPtr.Zero;
			} else {
				cell = RelaxCellDataWithFixedCell (fixUnitCell);
				sites = SitesToRelaxWithFixedSites (fixedAtomsOrSites != null ? fixedAtomsOrSites.Cast<CMSite>().ToList() : null);

				// as things are currently implemented I need to pass a reasonable set of species and bonding data,
				// whether or not the atoms are fixed. Otherwise the calculation of interactions between fixed atoms
				// will be skipped in the simulation - not cool!

				atoms = CrystalAtomsToRelax (ref numAtoms, ref molecules, ref numMolecules);
				symmetries = SymmetryOperators();
				var crystal = (CMCrystal)Structure;
				numUnitCellAtoms = crystal.NumAtomsInCell;
				numSites = crystal.Sites.Count;
				numSymmetries = crystal.Geps.Count;
				shift[0] = crystal.OriginShift.X;
				shift[1] = crystal.OriginShift.Y;
				shift[2] = crystal.OriginShift.Z;
				cell.ltyp = crystal.LatticeType;
			}
			
			IntPtr sessionDataPtr = CMModelingCalculationWrapper.CreateSimulationData (ref cell, sites, numSites, symmetries, numSymmetries, shift, numUnitCellAtoms,
				atoms, numAtoms, molecules, numMolecules, Structure.IsSlab, oriMat,
				Structure.MonteCarloMinRatio, Structure.MonteCarloMaxRatio, Structure.LeastSquaresGradientConvergence, Structure.LeastSquaresDisplacementConvergence,
                Structure.MonteCarloMinAcceptanceRatio, Structure.MonteCarloMaxAcceptanceRatio, NewMessageCallbackReference, GCHandle.ToIntPtr(GCThisHandle));
			
			return sessionDataPtr;
		}
		
		public bool RelaxWithFixedAtomsOrSites(IEnumerable<CMAtomDescriptor> fixedAtomsOrSites, bool fixUnitCell)
		{
			return RunSessionWithFixedAtomsOrSites(fixedAtomsOrSites, 0, 0, fixUnitCell);
		}

		public bool SimulateTemperature(double temperatureKelvin, double pressureBars, bool fixUnitCell)
		{
			return RunSessionWithFixedAtomsOrSites(null, temperatureKelvin, pressureBars, fixUnitCell);
		}
		
		private bool RunSessionWithFixedAtomsOrSites(IEnumerable<CMAtomDescriptor> fixedAtomsOrSites, double temperatureKelvin, double pressureBars,
			bool fixUnitCell)
		{
			// at least one of the objects must be free to move during a relaxation
			if (fixedAtomsOrSites != null)
			{
				// A relaxation needs at least one free object. Fixing every atom or site is
				// rejected before any native memory is allocated.
				if (fixedAtomsOrSites.Count() == Structure.AtomsOrSites().Count()) // relax the structure
				{
					WindowLogger.Instance.Info("Cannot relax structure because all atoms are fixed!");
					return false;
				}
			}
			
			StartTime = Stopwatch.StartNew();
			
			// Create relaxation info to send to core code
			SessionPtr = CreateSimulationDataWithFixedAtomsOrSites(fixedAtomsOrSites, fixUnitCell);
			if (SessionPtr == IntPtr.Zero)
				return false;

			// Marshal data from the unmanaged memory block to the managed object.
			UnmarshalSessionData ();

			// A positive temperature selects the Monte Carlo run at set temperature and pressure.
			// Zero selects a plain relaxation.
			if (temperatureKelvin > 0)
			{
				TemperatureKelvin = temperatureKelvin;
				PressureBars = pressureBars;
				StartSimulatingTemperatureAndPressureInBackground();
			}
			else
			{
				StartRelaxingInBackground ();
			}

			TimerEvent.Reset();
			var watcherThread = new Thread(this.DoWithTimer) { IsBackground = true };
			watcherThread.Start();

			WindowLogger.Instance.InfoFormat("> Starting to relax structure of \" {0}\"...\n", Structure.Name);
			
			return true;
		}

		private void DoWithTimer()
		{
			// Plot the latest relaxed structure as it is relaxed
			while (!SessionData.isComplete)
			{
				var millisBeforeReplot = Environment.TickCount;
				
				CheckForReplot();
				
				millisBeforeReplot = Environment.TickCount - millisBeforeReplot;
				// Keeps replots at least 100 ms apart. Example: a 30 ms replot sleeps for 70 ms,
				// and a replot of 100 ms or more sleeps for 0.
				var millisBeforeNextReplot = kMinPlotRelaxedIntervalMillisecs - millisBeforeReplot;
				if (millisBeforeNextReplot < 0)
					millisBeforeNextReplot = 0;

				Thread.Sleep(millisBeforeNextReplot);
			}

			TimerEvent.Set();
		}

		public void StopRelaxing()
		{
			// Writing the flag back into native memory is how the native loop is asked to stop.
			// The timer thread then sees it as complete and signals TimerEvent.
			SessionData.isComplete = true;
			MarshalSessionData ();
            
			// Blocks until the watcher thread leaves its loop. When called from
			// CheckForNewStructure, the event has been set just before, so this returns
			// immediately.
			TimerEvent.WaitOne ();

			CheckForNewMessage ();
			CheckForNewStructure();

			IsRelaxing = false;
		}
		
		private async void StartRelaxingInBackground ()
		{
			var relaxTask = Task.Run((Action)(() => this.StartRelaxing()));
			await relaxTask;
			
			RelaxEnded ();
		}

		private void StartRelaxing()
		{
			IsRelaxing = true;
			if (SessionData.isMolecule){
				CMModelingCalculationWrapper.MoleculeEnergySetupAndCalculation(SessionPtr);
				CMModelingCalculationWrapper.RelaxMoleculeMonteCarlo(SessionPtr);
				CMModelingCalculationWrapper.RelaxMoleculeLeastSquares(SessionPtr);
			}
			else{
				CMModelingCalculationWrapper.CrystalEnergySetupAndCalculation(SessionPtr);
				CMModelingCalculationWrapper.PrintCrystalEnergySetup(SessionPtr);
				CMModelingCalculationWrapper.RelaxCrystalMonteCarlo(SessionPtr);
				CMModelingCalculationWrapper.RelaxCrystalLeastSquares(SessionPtr);
			}
		}

		private void RelaxEnded()
		{
			if (SessionData.isMolecule){
				PlotRelaxedMolecule();
			}
			else{
				PlotRelaxedCrystal();
			}

			// The plot range is widened to take in every visible atom that moved outside it, plus
			// the eps margin, before the lattice is regenerated.
			if (!SessionData.isMolecule) {
				// set the display range of the nano particle (do this before replot otherwise it'll look odd
				// for the non-interconnected structure)
				// added a small buffer to the site coordinates to account for the displacements due
				// to relaxations.
				var crystal = (CMCrystal)Structure;
				var rangeMin = crystal.RangeMin.Clone();
				var rangeMax = crystal.RangeMax.Clone();
				var eps = 0.0001; // small buffer that slightly exceeds the atomic displacement criterion

                foreach (var atom in crystal.Atoms){
                    if (!atom.Visible){
                        continue;
                    }
					for (int iDir = 0; iDir < 3; iDir++) {
						if (atom.FracCoordinates[iDir] < rangeMin[iDir]) {
							rangeMin[iDir] = atom.FracCoordinates[iDir] - eps;
						}
						if (atom.FracCoordinates[iDir] > rangeMax[iDir]) {
							rangeMax[iDir] = atom.FracCoordinates[iDir] + eps;
						}
					}
				}
				crystal.RangeMin = rangeMin;
				crystal.RangeMax = rangeMax;
			}
			// Tell the viewmodel the relaxation ended and how, possibly in acase the last screen refresh failed
			VMStructure.StopRelaxing();
			// Regenerate molecules with the new lattice coordinates 
			if (!VMStructure.IsMolecule) {
				// this became necessary when I plotted the image arrays for primitive lattice types
				var crystal = (CMCrystal)Structure;
				crystal.GenerateLatticeForCellChanged(true);
				crystal.ReplotAndUpdatePreview();
				// Final replot and refresh
				ReplotStructure ();
			}
			
			StartTime.Stop ();
			WindowLogger.Instance.InfoFormat ("Time taken: {0,8:F3} s", StartTime.Elapsed.TotalSeconds);
			RelaxationEndEvent?.Invoke ( this, new EventArgs () );
		}
		
		private async void StartSimulatingTemperatureAndPressureInBackground ()
		{
			var relaxTask = Task.Run((Action)(() => this.StartSimulatingTemperatureAndPressure()));
			await relaxTask;
			
			RelaxEnded ();
		}

		private void StartSimulatingTemperatureAndPressure()
		{
			IsRelaxing = true;
			// Molecules have no temperature simulation, so for them the worker returns at once and
			// RelaxEnded runs straight away.
			if (!SessionData.isMolecule)
			{
				CMModelingCalculationWrapper.SimulateCrystalMonteCarlo(SessionPtr, TemperatureKelvin, PressureBars);
			}
		}

		private void CheckForReplot ()
		{
			// This function is called periodically while the structures are being relaxed
			UnmarshalSessionData ();
			
			// check for a new message and print it out
			CheckForNewMessage ();
			CheckForNewStructure();

			if (SessionData.isComplete){
				TimerEvent.Set();
			}
		}

		private void CheckForNewStructure()
		{
			if (SessionData.hasChanged) {
				if (SessionData.isMolecule){
					PlotRelaxedMolecule();
				}
				else {
					PlotRelaxedCrystal();
				}
				SessionData.hasChanged = false;
				
				if (!Structure.Visible){
					if (!SessionData.isComplete) {
						TimerEvent.Set();
						WindowLogger.Instance.Info ("Relaxation cancelled because structure was hidden");
						StopRelaxing ();
					}
				}
			}
		}
		
		private void PlotRelaxedMolecule ()
		{
			if (!SessionData.isMolecule)
				return;

			var count = SessionData.numAtoms;

			CMMatrix orthoToFractional;
			CMMatrix oriMat = GetOriCMMatrix(SessionData.oriMat);
			CMMatrixMath.Invert (oriMat, out orthoToFractional);
			
			var atoms = Structure.Atoms;
			if (count != atoms.Count) {
				// should never occur
				WindowLogger.Instance.Info ("Number of atoms has changed since the structure was last relaxed.");
				return;
			}
			
			int	atomRecSize = System.Runtime.InteropServices.Marshal.SizeOf (typeof(CMModelingCalculationWrapper.RelaxAtomRec));
			long atomPtr = 0;
			foreach (var atom in atoms) {
				// Records are read at a fixed stride from the native atom array, in the same order
				// as Structure.Atoms. This relies on the atom count check above.
				var thisAtomPtr = new IntPtr ((IntPtr.Size == 8 ? SessionData.atoms.ToInt64 (): SessionData.atoms.ToInt32 ()) + atomRecSize * atomPtr);
				var atomRec = (CMModelingCalculationWrapper.RelaxAtomRec)System.Runtime.InteropServices.Marshal.PtrToStructure (thisAtomPtr, typeof(CMModelingCalculationWrapper.RelaxAtomRec));
				var ortCoord = new CMVector (atomRec.xo[0], atomRec.xo[1], atomRec.xo[2]);
				var ortCoordPrev = atom.OrthoCoordinates;
				var translation = CMVectorMath.SubtractVector(ortCoord, ortCoordPrev);
				atom.OrthoCoordinates = ortCoord;
				atom.FracCoordinates = CMMatrixMath.MultiplyVector (orthoToFractional, ortCoord);

				if (Structure.HasEllipsoids){
					var xpAPrev = atom.XPA;
					var newXPA = new CMMatrix();
					for (int i = 0; i < 3; i++) {
						var oldAxisToOrigin = CMMatrixMath.MultiplyVector(oriMat, xpAPrev[i]);
						newXPA[i] = CMVectorMath.Add(oldAxisToOrigin, translation);
						xpAPrev[i] = CMMatrixMath.MultiplyVector(orthoToFractional, newXPA[i]);
					}
					atom.XPA = xpAPrev;
					atom.OrthoAxes = newXPA;
				}
				
				++atomPtr;
			}
			
			var oriMatNow = Structure.OriMat;
			// If the orientation changed while relaxing, orthogonal coordinates are rebuilt from
			// the fractional ones using the current matrix.
			if (!CMMatrixMath.AreEqual (oriMat, oriMatNow)) {
				// probably rarely occurs
				foreach (var atom in atoms) {
					CMVector frac = atom.FracCoordinates;
					atom.OrthoCoordinates = CMMatrixMath.MultiplyVector (oriMatNow, frac);
				}
			}
			
			Structure.RedimensionPlot ();

			Structure.PlotCentre = Structure.CentreOfGravity ();
			Structure.UpdateDepthFadingRange();

			SimulationEnergyEvent.Publish(SessionData.totalEnergy);
			
			Structure.RequestNewSurface();
			ReplotStructure ();
		}

		private void PlotRelaxedCrystal ()
		{
			var crystal = (CMCrystal)Structure;

			// Retrieve relaxed unit cell
			var vertDir = crystal.VerticalDirectionAsLatticeVector();
			var viewDn = crystal.ViewDn.Clone ();

			var retCell = System.Runtime.InteropServices.Marshal.PtrToStructure<CMModelingCalculationWrapper.RelaxCellRec>(SessionData.unitCell);
			crystal.A = retCell.a;
			crystal.B = retCell.b;
			crystal.C = retCell.c;
			crystal.Alpha = retCell.alpha;
			crystal.Beta = retCell.beta;
			crystal.Gamma = retCell.gamma;

			crystal.CalculateReciprocalCell ();
			crystal.CalculateMetricTensor ();
			var metricTensor = crystal.DirectMetricTensor;
			
			var newOriMat = CMMatrixMath.OrientationMatrixWithVertical (metricTensor, viewDn, vertDir);
			crystal.OriMat = newOriMat;
			
			CMMatrix orthoToFractional;
			CMMatrixMath.Invert (newOriMat, out orthoToFractional);
			
			int siteRecSize = System.Runtime.InteropServices.Marshal.SizeOf (typeof(CMModelingCalculationWrapper.RelaxSiteRec));
			int iSite = 0;
			
			// Calculate and store site displacements
			var sitesDisplacements = new CMVector[crystal.Sites.Count];
			foreach (var site in crystal.Sites) {
				var thisSitePtr = new IntPtr ((IntPtr.Size == 8 ? SessionData.sites.ToInt64 (): SessionData.sites.ToInt32 ()) + siteRecSize * iSite);
				var siteRec = (CMModelingCalculationWrapper.RelaxSiteRec)System.Runtime.InteropServices.Marshal.PtrToStructure (thisSitePtr, typeof(CMModelingCalculationWrapper.RelaxSiteRec));
				var fracCoords = new CMVector (siteRec.x[0], siteRec.x[1], siteRec.x[2]);
				var fracCoordsPrev = site.FracCoordinates;
				// The site record holds fractional coordinates. The
				// displacement is new fractional minus old fractional.
				sitesDisplacements[iSite] = CMVectorMath.SubtractVector(fracCoords, fracCoordsPrev);
				++iSite;
			}
			crystal.UpdateWithSiteDisplacements(sitesDisplacements);
			
			crystal.RedimensionPlot ();
			
			crystal.PlotCentre = crystal.CentreOfGravity ();

			// The info update is queued on the UI thread, because this method runs on the watcher
			// or worker thread.
			System.Windows.Application.Current.Dispatcher.InvokeAsync(new Action(() =>
			{
				crystal.UpdateInfo();
			}), System.Windows.Threading.DispatcherPriority.Background);

			SimulationEnergyEvent.Publish(SessionData.totalEnergy);
			
			ReplotStructure ();

			StructureInfoEvent.Publish(Structure);
		}

		public void CalculateEnergy()
		{
			SessionPtr = CreateSimulationDataWithFixedAtomsOrSites(null, true);
			if (SessionPtr == IntPtr.Zero)
				return;

			UnmarshalSessionData();

			if (Structure.IsMolecule){
				CMModelingCalculationWrapper.MoleculeEnergySetupAndCalculation(SessionPtr);
			}
			else{
				CMModelingCalculationWrapper.CrystalEnergySetupAndCalculation(SessionPtr);
				CMModelingCalculationWrapper.PrintCrystalEnergySetup(SessionPtr);
			}

			UnmarshalSessionData();
			CheckForNewMessage();
		}
		
		// Measured in THz
		Tuple<double[][], IntPtr> FrequenciesForKPoints (int numX, int numY, int numZ, ref int modeCount)
		{
			var kPointsArray = default(double[][]);
			var primitiveSessionData = new CMModelingCalculationWrapper.SimulationDataRec ();

			if (numX < 1) numX = 1;
			if (numY < 1) numY = 1;
			if (numZ < 1) numZ = 1;
			int[] gridDims = new int[3] { numX, numY, numZ };
			int numPoints = gridDims[0] * gridDims[1] * gridDims[2];
			
			// after the calculation, globStructure will need to be reassigned, as it points to the reindexed structure
			SessionPtr = CreateSimulationDataWithFixedAtomsOrSites(null, true);
			if (SessionPtr == IntPtr.Zero)
				return null;
			var primitiveSessionPtr = IntPtr.Zero;
			
			// Marshal data from the unmanaged memory block to the managed object.
			UnmarshalSessionData ();

		// Create primitive session data from the conventional data; 
		// even if the unit cell is primitive, need to go through the motions because we need to 
		// eliminate the loaction ambiguity for the atoms and the symmetry operations by replacing 
		// the conventional unit cell with the original one.
			var cell = SessionData.GetUnitCell();
			if (cell.ltyp != 'P') {
				primitiveSessionPtr = CMModelingCalculationWrapper.CreatePrimitiveSessionDataFromConvCell (SessionPtr);
				primitiveSessionData = UnmarshalSessionData (primitiveSessionPtr);

				// If molecular crystal, we need to assign the atom keys... this function uses the structure associated with the session data
				if (SessionData.numMolecules > 0) { 
					CMModelingCalculationWrapper.AssignAtomKeysForMolecularCrystal(SessionPtr);
					// assign the keys,...the atom order messed up due to changes in primitive-rhombohedral
					var a0Index = 0;
					var atomOption = 0;
					for (a0Index = 0; a0Index < SessionData.numAtoms; a0Index++) {
						var a0Rec = SessionData.GetAtom(a0Index);
						atomOption = a0Rec.atomOption;
						var primRec = primitiveSessionData.GetAtom(atomOption);
						primRec.chargeKey = a0Rec.chargeKey;
						primRec.primaryKey = a0Rec.primaryKey;
						primRec.secondaryKey = a0Rec.secondaryKey;
						primRec.dihedralkey = a0Rec.dihedralkey;
						primRec.nonbondedKey = a0Rec.nonbondedKey;
						primitiveSessionData.SetAtom(primRec,atomOption);
					}
			
					CMModelingCalculationWrapper.ExternalControlSetup(primitiveSessionPtr);
					int dmxRepeat = 3; //maximum size of the repeating unit
					CMModelingCalculationWrapper.FindPairsForSiteInCrystal(primitiveSessionPtr, dmxRepeat);
					CMModelingCalculationWrapper.MolecularCrystalPotentialSetup(primitiveSessionPtr, dmxRepeat);
					CMModelingCalculationWrapper.CrystalEnergy(primitiveSessionPtr); // avoid doing the fitting when we don't need to.
				}
				else{
					CMModelingCalculationWrapper.CrystalEnergySetupAndCalculation(primitiveSessionPtr);
				}
			}
			else {
				// For primitive cells the conventional session itself is used, so it must not be
				// disposed below; only the non-P branch frees primitiveSessionPtr.
				primitiveSessionPtr = SessionPtr;
				CMModelingCalculationWrapper.CrystalEnergySetupAndCalculation(primitiveSessionPtr);
				primitiveSessionData = UnmarshalSessionData (primitiveSessionPtr);
				if (primitiveSessionData.numGeps > 1) {
					// it's possible that the primitive unit cell has been updated to reflect the complete set of atoms.
					CMModelingCalculationWrapper.UpdatePotentialRecordsForFullCell(primitiveSessionPtr);
				}
			}
			
			// create a matrix to pass to the function
			IntPtr kPointsPtr = CMModelingCalculationWrapper.CreateArbitraryMatrix (numPoints, 3);
			// Marshal the elements of kPointsPtr from unmanaged memory into a matrix in managed memory
			kPointsArray = new double[numPoints][];
			CMModelingCalculationWrapper.PointerToMatrix (kPointsPtr, kPointsArray, numPoints, 3);
			// transcribe the grid to this matrix
			long k = 0;
			for (long i = 0; i < gridDims[0]; i++) {
				for (long j = 0; j < gridDims[1]; j++) {
					for (long l = 0; l < gridDims[2]; l++) {
						// make sure that the first calculation doesn't lie at the gamma point where the lower power law repulsion term becomes ill defined
						kPointsArray[k][0] = i * 0.499 / gridDims[0] + 0.001;
						kPointsArray[k][1] = j * 0.499 / gridDims[1] + 0.001;
						kPointsArray[k][2] = l * 0.499 / gridDims[2] + 0.001;
						k++;
					}
				}
			}
			
			// determine the size of the atom motion array
			var movingAtoms = new int[primitiveSessionData.numAtoms];
		    CMModelingCalculationWrapper.CreateListOfAtomPositionsInHessianMatrix(primitiveSessionPtr, movingAtoms);
			
			// create a matrix to pass to the function
			int numAxes = 3;
			// Three modes per atom in the cell. Example: 4 atoms gives 12 frequency columns per
			// k-point.
			int modesMax = numAxes * primitiveSessionData.numAtomsInCell;
			IntPtr frequenciesPtr = CMModelingCalculationWrapper.CreateArbitraryMatrix (numPoints, modesMax);
			// Marshal the elements of kPointsPtr from unmanaged memory into a matrix in managed memory
			var frequencies = new double[numPoints][];
			CMModelingCalculationWrapper.PointerToMatrix (frequenciesPtr, frequencies, numPoints, modesMax);
			int numCoord = 3;
			// Each iteration writes only its own row of frequencies and allocates its own
			// eigenvector matrices. The primitive session is shared, read by every iteration.
			Parallel.For(0, numPoints, iPoint => {
				var wavevector = new double[numCoord];
				wavevector[0] = kPointsArray[iPoint][0];
				wavevector[1] = kPointsArray[iPoint][1];
				wavevector[2] = kPointsArray[iPoint][2];
				var matrixSize = primitiveSessionData.numAtomsInCell * numCoord;
				IntPtr pEigenvectorsReal = CMModelingCalculationWrapper.CreateSquareMatrix (matrixSize);
				IntPtr pEigenvectorsImaginary = CMModelingCalculationWrapper.CreateSquareMatrix (matrixSize);
				CMModelingCalculationWrapper.CalculatePhonons (primitiveSessionPtr, movingAtoms, wavevector,
				                                               frequencies[iPoint], pEigenvectorsReal, pEigenvectorsImaginary);
				// Frequencies are sorted largest first, so the negative entries used as repeat
				// markers end up at the tail. The histogram loop relies on this and stops at the
				// first negative value.
				frequencies[iPoint] = frequencies[iPoint].OrderByDescending(f => f).ToArray();
				CMModelingCalculationWrapper.DestroySquareMatrix (pEigenvectorsReal, matrixSize);
				CMModelingCalculationWrapper.DestroySquareMatrix (pEigenvectorsImaginary, matrixSize);
			});

			// dispose off the matrix
			CMModelingCalculationWrapper.DestroyArbitraryMatrix (kPointsPtr, numPoints, 3);

			// Since there is no method yet to reindex the eigenvectors back to the original unit cell, delete the primitive data.
			// Otherwise, if we warantee that the conventional and primitive cells are identical, whenever they are identical, we can speed up the calculation.
			if (cell.ltyp != 'P')
			{   // delete temporary session data
				CMModelingCalculationWrapper.DisposeSimulationData (primitiveSessionPtr);
				primitiveSessionPtr = IntPtr.Zero;
			}
			
			modeCount = modesMax;
			// The caller owns frequenciesPtr and must destroy it with numPoints rows and modeCount
			// columns.
			return new Tuple<double[][], IntPtr> (frequencies, frequenciesPtr);
		}
		
		public List<Point> DensityOfStatesHistogramWithChannelCount (int numChannels)
		{
			// Total number calculations = numDivisions^3
			int numGridX = 20;
			int numGridY = 20;
			int numGridZ = 20;

			// 30x30x30 = 27000
			// 40x40x40 = 64000
			// 50x50x50 = 125000
			
			var numActualModes = 0;
			var numPoints = numGridX * numGridY * numGridZ;
			var modeCount = 0;
			
			// this might be ok if the structure changed but the old structure wasn't deleted

			Tuple<double[][], IntPtr> result = FrequenciesForKPoints (numGridX, numGridY, numGridZ, ref modeCount);
			if (result == null)
				return null;
			var frequencies = result.Item1;
			
			// Calculate range of frequencies
			double maxFrequency = 0.0;
			for (long iPoint = 0; iPoint < numPoints; iPoint++) {
				for (long iMode = 0; iMode < modeCount; iMode++) {
					if (maxFrequency < frequencies [iPoint] [iMode]) {
						maxFrequency = frequencies [iPoint] [iMode];
					}
				}
			}
			
			var densityChannels = new double[numChannels];
			// With numChannels of 1 this divides by zero. With a maximum frequency of zero the gap
			// is zero and the division on the channel index is undefined.
			var frequencyGap = maxFrequency / (numChannels - 1.0);
			
			// Calculate the number of states in each density channel
			numActualModes = 0;
			for (long point = 0; point < numPoints; point++) {
				for (long mode = 0; mode < modeCount; mode++) {
					// account for ignored acoustic modes at the Gamma point
					if (frequencies [point] [mode] < 0) {
						// repeated modes at each point are labelled as a negative frequency
						break;
					}
					numActualModes++;
					// The channel index is floor(frequency / gap). The largest frequency maps to
					// channel numChannels-1, which is why the gap divides by numChannels-1.0.
					// Example: 101 channels with a maximum of 10 THz gives a 0.1 THz gap, and 10
					// THz lands in channel 100.
					var channelNumber = (long)(frequencies [point] [mode] / frequencyGap);
					densityChannels [channelNumber]++;
				}
			}

			// Generate a histogram
			var theHistogram = new List<Point>();
			double frequency = 0.0;
			for (long channel = 0; channel < numChannels; channel++) {
				var waveNumber = VMVibrationExplorer.ConvertFrequencyInWavenumbers (frequency, CMFrequencyUnits.kFrequencyUnitsTerahertz);
				var density = densityChannels[channel] / numActualModes; //calculate the number of states per type of atom, per mode and point... for the entire frequency range
				theHistogram.Add(new Point(waveNumber, density));
				frequency += frequencyGap;
			}

			// Dispose frequencies matrix
			CMModelingCalculationWrapper.DestroyArbitraryMatrix (result.Item2, numPoints, modeCount);
			
			return theHistogram;
		}

		public void CalculatePhysicalProperties()
		{
			SessionPtr = CreateSimulationDataWithFixedAtomsOrSites(null, true);
			if (SessionPtr == IntPtr.Zero)
				return;

			CMModelingCalculationWrapper.CrystalEnergySetupAndCalculation(SessionPtr);

			// Marshal data from the unmanaged memory block to the managed object.
			UnmarshalSessionData ();
			if (SessionData.numGeps > 1) {
				// it's possible that the primitive unit cell has been updated to reflect the complete set of atoms.
				// need to do this before we do the next calculation
				CMModelingCalculationWrapper.UpdatePotentialRecordsForFullCell(SessionPtr);
			}
			
			// calculate elastic constants
			var cijPtr = CMModelingCalculationWrapper.CreateSquareMatrix (6); // create a 6x6 matrix
			var cij = new double[6][];
			CMModelingCalculationWrapper.PointerToMatrix (cijPtr, cij, 6); // and marshal the elements to cij
			CMModelingCalculationWrapper.CalculateElasticConstants (SessionPtr, cijPtr);

			WindowLogger.Instance.InfoFormat ("\nElastic Constants Tensor, Cij:\n");

			for (long i = 0; i < 6; i++) {
				var text = string.Empty;
				for (long j = 0; j < 6; j++) {
					text += string.Format ("{0,12:F6} ", cij [i] [j]);
				}
				text += Environment.NewLine;
				WindowLogger.Instance.Info (text);
			}

			// calculate modulii, acoustic velocities, and Young modulii
			var kGKbarV = new double[2];
			var gGKbarS = new double[2];
			var eGs = new double[3];
			var nuMatPtr = CMModelingCalculationWrapper.CreateSquareMatrix (3); // create a 3x3 matrix
			var nuMat = new double[3][];
			var acousticalvelocities = new double[2];
			var acousticalvelociesgp = new double[3];
			CMModelingCalculationWrapper.PointerToMatrix (nuMatPtr, nuMat, 3); // and marshal the elements to nuMat
			CMModelingCalculationWrapper.CalculatePropertiesFromElasticConstants (SessionPtr, cijPtr, kGKbarV, gGKbarS, eGs, nuMatPtr, acousticalvelocities, acousticalvelociesgp);

			WindowLogger.Instance.InfoFormat ("\nElastic Modulii\n");
			WindowLogger.Instance.InfoFormat("    Bulk Modulus:  {0,10:F6} GPa (Reuss) / {1,10:F6} GPa (Voigt)", kGKbarV[1], kGKbarV[0]);
			WindowLogger.Instance.InfoFormat("    Shear Modulus: {0,10:F6} GPa (Reuss) / {1,10:F6} GPa (Voigt)", gGKbarS[1], gGKbarS[0]);
			
			WindowLogger.Instance.InfoFormat ("\nAcoustic velocities:\n");
			WindowLogger.Instance.InfoFormat("    Transverse (s):   {0,10:F6} km s⁻¹ (Reuss) / {1,10:F6} km s⁻¹ (Voigt)", acousticalvelocities[1], acousticalvelocities[0]);
			WindowLogger.Instance.InfoFormat("    Longitudinal (p): {0,10:F6} km s⁻¹ (Reuss) / {1,10:F6} km s⁻¹ (Voigt)", acousticalvelociesgp[1], acousticalvelociesgp[0]);
			
			WindowLogger.Instance.InfoFormat ("\nYoung's Modulii\n");
			WindowLogger.Instance.InfoFormat("    x: {0,12:F6}   y: {1,12:F6}   z: {2,12:F6} GPa", eGs[0], eGs[1], eGs[2]);

			WindowLogger.Instance.InfoFormat ("\\nPoisson's Ratio:\\n");
			for(long i=0;i <3; i++)
				WindowLogger.Instance.InfoFormat("{0,12:F6} {1,12:F6} {2,12:F6}",nuMat[i][0],nuMat[i][1],nuMat[i][2]);

			// dispose of arrays
			CMModelingCalculationWrapper.DestroySquareMatrix (cijPtr, 6);
			CMModelingCalculationWrapper.DestroySquareMatrix (nuMatPtr, 3);

			// calculate Dielectric Constants
			var epSusPtr = CMModelingCalculationWrapper.CreateSquareMatrix (3); // create a 3x3 matrix
			var epsSuscReal = new double[3][];
			CMModelingCalculationWrapper.PointerToMatrix (epSusPtr, epsSuscReal, 3); // and marshal the elements to epsSuscReal
			CMModelingCalculationWrapper.CalculateDielectricConstants (SessionPtr, epSusPtr);
			WindowLogger.Instance.InfoFormat ("\nDielectric Constants Tensor:\n");
			WindowLogger.Instance.InfoFormat("{0,12:F6} {1,12:F6} {2,12:F6}", epsSuscReal[0][0], epsSuscReal[0][1], epsSuscReal[0][2]);
			WindowLogger.Instance.InfoFormat("{0,12:F6} {1,12:F6} {2,12:F6}", epsSuscReal[1][0], epsSuscReal[1][1], epsSuscReal[1][2]);
			WindowLogger.Instance.InfoFormat("{0,12:F6} {1,12:F6} {2,12:F6}", epsSuscReal[2][0], epsSuscReal[2][1], epsSuscReal[2][2]);

			// Calculate index of refraction
			var indexOfRefraction = new double[3];
			// The refractive index along each axis is the square root of the diagonal dielectric
			// element. A negative element gives NaN.
			indexOfRefraction[0] = Math.Sqrt(epsSuscReal[0][0]);
			indexOfRefraction[1] = Math.Sqrt(epsSuscReal[1][1]);
			indexOfRefraction[2] = Math.Sqrt(epsSuscReal[2][2]);
			WindowLogger.Instance.InfoFormat ("\nRefractive Indices:\n");
			WindowLogger.Instance.InfoFormat ("    α: {0,10:F6}; β: {1,10:F6}; γ: {2,10:F6}", indexOfRefraction[0], indexOfRefraction[1], indexOfRefraction[2]);
			
			// dispose of arrays
			CMModelingCalculationWrapper.DestroySquareMatrix (epSusPtr, 3);
		}

		// must only be called on crystal structures
		public void CalculateThermodynamicPropertiesForTemperature(double temperature)
		{
			if (Structure.IsMolecule)
				return;

			// calculate thermodynamic properties for the system via a phonon density of states calculation;
			// Total number calculations = numDivisions^3
			int numGridX = 4;
			int numGridY = 4;
			int numGridZ = 4;

			var numPoints = numGridX * numGridY * numGridZ;
			var modeCount = 0;

			// this might be ok if the structure changed but the old structure wasn't deleted

			Tuple<double[][], IntPtr> result = FrequenciesForKPoints(numGridX, numGridY, numGridZ, ref modeCount);
			if (result == null)
				return;
			var frequencies = result.Item1;

			const double kHc = 0.0001240700362517587;
			const double kBoltzmann = 8.617333633317803e-05;
			const double kHcOverBoltzmann = 1.4397729220098663;

			double freqMax = 0.0;
			double freqV = 0.0;
			double freqU = 0.0;
			double Cvib = 0.0;

			// Sum the contributions of each mode
			for (long iPoint = 0; iPoint < numPoints; iPoint++)
			{
				for (long iMode = 0; iMode < modeCount; iMode++)
				{
					if (frequencies[iPoint][iMode] > 0.0)
					{
						// energy available at T = 0
						freqMax += (1.0 / numPoints) * frequencies[iPoint][iMode];
						// average energies for temperatures greater than zero
						if (temperature > 0.000001)
						{
							// average number of phonons
							var x = kHcOverBoltzmann * frequencies[iPoint][iMode] / temperature;
							var y = Math.Exp(x);
							freqV += (1.0 / numPoints) * (frequencies[iPoint][iMode] * 1 / (y - 1.0));
							freqU += (1.0 / numPoints) * (Math.Log(1.0 - Math.Exp(-x)));
							Cvib += (1.0 / numPoints) * (Math.Pow(x, 2.0) * y / Math.Pow(y - 1.0, 2.0));

						}
					}
				}
			}

			// dispose of frequency array if possible
			CMModelingCalculationWrapper.DestroyArbitraryMatrix (result.Item2, numPoints, modeCount);

			// Add remaining contributions to vibrational energy due to 3N number of phonon modes
			freqV += freqMax * 0.5;

			// Calculate zero point energy
			freqMax = freqMax * kHc * 0.5;

			// Calculate Vibrational energy
			freqV = freqV * kHc;

			// Calculate Helmholtz free energy  
			freqU = freqU * kBoltzmann * temperature;

			//Add Zero point energy to F.  The P*V term is ignored. This restricts the applicability of Fvib
			// to systems with relatively incompressible solids that have negligible contributions from phonon vacancy
			// formation. By including defects, the calculation becomes more complicated because one has to account
			// for changes in the dissortive interaction energy, P*V, and configurational entropy.
			freqU = freqU + freqMax;

			// At a temperature of zero this divides by zero, because only the phonon sums are
			// guarded by the 1e-6 threshold.
			double calEntropy = (freqV - freqU) / temperature;
			Cvib *= kBoltzmann; // Specific heat at constant volume (dU/dT @ constant V) --- does not include the T*ddT(Pressure)/dVm term.

			freqMax *= CMMath.kElectronVoltsToJoules;
			freqV *= CMMath.kElectronVoltsToJoules;
			freqU *= CMMath.kElectronVoltsToJoules;
			calEntropy *= CMMath.kElectronVoltsToJoules;
			Cvib *= CMMath.kElectronVoltsToJoules;

			// conversions
			var crystal = (CMCrystal)Structure;
			// Density times cell volume in cubic ångströms, scaled by 1e-30, gives the cell mass.
			// It is then divided by the lattice point count to get the mass per lattice point.
			double vn = crystal.Density * crystal.Volume * 1e-30;
			double mol = vn / (1.0 * crystal.NumLatticePoints()); // divide by molecules per unit cell
			double invMol = 1.0 / mol;
			WindowLogger.Instance.InfoFormat ("\nThermodynamic properties at {0:F0} K:-\n", temperature);

			WindowLogger.Instance.InfoFormat ("Zero-point energy:      {0,10:E5} J kg⁻¹", freqMax * invMol);
			WindowLogger.Instance.InfoFormat ("Vibrational energy:     {0,10:E5} J kg⁻¹", freqV * invMol);
			WindowLogger.Instance.InfoFormat ("Helmholtz free energy:  {0,10:E5} J kg⁻¹", freqU * invMol);
			WindowLogger.Instance.InfoFormat ("Entropy:                {0,10:E5} J kg⁻¹ K⁻¹", calEntropy * invMol);
			WindowLogger.Instance.InfoFormat ("Specific heat capacity: {0,10:E5} J kg⁻¹ K⁻¹ (at constant volume)", Cvib * invMol);
		}

		public List<CMVibration> CalculateVibrations()
		{
			SessionPtr = CreateSimulationDataWithFixedAtomsOrSites(null, true);
			if (SessionPtr == IntPtr.Zero)
				return null;
			
			// Marshal data from the unmanaged memory block to the managed object.
			UnmarshalSessionData ();
			if (!SessionData.isMolecule)
				return null;
			
			IntPtr vibFreqs = CMModelingCalculationWrapper.CalculateVibrations (SessionPtr);
			
			// Marshal data from the unmanaged memory block to the managed object.
			UnmarshalSessionData ();

			var atomRecSize = Marshal.SizeOf (typeof(CMModelingCalculationWrapper.RelaxAtomRec));
			var numb = 0;
			for (int i = 0; i < SessionData.numAtoms; i++) {
				var ptr = new IntPtr ((IntPtr.Size == 8 ? SessionData.atoms.ToInt64() : SessionData.atoms.ToInt32()) + atomRecSize * i);
				var rec = (CMModelingCalculationWrapper.RelaxAtomRec)Marshal.PtrToStructure(ptr,typeof(CMModelingCalculationWrapper.RelaxAtomRec));
				if (!rec.dummy)
					numb++;
			}
			var count = 3 * numb;
			var vibrations = new List<CMVibration>();

			var recSize = Marshal.SizeOf (typeof(CMModelingCalculationWrapper.CMVibrationRec));
			var vecSize = Marshal.SizeOf (typeof(CMModelingCalculationWrapper.CMVectorRec));
			
			for (int i = 0; i < count; i++) {
				var ptr = new IntPtr((IntPtr.Size == 8 ? vibFreqs.ToInt64() : vibFreqs.ToInt32()) + recSize * i);
				CMModelingCalculationWrapper.CMVibrationRec rec = (CMModelingCalculationWrapper.CMVibrationRec)Marshal.PtrToStructure(ptr, typeof(CMModelingCalculationWrapper.CMVibrationRec));
				
				var eigenvectors = new List<CMComplexVector> (numb);
				
				for (int j = 0; j < numb; j++) {
					var erPtr = new IntPtr((IntPtr.Size == 8 ? rec.realEigenvectors.ToInt64() : rec.realEigenvectors.ToInt32()) + vecSize * j);
					var eiPtr = new IntPtr((IntPtr.Size == 8 ? rec.imagEigenvectors.ToInt64() : rec.imagEigenvectors.ToInt32()) + vecSize * j);										
					CMModelingCalculationWrapper.CMVectorRec eReRec, eImRec;

					eReRec = Marshal.PtrToStructure<CMModelingCalculationWrapper.CMVectorRec>(erPtr);
					eImRec = Marshal.PtrToStructure<CMModelingCalculationWrapper.CMVectorRec>(eiPtr);

					var eVec = new CMComplexVector(eReRec.ToVector(), eImRec.ToVector());
					
					eigenvectors.Add(eVec);
				}

				vibrations.Add(new CMVibration(rec.frequency, rec.infraredIntensity, eigenvectors));
			}

			CheckForNewMessage();
			
			CMModelingCalculationWrapper.DisposeVibrationalFrequencies(vibFreqs, count);
			
			return vibrations;
		}
		
		public List<List<CMCrystalVibration>> CalculateDispersionCurves(
			CMVector startVec,
			CMVector endVec,
			ref List<CMVector> atomPositions,
			CMIProgressManager progressManager = null
			)
		{
			// Create relaxation info to send to core code
			SessionPtr = CreateSimulationDataWithFixedAtomsOrSites(null, true); // not sure it matters whether the unit cell is fixed
			if (SessionPtr == IntPtr.Zero)
				return null;
			
			// Marshal data from the unmanaged memory block to the managed object.
			UnmarshalSessionData ();
			
			if (SessionData.isMolecule)
				return null;
			
			// Return atom relative positions in fractional coords
			var atomPositionsList = new List<CMVector>();

			for (int i = 0; i < SessionData.numAtomsInCell; i++)
			{
				var atomRec = SessionData.GetAtom(i);
				atomPositionsList.Add(new CMVector(atomRec.x[0], atomRec.x[1], atomRec.x[2]));
			}

			atomPositions = atomPositionsList;

			// Note: this calculation does not require explicit conversion to primitive cells, as the dispersion curves
			// are associated with the conventional unit cell coordinates and the eigenvectors at the Brillouin zone
			// boundaries are converted to this basis... the energy calculations are mapped by the Hessian function.

				
			IntPtr dispersionCurvesResult = CalculateDispersionCurves (
				startVec, endVec, SessionPtr, numPointsPerCurve: 50, progressManager: progressManager);
				
			if (dispersionCurvesResult == IntPtr.Zero)
				return null;
			
			CMModelingCalculationWrapper.CMDispersionCurveRec curvesRec = (CMModelingCalculationWrapper.CMDispersionCurveRec)Marshal.PtrToStructure(
				new IntPtr(dispersionCurvesResult.ToInt64()),
				typeof(CMModelingCalculationWrapper.CMDispersionCurveRec));
			
			var atomsCount = SessionData.numAtomsInCell;
			var curvesCount = curvesRec.numModes;
			
			var reciprocalVibrations = new List<List<CMCrystalVibration>>();
			
			var curveRecSize = Marshal.SizeOf(typeof(CMModelingCalculationWrapper.CMDispersionCurveRec));
			var vectorRecSize = Marshal.SizeOf(typeof(CMModelingCalculationWrapper.CMVectorRec));
			var pointRecSize = Marshal.SizeOf(typeof(CMModelingCalculationWrapper.CMDispersionPointRec));
			
			// Dispersion curve (mode)
			for (int curveIndex = 0; curveIndex < curvesCount; curveIndex++)
			{
				var curvePtr = new IntPtr(dispersionCurvesResult.ToInt64() + curveRecSize * curveIndex);
				CMModelingCalculationWrapper.CMDispersionCurveRec curveRec =
					(CMModelingCalculationWrapper.CMDispersionCurveRec)Marshal.PtrToStructure(curvePtr, typeof(CMModelingCalculationWrapper.CMDispersionCurveRec));
				
				var vibrationList = new List<CMCrystalVibration>();
				var curvePointsPtr = curveRec.points;
				// Curve point
				for (int pointIndex = 0; pointIndex < curveRec.numPoints; pointIndex++)
				{
					var vibration = new CMCrystalVibration();
					
					var pointPtr = new IntPtr(curvePointsPtr.ToInt64() + pointRecSize * pointIndex);
					
					CMModelingCalculationWrapper.CMDispersionPointRec pRec =
						(CMModelingCalculationWrapper.CMDispersionPointRec)Marshal.PtrToStructure(pointPtr,
							typeof(CMModelingCalculationWrapper.CMDispersionPointRec));
					
					vibration.Frequency = pRec.frequency;
					vibration.WaveVector = pRec.waveVector.ToVector();
					double[] initialPhases = null;
                    CMModelingCalculationWrapper.PointerToArray(pRec.initialPhases, ref initialPhases, atomsCount);
                    vibration.InitialPhases = initialPhases.ToList();
					vibration.InfraredIntensity = 0;
					
					var eigenvectors = new List<CMComplexVector>();
					
					// Eigenvector
					for (int eigenvectorIndex = 0; eigenvectorIndex < atomsCount; eigenvectorIndex++)
					{
						var erPPtr = new IntPtr(pRec.realEigenvectors.ToInt64() + vectorRecSize * eigenvectorIndex);
						var eiPPtr = new IntPtr(pRec.imagEigenvectors.ToInt64() + vectorRecSize * eigenvectorIndex);
						
						CMModelingCalculationWrapper.CMVectorRec eReRec, eImRec;
						
						eReRec = Marshal.PtrToStructure<CMModelingCalculationWrapper.CMVectorRec>(erPPtr);
						eImRec = Marshal.PtrToStructure<CMModelingCalculationWrapper.CMVectorRec>(eiPPtr);
						
						var eVec = new CMComplexVector(eReRec.ToVector(), eImRec.ToVector());
						
						eigenvectors.Add(eVec);
					}
					
					vibration.Eigenvectors = eigenvectors;
					
					vibrationList.Add(vibration);
				}
				
				reciprocalVibrations.Add(vibrationList);
			}
			
			// The 50 here must match the numPointsPerCurve passed to CalculateDispersionCurves
			// above.
			CMModelingCalculationWrapper.DisposeDispersionCurves(dispersionCurvesResult, curvesCount, 50);
			
			return reciprocalVibrations;
		}

		private IntPtr CalculateDispersionCurves(CMVector startPoint, CMVector endPoint, IntPtr sessionDataPtr, 
			int numPointsPerCurve, CMIProgressManager progressManager = null)
		{
			// Marshal data from the unmanaged memory block to the managed object.
			UnmarshalSessionData ();
			var sessionData = SessionData;

			// sessionData, by default has already been set (based on the destroy logic above) to the full session data.
			// To avoid overwriting full session data that might be used for vibrational modes and IR intensities, we will be creating a separate copy
			var sessionDataPrimvPtr = sessionDataPtr;

			// Create primitive session data from the conventional data; even if the unit cell is primitive, need to create the data
			// because we need to eliminate the loaction ambiguity for the atoms and the symmetry operations
			// by replacing the conventional unit cell with the original one.... keep it simple and generally similar
			// for crystals, molecular crystals, and inter-connected crystals.
			var convCell = sessionData.GetUnitCell();
            var convCellCellVectors = convCell.cellVectors;
			var primCellVectors = convCellCellVectors;


            var sessionDataPrimv = new CMModelingCalculationWrapper.SimulationDataRec ();
			if (convCell.ltyp != 'P')
			{
				sessionDataPrimvPtr = CMModelingCalculationWrapper.CreatePrimitiveSessionDataFromConvCell (sessionDataPtr);
				sessionDataPrimv = UnmarshalSessionData (sessionDataPrimvPtr);
				// take the cell vectors directly from the primitive conversion
				var cell = sessionDataPrimv.GetUnitCell();
                primCellVectors = cell.cellVectors;
                var primRec = new CMModelingCalculationWrapper.CMMatrixRec();
                CMModelingCalculationWrapper.GetCellVectors(cell.a, cell.b, cell.c, cell.alpha, cell.beta, cell.gamma, ref primRec);
                cell.cellVectors = primRec;
				sessionDataPrimv.SetUnitCell(cell);
				for(int i = 0; i < sessionDataPrimv.numAtoms; i++)
				{
					var thisRec = sessionDataPrimv.GetAtom(i);
	                // Fractional-to-orthogonal conversion uses the rows of the cell-vector matrix:
	                // xo = x·M. The record is stored back with SetAtom.
	                thisRec.xo[0] = primRec.m11 * thisRec.x[0] + primRec.m21 * thisRec.x[1] + primRec.m31 * thisRec.x[2];
                    thisRec.xo[1] = primRec.m12 * thisRec.x[0] + primRec.m22 * thisRec.x[1] + primRec.m32 * thisRec.x[2];
                    thisRec.xo[2] = primRec.m13 * thisRec.x[0] + primRec.m23 * thisRec.x[1] + primRec.m33 * thisRec.x[2];
					sessionDataPrimv.SetAtom(thisRec,i);
				}

				if(sessionData.numMolecules > 0)
				{
					// we need to configure the potentials (for inter and intra-molecular interactions), with the primitive data, but keep the conventional unit cell as is.
					CMModelingCalculationWrapper.AssignAtomKeysForMolecularCrystal(sessionDataPtr);
					// assign the keys,...the atom order messed up because of changes in primitive-rhombohedral
					var thisRec2 = new CMModelingCalculationWrapper.RelaxAtomRec();
					var thisRec3 = new CMModelingCalculationWrapper.RelaxAtomRec();
					var atomOption = 0;
					// atomOption maps each conventional atom to its primitive counterpart, so
					// force-field keys computed on the conventional cell are copied across,
					// overwriting any earlier conventional atom that mapped to the same one.
					for(int i = 0; i < sessionData.numAtoms; i++)
					{
						thisRec2 = sessionData.GetAtom(i);
						atomOption = thisRec2.atomOption;
						thisRec3 = sessionDataPrimv.GetAtom(atomOption);
						thisRec3.chargeKey = thisRec2.chargeKey;
						thisRec3.primaryKey = thisRec2.primaryKey;
						thisRec3.secondaryKey = thisRec2.secondaryKey;
						thisRec3.dihedralkey = thisRec2.dihedralkey;
						thisRec3.nonbondedKey = thisRec2.nonbondedKey;
						sessionDataPrimv.SetAtom(thisRec3,atomOption);
					}
			
					CMModelingCalculationWrapper.ExternalControlSetup(sessionDataPrimvPtr);
					int dmxRepeat = 3; //maximum size of the repeating unit
					CMModelingCalculationWrapper.FindPairsForSiteInCrystal (sessionDataPrimvPtr, dmxRepeat);
					CMModelingCalculationWrapper.MolecularCrystalPotentialSetup(sessionDataPrimvPtr, dmxRepeat);
					CMModelingCalculationWrapper.CrystalEnergy (sessionDataPrimvPtr); // avoid doing the fitting when we don't need to.
				}else
				{
					CMModelingCalculationWrapper.CrystalEnergySetupAndCalculation(sessionDataPrimvPtr);
				}
			}
			else{
				CMModelingCalculationWrapper.CrystalEnergySetupAndCalculation(sessionDataPrimvPtr);
			}
			
			// get the total energy to update the user... not sure how else to get at it.
			sessionDataPrimv = UnmarshalSessionData(sessionDataPrimvPtr);
			sessionData.totalEnergy = sessionDataPrimv.totalEnergy;

			// we need to update the jgepbz records for the primitive full cell if it has been fixed
			// NOTE: this should be called before any matrix math or dispersion calculation
			var primCell = sessionDataPrimv.GetUnitCell();
            if (primCell.ltyp == 'P' && sessionDataPrimv.numGeps > 1) {
				// it's possible that the primitive unit cell has been updated to reflect the complete set of atoms.
				// need to do this before we do the next calculation
				CMModelingCalculationWrapper.UpdatePotentialRecordsForFullCell(sessionDataPrimvPtr);
			}
			
			// determine the size of the atom motion array
			long numAtomsInCellP = sessionDataPrimv.numAtomsInCell;
			var movingAtoms = new int[sessionDataPrimv.numAtoms];
			CMModelingCalculationWrapper.CreateListOfAtomPositionsInHessianMatrix(sessionDataPrimvPtr, movingAtoms);
			
			// allocate space for the vibrational energies AND eigenvectors within a mesh.. easy to destroy based on the data unstructure available.
			int numAxes = 3;
			var numDispersionCurves = numAxes * sessionDataPrimv.numAtomsInCell;
			var dispersionCurvesP = CMModelingCalculationWrapper.CreateDispersionCurves (sessionDataPrimvPtr, numDispersionCurves, numPointsPerCurve);
			if (dispersionCurvesP == IntPtr.Zero) // all resources freed and the message has already been delivered.
				return IntPtr.Zero;

			// find the displacement vector in units of the given lattice
			var transMat = CMModelingCalculationWrapper.ConventionalToPrimitiveTransMatrix (convCell.ltyp);
			CMMatrix transMatCM = transMat.ToMatrix();

			var	startPointFrac = CMMatrixMath.MultiplyVector(transMatCM, startPoint);
			var endPointFrac = CMMatrixMath.MultiplyVector(transMatCM, endPoint);
			var	deltaPointPreFactor = CMVectorMath.SubtractVector(endPointFrac, startPointFrac);
			// There are numPointsPerCurve-1 intervals so that the last point lands exactly on
			// endPoint before the nudge is applied.
			var deltaPoint = CMVectorMath.CopyWithScale(deltaPointPreFactor, 1.0/(numPointsPerCurve-1));

			// Moves the start by one tenth of a step. Example: with 50 points per curve, the
			// offset is 0.1/49 of the full path.
			var	nudge = CMVectorMath.CopyWithScale(deltaPoint, 0.1); // to avoid the minus modes in a twin pair
			var nudgedStartingPoint = CMVectorMath.Add(startPointFrac, nudge);

			// A start point of exactly zero never leaves this loop, because multiplying zero by
			// ten keeps it at zero. Any nonzero point is scaled up by factors of ten until some
			// component reaches 0.0001.
			while (Math.Abs(nudgedStartingPoint.X1) < 0.0001 && Math.Abs(nudgedStartingPoint.X2) < 0.0001 && Math.Abs(nudgedStartingPoint.X3) < 0.0001)
			{
				nudgedStartingPoint.X1 *= 10.0;
				nudgedStartingPoint.X2 *= 10.0;
				nudgedStartingPoint.X3 *= 10.0;
			}
			// This region calculates eigenvalues continually along a specified path adding them to the output list, can be used for infrared spectra later if necessary
			int numPointsCalculated = 0;
			int totalPoints = numPointsPerCurve;
			Parallel.For(0, numPointsPerCurve, (iPoint, loopState) => {
				Interlocked.Increment(ref numPointsCalculated);
				// Progress comes from a shared counter rather than iPoint, because parallel
				// iterations finish out of order. Example: 25 of 50 finished reports 50.
				var progress = (int)(1.0*numPointsCalculated/numPointsPerCurve*100.0);
				// Update progress indicator and check for user cancel
				if (progressManager != null) 
				{
					progressManager.SetProgress(progress);
				}
				if (progressManager != null && progressManager.IsCancel()) 
				{
					// Cancel and break
					progressManager.Cancel();
					// Stop only stops new iterations from starting. Iterations already running
					// still write their results into dispersionCurvesP.
					loopState.Stop();
				}
				else
				{
					var wavevector = new double[3];
					wavevector[0] = nudgedStartingPoint.X + iPoint * deltaPoint.X;
					wavevector[1] = nudgedStartingPoint.Y + iPoint * deltaPoint.Y;
					wavevector[2] = nudgedStartingPoint.Z + iPoint * deltaPoint.Z;
					var frequencies = new double[numDispersionCurves]; // SQUARE array here
					var numX = sessionDataPrimv.numAtomsInCell * numAxes;
					IntPtr pEigenvectorsReal = CMModelingCalculationWrapper.CreateSquareMatrix (numX);
					IntPtr pEigenvectorsImaginary = CMModelingCalculationWrapper.CreateSquareMatrix (numX);

					CMModelingCalculationWrapper.CalculatePhonons (sessionDataPrimvPtr, movingAtoms, wavevector, frequencies, pEigenvectorsReal, pEigenvectorsImaginary);
					CMModelingCalculationWrapper.CopyPhonons (dispersionCurvesP, numDispersionCurves, numAtomsInCellP, iPoint, wavevector, frequencies, pEigenvectorsReal, pEigenvectorsImaginary);
					CMModelingCalculationWrapper.DestroySquareMatrix (pEigenvectorsReal, sessionDataPrimv.numAtomsInCell * numAxes);
					CMModelingCalculationWrapper.DestroySquareMatrix (pEigenvectorsImaginary, sessionDataPrimv.numAtomsInCell * numAxes);
				}
			});
			// When the run was cancelled, dispersionCurvesP and any primitive session data are not
			// disposed on this path.
			if (progressManager != null && progressManager.IsCancel()) 
			{
				Logger.Instance.Info("SIMULATION ENGINE: aborting dispersion curves calculation");
				return IntPtr.Zero;
			}

			// since we are able to parallelize the code by not calling it within the vibe.f prog, do a thread safe post - sort of the codes... better to use "sequential box volume".
			CMModelingCalculationWrapper.SortDispersionCurves(dispersionCurvesP, numDispersionCurves, numPointsPerCurve);

			// we need to return the atom coordinates to their original orthogonal coordinates, to account for the modified orientation of
			// the unit cell if we started with a primit;ive cell and converted; otherwise if we left the unit cell as primitive, then there is no need to do this
			if (convCell.ltyp != 'P') {
                // convert back to orthogonal coordinates using the primitive cell
				for (var i = 0; i < sessionDataPrimv.numAtoms; i++) {
					// GetAtom returns a copy, and it is not written back with SetAtom here, so the
					// xo values computed below are discarded.
					var rec = sessionDataPrimv.GetAtom(i);
                    rec.xo[0] = primCellVectors.m11 * rec.x[0] + primCellVectors.m21 * rec.x[1] + primCellVectors.m31 * rec.x[2];
                    rec.xo[1] = primCellVectors.m12 * rec.x[0] + primCellVectors.m22 * rec.x[1] + primCellVectors.m32 * rec.x[2];
                    rec.xo[2] = primCellVectors.m13 * rec.x[0] + primCellVectors.m23 * rec.x[1] + primCellVectors.m33 * rec.x[2];
				}
				// convert the dispersion curves frequencies back to be consistent with the conventional unit cell fractional coordinates (in place)... NOTE MUST BE BEFORE SETTING THE ORTHOGONAL MATRIX TO THAT OF THE PRIMITIVE CELL
				// otherwise there is no need to make the conversion
				CMModelingCalculationWrapper.ConvertEigenvectors(dispersionCurvesP, numDispersionCurves, numPointsPerCurve, numAtomsInCellP, sessionDataPrimv.GetUnitCell().cellVectors, true);
			}
			if (convCell.ltyp == 'P')
		        // Note by using the primitive cell to convert the fractional to orthogonals we can also use the primitive unit cell to convert ortho coords to fractional
				CMModelingCalculationWrapper.ConvertEigenvectors(dispersionCurvesP, numDispersionCurves, numPointsPerCurve, numAtomsInCellP, sessionDataPrimv.GetUnitCell().cellVectors, true);
			else {
				// Convert the eigenvector phase fractions in terms of the primitive cell vectors to vectors in terms of the orthogonal conventional unit cell vectors
				CMModelingCalculationWrapper.ConvertEigenvectors(dispersionCurvesP, numDispersionCurves, numPointsPerCurve, numAtomsInCellP, primCellVectors, false);
				// allocate space for the dispersion curves points in the original session data unit cell (expect memory fragementation here, because the loop is too slow if we allocate/dealllocate within it and huge amounts of overhead for each pass
				var dispersionCurves = CMModelingCalculationWrapper.CreateDispersionCurves (sessionDataPtr, numDispersionCurves, numPointsPerCurve);
				// Convert the primitive dispersion curves to the equivalent expression for the original unit cell
				CMModelingCalculationWrapper.CopyFromPrimitive(dispersionCurvesP, dispersionCurves, sessionDataPtr, sessionDataPrimvPtr, numDispersionCurves, numPointsPerCurve, numAtomsInCellP, convCellCellVectors);
				// delete matrix representing vibrational frequencies
				CMModelingCalculationWrapper.DisposeDispersionCurves(dispersionCurvesP, numDispersionCurves, numPointsPerCurve);
				// delete temporary session data (session data internal to the simulation engine), the atom vectors residing within the session data do not need to be deallocated, they are just transiently defined in terms of the Prims.
				CMModelingCalculationWrapper.DisposeSimulationData(sessionDataPrimvPtr);
				// return the crystal
				return dispersionCurves;
			}
			return dispersionCurvesP;
		}			

		public void StopCalculateDispersionCurves()
		{
			SessionData.isComplete = true; // this should kill the thread gracefully
			MarshalSessionData();
		}
		
		public void Dispose ()
		{
			// Dispose of unmanaged memory for relaxation
			CMModelingCalculationWrapper.DisposeSimulationData (SessionPtr);
			SessionPtr = IntPtr.Zero;
			
			try {
				if (GCThisHandle.IsAllocated)
					GCThisHandle.Free ();
			} catch (Exception ex) {
				Logger.Instance.WarnFormat ("There was an error releasing the unmanaged memory in the simulation engine: {0}", ex.ToString ());
			}
		}

		private CMModelingCalculationWrapper.RelaxCellRec RelaxCellDataWithFixedCell(bool fixUnitCell)
		{
			//initialize the data structure passed to the worker thread, marshalling data back and forth for speed
			// start with the values we are gonns pass on regardless of whether we will let them vary
			var crystal = (CMCrystal)Structure;
			var cell = new CMModelingCalculationWrapper.RelaxCellRec ();
			cell.a = crystal.A;
			cell.b = crystal.B;
			cell.c = crystal.C;
			cell.alpha = crystal.Alpha;
			cell.beta = crystal.Beta;
			cell.gamma = crystal.Gamma;

            cell.constraints = new int[6];
            for (int c = 0; c < 6; c++)
            {
                cell.constraints[c] = 0;
            }

			if (!fixUnitCell) {
				var crystalSys = crystal.CrystalSystem;
				int i;
				switch (crystalSys) {
					case 8: // Cubic
						cell.crystalFamily = 1;
						// The constraint codes give the native code cell-parameter couplings.
						// Equal codes tie parameters together, and 0 keeps a parameter fixed. The
						// case numbers are CrystalSystem's, as CheckSymmetry returns them.
						cell.constraints[0] = cell.constraints[1] = cell.constraints[2] = i = 1;
						break;
					case 4: // Tetragonal
					case 5: // Trigonal
					case 7: // Hexagonal
						cell.crystalFamily = 2;
						cell.constraints[0] = cell.constraints[1] = i = 1;
						cell.constraints[2] = 3;
						break;
					case 6: // Rhombohedral
						cell.crystalFamily = 3;
						cell.constraints[0] = cell.constraints[1] = cell.constraints[2] = i = 1;
						cell.constraints[3] = cell.constraints[4] = cell.constraints[5] = i = 4;
						break;
					case 3: // Orthorhombic
						cell.crystalFamily = 4;
						cell.constraints[0] = 1;
						cell.constraints[1] = 2;
						cell.constraints[2] = 3;
						break;
					case 2: // Monoclinic
						cell.crystalFamily = 5;
						cell.constraints[0] = 1;
						cell.constraints[1] = 2;
						cell.constraints[2] = 3;
						cell.constraints[4] = 5;
						break;
					case 1: // Triclinic
						cell.crystalFamily = 6;
						cell.constraints[0] = 1;
						cell.constraints[1] = 2;
						cell.constraints[2] = 3;
						cell.constraints[3] = 4;
						cell.constraints[4] = 5;
						cell.constraints[5] = 6;
						break;
					case 0: // The unit cell is something else we haven't set-up yet!
						break;
				}
			}
			
			return cell;
		}
		
		private CMModelingCalculationWrapper.RelaxSiteRec[] SitesToRelaxWithFixedSites(List<CMSite> fixedSites)
		{
			// in some ways this makes much more sense to relax than to do it over atoms
			//initialize the data structure passed to the worker thread, marshalling data back and forth for speed
			// start with the values we are gonns pass on regardless of whether we will let them vary
			var crystal = (CMCrystal)Structure;
			var sites = new CMModelingCalculationWrapper.RelaxSiteRec[crystal.Sites.Count];
			// set constraints depending on the symmetry (required. otherwise the symmetry will break down during a relaxation)
			var constraints = crystal.SymmetryConstraints();
			// assume most of the cell (if not all of it) is free to relax as indicated by the user interface
			var siteCount = 0;
			var i = 0;
			foreach (var site in crystal.Sites) {
				var rec = sites[i];
				rec.constraints = new int[3];
				rec.constraints[0] = constraints[i].X;
				rec.constraints[1] = constraints[i].Y;
				rec.constraints[2] = constraints[i].Z;
				rec.x = new double[3];
				rec.x[0] = site.FracCoordinates[0];
				rec.x[1] = site.FracCoordinates[1];
				rec.x[2] = site.FracCoordinates[2];
				rec.isFixed = false;
				if (fixedSites != null )
				{
					foreach( var fixedSite in fixedSites)
					{
						if (fixedSite == site)
						{
							rec.isFixed = true;
							++siteCount;
							break;
						}
					}
				}
				sites[i] = rec;
				++i;
			}
			
			// superficial check to see we have free atoms to relax later on
			var retVal = siteCount < crystal.Sites.Count; // whether we should relax or not
			// not sure if this logic strand is still required
			if (!retVal) {
				return null;
			}
			
			// atoms to not relax
			if (siteCount > 0) {
				for (i = 0; i < crystal.Sites.Count; i++) {
					if (sites[i].isFixed) {
						sites[i].constraints[0] = 0;
						sites[i].constraints[1] = 0;
						sites[i].constraints[2] = 0;
					}
				}
			}
			
			return sites;
		}
		
		private CMModelingCalculationWrapper.RelaxAtomRec[] CrystalAtomsToRelax (ref int numAtomsToRelax,
			ref CMModelingCalculationWrapper.RelaxMoleculeRec[] moleculesToRelax, ref int numMoleculesToRelax)
		{
			// for crystals things work a bit differently. Since some atoms will be outside the cell, we need to temporarily wipe the bonding tables and generate enough lattice
			// points to decorate the neighbouring molecules as well, after resetting the cutoff radius to a generous value... then regenerate the lattice in full for future use.
			var crystal = (CMCrystal)Structure;
			var cp = (CMCrystal)crystal.Clone ();
			// The clone spans three cells along each axis, from -1 to just under 2. This gives
			// atoms in neighbouring cells to complete molecules and interactions across cell
			// boundaries.
			cp.RangeMin = new CMVector (-1, -1, -1);
			cp.RangeMax = new CMVector (1.999999999, 1.999999999, 1.999999999);
			
			// this is a bit inefficient, probably using a non-linear increase in the number of lattice points so that the relaxation code (not necessarily the bond, pair and triple setting code) can specify the number of necessary atoms in the CMStructure instead?
			cp.GenerateLatticeInRange ();
			
			// store those relevant atoms and sites in the expanded structure
			var retAtoms = AtomsToRelaxWithStructure (cp, null, cp.Sites.ToList(), ref numAtomsToRelax);
			
			// however, using the lattice generator, the symmetry operations are randomized, need to match up the atom symmetry orperator with that of the data structure to be relaxed
			var atoms = cp.Atoms;
			if (cp.Geps != null) {
				foreach (var atom in cp.Atoms) {
					// find atom site index
					var index = atoms.IndexOf(atom);
					// define gepIndex for each atom
					var gep = cp.SymmetryOperatorForAtom (atom);
					if (gep == null) {
						//skip-- there is no symmetry operator for a disordered atom
						// or and interstitial, that is currently in the the unit cell
						// however, this tends to give the whole unit cell when there should only be a part of it!
						continue;
					}
					var gepIndex = cp.Geps.IndexOf (gep);
					// Slot 0 is written only for the first atom, so it keeps that atom's own index.
					if (index == 0)
						retAtoms [0].gepIndex = gepIndex; // the index to be applied to the first (non-existent) atom, rec[numAtomsToRed]... added above for indices starting at 1 (for the matrix stuff fortran) 
					retAtoms [index].gepIndex = gepIndex;
				}
			}
			
			//Marshal each element in atomsToRelax into an CMModelingCalculationWrapper.RelaxAtomRec structure starting at atomsToRelaxPtr.
			var atomRecSize = Marshal.SizeOf(typeof(CMModelingCalculationWrapper.RelaxAtomRec));
			for (long i = 0; i < numAtomsToRelax; i++){
				// Each record makes a round trip through native memory so the native call can fill
				// in its element data in place.
				IntPtr atomRecPtr = Marshal.AllocHGlobal(atomRecSize);
				Marshal.StructureToPtr (retAtoms [i], atomRecPtr, false);
				CMModelingCalculationWrapper.AssignElementDataForOneAtom (atomRecPtr);
				retAtoms[i] = (CMModelingCalculationWrapper.RelaxAtomRec)Marshal.PtrToStructure (atomRecPtr, typeof(CMModelingCalculationWrapper.RelaxAtomRec));
				Marshal.FreeHGlobal (atomRecPtr);
			}
			
			var retMolecules = MoleculesToRelaxForCrystal (cp, retAtoms, ref numMoleculesToRelax);
			
			moleculesToRelax = retMolecules;
			return retAtoms;
		}
		
		private CMModelingCalculationWrapper.RelaxAtomRec[] AtomsToRelaxWithFixedAtoms(List<CMAtom> fixedAtoms,
			ref int numAtomsToRelax)
		{
			//Do logic tests to see whether or not it is necessary to relax the structure
			if (Structure == null || Structure.Atoms == null || Structure.Atoms.Count == 0)
				return null;
			
			// do some initial sanity checks, limiting the size of a nano particle model
			foreach(var atom in Structure.Atoms){
                if (!atom.Visible)
                {
                    DisplayMessage.ShowAlert("Cannot relax a molecule with hidden atoms!",
                                             "This molecule cannot be relaxed because it contains one or more hidden atoms. Please ensure that all atoms are visible (e.g., using the Site Browser) " +
                                             "and if you need to exclude any atoms from the refinement, either delete them, or use the Relax Selection command.");
                    return null;
                }

                if (this.Structure.NumPrimaryBondedNeighbours(atom) == 0)
				{
					ShowUnbondedAtomAlert();
					return null;
				}
			}
			
			return AtomsToRelaxWithStructure(Structure, fixedAtoms, null, ref numAtomsToRelax);
		}
		
		private CMModelingCalculationWrapper.RelaxAtomRec[] AtomsToRelaxWithStructure(CMStructure theStructure,
			List<CMAtom> fixedAtoms, List<CMSite> sites, ref int numAtomsToRelax)
		{
			//initialize the data structure passed to the worker thread, marshalling data back and forth for speed
			//populate for each atom
			
			// too hard to move around the vector stuff... would be easier to move it to macro when setting up the energy.
			var atoms = theStructure.Atoms;
			var atomsToRelax = new CMModelingCalculationWrapper.RelaxAtomRec[atoms.Count];
			numAtomsToRelax = atoms.Count;
			long i = 0;
			foreach (var thisatom in atoms) {
				// start with the values we are gonns pass on regardless of whether we will let them vary
				// BUG: should never pass in a pointer, these objects must be copied by value (not by reference) in all respects but particularly for the bonding info!
				var rec = atomsToRelax[i++];
				rec.rings = System.IntPtr.Zero;
				rec.numRings = 0;
				rec.primaryKey = 0; // to facilitate iterations between array of elements and array of atoms on site!
				rec.secondaryKey = 0; // to facilitate iterations between array of elements and array of atoms on site!
				rec.nonbondedKey = 0; // default as set in the simulation modal window
				rec.dihedralkey = 0; // to facilitate iterations between array of elements and array of atoms on site!
				// Setup ring structure for molecules only
				if (theStructure.IsMolecule){
					var rings = RingsForAtom(thisatom, theStructure); 
					if(rings != null){
						rec.numRings = rings.Length;
						//Marshal each element in rings into an CMModelingCalculationWrapper.RelaxAtomRingRec structure starting at ringsPtr.
						var ringsPtr = Marshal.AllocHGlobal(rec.numRings * Marshal.SizeOf(typeof (CMModelingCalculationWrapper.RelaxAtomRingRec)));
						long ringsNonManagedPtr = ringsPtr.ToInt64();
						for(int j = 0; j < rings.Length; j++){
							var ringNonManagedPtr = new IntPtr(ringsNonManagedPtr);
							Marshal.StructureToPtr(rings[j],ringNonManagedPtr,false);
							ringsNonManagedPtr += Marshal.SizeOf(typeof (CMModelingCalculationWrapper.RelaxAtomRingRec));
						}
						rec.rings = ringsPtr;
					}
				}
				
				List<CMSiteOccupant> occupants;
				if (sites != null) {
					// only add atoms that are one atom per site
					if (thisatom.Site != null ) {
						occupants = thisatom.Site.Occupants;
					} else {
						// In crystal mode, an atom with no site fails the whole build.
						return null;
					}
				} else {
					occupants = thisatom.Occupants;
				}
				
				if (occupants == null)
					return null;
				
				var atomOccupant = occupants.First ();
				// OK obtain the index of the site in the structure for which atom (and therefore siteOccupant) lies
				if (thisatom.Site != null && sites != null) {
					var siteIndex = sites.IndexOf (thisatom.Site);
					if (siteIndex != -1)
						rec.siteIndex =  sites.IndexOf (thisatom.Site);
					else
						rec.siteIndex = 0;
					// before we can index these sites, they need to be filtered so that only contain atom can lie within the current unit cell
					rec.insideCell = thisatom.IsInZerothCell ();
				} else {
					rec.siteIndex = 0;
					rec.insideCell = false;
				}

				rec.gepIndex = 0; // default set to the first crystallographic operator (refined later), needed becaues molecules and slabs don't define symmetry relationships.
				var elString = StringUtils.ToUTF8 (atomOccupant.Symbol, true);
				if (!string.IsNullOrEmpty (elString)) {
					rec.symbol = StringUtils.Truncate (elString, kMaxNumElementSymbolChars);
				} else {
					rec.symbol = "?";
				}
				rec.x = new double[3]{ thisatom.FracCoordinates.X, thisatom.FracCoordinates.Y, thisatom.FracCoordinates.Z };
				rec.xo = new double[3]{ thisatom.OrthoCoordinates.X, thisatom.OrthoCoordinates.Y, thisatom.OrthoCoordinates.Z };
				rec.isFixed = false; // for atoms (as oppossed to sites) assume no atoms are fixed unless otherwise specified
				if (fixedAtoms != null && fixedAtoms.Contains(thisatom)) {
					rec.isFixed = true;
				}
				 
				rec.numBonds = 0;

				var bondedAtoms = theStructure.PrimaryBondedNeighbours(thisatom);

				if (bondedAtoms != null && bondedAtoms.Count > 0){ // works for molecules, not atomic systems
					// Iterate over each partner in the bond, configuring a list of atoms that are bonded to this atom.
					rec.numBonds = bondedAtoms.Count;
					var bondIndices = new int[rec.numBonds];

					int k = 0;

					foreach (var partnerInBond in bondedAtoms) {
					// Save this atom's index
						bondIndices[k++] = atoms.IndexOf(partnerInBond); //Do the allocation of this memory in the initial structure of the function (like reindexed sites, and rec, and threads...) to reduce fragmentation, memory consumption
					}

					//Marshal.AllocHGlobal allocates unmanaged memory. The release of this memory is the responsibility of the caller.
					rec.bonds = Marshal.AllocHGlobal(rec.numBonds * sizeof(int));
					//Marshal bondIndices from managed array to recs bonds pointer
					Marshal.Copy(bondIndices, 0, rec.bonds, rec.numBonds);
					atomsToRelax[i-1] = rec;
				}else{
					if (theStructure.IsMolecule){
						//The structure is bonded in its entity wholly, but at least one individual atom of the molecule
						//is lacking a bond to its neighbours within the molecule. The relaxation has been cancelled, and
						//the user has been notified of the problem.
						ShowUnbondedAtomAlert();
						return null;
					}
					//If the atom doesn't have a valid molecular bonding table, the atom may still undergo relaxation
					//if it is part of a crystalline system. The atom will be relaxed based on the primary nearest neighbours
					//and then covalent radii.
					atomsToRelax[ i - 1 ] = rec;
				}
			}
			
			return atomsToRelax;
		}
		
		CMModelingCalculationWrapper.RelaxAtomRingRec[] RingsForAtom (CMAtom theAtom, CMStructure structure)
		{
			CMModelingCalculationWrapper.RelaxAtomRingRec[] returnData = null;
			var rings = structure.RingsThroughAtom (theAtom, 6, false); // supress the polyhedra booleans
			if (rings != null) {
				// likely zero or one rings... only three appear significant in molecules
				returnData = new CMModelingCalculationWrapper.RelaxAtomRingRec[rings.Count];
				var atoms = structure.Atoms;
				for (int i = 0; i < rings.Count; i++) {
					var ring = rings [i];
					returnData [i].numIndices = ring.Count;
					var iArray = new int[ring.Count];
					for (long j = 0; j < ring.Count; j++) {
						var thisAtom = ring [(int)j];
						var atomIndex = atoms.IndexOf(thisAtom);
						iArray[j] = atomIndex;

					}
					// Four bytes per int index, and the caller's structures own this memory.
					returnData [i].indices = Marshal.AllocHGlobal(returnData[i].numIndices * 4);
					Marshal.Copy(iArray,0,returnData[i].indices,returnData[i].numIndices);
				}
			} else {
				return null;
			}
			
			return returnData;
		}

		void ShowUnbondedAtomAlert ()
		{
			DisplayMessage.ShowAlert("Unbonded atoms found!", "Bonding must be defined for all atoms in this structure.");
		}
		
		private CMModelingCalculationWrapper.SymmOpRec[] SymmetryOperators()
		{
			// Skip if structure is a molecule (no representation of symmetry)
			if (Structure.IsMolecule)
				return null;
			
			var crystal = (CMCrystal)Structure;
			if (crystal.Geps == null || crystal.Geps.Count == 0)
				return null;
			
			var numSymmOps = crystal.Geps.Count;
			// Obtain a pointer to an array of symmetry operators
			var symmOps = new CMModelingCalculationWrapper.SymmOpRec[numSymmOps];
			var m = 0;
			foreach (var symOp in crystal.Geps) {
				symmOps[m++] = SymmOpRec(symOp);
			}
			
			// Return the pointer to the array
			return symmOps;
		}
		
		//Convert from the symOp to a record object containing explicitly 3x3 rotation matrix
		// and a 3x1 transformation matrix in that order regardless of what the CMSymmetryOperator class does.
		private CMModelingCalculationWrapper.SymmOpRec SymmOpRec(CMSymmetryOperator symmetryOperator)
		{
			var retSymmetryOperator = new CMModelingCalculationWrapper.SymmOpRec();
			retSymmetryOperator.rot = new int[9];
			retSymmetryOperator.trans = new double[3];

			for(int i = 0; i < 3; i++){
				for(int j = 0; j < 3; j++){
					// The flat index is i*3+j, so the nine elements are stored row by row.
					retSymmetryOperator.rot[i*3+j] = (symmetryOperator.Rotation[i])[j];
				}
				retSymmetryOperator.trans[i] = symmetryOperator.Transformation[i];
			}
            return retSymmetryOperator;
        }

		//Obtains a list of relaxation-ready molecules from the given crystal structure. It is assumed that all of the
		//atoms in the given structure are in the atomsToRelax structure.
		private CMModelingCalculationWrapper.RelaxMoleculeRec[] MoleculesToRelaxForCrystal(CMCrystal theCrystal,
			CMModelingCalculationWrapper.RelaxAtomRec[] atomsToRelax, ref int numMoleculesToRelax)
		{
			// assumes that only inter-connected structures have interstial atoms... and that they each have gep = 0!
			if (theCrystal.IsInterconnectedStructure())
				return null;
			
			//Obtain a list of lists of atoms, grouped by molecule-hood
			var molecules = theCrystal.ArrayOfMolecules();
			//Guard against the possibility that no molecules are in the crystal structure
			if (molecules == null || molecules.Count == 0)
				return null;

			var atoms = theCrystal.Atoms;
			
			var count = molecules.Count;
			var moleculesToRelax = new CMModelingCalculationWrapper.RelaxMoleculeRec[count];
			long i = 0;
			foreach(var molecule in molecules){ //iterate over each molecule
				//Obtain a pointer to each molecule
				var rec = moleculesToRelax[i];
				rec.numAtoms = molecule.Count; //Save the number of atoms in this molecule
				var atomIndices = new int[molecule.Count];
				long j = 0;
				rec.centreOfMass = new double[3];
				rec.centreOfMass[0] = 0;
				rec.centreOfMass[1] = 0;
				rec.centreOfMass[2] = 0;
				rec.moleculeMass = 0;
				rec.insideCell = false;
				foreach (var atom in molecule) {
					var index = atoms.IndexOf(atom);
					if (index == -1){
						Logger.Instance.Warn ("Failed to match atom in molecule with crystals array!");
						return null;
					}
					atomIndices[j++] = index;
					var atomToRelax = atomsToRelax[index];
					rec.centreOfMass[0] += atomToRelax.x[0]*atomToRelax.mass;
					rec.centreOfMass[1] += atomToRelax.x[1]*atomToRelax.mass;
					rec.centreOfMass[2] += atomToRelax.x[2]*atomToRelax.mass;
					rec.moleculeMass += atomToRelax.mass;
				}
				rec.atomsInMolecule = Marshal.AllocHGlobal(molecule.Count*4);
				Marshal.Copy(atomIndices,0,rec.atomsInMolecule,molecule.Count);
				// A molecule with zero total mass gives a NaN centre, and the inside-cell test
				// below then fails.
				rec.centreOfMass[0] /= rec.moleculeMass;
				rec.centreOfMass[1] /= rec.moleculeMass;
				rec.centreOfMass[2] /= rec.moleculeMass;
				//Get a rough check on whether or not the molecule is all inside the cell
				//using the centre of mass. If the molcule has moved into or out of the
				//cell, this hack works.
				if (-1e-5 < rec.centreOfMass[0] && rec.centreOfMass[0] < 0.99999 &&
				    -1e-5 < rec.centreOfMass[1] && rec.centreOfMass[1] < 0.99999 &&
				    -1e-5 < rec.centreOfMass[2] && rec.centreOfMass[2] < 0.99999){
					rec.insideCell = true;
					//We may need to add rings to some of these guys
					foreach(var atom in molecule){
						var index = atoms.IndexOf(atom);
						if (index == -1){
							Logger.Instance.Warn ("Failed to match atom in molecule with crystals array!");
							return null;
						}
						// atomToRelax is a struct copy, so it is written back into atomsToRelax
						// once its rings are assigned.
						var atomToRelax = atomsToRelax[index];
						atomToRelax.numRings = 0;
						var rings = RingsForAtom(atom,theCrystal);
						if(rings != null){
							atomToRelax.numRings = rings.Length;
						//Marshal each element in rings into an CMModelingCalculationWrapper.AtomRingRec structure starting at ringsPtr.
							var ringsPtr = Marshal.AllocHGlobal(atomToRelax.numRings * Marshal.SizeOf(typeof (CMModelingCalculationWrapper.RelaxAtomRingRec)));
							long ringsNonManagedPtr = ringsPtr.ToInt64();
							for(j = 0; j < rings.Length; j++){
								var ringNonManagedPtr = new IntPtr(ringsNonManagedPtr);
								Marshal.StructureToPtr(rings[j],ringNonManagedPtr,false);
								ringsNonManagedPtr += Marshal.SizeOf(typeof (CMModelingCalculationWrapper.RelaxAtomRingRec));
							}
							atomToRelax.rings = ringsPtr;
						}
						atomsToRelax[index] = atomToRelax;
					}
				}
				moleculesToRelax[i] = rec;
				++i;
			}
			
			numMoleculesToRelax = count;
			
			return moleculesToRelax;
		}
		
		void CheckForNewMessage ()
		{
		}
		
		void MarshalSessionData ()
		{
			if (SessionPtr != IntPtr.Zero)
				Marshal.StructureToPtr (SessionData, SessionPtr, false);
		}
		
		void UnmarshalSessionData ()
		{
			SessionData = UnmarshalSessionData (SessionPtr);
		}
		
		CMModelingCalculationWrapper.SimulationDataRec UnmarshalSessionData(IntPtr sessionDataPtr)
		{
			return (CMModelingCalculationWrapper.SimulationDataRec)Marshal.PtrToStructure (sessionDataPtr, typeof(CMModelingCalculationWrapper.SimulationDataRec));
		}
		
		private CMModelingCalculationWrapper.CMMatrixRec GetOriMat()
		{
			return new CMModelingCalculationWrapper.CMMatrixRec() {
				m11 = Structure.OriMat.Matrix [0, 0],
				m12 = Structure.OriMat.Matrix [0, 1],
				m13 = Structure.OriMat.Matrix [0, 2],
				m21 = Structure.OriMat.Matrix [1, 0],
				m22 = Structure.OriMat.Matrix [1, 1],
				m23 = Structure.OriMat.Matrix [1, 2],
				m31 = Structure.OriMat.Matrix [2, 0],
				m32 = Structure.OriMat.Matrix [2, 1],
				m33 = Structure.OriMat.Matrix [2, 2]
			};
		}
		
		private CMMatrix GetOriCMMatrix (CMModelingCalculationWrapper.CMMatrixRec matrix)
		{
			var newMatrix = new CMMatrix ();
			newMatrix.Matrix [0, 0] = matrix.m11;
			newMatrix.Matrix [0, 1] = matrix.m12;
			newMatrix.Matrix [0, 2] = matrix.m13;
			newMatrix.Matrix [1, 0] = matrix.m21;
			newMatrix.Matrix [1, 1] = matrix.m22;
			newMatrix.Matrix [1, 2] = matrix.m23;
			newMatrix.Matrix [2, 0] = matrix.m31;
			newMatrix.Matrix [2, 1] = matrix.m32;
			newMatrix.Matrix [2, 2] = matrix.m33;
			return newMatrix;
		}
		
		/// <summary>
		/// The context argument is not used; messages are only logged.
		/// </summary>
		private static void NewMessageCallback(IntPtr context, string message)
		{
			// The current approach would fail severely if you tried to call it from parallel threads
			// since only one of those messages would be displayed. If we parallelized the code it might
			// be better to have a message queue accessible by each thread, and then check that queue
			// recursively until it was empty, instead of here where we only handle one message at a time.
			WindowLogger.Instance.InfoFormat ("{0}", message);
		}
		
		void ReplotStructure ()
		{
			ReplotStructureEvent?.Publish(new ReplotStructureEventArgs(Structure, this, false));
		}
	}
}
