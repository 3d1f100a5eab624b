using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using Leap;
using Vector = System.Windows.Vector;
using Prism.Commands;
using Prism.Events;
using CM = CMUtils.CMMath;

namespace AlreDor.ViewModel
{
	public class VMMainGraphView : VMGraphView
	{
		// DELEGATES ------------------------------
		private Action CleanAction;

		private Action DeleteAnimation;

		public bool ObjectSelectedOnMouseDown
		{
			get => objectSelectedOnMouseDown;
			private set
			{
				if (this.objectSelectedOnMouseDown == value)
				{
					return;
				}

				this.objectSelectedOnMouseDown = value;
				this.OnPropertyChanged(nameof(ObjectSelectedOnMouseDown));
			}
		}

		private bool objectSelectedOnMouseDown;

		public bool AnnotationSelectedOnMouseDown
		{
			get => annotationSelectedOnMouseDown;
			private set
			{
				if (this.annotationSelectedOnMouseDown == value)
				{
					return;
				}

				this.annotationSelectedOnMouseDown = value;
				this.OnPropertyChanged(nameof(AnnotationSelectedOnMouseDown));
			}
		}

		private bool annotationSelectedOnMouseDown;

		public CMAnnotationText AnnotationTextEditing
		{
			get => annotationTextEditing;
			set
			{
				if (Equals(this.annotationTextEditing, value))
				{
					return;
				}

				this.annotationTextEditing = value;
				this.OnPropertyChanged(nameof(AnnotationTextEditing));
			}
		}

		private CMAnnotationText annotationTextEditing;


		public CMStructure Structure1
		{
			get => structure1;
			set
			{
				if (Equals(this.structure1, value))
				{
					return;
				}

				this.structure1 = value;
				this.OnPropertyChanged(nameof(Structure1));
			}
		}

		private CMStructure structure1;


		public CMStructure Structure2
		{
			get => structure2;
			set
			{
				if (Equals(this.structure2, value))
				{
					return;
				}

				this.structure2 = value;
				this.OnPropertyChanged(nameof(Structure2));
			}
		}

		private CMStructure structure2;


		public CMStructure Structure3
		{
			get => structure3;
			set
			{
				if (Equals(this.structure3, value))
				{
					return;
				}

				this.structure3 = value;
				this.OnPropertyChanged(nameof(Structure3));
			}
		}

		private CMStructure structure3;


		public CMStructure Structure4
		{
			get => structure4;
			set
			{
				if (Equals(this.structure4, value))
				{
					return;
				}

				this.structure4 = value;
				this.OnPropertyChanged(nameof(Structure4));
			}
		}

		private CMStructure structure4;

		public CMAtom Atom1
		{
			get => atom1;
			private set
			{
				if (Equals(this.atom1, value))
				{
					return;
				}

				this.atom1 = value;
				this.OnPropertyChanged(nameof(Atom1));
			}
		}

		private CMAtom atom1;


		public CMAtom Atom2
		{
			get => atom2;
			private set
			{
				if (Equals(this.atom2, value))
				{
					return;
				}

				this.atom2 = value;
				this.OnPropertyChanged(nameof(Atom2));
			}
		}

		private CMAtom atom2;

		/// <summary>Sets the title for the first action of the double-click on an atom pair.</summary><value>A string sent to the double-click atom pair property panel.</value>
		public string Action1Title
		{
			get => doubleClickAction1;
			private set
			{
				if (string.Equals(this.doubleClickAction1, value, StringComparison.Ordinal))
				{
					return;
				}

				this.doubleClickAction1 = value;
				this.OnPropertyChanged(nameof(Action1Title));
			}
		}

		private string doubleClickAction1;

		public string Action2Title
		{
			get => doubleClickAction2;
			private set
			{
				if (string.Equals(this.doubleClickAction2, value, StringComparison.Ordinal))
				{
					return;
				}

				this.doubleClickAction2 = value;
				this.OnPropertyChanged(nameof(Action2Title));
			}
		}

		private string doubleClickAction2;

		public ICommand Action1Command
		{
			get => action1Command;
			private set
			{
				if (Equals(this.action1Command, value))
				{
					return;
				}

				this.action1Command = value;
				this.OnPropertyChanged(nameof(Action1Command));
			}
		}

		private ICommand action1Command;

		public ICommand Action2Command
		{
			get => action2Command;
			private set
			{
				if (Equals(this.action2Command, value))
				{
					return;
				}

				this.action2Command = value;
				this.OnPropertyChanged(nameof(Action2Command));
			}
		}

		private ICommand action2Command;

		public CMVector SavePlotCentre
		{
			get => savePlotCentre;
			set
			{
				if (Equals(this.savePlotCentre, value))
				{
					return;
				}

				this.savePlotCentre = value;
				this.OnPropertyChanged(nameof(SavePlotCentre));
			}
		}

		private CMVector savePlotCentre;

