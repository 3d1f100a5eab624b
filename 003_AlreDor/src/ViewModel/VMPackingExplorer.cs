/*
 * Packs one source molecule into a crystal lattice and shows a live preview of the result. Edits
 * to cell lengths and angles, space group, origin, centroid, rotation angles and cell range land
 * in bindable properties, whose change handlers call UpdatePreview. UpdatePreview signals a static
 * wait handle. A background STA thread started by Init waits on that handle, builds a new
 * CMCrystal from the current property values, and posts it to the UI dispatcher, where
 * RespondToCrystalRebuilt swaps it into the graph view and refreshes the info table. The handlers
 * share the Updating flag so that a batch of related property writes does not trigger validation,
 * constraint or preview work halfway through. Init starts the preview thread, End or Apply stops
 * it, and Apply hands a clone of the shown crystal to CopyCrystalToMainWindowCallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using Prism.Commands;
using Prism.Ioc;

using AlreDor.Model;
using MelteVan;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using VelriRia;
using CMUtils.Internal;

namespace AlreDor.ViewModel
{
	/// <summary>
	/// View model for the packing explorer window's content view.
	/// </summary>
	public partial class VMPackingExplorer : INotifyPropertyChanged
	{
		#region Event handling

		/// <summary>
		/// Set by UpdatePreview to ask the preview thread for a new crystal. The thread resets it
		/// once it wakes, so several requests made before it wakes collapse into one rebuild. Both
		/// handles are static and so are shared by every instance of this view model.
		/// </summary>
		static ManualResetEvent PreviewRequestedHandle = new ManualResetEvent(false);
		/// <summary>
		/// Set by End and by OnApplyCommand to make the preview thread leave its loop.
		/// InitPreviewThread resets it so that a fresh thread does not exit at once.
		/// </summary>
		static ManualResetEvent PreviewThreadTermHandle = new ManualResetEvent(false);

		#endregion
		#region Preview thread

		/// <summary>
		/// Running count of preview builds, used only in the debug log line. It is static, so the
		/// count continues across windows.
		/// </summary>
		static int Generations = 0;

		/// <summary>
		/// Clears the stop flag and both handles before starting the thread, so a stop or request
		/// left over from an earlier run is not seen by the new thread. As a background thread, it
		/// does not keep the process alive on exit.
		/// </summary>
		void InitPreviewThread()
		{
			ClosePreviewThread = false;
			PreviewRequestedHandle.Reset();
			PreviewThreadTermHandle.Reset();
			// The thread gets this instance, but the handles and the stop flag it waits on are
			// static.
			PreviewThread = new Thread(() => PreviewGeneration(this))
			{
				Name = "PreviewThread",
				IsBackground = true
			};

			// Apartment state can only be set before Start; setting it on a running thread throws.
			PreviewThread.SetApartmentState(ApartmentState.STA);
			PreviewThread.Start();
		}

		/// <summary>
		/// Loop run on the preview thread. WaitAny returns the array index of the signalled handle,
		/// so 0 means a preview request and 1 means stop. If both are set, WaitAny returns the
		/// lower index, so a pending request is served once more and the stop is seen on the next
		/// pass.
		/// </summary>
		private static void PreviewGeneration(VMPackingExplorer viewModel)
		{
			try
			{
				do
				{
					var handleNdx = WaitHandle.WaitAny(new WaitHandle[] { PreviewRequestedHandle, PreviewThreadTermHandle });

					switch (handleNdx)
					{
						case 0:
							{
								// Reset before building, so a request that arrives during the
								// build sets the handle again and causes one more rebuild
								// afterwards instead of being lost.
								PreviewRequestedHandle.Reset();
								Logger.Instance.DebugFormat("Generating preview {0}", Generations++);
								// The crystal is built on this thread from the current property
								// values. Only the swap into the view happens on the UI thread.
								var crystal = viewModel.RebuildCrystal();

								// BeginInvoke queues the swap on the UI thread at Background
								// priority and returns at once, so this thread goes straight back
								// to waiting. The swap runs after any pending input and render
								// work.
								Application.Current.Dispatcher.BeginInvoke(
									System.Windows.Threading.DispatcherPriority.Background,
									new Action(
										() => viewModel.RespondToCrystalRebuilt(crystal)));

							}
							break;

						case 1:
							// Static flag read by the do-while condition, which ends the loop
							// after this pass.
							ClosePreviewThread = true;
							break;
					}
				}
				while (!ClosePreviewThread);
			}
			catch (Exception ex)
			{
				// Any exception ends the thread after it is logged. No more previews are built
				// until InitPreviewThread starts a new thread.
				Logger.Instance.ErrorFormat("Error in generating preview thread: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Builds a crystal from the source molecule and the current cell, space group, origin,
		/// centroid and range values. The model type comes from the crystal now shown, or from the
		/// source molecule on the first build, so the display style carries over from one preview
		/// to the next. Called from the preview thread and, synchronously, from RotateMolecule.
		/// </summary>
		private CMCrystal RebuildCrystal()
		{
			// Order is a, b, c, then alpha, beta, gamma.
			var tempLatticeParameters = new double[] { A, B, C, Alpha, Beta, Gamma };
			var centroid = new CMVector(CentroidX, CentroidY, CentroidZ);
			// Only an initial value; one of the two branches below always replaces it.
			var modelType = CMModelType.kModelTypeBallAndStick;
			var currentCrystal = GraphView.PrimarySelection as CMCrystal;
			if (currentCrystal != null)
			{
				modelType = currentCrystal.ModelType;
			}
			else
			{
				modelType = SourceMolecule.ModelType;
			}

			var crystal = new CMCrystal(SourceMolecule,
				tempLatticeParameters, 
				SpacegroupSymbol,
									 (int)OriginChoice,
									 centroid,
									 RangeMin, RangeMax);
			// The field is written directly, so OnVolumeChanged does not rescale the cell here.
			_volume = crystal.Volume;
			// Bindings are still told of the new volume. When this runs on the preview thread, the
			// event is raised from that thread.
			OnPropertyChanged(nameof(Volume));

			crystal.Name = $"{SourceMolecule.Name} crystal";
			crystal.ModelType = modelType;
			crystal.Visible = true;
			// Scale 0 on the new crystal's own plot specs. RespondToCrystalRebuilt replaces these
			// specs with a clone of the shown crystal's specs whenever a crystal is already shown.
			crystal.PlotSpecs.Scale = 0;

			if (ShowCloseContacts)
			{
				// An atom strictly inside the first unit cell is selected before
				// ShowCloseContactsWithTolerance is called. If no atom lies there, contacts are
				// not shown and an error is logged instead.
				var filledAtom = AtomInZerothCellOfCrystal(crystal);
				if ( filledAtom != null )
				{
					filledAtom.Selected = true;
					crystal.ShowCloseContactsWithTolerance(CloseContactsTolerance, LabelCloseContacts, false);
				}
				else
				{
					Logger.Instance.Error("Failed to find atom in zeroth unit cell");
				}
			}

			return crystal;
		}

		/// <summary>
		/// Only signals the preview thread; the crystal is rebuilt asynchronously and shown later.
		/// While ShowPreview is off nothing is queued, and the edit is picked up by the next
		/// request made while it is on.
		/// </summary>
		private void UpdatePreview()
		{
			if ( ! ShowPreview)
			{
				return;
			}

			// Show the new structure in the preview
			PreviewRequestedHandle.Set();
		}

		/// <summary>
		/// Returns the first atom whose fractional x, y and z are all strictly between 0 and 1, or
		/// null. Atoms lying on a cell face are skipped. For example, (0.5, 0.0, 0.3) fails the y
		/// test and (1.0, 0.5, 0.5) fails the x test.
		/// </summary>
		CMAtom AtomInZerothCellOfCrystal(CMCrystal crystal)
		{
			foreach (var atom in crystal.Atoms)
			{
				if (atom.FracCoordinates.X > 0 && atom.FracCoordinates.X < 1)
				{
					if (atom.FracCoordinates.Y > 0 && atom.FracCoordinates.Y < 1)
					{
						if (atom.FracCoordinates.Z > 0 && atom.FracCoordinates.Z < 1)
						{
							return atom;
						}
					}
				}
			}

			return null;
		}

		#endregion

		/// <summary>
		/// Relative zoom step. Zoom in multiplies the plot scale by 1.05 and zoom out divides by
		/// 1.05, so one step in followed by one step out returns to the same scale.
		/// </summary>
		const float CMMoleculeToCrystalScaleIncrement = 0.05f;

		private CMPackingExplorerToolChoice _currentTool;
		private string _statusText;
		private double _maxDimension;
		private double _minDimension;
		private double _maxWidth;
		private double _maxHeight;
		private double _maxDepth;
		private IEnumerable<Block> _infoOverview;
		private double _volume;
		private double _a;
		private double _b;
		private double _c;
		private double _alpha;
		private double _beta;
		private double _gamma;
		private string _editingSpacegroupSymbol;
		private string _spacegroupSymbol;
		private OriginChoice _originChoice;
		private char _cellChoice;
		private CMVector _rangeMin;
		private CMVector _rangeMax;
		private double _molecularVolume;
		private double _thetaX;
		private double _thetaY;
		private double _thetaZ;
		private double _centroidX;
		private double _centroidY;
		private double _centroidZ;
		private double _rotatorAngle;
		private bool _isValidSpacegroup;
		private string _spacegroupInformation;
		private bool _constrainCellParameters;
		private bool _hasUniqueAParameter;
		private bool _hasUniqueBParameter;
		private bool _hasUniqueCParameter;
		private bool _hasUniqueAlphaParameter;
		private bool _hasUniqueBetaParameter;
		private bool _hasUniqueGammaParameter;
		/// <summary>
		/// Set by the owner of this view model. OnApplyCommand passes it a clone of the shown
		/// crystal.
		/// </summary>
		public Action<CMCrystal> CopyCrystalToMainWindowCallback;
		private bool _close;
		private bool _showCloseContacts;
		private double _closeContactsTolerance;
		private bool _labelCloseContacts;
		private ICommand _applyCommand;
		private ICommand _spacegroupBrowserCommand;
		private ICommand _symmetryPresetCommand;
		private ICommand _centreXCommand;
		private ICommand _centreYCommand;
		private ICommand _centreZCommand;
		private ICommand _fitXCommand;
		private ICommand _fitYCommand;
		private ICommand _fitZCommand;
		private ICommand _fitVolumeCommand;
		private ICommand _expandGroupsCommand;
		private ICommand _collapseGroupsCommand;
		private ICommand _autoCloseGroupsCommand;
		private string _title;
		private ICommand _zoomInCommand;
		private ICommand _zoomOutCommand;
		private ICommand _autoScaleCommand;
		private ICommand _spinCommand;
		private CMStructure _primarySelection;
		private bool _showViewDirection;
		private bool _autoRotate;
		private bool _showPreview;
		private bool _showUnitCell;
		private bool _showAxes;
		private bool _showLabels;
		private bool _showGrid;
		private bool _showScalebar;
		private bool _useStereo;
		private VMPackingExplorerGraphView _graphView;
		private CMToolbar _toolbar;
		private VMSpacegroupBrowser _spacegroupBrowser;
		private VMRotator _vmRotator;
		private VMSymmetryExplorerViewDirection _vmViewDirection;
		private CMColor _backgroundColour;
		private VMInspectorPanelBase _infoInspector;
		private VMInspectorPanelBase _symmetryInspector;
		private VMInspectorPanelBase _unitCellInspector;
		private VMInspectorPanelBase _positionInspector;
		private VMInspectorPanelBase _rangeInspector;
		private VMCloseContactsInspector _closeContactsInspector;

		/// <summary>
		/// Guard flag. While it is true, property-change handlers skip validation, constraint,
		/// rotation and preview work, so a batch of related writes finishes before anything reacts.
		/// It is a plain bool, not a counter, so any method that sets it and then clears it leaves
		/// it false on return, whatever it was on entry.
		/// </summary>
		private bool Updating;
		private CMMolecule SourceMolecule;
		/// <summary>
		/// Rotation angles already applied to SourceMolecule. MoleculeRotated rotates the molecule
		/// only by the difference between the current angles and these.
		/// </summary>
		private double SaveThetaX;
		private double SaveThetaY;
		private double SaveThetaZ;
		/// <summary>
		/// Copy of the orientation matrix of the last crystal shown, taken in
		/// RespondToCrystalRebuilt.
		/// </summary>
		private CMMatrix SaveOriMat;
		private INavigationService NavigationService;
		private CMFont InfoFont;
		private List<VMInspectorPanelBase> Inspectors;
		/// <summary>
		/// First atom clicked with the distance tool; the next click on an atom measures to it.
		/// Cleared when a click hits no atom.
		/// </summary>
		private CMAtom PrevClickedAtom;
		private Thread PreviewThread;
		/// <summary>
		/// Read by the preview thread loop; static like the wait handles.
		/// </summary>
		private static bool ClosePreviewThread;

		/// <summary>
		/// Sets every property while Updating is true, so their change handlers skip constraint,
		/// space group and preview work while GraphView and the inspectors do not exist yet. After
		/// Updating is cleared, it validates the default P 1 symbol, wires the space group browser
		/// and the inspectors, and applies the default tool. No preview thread is started here;
		/// Init does that.
		/// </summary>
		public VMPackingExplorer()
		{
			var userPreferences = Preferences<CMPreferences>.Load(false).UserPreferences;

			// The design surface has no container, so the navigation service is resolved only at
			// run time.
			if (DesignerProperties.GetIsInDesignMode(new DependencyObject()) == false)
			{
				NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
			}

			InfoFont = new CMFont("Microsoft Sans Serif") { Size = 12.0 };
			
			ApplyCommand = new DelegateCommand(OnApplyCommand);
			// The centre and fit commands can execute only while the matching cell length is free,
			// as set by ConstrainCellParametersWithSpacegroupChars. FitVolume follows the a
			// length.
			CentreXCommand = new DelegateCommand(OnCentreXCommand, () => HasUniqueAParameter);
			CentreYCommand = new DelegateCommand(OnCentreYCommand, () => HasUniqueBParameter);
			CentreZCommand = new DelegateCommand(OnCentreZCommand, () => HasUniqueCParameter);
			SpacegroupBrowserCommand = new DelegateCommand(() => { });
			SymmetryPresetCommand = new DelegateCommand<string>(OnSymmetryPresetCommand);
			FitXCommand = new DelegateCommand(OnFitXCommand, () => HasUniqueAParameter);
			FitYCommand = new DelegateCommand(OnFitYCommand, () => HasUniqueBParameter);
			FitZCommand = new DelegateCommand(OnFitZCommand, () => HasUniqueCParameter);
			FitVolumeCommand = new DelegateCommand(OnFitVolumeCommand, () => HasUniqueAParameter);
			ZoomInCommand = new DelegateCommand(OnZoomInCommand);
			ZoomOutCommand = new DelegateCommand(OnZoomOutCommand);
			AutoScaleCommand = new DelegateCommand(OnAutoScaleCommand);
			SpinCommand = new DelegateCommand(OnSpinCommand);
			ExpandGroupsCommand = new DelegateCommand(OnExpandGroupsCommand);
			CollapseGroupsCommand = new DelegateCommand(OnCollapseGroupsCommand);

			// Toggles the shared flag on the main window view model, so the choice applies to
			// every window that reads it, and passes the new value to UpdateUserPreference.
			AutoCloseGroupsCommand = new DelegateCommand(() =>
			{
				VMMainWindow.AutoCloseDisclosureGroups = !VMMainWindow.AutoCloseDisclosureGroups;

				var prefs = Preferences<CMPreferences>.Load(save:false);
				prefs.UserPreferences.AutoCloseInspectorGroups = VMMainWindow.AutoCloseDisclosureGroups;
				prefs.UpdateUserPreference(
					nameof(prefs.UserPreferences.AutoCloseInspectorGroups),
						VMMainWindow.AutoCloseDisclosureGroups);
			});


			Updating = true;
			Title = "Packing Explorer";
			// Setting the tool here does not reach OnCurrentToolChanged's switches, because
			// Updating is true and GraphView is still null. The explicit call at the end of the
			// constructor applies the tool.
			CurrentTool = CMPackingExplorerToolChoice.kPackingExplorerToolChoiceRotate;

			MaxDepth = 
				MaxHeight = 
					MaxWidth = 10.0;
			// Default cell of 10 × 10 × 10 with right angles. Init replaces the lengths with
			// values taken from the molecule.
			C = B = A = 10.0;
			Gamma = Beta = Alpha = 90.0;

			// P 1 is set on both the edited and the applied symbol. The checks for it wait until
			// Updating is cleared.
			EditingSpacegroupSymbol = SpacegroupSymbol = "P 1";
			OriginChoice = OriginChoice.Default;
			CellChoice = CMSpaceGroups.CellChoiceNone;
			IsValidSpacegroup = true;
			SourceMolecule = null;
			ShowPreview = true;
			AutoRotate = false;
			// The default range runs from just inside −1 to just inside 1 along x and y, and from
			// 0 to just under 1 along z. This gives cell counts of 1.9998, 1.9998 and 0.9999.
			RangeMin = new CMVector(-0.9999, -0.9999, 0.0);
			RangeMax = new CMVector(0.9999, 0.9999, 0.9999);
			SaveOriMat = new CMMatrix();
			ThetaX = ThetaY = ThetaZ = 0.0;
			SaveThetaX = SaveThetaY = SaveThetaZ = 0.0;
			// The centroid starts at the middle of the cell, which CentroidPosition reads as the
			// Centre preset.
			CentroidX = CentroidY = CentroidZ = 0.5;
			MolecularVolume = 0;

			ConstrainCellParameters = true;
			HasUniqueAParameter = true;
			HasUniqueBParameter = true;
			HasUniqueCParameter = true;
			HasUniqueAlphaParameter = true;
			HasUniqueBetaParameter = true;
			HasUniqueGammaParameter = true;

			ShowCloseContacts = false;
			// The tolerance defaults to the user preference read at the top of the constructor.
			CloseContactsTolerance = userPreferences.ExtendCloseContactsDistance;
			LabelCloseContacts = true;

			BuildToolbar();

			ShowUnitCell = true;
			ShowAxes = true;
			ShowGrid = false;
			ShowScalebar = true;
			ShowLabels = false;
			UseStereo = false;

			// GraphView is created after the toolbar and the display flags, so the OnShow handlers
			// saw it as null above and only stored the flags.
			GraphView = new VMPackingExplorerGraphView(this);

			SpacegroupBrowser = new VMSpacegroupBrowser();
			VMRotator = new VMRotator(GraphView);
			VMViewDirection = new VMSymmetryExplorerViewDirection(OnSetViewDirectionCommand);

			Updating = false;

			// Runs after Updating is cleared. It sets Updating itself while it fills in the space
			// group text, the cell choice and the constraint flags. Because updateBrowser defaults
			// to true, it can also call SpacegroupBrowser.FindSpacegroup.
			ValidateSpacegroupAndUpdate(SpacegroupSymbol, update:false);
			// Subscribed only after the first validation, so the browser search that validation
			// makes cannot reach SpacegroupInSpacegroupBrowserChanged.
			SpacegroupBrowser.PropertyChanged += SpacegroupInSpacegroupBrowserChanged;

			InfoInspector = new VMInspectorPanelBase("Info") { ImagePath = "GroupSelectionInfo" };
			SymmetryInspector = new VMInspectorPanelBase("Symmetry") { ImagePath = "GroupPolyhedra" };
			UnitCellInspector = new VMInspectorPanelBase("Unit Cell") { ImagePath = "GroupUnitCell" };
			PositionInspector = new VMInspectorPanelBase("Position") { ImagePath = "GroupPosition" };
			RangeInspector = new VMInspectorPanelBase("Range") { ImagePath = "GroupRange" };
			CloseContactsInspector = new VMCloseContactsInspector();
			// The close contacts panel's IsEnabled toggle drives ShowCloseContacts.
			CloseContactsInspector.PropertyChanged += CloseContactsInspector_PropertyChanged;

			Inspectors = new List<VMInspectorPanelBase>
			{
				InfoInspector,
				SymmetryInspector,
				UnitCellInspector,
				PositionInspector,
				RangeInspector,
				CloseContactsInspector
			};

			// Every panel, including the close contacts one, is watched so that auto-close can
			// collapse the others when one changes.
			foreach (var inspector in Inspectors)
			{
				inspector.PropertyChanged += Inspector_PropertyChanged;
			}

			OnCurrentToolChanged();
		}

		/// <summary>
		/// When auto-close is on and a panel's IsExpanded changes, every other panel is collapsed;
		/// for example, expanding Symmetry collapses Info, Unit Cell, Position, Range and Close
		/// Contacts. Updating is set around the loop so that the IsExpanded changes it makes do not
		/// re-enter this handler. The same flag means a panel change made while other Updating work
		/// is running is ignored.
		/// </summary>
		private void Inspector_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (Updating) return;

			Updating = true;

			if (VMMainWindow.AutoCloseDisclosureGroups &&
				e.PropertyName == "IsExpanded")
			{
				foreach (var inspector in Inspectors)
				{
					if (inspector != sender)
					{
						inspector.IsExpanded = false;
					}
				}
			}

			Updating = false;
		}

		private void CloseContactsInspector_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "IsEnabled")
			{
				ShowCloseContacts = CloseContactsInspector.IsEnabled;
			}
		}

		// Update the view model and begin working up a preview of the crystal.
		//
		public void Init( CMMolecule sourceMolecule )
		{
			// The thread starts first, so the request that LoadNewCrystal makes at the end has a
			// listener. Because the handles are reset as the thread starts, any request made
			// earlier is dropped.
			InitPreviewThread();
			// Holds off the cell-length handlers while A, B and C are set below, so no constraint
			// or preview runs before LoadNewCrystal.
			Updating = true;

			SourceMolecule = sourceMolecule;
			Title = string.Format(CultureInfo.InvariantCulture, "Packing Explorer: {0}", SourceMolecule.Name);

			// Extent of the molecule along x, y and z. The largest and smallest extents set the
			// slider range and the tick spacing.
			var structureSize = sourceMolecule.Dimensions();
			var maxSize = structureSize.X.LargestOfThree(structureSize.Y, structureSize.Z);
			var minSize = structureSize.X.SmallestOfThree(structureSize.Y, structureSize.Z);
			MaxDimension = maxSize;
			MinDimension = minSize;

			// The starting cell is twice the molecule's extent along each axis, with a minimum of
			// 2. For example, a 6.2 × 3.1 × 0.4 molecule gives a 12.4 × 6.2 × 2 cell.
			var initialWidth = 2.0 * structureSize.X;
			var initialHeight = 2.0 * structureSize.Y;
			var initialDepth = 2.0 * structureSize.Z;

			if (initialWidth < 2) initialWidth = 2;
			if (initialHeight < 2) initialHeight = 2;
			if (initialDepth < 2) initialDepth = 2;

			// The width, height and depth limits take the undoubled extents.
			MaxWidth = structureSize.X;
			MaxHeight = structureSize.Y;
			MaxDepth = structureSize.Z;

			A = initialWidth;
			B = initialHeight;
			C = initialDepth;

			// Builds the info table in its partial form, because no crystal exists yet for
			// molecular volume, Z, density or packing.
			InfoGroup();

			Updating = false;
			// Resets the rotation angles and signals the preview thread for the first crystal.
			LoadNewCrystal();
		}

		/// <summary>
		/// Stops auto-rotation and signals the preview thread to exit. It does not wait for the
		/// thread to finish.
		/// </summary>
		public void End()
		{
			if (GraphView.IsAutoRotating)
			{
				// Don't want the auto-rotate timer to fire after the window is closed.
				GraphView.AutoRotate(null);
			}

			PreviewThreadTermHandle.Set();
		}

		/// <summary>
		/// Rotates the molecule about the centroid and rebuilds the crystal synchronously on the
		/// calling thread, without going through the preview thread. For each site, the fractional
		/// position is taken relative to the centroid, turned into Cartesian coordinates with the
		/// crystal's orientation matrix, rotated, turned back into fractions, and shifted back by
		/// the centroid. The result is written into the matching source atom in a fixed
		/// orientation. Sites are paired with SourceMolecule.Atoms by index, so the leading sites
		/// must match the molecule's atoms one for one.
		/// </summary>
		public void RotateMolecule(double rX, double rY, double rZ)
		{
			Updating = true;

			var rotationMatrix = CMMatrixMath.MatrixForRotation(rX, rY, rZ);
			// Works on the crystal currently shown, so one must exist.
			var crystal = CurrentCrystal;
			var oriMat = crystal.OriMat;
			CMMatrix invOriMat;
			CMMatrixMath.Invert(oriMat, out invOriMat);
			var dirCellMatrix = crystal.DirectMetricTensor;
			var viewDn = new CMVector(0.0, 0.0, -1.0);
			var vertDn = new CMVector(0.0, 1.0, 0.0);
			// The view is along −z with y up, built only from the metric tensor. The stored atom
			// coordinates therefore do not depend on how the shown crystal is currently turned.
			var orientationMatrix = CMMatrixMath.OrientationMatrixWithVertical(dirCellMatrix, viewDn, vertDn);
			var centroid = new CMVector(CentroidX, CentroidY, CentroidZ);

			var atomIndex = 0;
			foreach (CMSite site in crystal.Sites)
			{
				var fracPos = site.FracCoordinates;
				var relativePos = CMVectorMath.SubtractVector(fracPos, centroid);
				var orthoPos = CMMatrixMath.MultiplyVector(oriMat, relativePos);
				var rotatedPos = CMMatrixMath.MultiplyVector(rotationMatrix, orthoPos);
				var rotatedFracPos = CMMatrixMath.MultiplyVector(invOriMat, rotatedPos);
				var newFracPos = CMVectorMath.Add(rotatedFracPos, centroid);
				var atom = SourceMolecule.Atoms[atomIndex++];
				atom.OrthoCoordinates = CMMatrixMath.MultiplyVector(orientationMatrix, newFracPos);
			}

			// Built and swapped on this thread, so the view is updated before the method returns.
			var rebuiltCrystal = RebuildCrystal();
			RespondToCrystalRebuilt(rebuiltCrystal);

			Updating = false;
		}

		/// <summary>
		/// Runs on the UI thread. It swaps the crystal on show for the new one, keeping the old
		/// plot specs, view direction and vertical, and fills in the info table.
		/// </summary>
		private void RespondToCrystalRebuilt(CMCrystal crystal)
		{
			// Defaults for the first crystal: looking down −z with y up.
			CMVector viewDn = new CMVector(0, 0, -1);
			CMVector vertDn = new CMVector(0, 1, 0);

			var current = CurrentCrystal;
			if (current != null)
			{
				// Plot specs, view direction and vertical are carried over from the old crystal,
				// so the new preview appears with the same zoom and orientation. The vertical is
				// taken as a lattice vector.
				crystal.PlotSpecs = current.PlotSpecs.Clone();
				viewDn = current.ViewDn.Clone();
				vertDn = current.VerticalDirectionAsLatticeVector();
				GraphView.RemoveStructure(current);
			}

			// The orientation is rebuilt from the new crystal's own metric tensor, so a changed
			// cell is still shown along the same lattice direction.
			CMMatrix ori = CMMatrixMath.OrientationMatrixWithVertical(crystal.DirectMetricTensor, viewDn, vertDn);
			crystal.ApplyOrientationMatrix(ori);
			SaveOriMat = crystal.OriMat.Clone();

			GraphView.AddStructure(crystal);
			// Sets both this view model's selection and the graph view's, so CurrentCrystal now
			// returns the new crystal.
			PrimarySelection = GraphView.PrimarySelection = crystal;
			crystal.CellFrame.LineColor = GraphView.HiliteColor.Clone();
			crystal.CellFrame.Single = false;
			crystal.CellFrame.Show = ShowUnitCell;
			crystal.Axes.Show = ShowAxes;

			// The full info table reads CurrentCrystal, so it must come after the swap above.
			UpdateInfoFields();
			// The molecule's volume is worked out once, for the first crystal, away from the UI
			// thread.
			if (current == null)
				System.Threading.Tasks.Task.Run(() => CalculateMolecularVolumeForCrystal(crystal));

			// While ShowPreview is off the crystal is still swapped in, but nothing is drawn.
			if (ShowPreview)
			{
				GraphView.Draw(false);
			}
		}

		/// <summary>
		/// Moves the molecule in the plane of the screen by a drag of dx, dy pixels (y up), by
		/// shifting its centroid the same distance in fractional coordinates.
		/// </summary>
		public void MoveMolecule(double dx, double dy)
		{
			var crystal = CurrentCrystal;
			if (crystal == null) return;

			// Dividing by the plot scale turns pixels into Cartesian units, and the inverse
			// orientation matrix turns those into fractional shifts. At scale 20, for example, a
			// 40-pixel drag to the right is 2 units along screen x before conversion. Each
			// centroid setter requests its own preview, so one drag makes up to three requests,
			// which the preview thread may serve with fewer rebuilds.
			double scale = GraphView.PlotSpecs.Scale;
			CMMatrix invOriMat;
			CMMatrixMath.Invert(crystal.OriMat, out invOriMat);
			var delta = CMMatrixMath.MultiplyVector(invOriMat, new CMVector(dx / scale, dy / scale, 0));
			CentroidX += delta.X;
			CentroidY += delta.Y;
			CentroidZ += delta.Z;
		}

		/// <summary>
		/// Atoms take priority over bonds: the bond hit test runs only when no atom is under the
		/// point. The earlier selection is cleared first, so at most one atom or one bond stays
		/// selected.
		/// </summary>
		public void SelectAtomAtPoint(Point pt)
		{
			var crystal = CurrentCrystal;
			if (crystal == null) return;

			crystal.DeselectAll();

			CMStructure structure;
			var selection = GraphView.ObjectAtPoint(pt, typeof(CMAtom), out structure);
			if (selection != null)
			{
				var atom = selection as CMAtom;
				atom.Selected = true;
				StatusText = string.Format("Atom {0} ({1}).", atom.LabelForAtomOrSite(), atom.PrincipalElementSymbol());
			}
			else
			{
				selection = GraphView.ObjectAtPoint(pt, typeof(CMBond), out structure);
				if (selection != null)
				{
					var bond = selection as CMBond;
					bond.Selected = true;
					var atom1 = bond.Atom1;
					var atom2 = bond.Atom2;
					// The bond length is the distance between the two atoms' Cartesian
					// coordinates, shown to three decimals.
					var distance = CMVectorMath.VectorDistance(atom1.OrthoCoordinates, atom2.OrthoCoordinates);
					StatusText = string.Format("Bond from {0} - {1} ({2:F3} Å)", atom1.LabelForAtomOrSite(), atom2.LabelForAtomOrSite(), distance);
				}
				else
				{
					StatusText = string.Empty;
				}
			}

			GraphView.Draw(false);
		}

		/// <summary>
		/// Two-click measurement. A click on an atom selects it. If an atom was clicked before,
		/// both atoms are selected, the distance between them is shown and a measurement bond is
		/// added. A click on empty space clears the starting atom.
		/// </summary>
		public void MeasureDistanceAtPoint(Point pt)
		{
			var crystal = CurrentCrystal;
			if (crystal == null) return;

			// Clears the earlier selection and measurement bond, so only the latest pair is shown.
			crystal.DeselectAll();
			crystal.ClearSecondaryBonds();

			CMStructure structure;
			var atom = GraphView.ObjectAtPoint(pt, typeof(CMAtom), out structure) as CMAtom;
			if (atom != null)
			{
				atom.Selected = true;

				if (PrevClickedAtom != null)
				{
					PrevClickedAtom.Selected = true;
					var distance = CMVectorMath.VectorDistance(atom.OrthoCoordinates, PrevClickedAtom.OrthoCoordinates);
					StatusText = string.Format("Distance from atom {0} ({1}) to {2} ({3}): {4:F3} Å",
						atom.LabelForAtomOrSite(), atom.PrincipalElementSymbol(),
						PrevClickedAtom.LabelForAtomOrSite(), PrevClickedAtom.PrincipalElementSymbol(),
						distance);
					crystal.AddBondMeasurement(PrevClickedAtom, atom);
				}
				else
				{
					StatusText = string.Format("Atom {0} ({1}). Click to measure distance to a second atom.", atom.LabelForAtomOrSite(), atom.PrincipalElementSymbol());
				}

				// The clicked atom becomes the first atom of the next pair, so clicking A, then B,
				// then C measures A–B and then B–C. Clicking the same atom twice measures a
				// distance of 0.
				PrevClickedAtom = atom;
			}
			else
			{
				PrevClickedAtom = null;
				StatusText = string.Empty;
			}

			GraphView.Draw(false);
		}

		/// <summary>
		/// The change handler runs before the change is announced, so the tool strip and status
		/// text are already updated when bindings see the new tool.
		/// </summary>
		public CMPackingExplorerToolChoice CurrentTool
		{
			get => _currentTool;
			set
			{
				if (_currentTool == value) return;
				_currentTool = value;

				OnCurrentToolChanged();
				OnPropertyChanged(nameof(CurrentTool));
			}
		}

		public string StatusText
		{
			get => _statusText;
			private set
			{
				if (string.Equals(_statusText, value, StringComparison.Ordinal)) return;

				_statusText = value;
				OnPropertyChanged(nameof(StatusText));
			}
		}

		/// <summary>
		/// Also announces the two values derived from it.
		/// </summary>
		public double MaxDimension
		{
			get => _maxDimension;
			set
			{
				if (_maxDimension == value) return;
				_maxDimension = value;

				OnPropertyChanged(nameof(MaxDimensionForSlider));
				OnPropertyChanged(nameof(TickFrequency));
				OnPropertyChanged(nameof(MaxDimension));
			}
		}

		// range is -value to value, tick frequency must fit cleanly.
		//
		public double MaxDimensionForSlider => MaxDimension * 2;
		/// <summary>
		/// Half of the slider span less the smallest extent. For extents 8 and 2,
		/// MaxDimensionForSlider is 16 and the tick spacing is (16 − 2) × 0.5 = 7.
		/// </summary>
		public double TickFrequency => (MaxDimensionForSlider - MinDimension) * 0.5;

		public double MinDimension
		{
			get => _minDimension;
			set
			{
				if (_minDimension == value) return;
				_minDimension = value;

				OnPropertyChanged(nameof(TickFrequency));
				OnPropertyChanged(nameof(MinDimension));
			}
		}

		public double MaxWidth
		{
			get => _maxWidth;
			set
			{
				if (_maxWidth == value) return;
				_maxWidth = value;
				OnPropertyChanged(nameof(MaxWidth));
			}
		}

		public double MaxHeight
		{
			get => _maxHeight;
			set
			{
				if (_maxHeight == value) return;

				_maxHeight = value;
				OnPropertyChanged(nameof(MaxHeight));
			}
		}

		public double MaxDepth
		{
			get => _maxDepth;
			set
			{
				if (_maxDepth == value) return;

				_maxDepth = value;
				OnPropertyChanged(nameof(MaxDepth));
			}
		}

		public IEnumerable<Block> InfoOverview
		{
			get => _infoOverview;
			set
			{
				// BuildInfo assigns a new list each time, so this reference comparison never
				// matches and every rebuild is announced.
				if (Equals(InfoOverview, value)) return;

				_infoOverview = value;
				OnPropertyChanged(nameof(InfoOverview));
			}
		}

		/// <summary>
		/// A write through this setter, for example from a text field, rescales the cell through
		/// OnVolumeChanged. RebuildCrystal writes the field directly to avoid that.
		/// </summary>
		public double Volume
		{
			get => _volume;
			set
			{
				if (_volume == value) return;

				_volume = value;
				OnVolumeChanged();
				OnPropertyChanged(nameof(Volume));
			}
		}

		/// <summary>
		/// Each cell parameter setter calls CellParameterChanged. That method may write the other
		/// parameters again under the space group's constraints, and then it requests a preview.
		/// </summary>
		public double A
		{
			get => _a;
			set
			{
				if (_a == value) return;
				_a = value;

				OnAChanged();
				OnPropertyChanged(nameof(A));
			}
		}

		public double B
		{
			get => _b;
			set
			{
				if (_b == value) return;

				_b = value;
				OnBChanged();
				OnPropertyChanged(nameof(B));
			}
		}

		public double C
		{
			get => _c;
			set
			{
				if (_c == value) return;

				_c = value;
				OnCChanged();
				OnPropertyChanged(nameof(C));
			}
		}

		public double Alpha
		{
			get => _alpha;
			set
			{
				if (_alpha == value) return;

				_alpha = value;
				OnAlphaChanged();
				OnPropertyChanged(nameof(Alpha));
			}
		}

		public double Beta
		{
			get => _beta;
			set
			{
				if (_beta == value) return;

				_beta = value;
				OnBetaChanged();
				OnPropertyChanged(nameof(Beta));
			}
		}

		public double Gamma
		{
			get => _gamma;
			set
			{
				if (_gamma == value) return;
				_gamma = value;

				OnGammaChanged();
				OnPropertyChanged(nameof(Gamma));
			}
		}

		/// <summary>
		/// The typed symbol is validated on every change, without being written back to
		/// SpacegroupSymbol.
		/// </summary>
		public string EditingSpacegroupSymbol
		{
			get => _editingSpacegroupSymbol;
			set
			{
				if (string.Equals(_editingSpacegroupSymbol, value, StringComparison.Ordinal)) return;

				_editingSpacegroupSymbol = value;
				OnEditingSpacegroupSymbolChanged();
				OnPropertyChanged(nameof(EditingSpacegroupSymbol));
			}
		}

		public string SpacegroupSymbol
		{
			get => _spacegroupSymbol;
			set
			{
				if (string.Equals(_spacegroupSymbol, value, StringComparison.Ordinal)) return;

				_spacegroupSymbol = value;
				OnSpacegroupSymbolChanged();
				OnPropertyChanged(nameof(SpacegroupSymbol));
			}
		}
		
		/// <summary>
		/// Changing only the origin requests no preview. The value is read by the next rebuild and
		/// by space group validation.
		/// </summary>
		public OriginChoice OriginChoice
		{
			get => _originChoice;
			set
			{
				if (_originChoice == value) return;

				_originChoice = value;
				OnPropertyChanged(nameof(OriginChoice));
			}
		}

		public char CellChoice
		{
			get => _cellChoice;
			set
			{
				if (_cellChoice == value) return;

				_cellChoice = value;
				OnPropertyChanged(nameof(CellChoice));
			}
		}

		/// <summary>
		/// Number of cells shown along x, which is the width of the fractional range. The setter
		/// keeps the centre of the range and resizes the range around it.
		/// </summary>
		public double CellCountX
		{
			get => (RangeMax.X - RangeMin.X);
			set
			{
				// For example, a range of −0.9999 to 0.9999 has a count of 1.9998 and a centre of
				// 0; setting the count to 3 gives −1.5 to 1.5.
				if (CellCountX == value) return;

				SetCellCount(value, 0);

				// SetCellCount edits RangeMin and RangeMax in place through their indexers, so
				// their own setters never run. This setter therefore announces the derived counts,
				// the centring flags and the vectors itself.
				OnPropertyChanged(nameof(RangeMin));
				OnPropertyChanged(nameof(CellCountY));
				OnPropertyChanged(nameof(CellCountZ));
				OnPropertyChanged(nameof(IsXRangeCentredOnOrigin));
				OnPropertyChanged(nameof(IsYRangeCentredOnOrigin));
				OnPropertyChanged(nameof(IsZRangeCentredOnOrigin));
				OnPropertyChanged(nameof(RangeMax));
				OnPropertyChanged(nameof(CellCountX));
			}
		}

		public double CellCountY
		{
			get => (RangeMax.Y - RangeMin.Y);
			set
			{
				if (CellCountY == value) return;

				SetCellCount(value, 1);
				OnPropertyChanged(nameof(CellCountY));
			}
		}

		public double CellCountZ
		{
			get => (RangeMax.Z - RangeMin.Z);
			set
			{
				if (CellCountZ == value) return;

				SetCellCount(value, 2);
				OnPropertyChanged(nameof(CellCountZ));
			}
		}

		/// <summary>
		/// Keeps the centre of the range along one axis (0, 1 or 2 for x, y or z) and sets its
		/// width to cellCount, writing into the existing RangeMin and RangeMax vectors. For
		/// example, a centre of 0.5 and a count of 2 give −0.5 to 1.5. Always requests a preview.
		/// </summary>
		void SetCellCount( double cellCount, int iAxis )
		{
			var rangeCen = 0.5 * (RangeMin[iAxis] + RangeMax[iAxis]);

			RangeMin[iAxis] = rangeCen - 0.5 * cellCount;
			RangeMax[iAxis] = rangeCen + 0.5 * cellCount;

			UpdatePreview();
		}

		/// <summary>
		/// Assigning a new vector announces the counts and centring flags derived from it. Edits
		/// made in place through the indexer do not pass through this setter.
		/// </summary>
		public CMVector RangeMin
		{
			get => _rangeMin;
			set
			{
				if (Equals(_rangeMin, value)) return;

				_rangeMin = value;
				OnPropertyChanged(nameof(IsXRangeCentredOnOrigin));
				OnPropertyChanged(nameof(IsYRangeCentredOnOrigin));
				OnPropertyChanged(nameof(IsZRangeCentredOnOrigin));

				OnPropertyChanged(nameof(CellCountX));
				OnPropertyChanged(nameof(CellCountY));
				OnPropertyChanged(nameof(CellCountZ));
				OnPropertyChanged(nameof(RangeMin));
			}
		}

		public CMVector RangeMax
		{
			get => _rangeMax;
			set
			{
				if (Equals(_rangeMax, value)) return;

				_rangeMax = value;
				OnPropertyChanged(nameof(IsXRangeCentredOnOrigin));
				OnPropertyChanged(nameof(IsYRangeCentredOnOrigin));
				OnPropertyChanged(nameof(IsZRangeCentredOnOrigin));
				OnPropertyChanged(nameof(CellCountX));
				OnPropertyChanged(nameof(CellCountY));
				OnPropertyChanged(nameof(CellCountZ));
				OnPropertyChanged(nameof(RangeMax));
			}
		}

		/// <summary>
		/// True when the midpoint of the range is exactly 0. Setting it to true centres the range
		/// on 0, and setting it to false centres it on 0.5; the width is kept either way. For the
		/// default z range of 0 to 0.9999, true gives about −0.49995 to 0.49995.
		/// </summary>
		public bool IsXRangeCentredOnOrigin
		{
			get => 0.5 * (RangeMin.X + RangeMax.X) == 0.0;
			set
			{
				if (IsXRangeCentredOnOrigin == value) return;

				if (value)
					SetRangeCentre(0.0, 0);
				else
					SetRangeCentre(0.5, 0);

				OnPropertyChanged(nameof(IsXRangeCentredOnOrigin));
			}
		}

		public bool IsYRangeCentredOnOrigin
		{
			get => 0.5 * (RangeMin.Y + RangeMax.Y) == 0.0;
			set
			{
				if (IsYRangeCentredOnOrigin == value) return;

				if (value)
					SetRangeCentre(0.0, 1);

				else
					SetRangeCentre(0.5, 1);

				OnPropertyChanged(nameof(IsYRangeCentredOnOrigin));
			}
		}

		public bool IsZRangeCentredOnOrigin
		{
			get => 0.5 * (RangeMin.Z + RangeMax.Z) == 0.0;
			set
			{
				if (IsZRangeCentredOnOrigin == value) return;

				if (value)
					SetRangeCentre(0.0, 2);

				else
					SetRangeCentre(0.5, 2);

				OnPropertyChanged(nameof(IsZRangeCentredOnOrigin));
			}
		}

		/// <summary>
		/// Moves the range along one axis so that it is centred on rangeCen, keeping its width. The
		/// width is read before either end changes, so the result does not depend on the order of
		/// the two writes.
		/// </summary>
		void SetRangeCentre(double rangeCen, int iAxis)
		{
			if (iAxis < 0 || iAxis > 2)
			{
				Logger.Instance.WarnFormat("invalid slider axis: {0}", iAxis);
				return;
			}

			var cellCount = 0.0;
			if (iAxis == 0)
			{
				cellCount = CellCountX;
			}
			else if (iAxis == 1)
			{
				cellCount = CellCountY;
			}
			else if (iAxis == 2)
			{
				cellCount = CellCountZ;
			}

			RangeMin[iAxis] = rangeCen - 0.5 * cellCount;
			RangeMax[iAxis] = rangeCen + 0.5 * cellCount;

			UpdatePreview();
		}

		/// <summary>
		/// Estimated volume of one molecule, set by CalculateMolecularVolumeForCrystal. A value of
		/// 0 means it is not yet known, and the info table then shows the efficiency as still
		/// calculating.
		/// </summary>
		public double MolecularVolume
		{
			get => _molecularVolume;
			private set
			{
				if (_molecularVolume == value) return;

				_molecularVolume = value;
				OnPropertyChanged(nameof(MolecularVolume));
			}
		}

		/// <summary>
		/// Absolute rotation angle about x. The setter turns a change into a relative rotation of
		/// SourceMolecule through MoleculeRotated.
		/// </summary>
		public double ThetaX
		{
			get => _thetaX;
			set
			{
				if (_thetaX == value) return;
				_thetaX = value;

				OnThetaXChanged();
				OnPropertyChanged(nameof(ThetaX));
			}
		}

		public double ThetaY
		{
			get => _thetaY;
			set
			{
				if (_thetaY == value) return;

				_thetaY = value;
				OnThetaYChanged();
				OnPropertyChanged(nameof(ThetaY));
			}
		}

		public double ThetaZ
		{
			get => _thetaZ;
			set
			{
				if (_thetaZ == value) return;

				_thetaZ = value;
				OnThetaZChanged();
				OnPropertyChanged(nameof(ThetaZ));
			}
		}

		/// <summary>
		/// Fractional x position of the molecule's centroid in the cell. Each change requests a
		/// preview and announces CentroidPosition, since the coordinates may now match a preset or
		/// stop matching one.
		/// </summary>
		public double CentroidX
		{
			get => _centroidX;
			set
			{
				if (_centroidX == value) return;

				_centroidX = value;
				OnCentroidPositionChanged();
				OnPropertyChanged(nameof(CentroidPosition));
				OnPropertyChanged(nameof(CentroidX));
			}
		}

		public double CentroidY
		{
			get => _centroidY;
			set
			{
				if (_centroidY == value) return;

				_centroidY = value;
				OnCentroidPositionChanged();
				OnPropertyChanged(nameof(CentroidPosition));
				OnPropertyChanged(nameof(CentroidY));
			}
		}

		public double CentroidZ
		{
			get => _centroidZ;

			set
			{
				if (_centroidZ == value) return;

				_centroidZ = value;
				OnCentroidPositionChanged();
				OnPropertyChanged(nameof(CentroidPosition));
				OnPropertyChanged(nameof(CentroidZ));
			}
		}

		/// <summary>
		/// Preset. Setting it moves all three centroid coordinates to the same fraction: 0, 1/8,
		/// 1/4 or 1/2; reading it gives the preset the coordinates match, or Custom.
		/// </summary>
		public CMCentroidPosition CentroidPosition
		{
			get
			{
				// Exact comparison, so a centroid moved by dragging seldom lands on a preset and
				// reads as Custom.
				if (CentroidX != CentroidY || CentroidY != CentroidZ) return CMCentroidPosition.kCentroidPositionCustom;
				switch (CentroidX)
				{
					case 0: return CMCentroidPosition.kCentroidPositionOrigin;
					case 0.125: return CMCentroidPosition.kCentroidPositionEighth;
					case 0.25: return CMCentroidPosition.kCentroidPositionQuarter;
					case 0.5: return CMCentroidPosition.kCentroidPositionCentre;
					default: return CMCentroidPosition.kCentroidPositionCustom;
				}
			}
			set
			{
				// Custom has no case in the switch below. Setting it leaves the coordinates as
				// they are and only requests a preview.
				if (CentroidPosition == value) return;

				switch (value)
				{
					case CMCentroidPosition.kCentroidPositionOrigin:
						// Each assignment goes through a centroid setter that requests a preview.
						// The explicit call below asks once more, and requests made before the
						// preview thread wakes are served together.
						CentroidZ =
							CentroidY =
								CentroidX = 0;
						break;
					case CMCentroidPosition.kCentroidPositionEighth:
						CentroidZ =
							CentroidY =
								CentroidX = 0.125;
						break;
					case CMCentroidPosition.kCentroidPositionQuarter:
						CentroidZ =
							CentroidY =
								CentroidX = 0.25;
						break;
					case CMCentroidPosition.kCentroidPositionCentre:
						CentroidZ =
							CentroidY =
								CentroidX = 0.5;
						break;
				}

				OnCentroidPositionChanged();
				OnPropertyChanged(nameof(CentroidPosition));
			}
		}

		public double RotatorAngle
		{
			get => _rotatorAngle;
			set
			{
				if (_rotatorAngle == value) return;

				_rotatorAngle = value;
				OnPropertyChanged(nameof(RotatorAngle));
			}
		}

		/// <summary>
		/// Follows only whether the symbol could be converted. If the later symmetry check or index
		/// lookup fails, this is still true while SpacegroupInformation keeps its default text.
		/// </summary>
		public bool IsValidSpacegroup
		{
			get => _isValidSpacegroup;
			private set
			{
				if (_isValidSpacegroup == value) return;

				_isValidSpacegroup = value;
				OnPropertyChanged(nameof(IsValidSpacegroup));
			}
		}

		public string SpacegroupInformation
		{
			get => _spacegroupInformation;
			private set
			{
				if (string.Equals(_spacegroupInformation, value, StringComparison.Ordinal)) return;

				_spacegroupInformation = value;
				OnPropertyChanged(nameof(SpacegroupInformation));
			}
		}

		/// <summary>
		/// Set only within this class. While it is true, cell parameters are forced to match the
		/// space group's constraints on every cell edit and every validation.
		/// </summary>
		public bool ConstrainCellParameters
		{
			get => _constrainCellParameters;
			private set
			{
				if (_constrainCellParameters == value) return;

				_constrainCellParameters = value;
				OnPropertyChanged(nameof(ConstrainCellParameters));
			}
		}

		/// <summary>
		/// False when the space group ties the a length to another parameter. Read by the
		/// CanExecute of the x centre, x fit and volume fit commands.
		/// </summary>
		public bool HasUniqueAParameter
		{
			get => _hasUniqueAParameter;
			private set
			{
				if (_hasUniqueAParameter == value) return;

				_hasUniqueAParameter = value;
				OnPropertyChanged(nameof(HasUniqueAParameter));
			}
		}

		public bool HasUniqueBParameter
		{
			get => _hasUniqueBParameter;
			private set
			{
				if (_hasUniqueBParameter == value) return;

				_hasUniqueBParameter = value;
				OnPropertyChanged(nameof(HasUniqueBParameter));
			}
		}

		public bool HasUniqueCParameter
		{
			get => _hasUniqueCParameter;
			private set
			{
				if (_hasUniqueCParameter == value) return;

				_hasUniqueCParameter = value;
				OnPropertyChanged(nameof(HasUniqueCParameter));
			}
		}

		public bool HasUniqueAlphaParameter
		{
			get => _hasUniqueAlphaParameter;
			private set
			{
				if (_hasUniqueAlphaParameter == value) return;

				_hasUniqueAlphaParameter = value;
				OnPropertyChanged(nameof(HasUniqueAlphaParameter));
			}
		}

		public bool HasUniqueBetaParameter
		{
			get => _hasUniqueBetaParameter;
			private set
			{
				if (_hasUniqueBetaParameter == value) return;

				_hasUniqueBetaParameter = value;
				OnPropertyChanged(nameof(HasUniqueBetaParameter));
			}
		}

		public bool HasUniqueGammaParameter
		{
			get => _hasUniqueGammaParameter;
			private set
			{
				if (_hasUniqueGammaParameter == value) return;

				_hasUniqueGammaParameter = value;
				OnPropertyChanged(nameof(HasUniqueGammaParameter));
			}
		}

		/// <summary>
		/// Set to true by OnApplyCommand after the crystal has been handed to the callback.
		/// </summary>
		public bool Close // Not CanClose, sigh
		{
			get => _close;
			private set
			{
				if (_close == value) return;

				_close = value;
				OnPropertyChanged(nameof(Close));
			}
		}

		/// <summary>
		/// Changing this flag, the tolerance or the labelling only requests a preview;
		/// RebuildCrystal applies all three.
		/// </summary>
		public bool ShowCloseContacts
		{
			get => _showCloseContacts;
			set
			{
				if (_showCloseContacts == value) return;
				_showCloseContacts = value;

				OnShowCloseContactsChanged();
				OnPropertyChanged(nameof(ShowCloseContacts));
			}
		}

		public double CloseContactsTolerance
		{
			get => _closeContactsTolerance;
			set
			{
				if (_closeContactsTolerance == value) return;

				_closeContactsTolerance = value;
				OnCloseContactsToleranceChanged();
				OnPropertyChanged(nameof(CloseContactsTolerance));
			}
		}

		public bool LabelCloseContacts
		{
			get => _labelCloseContacts;
			set
			{
				if (_labelCloseContacts == value) return;
				_labelCloseContacts = value;

				OnLabelCloseContactsChanged();
				OnPropertyChanged(nameof(LabelCloseContacts));
			}
		}
		public ICommand ApplyCommand
		{
			get => _applyCommand;
			private set
			{
				if (Equals(_applyCommand, value)) return;

				_applyCommand = value;
				OnPropertyChanged(nameof(ApplyCommand));
			}
		}

		public ICommand SpacegroupBrowserCommand
		{
			get => _spacegroupBrowserCommand;
			private set
			{
				if (Equals(_spacegroupBrowserCommand, value)) return;

				_spacegroupBrowserCommand = value;
				OnPropertyChanged(nameof(SpacegroupBrowserCommand));
			}
		}

		public ICommand SymmetryPresetCommand
		{
			get => _symmetryPresetCommand;
			private set
			{
				if (Equals(_symmetryPresetCommand, value)) return;

				_symmetryPresetCommand = value;
				OnPropertyChanged(nameof(SymmetryPresetCommand));
			}
		}

		public ICommand CentreXCommand
		{
			get => _centreXCommand;
			private set
			{
				if (Equals(_centreXCommand, value)) return;

				_centreXCommand = value;
				OnPropertyChanged(nameof(CentreXCommand));
			}
		}

		public ICommand CentreYCommand
		{
			get => _centreYCommand;
			private set
			{
				if (Equals(_centreYCommand, value)) return;

				_centreYCommand = value;
				OnPropertyChanged(nameof(CentreYCommand));
			}
		}

		public ICommand CentreZCommand
		{
			get => _centreZCommand;
			private set
			{
				if (Equals(_centreZCommand, value)) return;

				_centreZCommand = value;
				OnPropertyChanged(nameof(CentreZCommand));
			}
		}

		public ICommand FitXCommand
		{
			get => _fitXCommand;
			private set
			{
				if (Equals(_fitXCommand, value)) return;

				_fitXCommand = value;
				OnPropertyChanged(nameof(FitXCommand));
			}
		}

		public ICommand FitYCommand
		{
			get => _fitYCommand;
			private set
			{
				if (Equals(_fitYCommand, value)) return;

				_fitYCommand = value;
				OnPropertyChanged(nameof(FitYCommand));
			}
		}

		public ICommand FitZCommand
		{
			get => _fitZCommand;
			private set
			{
				if (Equals(_fitZCommand, value)) return;

				_fitZCommand = value;
				OnPropertyChanged(nameof(FitZCommand));
			}
		}

		public ICommand FitVolumeCommand
		{
			get => _fitVolumeCommand;
			private set
			{
				if (Equals(_fitVolumeCommand, value)) return;

				_fitVolumeCommand = value;
				OnPropertyChanged(nameof(FitVolumeCommand));
			}
		}

		public ICommand ExpandGroupsCommand
		{
			get => _expandGroupsCommand;
			private set
			{
				if (Equals(_expandGroupsCommand, value)) return;

				_expandGroupsCommand = value;
				OnPropertyChanged(nameof(ExpandGroupsCommand));
			}
		}

		public ICommand CollapseGroupsCommand
		{
			get => _collapseGroupsCommand;
			private set
			{
				if (Equals(_collapseGroupsCommand, value)) return;

				_collapseGroupsCommand = value;
				OnPropertyChanged(nameof(CollapseGroupsCommand));
			}
		}

		public ICommand AutoCloseGroupsCommand
		{
			get => _autoCloseGroupsCommand;
			private set
			{
				if (Equals(_autoCloseGroupsCommand, value)) return;

				_autoCloseGroupsCommand = value;
				OnPropertyChanged(nameof(AutoCloseGroupsCommand));
			}
		}

		public string Title
		{
			get => _title;
			private set
			{
				if (string.Equals(_title, value, StringComparison.Ordinal)) return;

				_title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		public ICommand ZoomInCommand
		{
			get => _zoomInCommand;
			private set
			{
				if (Equals(_zoomInCommand, value)) return;

				_zoomInCommand = value;
				OnPropertyChanged(nameof(ZoomInCommand));
			}
		}

		public ICommand ZoomOutCommand
		{
			get => _zoomOutCommand;
			private set
			{
				if (Equals(_zoomOutCommand, value)) return;

				_zoomOutCommand = value;
				OnPropertyChanged(nameof(ZoomOutCommand));
			}
		}

		public ICommand AutoScaleCommand
		{
			get => _autoScaleCommand;
			private set
			{
				if (Equals(_autoScaleCommand, value)) return;

				_autoScaleCommand = value;
				OnPropertyChanged(nameof(AutoScaleCommand));
			}
		}

		public ICommand SpinCommand
		{
			get => _spinCommand;
			private set
			{
				if (Equals(_spinCommand, value)) return;

				_spinCommand = value;
				OnPropertyChanged(nameof(SpinCommand));
			}
		}

		public CMStructure PrimarySelection
		{
			get => _primarySelection;
			private set
			{
				if (Equals(_primarySelection, value)) return;

				_primarySelection = value;
				OnPropertyChanged(nameof(PrimarySelection));
			}
		}

		public bool ShowViewDirection
		{
			get => _showViewDirection;
			set
			{
				if (_showViewDirection == value) return;
				_showViewDirection = value;

				OnPropertyChanged(nameof(ShowViewDirection));
			}
		}

		public bool AutoRotate
		{
			get => _autoRotate;
			set
			{
				if (_autoRotate == value) return;
				_autoRotate = value;

				OnPropertyChanged(nameof(AutoRotate));
			}
		}

		/// <summary>
		/// Read by UpdatePreview and by several handlers. Turning it on does not request a preview
		/// by itself.
		/// </summary>
		public bool ShowPreview
		{
			get => _showPreview;
			set
			{
				if (_showPreview == value) return;
				_showPreview = value;
				OnPropertyChanged(nameof(ShowPreview));
			}
		}

		public bool ShowUnitCell
		{
			get => _showUnitCell;
			set
			{
				if (_showUnitCell == value) return;
				_showUnitCell = value;

				OnShowUnitCellChanged();
				OnPropertyChanged(nameof(ShowUnitCell));
			}
		}

		public bool ShowAxes
		{
			get => _showAxes;
			set
			{
				if (_showAxes == value) return;
				_showAxes = value;

				OnShowAxesChanged();
				OnPropertyChanged(nameof(ShowAxes));
			}
		}

		public bool ShowLabels
		{
			get => _showLabels;
			set
			{
				if (_showLabels == value) return;
				_showLabels = value;

				OnShowLabelsChanged();
				OnPropertyChanged(nameof(ShowLabels));
			}
		}

		public bool ShowGrid
		{
			get => _showGrid;
			set
			{
				if (_showGrid == value) return;
				_showGrid = value;

				OnShowGridChanged();
				OnPropertyChanged(nameof(ShowGrid));
			}
		}

		public bool ShowScalebar
		{
			get => _showScalebar;
			set
			{
				if (_showScalebar == value) return;
				_showScalebar = value;

				OnShowScalebarChanged();
				OnPropertyChanged(nameof(ShowScalebar));
			}
		}

		public bool UseStereo
		{
			get => _useStereo;
			set
			{
				if (_useStereo == value) return;

				_useStereo = value;
				OnUseStereoChanged();
				OnPropertyChanged(nameof(UseStereo));
			}
		}

		/// <summary>
		/// The GraphView check keeps these handlers quiet during construction, before GraphView
		/// exists. After that, they act on the crystal that is shown.
		/// </summary>
		private void OnShowUnitCellChanged()
		{
			if (GraphView != null)
			{
				CurrentCrystal.CellFrame.Show = ShowUnitCell;
				CurrentCrystal.RedimensionPlot();
				GraphView.Draw(false);
			}
		}

		private void OnShowGridChanged()
		{
			if (GraphView != null)
			{
				// Grid and stereo are stored on the plot specs of the shown crystal.
				// RespondToCrystalRebuilt clones those specs into the next crystal, so both
				// settings carry over.
				GraphView.PrimarySelection.PlotSpecs.ShowGrid = ShowGrid;
				GraphView.Draw(false);
			}
		}

		private void OnShowAxesChanged()
		{
			if (GraphView != null)
			{
				GraphView.PrimarySelection.Axes.Show = ShowAxes;
				GraphView.Draw(false);
			}
		}

		private void OnShowLabelsChanged()
		{
			if (GraphView != null)
			{
				ShowLabels = !CurrentCrystal.AreAtomLabelsVisible();
				CurrentCrystal.ShowAtomLabels(ShowLabels);
				GraphView.Draw(false);
			}
		}

		private void OnShowScalebarChanged()
		{
			if (GraphView != null)
			{
				// The scale bar belongs to the graph view rather than to a crystal, so it is not
				// affected by rebuilds.
				GraphView.ScaleBar.IsVisible = ShowScalebar;
				GraphView.Draw(false);
			}
		}

		private void OnUseStereoChanged()
		{
			if (GraphView != null)
			{
				GraphView.PrimarySelection.PlotSpecs.UseStereo = UseStereo;
				GraphView.Draw(false);
			}
		}

		/// <summary>
		/// Also announces CurrentCrystal, which is read through the graph view.
		/// </summary>
		public VMPackingExplorerGraphView GraphView
		{
			get => _graphView;
			private set
			{
				if (Equals(_graphView, value)) return;

				_graphView = value;
				OnPropertyChanged(nameof(CurrentCrystal));
				OnPropertyChanged(nameof(GraphView));
			}
		}

		public CMToolbar Toolbar
		{
			get => _toolbar;
			private set
			{
				if (Equals(_toolbar, value)) return;

				_toolbar = value;
				OnPropertyChanged(nameof(Toolbar));
			}
		}

		public VMSpacegroupBrowser SpacegroupBrowser
		{
			get => _spacegroupBrowser;
			private set
			{
				if (Equals(_spacegroupBrowser, value)) return;

				_spacegroupBrowser = value;
				OnPropertyChanged(nameof(SpacegroupBrowser));
			}
		}

		public VMRotator VMRotator
		{
			get => _vmRotator;
			private set
			{
				if (Equals(_vmRotator, value)) return;

				_vmRotator = value;
				OnPropertyChanged(nameof(VMRotator));
			}
		}

		public VMSymmetryExplorerViewDirection VMViewDirection
		{
			get => _vmViewDirection;
			private set
			{
				if (Equals(_vmViewDirection, value)) return;

				_vmViewDirection = value;
				OnPropertyChanged(nameof(VMViewDirection));
			}
		}

		public CMColor BackgroundColor
		{
			get => _backgroundColour;
			set
			{
				if (Equals(_backgroundColour, value)) return;

				_backgroundColour = value;
				OnPropertyChanged(nameof(BackgroundColor));
			}
		}

		public VMInspectorPanelBase InfoInspector
		{
			get => _infoInspector;
			private set
			{
				if (Equals(_infoInspector, value)) return;

				_infoInspector = value;
				OnPropertyChanged(nameof(InfoInspector));
			}
		}

		public VMInspectorPanelBase SymmetryInspector
		{
			get => _symmetryInspector;
			private set
			{
				if (Equals(_symmetryInspector, value)) return;

				_symmetryInspector = value;
				OnPropertyChanged(nameof(SymmetryInspector));
			}
		}

		public VMInspectorPanelBase UnitCellInspector
		{
			get => _unitCellInspector;
			private set
			{
				if (Equals(_unitCellInspector, value)) return;

				_unitCellInspector = value;
				OnPropertyChanged(nameof(UnitCellInspector));
			}
		}

		public VMInspectorPanelBase PositionInspector
		{
			get => _positionInspector;
			private set
			{
				if (Equals(_positionInspector, value)) return;

				_positionInspector = value;
				OnPropertyChanged(nameof(PositionInspector));
			}
		}

		public VMInspectorPanelBase RangeInspector
		{
			get => _rangeInspector;
			private set
			{
				if (Equals(_rangeInspector, value)) return;

				_rangeInspector = value;
				OnPropertyChanged(nameof(RangeInspector));
			}
		}

		public VMCloseContactsInspector CloseContactsInspector
		{
			get => _closeContactsInspector;
			private set
			{
				if (Equals(_closeContactsInspector, value)) return;

				_closeContactsInspector = value;
				OnPropertyChanged(nameof(CloseContactsInspector));
			}
		}

		/// <summary>
		/// The graph view's primary selection when it is a crystal, and null otherwise. It is null
		/// before the first preview arrives.
		/// </summary>
		private CMCrystal CurrentCrystal => GraphView?.PrimarySelection as CMCrystal;

		/// <summary>
		/// Requests a preview on any property change of the sender.
		/// </summary>
		private void VMSymmetryExplorer_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			UpdatePreview();
		}

		/// <summary>
		/// Validates the typed symbol without writing it back (update is false) and then requests a
		/// preview. Does nothing while Updating is true.
		/// </summary>
		private void OnEditingSpacegroupSymbolChanged()
		{
			if (!Updating)
			{
				ValidateSpacegroupAndUpdate(EditingSpacegroupSymbol, update: false);

				if (ShowPreview) UpdatePreview();
			}
		}

		private void OnSpacegroupSymbolChanged()
		{
			if (!Updating)
			{
				ValidateSpacegroupAndUpdate(SpacegroupSymbol, update: false);

				if (ShowPreview) UpdatePreview();
			}
		}

		private void OnCentroidPositionChanged()
		{
			if (!Updating && ShowPreview)
			{
				UpdatePreview();
			}
		}

		private void OnAChanged()
		{
			CellParameterChanged();
		}

		private void OnBChanged()
		{
			CellParameterChanged();
		}

		private void OnCChanged()
		{
			CellParameterChanged();
		}

		private void OnAlphaChanged()
		{
			CellParameterChanged();
		}

		private void OnBetaChanged()
		{
			CellParameterChanged();
		}

		private void OnGammaChanged()
		{
			CellParameterChanged();
		}

		/// <summary>
		/// With constraints on, the applied symbol's constraints are reapplied after every cell
		/// edit, so a tied parameter snaps back or follows the edited one. Nothing runs while
		/// Updating is true or ShowPreview is off, and that includes the constraint step.
		/// </summary>
		private void CellParameterChanged()
		{
			if (!Updating && ShowPreview)
			{
				if (ConstrainCellParameters)
				{
					if (!string.IsNullOrEmpty(SpacegroupSymbol))
					{
						ConstrainCellParametersWithSpacegroupChars(StringUtils.ToUTF8(SpacegroupSymbol, true));
					}
				}

				UpdatePreview();
			}
		}

		/// <summary>
		/// Rescales the cell to the typed volume while keeping the angles. CStar is the reciprocal
		/// c length, so A·B·sin(γ)/CStar equals the shown crystal's volume when A, B and γ match
		/// it. The lengths a and b are scaled by the cube root of the ratio of new to old volume.
		/// Then c is solved from c* = a·b·sin(γ)/V and c = 1/(c*·sin(α*)·sin(β)), which gives
		/// exactly the new volume. Updating blocks the length handlers, and one preview is
		/// requested at the end.
		/// </summary>
		private void OnVolumeChanged()
		{
			// Called after Volume has been set e.g. from a text-field

			if (Updating) return;
			Updating = true;

			var crystal = CurrentCrystal;
			if (crystal != null)
			{
				var newBaseArea = A * B * MathExtension.Sind(Gamma) / crystal.CStar;
				var newVolume = Volume;
				// For a 10 × 10 × 10 cubic cell of volume 1000 set to 8000, zScale is 8^0.33333 ≈
				// 1.99998, so a ≈ b ≈ 19.9998.
				var zScale = Math.Pow(newVolume / newBaseArea, 0.33333);
				var a = A * zScale;
				var b = B * zScale;

				var acalc = a * b * MathExtension.Sind(Gamma) / newVolume;
				// This is the reciprocal angle α*, computed from the direct angles; it is 90 when
				// all three angles are 90.
				var beta = MathExtension.Acosd((MathExtension.Cosd(Beta) * MathExtension.Cosd(Gamma) - MathExtension.Cosd(Alpha)) /
				             (MathExtension.Sind(Beta) * MathExtension.Sind(Gamma)));
				// In the cubic example, c = 8000 / (19.9998²) ≈ 20.0004, so a·b·c gives 8000
				// exactly, despite the rounded cube root.
				var c = 1 / (acalc * MathExtension.Sind(beta) * MathExtension.Sind(Beta));

				A = a;
				B = b;
				C = c;

				UpdatePreview();
			}

			Updating = false;
		}


		private void OnThetaXChanged()
		{
			MoleculeRotated();
		}

		private void OnThetaYChanged()
		{
			MoleculeRotated();
		}

		private void OnThetaZChanged()
		{
			MoleculeRotated();
		}

		/// <summary>
		/// Rotates the molecule by the change since the last saved angles, then moves the saved
		/// angles up to the current ones and asks for a new preview.
		/// </summary>
		private void MoleculeRotated()
		{
			if (!Updating)
			{
				double diffX = ThetaX - SaveThetaX;
				double diffY = ThetaY - SaveThetaY;
				double diffZ = ThetaZ - SaveThetaZ;

				if (diffX != 0.0 || diffY != 0.0 || diffZ != 0.0)
				{
					// Only the difference is applied. Moving a slider from 30 to 45 rotates the
					// molecule by 15 about that axis, not by 45.
					SourceMolecule.Rotate((float)diffX, (float)diffY, (float)diffZ);
					SaveThetaX = ThetaX; SaveThetaY = ThetaY; SaveThetaZ = ThetaZ;
					UpdatePreview();
				}
			}
		}

		private void OnShowCloseContactsChanged()
		{
			UpdatePreview();
		}

		private void OnCloseContactsToleranceChanged()
		{
			UpdatePreview();
		}

		private void OnLabelCloseContactsChanged()
		{
			UpdatePreview();
		}

		/// <summary>
		/// The first switch sets the tool strip and, for the two rotate tools, whether a drag turns
		/// the molecule or the whole crystal. The second switch sets the hint text. A tool not
		/// listed in a switch leaves that part unchanged. Skipped while Updating is true, which is
		/// why the constructor calls it again at the end.
		/// </summary>
		private void OnCurrentToolChanged()
		{
			if (Updating) return;

			switch (CurrentTool)
			{
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceRotate:
					GraphView.RotateMolecule = false;
					GraphView.ToolStrip.Rotate.IsChecked = true;
					break;
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceRotateMolecule:
					GraphView.RotateMolecule = true;
					GraphView.ToolStrip.Rotate.IsChecked = true;
					break;
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceArrow:
					GraphView.ToolStrip.Arrow.IsChecked = true;
					break;
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceMove:
					GraphView.ToolStrip.Move.IsChecked = true;
					break;
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceBondDistance:
					GraphView.ToolStrip.BondDistance.IsChecked = true;
					break;
			}

			switch (CurrentTool)
			{
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceBondDistance:
					StatusText = "Click on two atoms to measure their separation.";
					break;
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceArrow:
					StatusText = "Click on an atom or bond for info.";
					break;
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceRotate:
					StatusText = "Click-and-drag to rotate the entire crystal";
					break;
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceRotateMolecule:
					StatusText = "Click-and-drag to rotate molecule relative to crystal";
					break;
				case CMPackingExplorerToolChoice.kPackingExplorerToolChoiceMove:
					StatusText = "Click-and-drag to move molecule inside crystal";
					break;
			}
		}

		/// <summary>
		/// Sets the static image root and prefix on CMToolbarItem before adding items, so they
		/// apply to every toolbar item in the process. Most items toggle one display flag whose
		/// setter redraws. The spin and autoscale items use command properties that the constructor
		/// has already assigned before calling this method.
		/// </summary>
		private void BuildToolbar()
		{
			Toolbar = new CMToolbar();
			CMToolbarItem.ImageRoot = "/AlreDor;component";
			CMToolbarItem.ImagePrefix = "CM";

			Toolbar.AddItem(new CMToolbarOrientationItemMoleculeToCrystal(SpinCommand)
				{
					Alignment = HorizontalAlignment.Center
				}
			);

			Toolbar.AddItem(
				new CMToolbarItem
				{
					Text = "AutoScale",
					ExecuteCommand = AutoScaleCommand,
					Alignment = HorizontalAlignment.Center
				}
			);

			Toolbar.AddItem(
				new CMToolbarItem()
			{
					Text = "Stereo",
					ExecuteCommand = new DelegateCommand(() => UseStereo = !UseStereo),
					Alignment = HorizontalAlignment.Center
				}
			);

			Toolbar.AddItem(
				new CMToolbarItem()
				{
					Text = "Unit Cell",
					ImagePath = "UnitCell",
					ExecuteCommand = new DelegateCommand(() => ShowUnitCell = !ShowUnitCell),
					Alignment = HorizontalAlignment.Center
				}
			);

			Toolbar.AddItem(
				new CMToolbarItem()
				{
					Text = "Axes",
					ExecuteCommand = new DelegateCommand(() => ShowAxes = !ShowAxes),
					Alignment = HorizontalAlignment.Center
				}
			);

			Toolbar.AddItem(
				new CMToolbarItem()
				{
					Text = "Labels",
					ImagePath = "LabelOff",
					ExecuteCommand = new DelegateCommand(() => ShowLabels = !ShowLabels),
					Alignment = HorizontalAlignment.Center
				}
			);

			Toolbar.AddItem(
				new CMToolbarItem()
				{
					Text = "Grid",
					ImagePath = "Range",
					ExecuteCommand = new DelegateCommand(() => ShowGrid = !ShowGrid),
					Alignment = HorizontalAlignment.Center
				}
			);

			Toolbar.AddItem(
				new CMToolbarItem()
				{
					Text = "Scale Bar",
					ImagePath = "ScaleBar",
					ExecuteCommand = new DelegateCommand(() => ShowScalebar = !ShowScalebar),
					Alignment = HorizontalAlignment.Center
				}
			);

			Toolbar.CommitDefaultToolbar();
		}

		/// <summary>
		/// Angles are zeroed before the saved angles. If the angles were nonzero, the setters first
		/// rotate the molecule back by the saved amounts; for example, a saved x angle of 30 gives
		/// a rotation of −30.
		/// </summary>
		private void LoadNewCrystal()
		{
			ThetaX = ThetaY = ThetaZ = 0.0;
			SaveThetaX = SaveThetaY = SaveThetaZ = 0.0;

			if (ShowPreview)
			{
				UpdatePreview();
			}
		}

		#region Command handling

		private void OnZoomInCommand()
		{
			// Nothing happens while the graph view has no plot specs.
			var plotSpecs = GraphView.PlotSpecs;
			if (plotSpecs != null)
			{
				plotSpecs.Scale *= (1 + CMMoleculeToCrystalScaleIncrement);
				GraphView.Draw(false);
			}
		}

		private void OnZoomOutCommand()
		{
			var plotSpecs = GraphView.PlotSpecs;
			if (plotSpecs != null)
			{
				plotSpecs.Scale /= (1 + CMMoleculeToCrystalScaleIncrement);
				GraphView.Draw(false);
			}
		}

		/// <summary>
		/// Flips the flag and toggles rotation on the graph view. End calls the same
		/// AutoRotate(null) to stop rotation when IsAutoRotating is set.
		/// </summary>
		private void OnSpinCommand()
		{
			AutoRotate = ! AutoRotate;
			GraphView.AutoRotate(null);
		}

		private void OnAutoScaleCommand()
		{
			GraphView.ResetScaleToFitContent();
			GraphView.Draw(false);
		}

		/// <summary>
		/// Callback from the view direction panel. When normalPlane is true, viewDn holds the h, k,
		/// l indices of a plane, whose normal is turned into a lattice vector before use.
		/// </summary>
		private void OnSetViewDirectionCommand(CMVector viewDn, CMVector vertDn, bool normalPlane)
		{
			if (normalPlane)
			{
				SetViewDirectionWithPlaneNormal(viewDn, vertDn);
			}
			else
			{
				SetViewDirectionWithLatticeVector(viewDn, vertDn);
			}
		}

		private void SetViewDirectionWithPlaneNormal(CMVector normDn, CMVector vertDn)
		{
			var dirCellMatrix = CurrentCrystal.DirectMetricTensor;
			var viewDn = CMVectorMath.LatticeVectorFromHKL(normDn.H, normDn.K, normDn.L, dirCellMatrix);
			SetViewDirectionWithLatticeVector(viewDn, vertDn);
		}

		/// <summary>
		/// Only the shown crystal is turned. The next rebuild keeps this view because
		/// RespondToCrystalRebuilt copies the view direction and vertical from it.
		/// </summary>
		private void SetViewDirectionWithLatticeVector(CMVector viewDn, CMVector vertDn)
		{
			CurrentCrystal.SetViewDirectionWithLatticeVector(viewDn, vertDn);
			GraphView.Draw(false);
		}

		/// <summary>
		/// Stops the preview thread and waits for it, so no rebuild is running or about to post
		/// while the crystal is copied. A clone is handed over, so the main window works on its own
		/// object rather than the one this view shows. No previews are built after this.
		/// </summary>
		private void OnApplyCommand()
		{
			PreviewThreadTermHandle.Set();
			PreviewThread.Join();  // wait til finished
			// Let any preview already queued for the UI thread reach the view before copying.
			Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
			CopyCrystalToMainWindowCallback((CMCrystal)CurrentCrystal.Clone());
			Close = true;
		}

		/// <summary>
		/// A null or empty preset is ignored. The symbol is written with Updating set, so its
		/// change handler does not validate it first. It is then validated once, with update true
		/// so that the symbol is replaced by its converted form, and with updateBrowser false so
		/// that the browser is not searched.
		/// </summary>
		private void OnSymmetryPresetCommand(string preset)
		{
			if ( ! string.IsNullOrEmpty(preset))
			{
				Updating = true;
				SpacegroupSymbol = preset;
				Updating = false;

				ValidateSpacegroupAndUpdate(SpacegroupSymbol, update: true, updateBrowser: false);

				if (ShowPreview) UpdatePreview();
			}
		}

		/// <summary>
		/// Moves the centroid to the middle of the cell along one axis; the setter requests the
		/// preview.
		/// </summary>
		private void OnCentreXCommand()
		{
			CentroidX = 0.5;
		}

		private void OnCentreYCommand()
		{
			CentroidY = 0.5;
		}

		private void OnCentreZCommand()
		{
			CentroidZ = 0.5;
		}

		/// <summary>
		/// Fits all three lengths in turn, each from the same shown crystal, and then requests a
		/// preview once more; each length setter may already have requested one.
		/// </summary>
		private void OnFitVolumeCommand()
		{
			FitCellDimension(0);
			FitCellDimension(1);
			FitCellDimension(2);
			UpdatePreview();
		}

		private void OnFitXCommand()
		{
			FitCellDimension(0);
			UpdatePreview();
		}

		private void OnFitYCommand()
		{
			FitCellDimension(1);
			UpdatePreview();
		}

		private void OnFitZCommand()
		{
			FitCellDimension(2);
			UpdatePreview();
		}

		/// <summary>
		/// Sets one cell length so that the cell just spans the shown crystal's sites along that
		/// axis. Each site's fractional coordinate is widened by its radius, converted to a
		/// fraction of the current length. The overall fractional span is found, and the new length
		/// is that span times the current length. For example, a length of 10 with sites at 0.2 and
		/// 0.6 and radius 1 gives −0.1 to 0.7, a span of 0.8, so the length becomes 8.
		/// </summary>
		void FitCellDimension(int index)
		{
			if (index < 0 || index > 2)
			{
				Logger.Instance.WarnFormat("invalid axial index {0}", index);
				return;
			}

			var crystal = CurrentCrystal;
			if (crystal == null) return;

			var latticeLengths = new[] { A, B, C };
			var latticeIndices = new List<string> { "A", "B", "C" };
			var cell = latticeLengths[index];
			var index2 = latticeIndices[index];

			// Start values lie beyond any real fraction, so the first site sets both ends.
			var minExtent = 9.99e99;
			var maxExtent = -minExtent;

			foreach (var site in crystal.Sites)
			{
				var sitePos = site.FracCoordinates[index];
				var siteExtent = site.Radius / cell;
				var siteMin = sitePos-siteExtent;
				var siteMax = sitePos+siteExtent;

				if (siteMin < minExtent) minExtent = siteMin;
				if (siteMax > maxExtent) maxExtent = siteMax;
			}

			var extent = Math.Abs(maxExtent - minExtent);
			var actualLength = cell * extent;
			
			// Looks up property A, B or C by name and writes it through its setter, so the full
			// change handling runs. The index was range-checked above, so the lookup finds one of
			// the three double properties.
			var propInfo = GetType().GetProperty(index2);
			
			propInfo.SetValue(this, Convert.ChangeType(actualLength, propInfo.PropertyType), null);
		}

		/// <summary>
		/// Expands every panel in the list, including the close contacts panel.
		/// </summary>
		private void OnExpandGroupsCommand()
		{
			foreach (var inspector in Inspectors)
			{
				inspector.IsExpanded = true;
			}
		}

		private void OnCollapseGroupsCommand()
		{
			foreach (var inspector in Inspectors)
			{
				inspector.IsExpanded = false;
			}
		}

		#endregion

		#region Spacegroup symbols

		/// <summary>
		/// Reacts only to the browser's SpacegroupSelected change, and only when a space group is
		/// selected. The symbol and origin are written with Updating set, so the symbol setter does
		/// not validate them first. A single validation then rewrites the symbol to its converted
		/// form and leaves the browser as it is.
		/// </summary>
		private void SpacegroupInSpacegroupBrowserChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(SpacegroupBrowser, s => s.SpacegroupSelected))
			{
				if (SpacegroupBrowser.SpacegroupSelected == null) return;

				Updating = true;

				SpacegroupSymbol = SpacegroupBrowser.SpacegroupString;
				OriginChoice = EnumConverter<OriginChoice>.ToEnum(SpacegroupBrowser.OriginChoiceNumber);

				Updating = false;
				ValidateSpacegroupAndUpdate(SpacegroupSymbol, update: true, updateBrowser: false);

				if (ShowPreview) UpdatePreview();
			}
		}

		/// <summary>
		/// Checks a symbol and fills in the message, the validity flag, the cell choice and, when
		/// constraints are on, the cell parameters. The symbol is converted together with the
		/// origin choice and then checked against the current angles, which also yields the crystal
		/// system. Only when the space group index is found is the full message built and, if
		/// requested, the applied symbol and the browser updated.
		/// </summary>
		private void ValidateSpacegroupAndUpdate(string spacegroupSymbol, bool update, bool updateBrowser = true)
		{
			Updating = true;

			// Default text, kept whenever any step after the start fails.
			string msg = "Symbol not recognized";
			var symbolConverted = false;
			var spacegroupIndex = 0;

			// Reset before checking, so a failing symbol keeps no cell choice left from an earlier
			// one.
			CellChoice = CMSpaceGroups.CellChoiceNone;

			// An empty symbol skips every check and keeps the default message. The symbol must not
			// be null, since its Length is read here.
			if (spacegroupSymbol.Length > 0)
			{
				var nextCrystalSystem = 0;
				var tempSpacegroupSymbol = StringUtils.ToUTF8(spacegroupSymbol);

				var cOriginChoice = (int)OriginChoice;

				symbolConverted = CMSpaceGroups.ConvertSpacegroupSymbol(
					ref tempSpacegroupSymbol, ref cOriginChoice);

				if (symbolConverted)
				{
					OriginChoice = EnumConverter<OriginChoice>.ToEnum(cOriginChoice);

					if (CMSpaceGroups.CheckSymmetry(ref tempSpacegroupSymbol, cOriginChoice,
						Alpha, Beta, Gamma, ref nextCrystalSystem))
					{
						// Only R symbols get a cell choice: rhombohedral for the trigonal system
						// and hexagonal for the hexagonal system. Any other system leaves none.
						if (tempSpacegroupSymbol[0] == 'R')
						{
							if (nextCrystalSystem == (int)CrystalSystem.kCrystalSystemTrigonal)
							{
								CellChoice = CMSpaceGroups.CellChoiceRhombohedral;
							}
							else if (nextCrystalSystem == (int)CrystalSystem.kCrystalSystemHexagonal)
							{
								CellChoice = CMSpaceGroups.CellChoiceHexagonal;
							}
						}

						if (CMSpaceGroups.GetSpacegroupIndex(tempSpacegroupSymbol,
							cOriginChoice, CellChoice, ref spacegroupIndex))
						{
							// Gives text of the form "<system> space group (No. n): ", followed by
							// any cell choice text and then the count of general equivalent
							// positions.
							msg = string.Format(CultureInfo.InvariantCulture,
								"{0} space group (No. {1}): ",
								CMSpaceGroups.CrystalSystemNameWithIndex(
							    nextCrystalSystem),
								CMSpaceGroups.Spacegroups[spacegroupIndex].num);

							var tempString = "";
							if (CMSpaceGroups.GetCellChoiceDescription(
						 CMSpaceGroups.Spacegroups[spacegroupIndex]
										 .cellChoice, ref tempString))
							{
								msg += ": " + tempString;
							}

							msg += string.Format(CultureInfo.InvariantCulture,
								"{0} general equivalent positions.",
								CMSpaceGroups.Spacegroups[spacegroupIndex].numGEPs);

							if (update)
							{
								// This write happens while Updating is set, so the symbol's change
								// handler does not validate it again.
								SpacegroupSymbol = StringUtils.FromUTF8(tempSpacegroupSymbol);
							}

							if (updateBrowser)
								SpacegroupBrowser.FindSpacegroup(spacegroupSymbol,
							     (int)OriginChoice,
										 CellChoice);
						}
					}
				}
			}

			SpacegroupInformation = msg;
			IsValidSpacegroup = symbolConverted;

			// Deal with constraints by setting cell parameters 'properly'
			if (ConstrainCellParameters)
			{
				// Runs whether or not the symbol was recognised, and uses the symbol text as
				// passed in.
				ConstrainCellParametersWithSpacegroupChars(spacegroupSymbol);
			}

			Updating = false;
		}

		/// <summary>
		/// Starts from the current cell and first forces the angles by cell choice: hexagonal sets
		/// 90, 90 and 120, and rhombohedral copies alpha to beta and gamma. GetCellConstraints then
		/// adjusts lengths and angles for the symbol and clears the entry in unique for each
		/// parameter it ties. All six flags are set true first and only the tied ones are cleared
		/// afterwards, so flags from a previous symbol do not linger.
		/// </summary>
		private void ConstrainCellParametersWithSpacegroupChars(string spgr)
		{
			// Order is a, b, c, alpha, beta, gamma, matching the flags cleared below.
			var unique = new bool[6] { true, true, true, true, true, true };
			var a = A;
			var b = B;
			var c = C;
			double alpha, beta, gamma;

			if (CellChoice == CMSpaceGroups.CellChoiceHexagonal)
			{
				alpha = 90.0;
				beta = 90.0;
				gamma = 120.0;
			}
			else if (CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
			{
				alpha = Alpha;
				beta = alpha;
				gamma = alpha;
			}
			else
			{
				alpha = Alpha;
				beta = Beta;
				gamma = Gamma;
			}

			HasUniqueAParameter = true;
			HasUniqueBParameter = true;
			HasUniqueCParameter = true;
			HasUniqueAlphaParameter = true;
			HasUniqueBetaParameter = true;
			HasUniqueGammaParameter = true;

			CMSpaceGroups.GetCellConstraints(spgr, ref a, ref b, ref c, ref alpha, ref beta,
				ref gamma, unique);

			// The values go through the setters before the flags change. Outside Updating, each
			// setter runs CellParameterChanged again.
			A = a;
			B = b;
			C = c;
			Alpha = alpha;
			Beta = beta;
			Gamma = gamma;

			if (!unique[0])
				HasUniqueAParameter = false;
			if (!unique[1])
				HasUniqueBParameter = false;
			if (!unique[2])
				HasUniqueCParameter = false;

			if (!unique[3])
				HasUniqueAlphaParameter = false;
			if (!unique[4])
				HasUniqueBetaParameter = false;
			if (!unique[5])
				HasUniqueGammaParameter = false;
		}

		#endregion

		#region Info support

		/// <summary>
		/// Two-column table in the info font, with a fixed 100-pixel label column and a data
		/// column. It has one row group, to which BuildInfo appends rows.
		/// </summary>
		protected Table CreateInfoTable()
		{
			// Setup the table format
			//
			var infoTable = new Table()
			{
				FontFamily = InfoFont.Typeface.FontFamily,
				FontSize = InfoFont.Size,
				FontStyle = InfoFont.Typeface.Style,
				FontWeight = InfoFont.Typeface.Weight,
				FontStretch = InfoFont.Typeface.Stretch,
				BorderThickness = new Thickness(0)
			};

			var leftColumn = new TableColumn
			{
				Width = new GridLength(100, GridUnitType.Pixel)
			};

			var rightColumn = new TableColumn();

			infoTable.Columns.Add(leftColumn);
			infoTable.Columns.Add(rightColumn);
			infoTable.RowGroups.Add(new TableRowGroup());

			return infoTable;
		}

		/// <summary>
		/// Data cells get 4 pixels of left padding and can span columns; label cells have no
		/// padding.
		/// </summary>
		protected TableCell DataTableCell(Block block, int columnSpan = 1, TextAlignment textAlignment = TextAlignment.Left)
		{
			var cell = new TableCell(block)
			{
				TextAlignment = textAlignment,
				LineHeight = 20.0,   // preferred line height, 20 px for normal 12pt text
				LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
				Padding = new Thickness(4, 0, 1, 0),
				ColumnSpan = columnSpan
			};

			return cell;
		}

		/// <summary>
		/// A null inline gives an empty paragraph with the same fixed line height; the overload
		/// taking a list does the same for a null list.
		/// </summary>
		protected Paragraph DataParagraph(Inline inline)
		{
			var para = new Paragraph();
			if (inline != null) para.Inlines.Add(inline);

			para.LineHeight = 20.0;   // preferred line height, 20 px for normal 12pt text
			para.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;

			return para;
		}

		protected Paragraph DataParagraph(IEnumerable<Inline> inlines)
		{
			var para = new Paragraph();
			if (inlines != null) para.Inlines.AddRange(inlines);

			para.LineHeight = 20.0;   // preferred line height, 20 px for normal 12pt text
			para.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;

			return para;
		}

		protected TableCell LabelTableCell(Block block, TextAlignment textAlignment = TextAlignment.Left)
		{
			var cell = new TableCell(block)
			{
				TextAlignment = textAlignment,
				LineHeight = 20.0,   // preferred line height, 20 px for normal 12pt text
				LineStackingStrategy = LineStackingStrategy.BlockLineHeight
			};

			return cell;
		}

		/// <summary>
		/// Fills InfoOverview with one table of molecule, cell and packing figures. With partial
		/// true, no crystal is read and the cells that depend on it stay blank; density then stays
		/// 0 and shows as Unknown. A new list is assigned each time, so the setter always announces
		/// it.
		/// </summary>
		private void BuildInfo(bool partial)
		{
			var atomsInCell = 0.0;
			var density = 0.0;
			var cellVolume = 0.0;

			var atomSitesInMolecule = SourceMolecule.Atoms.Count;

			if ( ! partial)
			{
				var crystal = CurrentCrystal;
				density = crystal.Density;
				cellVolume = crystal.Volume;
				var numAtomsInCell = crystal.NumAtomsInCell;
			
				// Z, the number of molecules per cell, is the number of atoms in the cell divided
				// by the number of atoms in the molecule; for example, 96 cell atoms from a
				// 24-atom molecule gives 4. A molecule with no atoms divides by zero and gives
				// infinity or NaN.
				atomsInCell = ((double)numAtomsInCell) / atomSitesInMolecule;
			}

			// Setup the table format
			//
			var infoTable = CreateInfoTable();

			// Formula
			var formulaString = SourceMolecule.FormulaString();
			formulaString = CMStructure.TaggedStringForFormulaString(formulaString);
			var inlines = StringFormatting.ConvertTags(formulaString, InfoFont);

			var row4 = new TableRow();
			infoTable.RowGroups[0].Rows.Add(row4);
			row4.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Formula:"))), TextAlignment.Left));
			var para4 = DataParagraph(inlines);
			row4.Cells.Add(DataTableCell(para4, textAlignment: TextAlignment.Left));

			var row5 = new TableRow();
			infoTable.RowGroups[0].Rows.Add(row5);
			row5.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Atom Count:"))), TextAlignment.Left));
			var inlines2 = new List<Inline>
			{
				new Run(string.Format(CultureInfo.InvariantCulture, " {0}", SourceMolecule.Atoms.Count))
			};
			var para5 = DataParagraph(inlines2);
			row5.Cells.Add(DataTableCell(para5, textAlignment: TextAlignment.Left));

			var moleculeDimensions = SourceMolecule.Dimensions();

			var row7 = new TableRow();
			infoTable.RowGroups[0].Rows.Add(row7);
			row7.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Mol Dimensions:"))), TextAlignment.Left));
			var para7 = DataParagraph(
				new Run(string.Format(CultureInfo.InvariantCulture, $"{moleculeDimensions.X:F3} x {moleculeDimensions.Y:F3} x {moleculeDimensions.Z:F3} Å"))
			);
			row7.Cells.Add(DataTableCell(para7, textAlignment: TextAlignment.Left));

			var row8 = new TableRow();
			infoTable.RowGroups[0].Rows.Add(row8);
			row8.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Mol Volume:"))), TextAlignment.Left));

			if (partial)
			{
				row8.Cells.Add(DataTableCell(
					DataParagraph(new Run("")),
					textAlignment: TextAlignment.Left));
			}
			else
			{
				var molVol = string.Format("{0:F2} Å³", MolecularVolume);
				row8.Cells.Add(DataTableCell(
					DataParagraph(new Run(molVol)),
					textAlignment: TextAlignment.Left));
			}

			var row9 = new TableRow();
			infoTable.RowGroups[0].Rows.Add(row9);
			row9.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Cell Volume:"))), TextAlignment.Left));

			// Taken from the Volume property, not from the crystal, so it shows in the partial
			// table as well.
			var cellVol = string.Format(CultureInfo.InvariantCulture, "{0:F1} Å³", Volume);
			row9.Cells.Add(DataTableCell(
				DataParagraph(new Run(cellVol)),
				textAlignment: TextAlignment.Left));

			var row10 = new TableRow();
			infoTable.RowGroups[0].Rows.Add(row10);
			row10.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Z:"))), TextAlignment.Left));

			if (partial)
			{
				row10.Cells.Add(DataTableCell(
					DataParagraph(new Run("")),
					textAlignment: TextAlignment.Left));
			}
			else
			{
				var atomsInCellText = string.Format("{0:F2}", atomsInCell);
				row10.Cells.Add(DataTableCell(
					DataParagraph(new Run(atomsInCellText)),
					textAlignment: TextAlignment.Left));
			}

			var row11 = new TableRow();
			infoTable.RowGroups[0].Rows.Add(row11);
			row11.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Density:"))), TextAlignment.Left));
			
			if (density > 0)
			{
				// The density is scaled by 0.001 before it is shown; a value of 1350 shows as
				// 1.350.
				var densityValue = string.Format(CultureInfo.InvariantCulture, "{0:F3} g/cm³ ", density * 0.001);
				row11.Cells.Add(DataTableCell(
					DataParagraph(new Run(densityValue)),
					textAlignment: TextAlignment.Left));
			}
			else
			{
				row11.Cells.Add(DataTableCell(
					DataParagraph(new Run("Unknown")), textAlignment: TextAlignment.Left));
			}

			var row12 = new TableRow();
			infoTable.RowGroups[0].Rows.Add(row12);
			row12.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Pack Efficiency:"))), TextAlignment.Left));

			if (partial)
			{
				row12.Cells.Add(DataTableCell(
					DataParagraph(new Run("")),
					textAlignment: TextAlignment.Left));
			}
			else
			{
				// Stays "calculating..." while MolecularVolume is 0, that is, until the background
				// estimate posts its result. Efficiency is Z times the molecular volume divided by
				// the cell volume, as a percentage: Z of 4, 300 Å³ per molecule and a 1600 Å³ cell
				// give 75.00 %.
				var packEfficiencyText = "calculating...";
				if (MolecularVolume > 0.0)
				{
					var packEfficiency = (100.0 * atomsInCell * MolecularVolume / cellVolume);
					packEfficiencyText = string.Format("{0:F2} %", packEfficiency);
				}

				row12.Cells.Add(DataTableCell(
					DataParagraph(new Run(packEfficiencyText)),
					textAlignment: TextAlignment.Left));
			}

			InfoOverview = new List<Block> { infoTable };
		}

		void InfoGroup()
		{
			// Partial table, used before any crystal exists.
			BuildInfo(partial: true);
		}

		void UpdateInfoFields()
		{
			// Full table, used after each crystal swap.
			BuildInfo(partial: false);
		}

		/// <summary>
		/// Runs on a worker thread, started by RespondToCrystalRebuilt for the first crystal only.
		/// The filled volume of the whole cell is scaled by molecule atoms over cell atoms to give
		/// one molecule's share; for example, 1200 Å³ with 96 cell atoms and a 24-atom molecule
		/// gives 300 Å³.
		/// </summary>
		void CalculateMolecularVolumeForCrystal(CMCrystal crystal)
		{
			// Reset to 0 from whatever value, so consumer knows value is new.
			MolecularVolume = 0.0;

			// This may take a while
			// The filled volume of the cell holds its Z molecules.
			var filledVolume = crystal.FilledVolumeInUnitCell(.01, false, null, false, false, false, null) * SourceMolecule.Atoms.Count / crystal.NumAtomsInCell;
			
			// Invoke blocks this worker until the UI thread has stored the value and rebuilt the
			// table.
			Application.Current.Dispatcher.Invoke(
				()=>
					{
						MolecularVolume = filledVolume;
						UpdatePackingEfficiency();
					});
		}

		void UpdatePackingEfficiency()
		{
			// Rebuilds the whole table; the molecular volume and efficiency rows are the ones that
			// change once MolecularVolume is known.
			BuildInfo(partial: false);
		}

		#endregion

		#region Property change notification

		/// <summary>
		/// Raises the event on whatever thread calls it, including the preview thread from
		/// RebuildCrystal and the worker thread that resets MolecularVolume.
		/// </summary>
		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(
				this,
				new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion
	}
}