		public VMMainGraphView() : base()
		{
			// Events, the tool strip, the legend and the Leap Motion controller are only set up at
			// run time; in the designer these fields stay null.
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				SelectionEvent = EventAggregator.GetEvent<SelectionEvent>();
				SelectionInfoEvent = EventAggregator.GetEvent<SelectionInfoEvent>();
				LiveDiffractionEvent = EventAggregator.GetEvent<LiveDiffractionEvent>();
				NewStructureEvent = EventAggregator.GetEvent<NewStructureEvent>();
				ReplotStructureEvent = EventAggregator.GetEvent<ReplotStructureEvent>();

				// The final true keeps a strong reference to the handler, and PublisherThread runs
				// it on whatever thread publishes. A null argument clears PrimarySelection; the
				// frame index only follows the new selection when no animation is running.
				EventAggregator.GetEvent<ActiveSelectionEvent>().Subscribe(o =>
				{
					PrimarySelection = o?.Structure;
					CurrentStructure = o;
					if (SaveStartStructures != null)
					{
						SaveStartStructures.Clear();
						SaveStartStructures.Add(PrimarySelection);
					}

					SavePrimarySelection = PrimarySelection;
					if (!IsAnimating && PrimarySelection != null)
						FrameIndex = Structures.IndexOf(PrimarySelection);
				}, ThreadOption.PublisherThread, true);

				LegendEvent = EventAggregator.GetEvent<LegendEvent>();

				ToolStrip = new VMToolStrip();
				Legend = new VMLegend();
				SavePlotCentre = CMVectorMath.ZeroVector();

				// A missing or failing Leap Motion device is logged and ignored, leaving
				// LeapController null so no listener is attached and gesture control is simply
				// absent.
				try
				{
					LeapController = new Controller();
				}
				catch (Exception ex)
				{
					Logger.Instance.WarnFormat("Cannot init LeapController: {0}", ex.ToString());
				}

				// The listener is created only once, and only when a controller exists.
				if (LeapController != null && Listener == null)
				{
					Listener = new CMLeapMotionListener(this);
					(LeapController as Controller).AddListener(Listener as CMLeapMotionListener);
				}
			}

			ObjectSelectedOnMouseDown = false;
		}


		private SelectionEvent SelectionEvent;
		private SelectionInfoEvent SelectionInfoEvent;
		private NewStructureEvent NewStructureEvent;
		private ReplotStructureEvent ReplotStructureEvent;
		private LegendEvent LegendEvent;
		private LiveDiffractionEvent LiveDiffractionEvent;

		private VMStructure CurrentStructure;

		public void Dispose()
		{
			if (LeapController != null)
			{
				(LeapController as Controller).RemoveListener(Listener as CMLeapMotionListener);
				(LeapController as Controller).Dispose();
			}
		}

		#region Selection

		public CMISelection SelectAtPoint(Point windowPt, Point screenPt, bool addToSelection)
		{
			// Reset on every click, so the flag reflects only this mouse-down.
			ObjectSelectedOnMouseDown = false;

			CMStructure structure;
			var sel = ObjectAtPoint(windowPt, screenPt, out structure);

			if (sel != null)
			{
				// Additive clicks toggle the hit object; the flag is set only when the toggle
				// turns selection on. A plain click on an already selected object keeps the
				// current selection, so it can still be dragged as a group.
				if (addToSelection)
				{
					// if the structure is already selected, clicking on it will toggle it off

					if (!sel.Selected)
					{
						ObjectSelectedOnMouseDown = true;
					}

					sel.Selected = !sel.Selected;
				}
				else
				{
					if (!sel.Selected)
					{
						ClearSelection();
						sel.Selected = true;
						AnnotationSelectedOnMouseDown = true;
						ObjectSelectedOnMouseDown = true;
					}
				}

				Draw(false);
				DrawAnnotations();
				SelectionEvent.Publish(true);
			}
			else
			{
				// An additive click on empty space keeps the current selection and publishes
				// nothing.
				if (!addToSelection)
				{
					ClearSelection();
					Draw(false);
					DrawAnnotations();
					SelectionEvent.Publish(false);
				}
			}

			return sel;
		}


		public void ClearSelection()
		{
			foreach (var structure in Structures)
			{
				structure.ClearSelection();
			}

			SelectionEvent.Publish(null);
		}

		/// <summary>
		/// The next time we create a bond to an atom or bond to a molecule, we cannot use information about what
		/// the last atom clicked was. So clear the last atom clicked and the last structure clicked.
		/// </summary>
		public void ClearLastClickedElements()
		{
			LastAtomClicked = null;
			LastStructureClicked = null;
		}

		public void ShowRectangleSelectionSize(double dX, double dY)
		{
			string msg = string.Format(CultureInfo.InvariantCulture, "Width: {0:F3} Å • Height: {1:F3} Å", dX, dY);
			DisplayMessage.ShowSubtitle(msg, transient: true);
		}


		public void SelectInRectangle(Rect selectionRect, Rect screenRectangle, bool addToSelection)
		{
			int numAtomsSelected = 0;
			int numVoxelsSelected = 0;
			int numAnnotationsSelected = 0;

			double viewDist = 0;
			// Zero means orthographic; in perspective mode the view distance is passed so the
			// structures can undo the perspective before testing containment.
			if (PlotSpecs.UsePerspective)
				viewDist = PlotSpecs.ViewDistance;

			foreach (var structure in Structures.Where(s => s.Visible))
			{
				// A non-additive selection clears only visible structures; selections in hidden
				// structures stay as they were.
				if (!addToSelection) structure.ClearSelection();

				// The screen rectangle is mapped into each structure's own orthogonal coordinates,
				// because each structure has its own centre and orientation.
				var startPoint = OrthoCoordinatesForScreenPoint(selectionRect.TopLeft, structure);
				var endPoint = OrthoCoordinatesForScreenPoint(selectionRect.BottomRight, structure);
				var rect = new Rect(startPoint, endPoint);

				numAtomsSelected += structure.SelectAtomsInRectangle(rect, viewDist);
				numVoxelsSelected += structure.SelectVoxelsInRect(rect, viewDist);
				numAnnotationsSelected += structure.SelectAnnotationsInRectangle(screenRectangle);
			}

			DisplayMessage.ShowSubtitle(SelectionMessage(numAtomsSelected, numVoxelsSelected, numAnnotationsSelected), true);
			SelectionEvent.Publish(true);
		}


		public void SelectInPolygon(Point[] points, Point[] screenPoints)
		{
			// Fewer than three points cannot enclose an area, so the call does nothing and
			// publishes no event.
			if (points.Length < 3)
			{
				return;
			}

			// One buffer is reused for every structure and fully overwritten before each use.
			var orthoPoints = new Point[points.Length];

			int numAtomsSelected = 0;
			int numVoxelsSelected = 0;
			int numAnnotationsSelected = 0;

			double viewDist = 0;
			if (PlotSpecs.UsePerspective)
				viewDist = PlotSpecs.ViewDistance;

			foreach (var structure in Structures.Where(s => s.Visible))
			{
				for (int i = 0; i < points.Length; i++)
				{
					orthoPoints[i] = OrthoCoordinatesForScreenPoint(points[i], structure);
				}

				numAtomsSelected += structure.SelectAtomsInPolygon(orthoPoints, viewDist);
				numVoxelsSelected += structure.SelectVoxelsInPoly(orthoPoints, viewDist);
				numAnnotationsSelected += structure.SelectAnnotationsInPolygon(screenPoints);
			}

			// selection overlay requires redraw
			Draw(false);

			DisplayMessage.ShowSubtitle(SelectionMessage(numAtomsSelected, numVoxelsSelected, numAnnotationsSelected), true);
			SelectionEvent.Publish(true);
		}


		/// <summary>
		/// For example 3 atoms, 0 voxels and 2 annotations gives "3 atoms and 2 annotations
		/// selected"; all zeros gives "No Selection".
		/// </summary>
		private string SelectionMessage(int numAtomsSelected, int numVoxelsSelected, int numAnnotationsSelected)
		{
			string msg = string.Empty;

			if (numAtomsSelected > 0)
			{
				msg = string.Format(CultureInfo.InvariantCulture, "{0} atoms", numAtomsSelected);
			}

			if (numVoxelsSelected > 0)
			{
				if (numAtomsSelected > 0) msg += " and ";
				msg += string.Format(CultureInfo.InvariantCulture, "{0} voxels", numVoxelsSelected);
			}

			if (numAnnotationsSelected > 0)
			{
				if (numAtomsSelected > 0 || numVoxelsSelected > 0) msg += " and ";
				msg += string.Format(CultureInfo.InvariantCulture, "{0} annotations", numAnnotationsSelected);
			}

			if (msg.Length > 0)
				msg += " selected";
			else
				msg = "No Selection";

			return msg;
		}
		#endregion // Selection

		#region Moving and Rotating structures

		/// <summary>
		/// Move all visible structures.
		/// </summary>
		/// <param name="deltaV"></param>
		public void Move(Vector deltaV)
		{
			// this method is called when the user moves something in the show window
			// If there are selected atoms, call MoveSelection instead
			// If there are no atoms selected, move the whole structure

			if (!VMUtils.HasSelection(Structures))
			{
				MoveStructures(deltaV);
			}
			else
			{
				MoveSelection(deltaV, deltaV);
			}
		}


		public void MoveSelection(Vector deltaV, Vector deltaScreenVector)
		{
			// Moving selected atoms in a structure with symmetry needs it reduced to P1 first.
			// This path only reduces the symmetry and replots, and does not move anything; the
			// move must be repeated afterwards.
			if (VMUtils.HasSelectedAtoms(Structures) && VMUtils.SelectedStructuresHaveSymmetry(Structures))
			{
				// we have atoms selected so we want to move only those atoms
				// but we can't if we have symmetry, so we should warn the user

				bool success = false;

				if (DisplayMessage.Show("Discard Symmetry?", "This command requires that the symmetry be reduced to 'P 1'", "Continue", "Cancel"))
				{
					// we need to discard the symmetry
					success = VMUtils.DiscardSymmetryForSelectedStructures(Structures);
				}
				else
				{
					// we don't want to discard the symmetry 
					return;
				}

				if (success) ReplotAndUpdatePreview(false);
			}
			else
			{
				double scale = PlotSpecs.Scale;
				// Screen pixels are divided by the plot scale to give Ångström; with scale 50, a
				// 100-pixel drag is 2 Å.
				CMVector v = new CMVector(deltaV.X / scale, deltaV.Y / scale, 0);

				foreach (var structure in Structures)
				{
					if (structure.Visible)
					{
						if (structure.HasSelection)
						{
							structure.MoveSelection(v);

							LiveDiffractionEvent.Publish(structure);
						}
					}

					// Annotations move by the raw screen delta in every structure, including
					// hidden ones, and are clamped to the view rectangle.
					structure.MoveAnnotations(new CMVector(deltaScreenVector.X, deltaScreenVector.Y, 0), new Rect(new Size(ActualWidthResolutionIndependent, ActualHeightResolutionIndependent)));
				}

				ReplotAndUpdatePreview(false);

				// Publish PrimarySelection to update Model or Directions info panels when selections are moved.
				SelectionInfoEvent.Publish(PrimarySelection);

				CurrentStructure?.UpdateInfoPositions();
			}
		}

		public override void MoveStructures(Vector deltaV)
		{
			double scale = PlotSpecs.Scale;
			var v = new CMVector(deltaV.X / scale, deltaV.Y / scale, 0);

			foreach (var structure in Structures)
			{
				// While animating, every structure moves, even hidden or locked ones, so all
				// frames stay aligned.
				bool moveIt = IsAnimating || (structure.Visible && !structure.IsLocked);

				if (moveIt)
				{
					// The plot centre is shifted the opposite way to the drag, so the content
					// follows the cursor.
					structure.PlotCentre = CMVectorMath.SubtractVector(structure.PlotCentre, v);
					structure.ReplotAndUpdatePreview();
				}
			}

			ReplotAndUpdatePreview(false);

			// one effect of publishing PrimarySelection is to update the show window's statusbar message about the number of selected atoms etc.
			SelectionInfoEvent.Publish(PrimarySelection);

			var structure2 = CurrentStructure?.Structure;
			if (structure2 != null)
			{
				var plotCentre = structure2.PlotCentre;
				// The offset shown is from SavePlotCentre, which starts at zero, not from the last
				// drag step.
				var centerDiff = CMVectorMath.SubtractVector(this.SavePlotCentre, plotCentre);
				string msgStr = string.Format(CultureInfo.InvariantCulture, "Δx: {0:F3} Å • Δy: {1:F3} Å", centerDiff.X, centerDiff.Y);
				DisplayMessage.ShowSubtitle(msgStr, transient: true);
			}
		}
		#endregion // Moving and Rotating structures    
		#region Moving and Rotating selections

		public bool DuplicateSelectionWithOptionDrag()
		{
			bool retVal = true;

			// Duplication is skipped when atoms are selected in structures with symmetry, yet the
			// method still returns true.
			if (!(VMUtils.SelectedStructuresHaveSymmetry(Structures) && VMUtils.HasSelectedAtoms(Structures)))
			{
				foreach (var structure in VisibleStructures)
				{
					structure.DuplicateSelection(0, 0, 0);
					// Copies of annotations are offset slightly so they do not sit exactly on top
					// of the originals.
					structure.DuplicateAnnotations(0.01, 0.01);
				}
			}
			return retVal;
		}

		public void ShowDraggingDistance(double dX, double dY)
		{
			if (VMUtils.HasSelectedAtoms(Structures))
			{
				string msgStr = string.Format(CultureInfo.InvariantCulture, "Δx: {0:F3} Å • Δy: {1:F3} Å", dX, dY);
				DisplayMessage.ShowSubtitle(msgStr, transient: true);
			}
		}

		# endregion // Moving and Rotating selections

		#region Point, Line, Angle tools
		public double TryBondMeasurementAt(Point screenPoint, bool keepPoint)
		{
			// This function is called only when we're handling a mouse down event with the distance tool

			var dist = -1.0;

			CMStructure structure;
			var hitObject = ObjectAtPoint(screenPoint, screenPoint, out structure);

			if (hitObject == null)
				return -1;

			if (hitObject is CMAtom)
			{
				var hitAtom = hitObject as CMAtom;
				if (FirstBondDistanceAtom == null) // first atom clicked on
				{
					// Without keepPoint the first atom is not stored, so later calls keep
					// returning -1.
					if (keepPoint)
					{
						FirstBondDistanceAtom = hitAtom;
					}

					return -1;
				}
				else
				{
					if (hitAtom == FirstBondDistanceAtom)
					{
						// we have selected the same atom -- ignore this
						return -1;
					}

					var deltaV = CMVectorMath.SubtractVector(hitAtom.OrthoCoordinates, FirstBondDistanceAtom.OrthoCoordinates);
					dist = deltaV.Magnitude();
				}
			}

			return dist;
		}


		public void PrintBondDistance(CMAtom atom1, CMAtom atom2)
		{
			string distanceString = string.Empty;

			var relCoordsAtom1 = Structure1.RelativeCoordinatesForAtom(atom1);
			var relCoordsAtom2 = Structure2.RelativeCoordinatesForAtom(atom2);
			double dist = CMVectorMath.VectorDistance(relCoordsAtom1, relCoordsAtom2);
			var delta = CMVectorMath.SubtractVector(relCoordsAtom1, relCoordsAtom2);
			// W is cleared so the magnitude uses only the in-plane components, which gives the
			// on-screen projection.
			delta.W = 0;
			double lineDist = delta.Magnitude();

			if (Structure1 == Structure2)
			{
				// distance within a structure, not between structures

				var dd = CMVectorMath.SubtractVector(atom1.FracCoordinates, atom2.FracCoordinates);

				bool gotError = false;
				double error = 0;

				// For crystals with errors, the distance is recalculated across periodic
				// boundaries, which also gives an uncertainty.
				if (Structure1 is CMCrystal crystal)
				{
					if (crystal.HasErrors)
					{
						gotError = true;
						// recalculate to cope with periodic boundaries
						dist = crystal.BondDistanceFromAtom(atom1, atom2, out error);
					}
				}

				if (gotError)
				{
					distanceString = string.Format(CultureInfo.InvariantCulture, "{0} → {1}:\n   distance: {2:F5} ± {3:F5} Å along vector: [{4:F4} {5:F4} {6:F4}]\n projection: {7:F5} Å (in plane of screen)\n",

						atom1.LabelForAtomOrSite(), atom2.LabelForAtomOrSite(), dist, error, dd.U, dd.V, dd.W, lineDist);
				}
				else
				{
					distanceString = string.Format(CultureInfo.InvariantCulture, "{0} → {1}:\n   distance: {2:F5} Å along vector: [{3:F4} {4:F4} {5:F4}]\n projection: {6:F5} Å (in plane of screen)\n",

						atom1.LabelForAtomOrSite(), atom2.LabelForAtomOrSite(), dist, dd.U, dd.V, dd.W, lineDist);
				}
			}
			else
			{
				distanceString = string.Format(CultureInfo.InvariantCulture,
						"{0} → {1}:\n   distance: {2:F5} Å [Δx: {3:F4} Å; Δy: {4:F4} Å; Δz: {5:F4} Å]\n projection: {6:F5} Å (in plane of screen)\n",
						atom1.LabelForAtomOrSite(), atom2.LabelForAtomOrSite(),
						dist, delta.X, delta.Y, delta.Z, lineDist);
			}


			WindowLogger.Instance.Info(distanceString);
		}


		public void PrintBondAngle(CMAtom atom1, CMAtom atom2, CMAtom atom3, double angle)
		{
			string angleString = string.Format(CultureInfo.InvariantCulture, "{0} - {1} - {2} bond angle = {3:F3}°\n", atom1.LabelForAtomOrSite(), atom2.LabelForAtomOrSite(),
				atom3.LabelForAtomOrSite(), angle*CMMath.RadToDeg);

			WindowLogger.Instance.Info(angleString);
		}

		public void PrintScreenDistance(double lineDistance)
		{
			WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "Screen distance: {0:F3} Å", lineDistance);
		}


		public void PrintScreenAngle(double angle)
		{
			WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "Screen angle: {0:F3}°", angle*CMMath.RadToDeg);
		}


		public void PrintTorsionAngle(CMAtom atom1, CMAtom atom2, CMAtom atom3, CMAtom atom4, double torsionAngle)
		{
			var relCoordsAtom1 = Structure1.RelativeCoordinatesForAtom(atom1);
			var relCoordsAtom2 = Structure2.RelativeCoordinatesForAtom(atom2);
			var relCoordsAtom3 = Structure3.RelativeCoordinatesForAtom(atom3);
			var relCoordsAtom4 = Structure4.RelativeCoordinatesForAtom(atom4);

			WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "{0} -- {1} -- {2} -- {3} torsion angle = {4:F3}°",

				atom1.LabelForAtomOrSite(), atom2.LabelForAtomOrSite(), atom3.LabelForAtomOrSite(), atom4.LabelForAtomOrSite(), torsionAngle);


			// The torsion angle is logged without conversion, and these included angles are logged
			// as returned.
			double angle = CMVectorMath.PointsIncludedAngle(relCoordsAtom1, relCoordsAtom2, relCoordsAtom3);

			WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "({0} -- {1} -- {2} bond angle = {3:F3}°)",
				atom1.LabelForAtomOrSite(), atom2.LabelForAtomOrSite(), atom3.LabelForAtomOrSite(), angle);


			angle = CMVectorMath.PointsIncludedAngle(relCoordsAtom2, relCoordsAtom3, relCoordsAtom4);

			WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "({0} -- {1} -- {2} bond angle = {3:F3}°)",
				atom2.LabelForAtomOrSite(), atom3.LabelForAtomOrSite(), atom4.LabelForAtomOrSite(), angle);
		}
		#endregion // Distance tool

		#region Add bond and delete bond

		public void SetActions(Action cleanAction, Action deleteAnimation)
		{
			CleanAction = cleanAction;
			DeleteAnimation = deleteAnimation;
		}

		/// <summary>Called by the CMGraphicView MouseOver event in the context of the distance tool.</summary>
		/// <param name="atom"></param>
		/// <param name="structure"></param>
		public void SetAtom1(CMAtom atom, CMStructure structure)
		{
			Atom1 = atom;
			Structure1 = structure;
		}

		/// <summary>Called by the CMGraphicView MouseOver event in the context of the distance tool.</summary>
		/// <param name="atom"></param>
		/// <param name="structure"></param>
		public void SetAtom2(CMAtom atom, CMStructure structure)
		{
			Atom2 = atom;
			Structure2 = structure;

			// Without a first atom no double-click actions are offered; Atom2 and Structure2 are
			// still stored.
			if (Atom1 == null) return;

			// Figure out which double-click functions to register for presenting
			// in the Property Panel when editing Atoms in the Graphics View

			if (Structure1.Bond(Atom1, Atom2) != null) // if atoms already form a bond...
			{
				// ... allow the user to label the bond
				Action1Title = "Label Bond";
				Action1Command = new DelegateCommand(() => LabelBond());

				// ... and allow the user to delete the bond
				Action2Title = "Delete Bond";
				Action2Command = new DelegateCommand(() => DeleteBond());
			}
			else
			{
				// ... otherwise let the users create a bond or measure the distance
				ChangeBondDistanceAction();
				Action2Title = "Create Distance";
				Action2Command = new DelegateCommand(() => GenerateBondMeasurement());
			}
		}

		public bool ChangeBondDistanceAction()
		{
			bool changed = false;

			// Shift chooses "Create Similar Bonds"; the command is the same GenerateBond either
			// way, and that method re-reads Shift when it runs. The return value says whether the
			// title changed, so callers can refresh on Shift changes.
			if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
			{
				if (Action1Title != "Create Similar Bonds")
				{
					Action1Title = "Create Similar Bonds";
					changed = true;
				}
			}
			else
			{
				if (Action1Title != "Create Bond")
				{
					Action1Title = "Create Bond";
					changed = true;
				}
			}

			Action1Command = new DelegateCommand(() => GenerateBond());

			return changed;
		}


		public void DeleteBond()
		{
			CleanAction?.Invoke();

			if (Atom1 != null && Atom2 != null && Structure1 != null)
			{
				if (Structure1.Bond(Atom1, Atom2) != null)
				{
					DeleteAnimation?.Invoke();

					Structure1.DeleteBond(Atom1, Atom2);

					Structure1.ReplotAndUpdatePreview();

					ReplotAndUpdatePreview(false);
				}
			}
		}


		/// <summary>Handles double-clicks on the graphics view for the Bond Tool.</summary>
		public void GenerateBond()
		{
			CleanAction?.Invoke();

			if (Atom1 != null && Atom2 != null && Structure1 != null && Structure2 != null)
			{
				// Bonds are only made within one structure; pairs across structures do nothing
				// here.
				if (Structure1 == Structure2)
				{
					if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
					{
						// Shift adds a bond specification, which can bond similar pairs; the shown
						// info panel is then refreshed.
						Structure1.AddBondSpecification(Atom1, Atom2);

						if (Structure1 == CurrentStructure?.Structure)
							CurrentStructure.UpdateBonds();
					}
					else
					{
						Structure1.AddBond(Atom1, Atom2);
					}

					Structure1.ReplotAndUpdatePreview();

					ReplotAndUpdatePreview(false);
				}
			}
		}


		public void GenerateBondMeasurement()
		{
			CleanAction?.Invoke();

			Structure1.AddBondMeasurement(Atom1, Atom2);

			ReplotAndUpdatePreview(false);
		}


		private VMStructure BlankMolecule()
		{
			var mol = AlreDor.Services.FactoryService.NewMolecule();
			mol.Name = "New molecule";
			mol.UpdateInfo();
			var structure = new VMStructure(mol);
			EventAggregator.GetEvent<NewStructureEvent>().Publish(structure);
			return structure;
		}

		public void MouseDownWithAddAtomTool(Point screenPoint)
		{
			bool shiftIsDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

			// there has been a mouse down event  -- Add Atom/Bond tool is selected
			// allowed actions:
			// click on blank space -- add atom of current type
			// shift click on blank space -- add atom of current type and bond to last atom
			// click on atom -- change atom to current type
			// shift click on atom when last atom clicked on was not bonded to this atom -- add bond of current type
			// have to watch out that in bonding atoms we do not enter an infinite loop, where atom A calls atom B and vice versa

			CMStructure structure = PrimarySelection;

			var primarySelection = PrimarySelection;
			var visibleStructures = VisibleStructures.ToArray();

			// With no visible structures a new blank molecule is created, published and made the
			// target, so the first click can add an atom.
			if (visibleStructures == null || visibleStructures.Length == 0)
			{
				var vm2 = BlankMolecule();
				structure = vm2.Structure;
				PrimarySelection = vm2.Structure;
				Structures.Add(vm2.Structure);
			}
			else
			{
				structure = primarySelection;
			}

			string symbol = ToolStrip.AtomPicker.SelectedElement;

			CMStructure theStructure;
			var hitAtom = AtomAtPoint(screenPoint, out theStructure) as CMAtom;

			if (hitAtom != null)
			{
				// Bonding and retyping only happen when the previous click was in the hit
				// structure.
				if (LastAtomClicked != null && LastStructureClicked == theStructure)
				{
					if (shiftIsDown)
					{
						var bondedNeighbours = theStructure.BondedNeighbours(LastAtomClicked);

						if (bondedNeighbours != null && bondedNeighbours.Contains(hitAtom))
						{
							Console.WriteLine("Already bonded to atom");
							Console.Beep();
						}
						else
						{
							LastStructureClicked.AddBond(LastAtomClicked, hitAtom);

							// In a crystal the new bond is repeated for atoms related by symmetry.
							if (!LastStructureClicked.IsMolecule)
							{
								var crystal = LastStructureClicked as CMCrystal;
								crystal.AddBondsRelatedBySymmetry(LastAtomClicked, hitAtom);
							}
						}
					}
					else if (LastAtomClicked == hitAtom)
					{
						// let's change the type of atom only on second mouse down event

						string atomType = hitAtom.PrincipalElementSymbol();

						if (!string.IsNullOrEmpty(atomType) && !atomType.Equals(symbol))
						{
							var msg = string.Format(CultureInfo.InvariantCulture, "Are you sure you want to change the atom type from {0} to {1}?", hitAtom.PrincipalElementSymbol(), symbol);

							if (DisplayMessage.Show("Change atom type?", msg, "Continue", "Cancel"))
							{
								hitAtom.SetElementSymbol(symbol);
								hitAtom.ResetColorAndRadius();
								theStructure.AtomsHasChanged = true;

								LiveDiffractionEvent.Publish(theStructure);
							}
						}
					}
				}

				// remember what the last atom clicked was
				LastAtomClicked = hitAtom;
				LastStructureClicked = theStructure;

				theStructure.ReplotAndUpdatePreview();

				ReplotAndUpdatePreview(false);
			}
			else
			{
				// mouse down on blank space -- add the atom if we have a legitimate structure

				if (structure == null)
				{
					Console.WriteLine("Active selection null");
					return;
				}

				var currentPoint = OrthoCoordinatesForScreenPoint(screenPoint, structure);
				var newCoords = new CMVector(currentPoint.X, currentPoint.Y, 0);

				// In crystals a new atom is placed at the highest Z of the visible atoms, so it
				// lies in front. With no visible atoms Z stays at zero.
				if (!structure.IsMolecule)
				{
					// work out the maximum height for the atoms

					double maxHeight = double.MinValue;

					foreach (var atom in structure.Atoms.Where(a => a.Visible))
					{
						if (atom.OrthoCoordinates.Z > maxHeight)
							maxHeight = atom.OrthoCoordinates.Z;
					}

					if (maxHeight > double.MinValue)
						newCoords.Z = maxHeight;
				}

				// add new atoms of whatever type is the current selection
				// call ReplotAndUpdatePreview here to draw new atoms

				var at = structure.NewAtomWithSymbol(symbol, 1, newCoords);

				if (at != null)
				{
					// Shift-clicking empty space bonds the new atom to the last atom clicked, if
					// that was in the same structure.
					if (shiftIsDown && LastAtomClicked != null && LastStructureClicked == structure)
					{
						LastStructureClicked.AddBond(LastAtomClicked, at);
					}
				}

				// A failed atom creation stores null, which ends the chain of bonded clicks.
				LastAtomClicked = at;
				LastStructureClicked = structure;

				structure.ReplotAndUpdatePreview();

				ReplotAndUpdatePreview(false);

				StartInfoTimer();

				LiveDiffractionEvent.Publish(structure);
			}

			// The last atom clicked becomes Atom1, so the property panel can offer bond actions.
			SetAtom1(LastAtomClicked, LastStructureClicked);
		}

		public void MouseMovedWithAddAtomTool(Point viewPt)
		{
			var plotSpecs = PlotSpecs;

			if (LastAtomClicked == null || LastStructureClicked == null)
				return;

			bool shiftIsDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
			var lastPoint = ScreenPointForAtom(LastAtomClicked, LastStructureClicked);

			// For example a 30-by-40-pixel offset at scale 10 gives 5 Å.
			double deltaX = Math.Abs(viewPt.X - lastPoint.X)/plotSpecs.Scale;
			double deltaY = Math.Abs(viewPt.Y - lastPoint.Y)/plotSpecs.Scale;
			double lineDist = 0.0;

			if (deltaX > 0 || deltaY > 0)
				lineDist = Math.Sqrt(deltaX*deltaX + deltaY*deltaY);

			var msg = string.Empty;

			if (shiftIsDown)
				msg = "Click to add atom + bond";
			else
				msg = string.Format(CultureInfo.InvariantCulture, "{0:F3} Å from {1}\nClick to add atom • Shift-click for atom + bond", lineDist, LastAtomClicked.LabelForAtomOrSite());

			DisplayMessage.ShowSubtitle(msg, transient: true);
		}


		/// <summary>
		/// Deletes visible atom under the mouse cursor [zap tool].
		/// Sets the Visible property to false for the atom that has been zapped.
		/// </summary>
		/// <param name="pt"></param>
		/// <param name="atomPoint"></param>
		/// <returns>Returns true if the zapper tool has zapped the atom under the mouse cursor, pt.</returns>
		public bool MouseUpWithZapperTool(Point pt, out Point atomPoint)
		{
			CMStructure actualStructure = null; // this is the structure that is actually hit

			CMAtom hitAtom = null;


			var hitObject = ObjectAtPoint(pt, pt, out actualStructure);

			if (actualStructure != null && hitObject != null)
			{
				// was it a polyhedron that has been hit, or an atom?
				if (hitObject is CMPolyhedron)
				{
					// Hitting a polyhedron hides its host atom. Zapping only hides the atom and
					// never deletes it.
					hitAtom = ((CMPolyhedron)hitObject).HostAtom;
				}
				else if (hitObject is CMAtom)
				{
					hitAtom = hitObject as CMAtom;
				}
				else
				{
					// Objects that are neither atoms nor polyhedra are not zapped; (-1,-1) means
					// no point.
					atomPoint = new Point(-1, -1);
					return false;
				}

				hitAtom.Visible = false;

				actualStructure.RequestNewSurface();

				if (actualStructure == PrimarySelection)
				{
					actualStructure.UpdateInfo();
					LegendEvent.Publish(null);
				}

				ReplotAndUpdatePreview(false);

				//return the atom position on the screen -- return it as a point, not as an atom
				atomPoint = ScreenPointForAtom(hitAtom, actualStructure);

				return true;
			}
			else
			{
				atomPoint = new Point(-1, -1);
				return false;
			}
		}
		#endregion // Add and Delete bond

		#region Labelling

		private CMAtom LastAtomClicked;

		private CMStructure LastStructureClicked;

		private CMAtom FirstBondDistanceAtom;

		public void LabelBond()
		{
			CleanAction?.Invoke();

			Structure1.LabelBond(Atom1, Atom2);

			ReplotAndUpdatePreview(false);
		}
		#endregion // Labelling

		#region high level actions on data

		/// <summary>
		/// Goes to the ReplotStructure event.
		/// </summary>
		/// <param name="onlyRedraw"></param>
		protected override void ReplotAndUpdatePreview(bool onlyRedraw = false)
		{
			// All replots go through the event with the primary selection; handlers decide what is
			// redrawn.
			ReplotStructureEvent.Publish(new ReplotStructureEventArgs(PrimarySelection, this, onlyRedraw));
		}

		#endregion // high level actions on data

		#region Rotation

		/// <summary>
		/// Rotates visible structures by a specified x, y or z axis.
		/// </summary>
		/// <param name="xAmount"></param>
		/// <param name="yAmount"></param>
		/// <param name="zAmount"></param>
		/// <param name="redraw"></param>
		public override void Rotate(double xAmount, double yAmount, double zAmount, bool redraw = true)
		{
			// cannot rotate structure with symmetry - show error message

			if (ToolStrip.CurrentTool == CMWindowTool.RotateSelection)
			{
				// at this point we should check to see whether the structures have been
				// reduced to P1 symmetry

				int numSelectedAtoms = 0;
				bool hasSymmetry = false;

				// Check the selection for errors

				foreach (var structure in Structures.Where(s => !s.IsLocked && s.Visible))
				{
					numSelectedAtoms += structure.NumSelectedAtoms;

					if (!structure.IsMolecule)
					{
						var crystal = structure as CMCrystal;

						if (!crystal.HasP1Symmetry)
						{
							hasSymmetry = true;
						}
					}
				}

				// With the rotate-selection tool but no selected atoms in any unlocked visible
				// structure, the user gets a beep and the tool switches to "H"; the rotation loop
				// below still runs.
				if (numSelectedAtoms < 1)
				{
					System.Console.Beep();
					ToolStrip.SelectToolCommand.Execute("H");
				}
				else if (hasSymmetry)
				{
					VMUtils.PromptUserToDiscardSymmetryForAllStructures(Structures);
					return;
				}
			}


			// Locked structures never rotate. When not animating only visible ones turn; when
			// animating, visibility is ignored, and with the rotate-selection tool only structures
			// holding a selection are rotated and published for live diffraction.
			foreach (var structure in Structures.Where(s => !s.IsLocked))
			{
				if (!IsAnimating)
				{
					if (structure.Visible)
					{
						if (ToolStrip.CurrentTool == CMWindowTool.RotateSelection)
						{
							RotateSelection(structure, xAmount, yAmount, zAmount);
						}
						else
						{
							// Rotate the structure
							structure.Rotate((float) xAmount, (float) yAmount, (float) zAmount);
						}
					}
				}
				else
				{
					if (ToolStrip.CurrentTool == CMWindowTool.RotateSelection)
					{
						if (structure.HasSelection)
						{
							RotateSelection(structure, xAmount, yAmount, zAmount);

							LiveDiffractionEvent.Publish(structure);
						}
					}
					else
					{
						structure.Rotate((float) xAmount, (float) yAmount, (float) zAmount);
					}
				}
			}

			if (ToolStrip.CurrentTool == CMWindowTool.RotateSelection)
			{
				StartInfoTimer();
			}


			if (redraw)
			{
				if (IsAutoRotating)
				{
					if (!IsAnimating)
					{
						try
						{
							// Auto-rotation runs off the UI thread, so the draw is marshalled to
							// the dispatcher at Input priority and waited on; cancelling
							// RotationThreadCancellation abandons a pending draw, and any
							// exception, including cancellation, is logged as a warning and
							// swallowed.
							var task = Application.Current.Dispatcher.InvokeAsync(() =>
							{ Draw(ToolStrip.CurrentTool != CMWindowTool.RotateSelection); }
								, System.Windows.Threading.DispatcherPriority.Input, RotationThreadCancellation.Token);
							task.Wait();
						}
						catch (Exception exc)
						{
							Logger.Instance.WarnFormat("Rotate exception: {0}",
								exc.ToString());
						}
					}
				}
				else
				{
					if (!IsAnimating)
					{
						// when rotating selections, we don't want the structure to snap to the preview -- the function ReplotAndUpdatePreview will do that, so we don't call it

						if (ToolStrip.CurrentTool == CMWindowTool.RotateSelection)
						{
							// Rotating a selection changes atom positions, so a full replot is
							// requested rather than a redraw only.
							ReplotAndUpdatePreview(false);
						}
						else
						{
							// Whole-structure rotation only redraws now and starts the rotation
							// timer; a full replot is left for later so each drag step stays
							// cheap.
							StartRotationTimer();
							ReplotAndUpdatePreview(onlyRedraw: true);
						}

						// passing PrimarySelection to update Model or Directions info panels when selections are moved.
						SelectionInfoEvent.Publish(PrimarySelection);
					}
					else
					{
						// While animating, the draw is queued on the dispatcher and the caller
						// blocks on it, so the next animation step never starts before this frame
						// is drawn.
						var task = Application.Current.Dispatcher.BeginInvoke(new Action(() => Draw(false)));
						task.Wait();
					}
				}
			}

			try
			{
				// Clearing polyhedron highlights is queued without waiting; during auto-rotation
				// it shares the rotation cancellation token so it is dropped when rotation stops.
				if (IsAutoRotating && RotationThreadCancellation != null)
					Application.Current.Dispatcher.InvokeAsync(() => ClearPolyHighlights()
						, System.Windows.Threading.DispatcherPriority.Normal
						, RotationThreadCancellation.Token);
				else
					Application.Current.Dispatcher.InvokeAsync(() => ClearPolyHighlights());
			}
			catch (Exception exc)
			{
				// log & ignore -- cleaning polyhedra highlights usually involved in the rotation is not essential
				Logger.Instance.WarnFormat("Rotate exception cleaning polyhedra: {0}", exc.ToString());
			}
		}

		protected override void RestoreOrientationMatrices()
		{
			base.RestoreOrientationMatrices();

			// new orientation - no need to update the preview 
		}


		/// <summary>
		/// Rotates selected atoms in a structure by a specified axis.
		/// </summary>
		/// <param name="structure"></param>
		/// <param name="xAmount"></param>
		/// <param name="yAmount"></param>
		/// <param name="zAmount"></param>
		private void RotateSelection(CMStructure structure, double xAmount, double yAmount, double zAmount)
		{
			var crystal = structure as CMCrystal;
			if (crystal != null)
			{
				if (crystal.NumSelectedAtoms < 1)
					return;


				if (!crystal.HasP1Symmetry)
					return;


				// Each visible site may appear at most once in the selection; two selected atoms
				// from the same site, such as copies in different unit cells, abort the rotation
				// with an alert. Crystals with no selection or without P1 symmetry return without
				// rotating anything.
				var selectedAtomsList = crystal.SelectedAtoms.ToList();

				foreach (var s in crystal.Sites)
				{
					int numSame = 0;

					if (!s.Visible)
						continue;

					foreach (var at in selectedAtomsList)
					{
						if (at.Site == s)
						{
							numSame++;

							if (numSame > 1)
							{
								WindowLogger.Instance.Info(
									"Illegal rotation!: Atoms of the same site type in different unit cells cannot be rotated. Please revise your selection.");
								DisplayMessage.ShowAlert("Illegal rotation!",
									"Atoms of the same site type in different unit cells cannot be rotated. Please revise your selection.");
								return;
							}
						}
					}
				}
			}

			// Non-crystal structures skip all the checks above and rotate their selection
			// directly.
			structure.RotateSelection((float) xAmount, (float) yAmount, (float) zAmount);
		}
		#endregion

		#region Drawing

		public override void Draw(bool onlyRedraw = false)
		{
			base.Draw(onlyRedraw);

			// While the mouse is down, changes are not marked for undo, so a whole drag counts as
			// one change.
			if (!IsMouseDown) VMUndo.Instance.NoteDocumentChanged();
		}

		public override void DrawAnnotations()
		{
			base.DrawAnnotations();

			if (!IsMouseDown) VMUndo.Instance.NoteDocumentChanged();
		}
		#endregion // Drawing

		#region Move window text
		public void StopEditingAnnotation()
		{
			AnnotationSelectedOnMouseDown = false;
			if (AnnotationTextEditing != null)
			{
				AnnotationTextEditing.StopEditing(new Rect(new Size(ActualWidthResolutionIndependent, ActualHeightResolutionIndependent)));
				AnnotationTextEditing = null;
			}
		}
		#endregion // Move window text

		private object LeapController;
		private object Listener;


		#region Informational panels

		private System.Timers.Timer InfoTimer;

		protected void StartInfoTimer()
		{
			if (InfoTimer == null)
			{
				// The timer is one-shot and runs on a pool thread. Each call restarts it, so the
				// info panels update 500 ms after the last change.
				InfoTimer = new System.Timers.Timer(500) {AutoReset = false};

				InfoTimer.Elapsed += (s,e) =>
				{
					CurrentStructure?.UpdateInfoPositions();
				};

				InfoTimer.Start();
			}
			else
			{
				InfoTimer.Stop();
				InfoTimer.Start();
			}
		}

		public void StopInfoTimer()
		{
			if (InfoTimer != null)
			{
				InfoTimer.Stop();
			}
		}
		#endregion // Informational panels
	}
}
