/*
 * Provides a base adorner for screen tools and two concrete overlays: one hosts a subtitle control
 * over a graph view, the other guides a two-click choice of atoms whose bond is to be added or
 * deleted. The base OnRender calls the virtual Draw, either once or twice with a sideways shift
 * for a stereo pair, so subclasses only override Draw. In the bond overlay a click counter (0, 1
 * or 2) decides whether a click fixes atom one, fixes atom two or restarts, and Draw reads the
 * same counter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

using AlreDor.Model;
using AlreDor.Services;
using CMUtils;
using Prism.Ioc;

namespace AlreDor.View.Overlays
{
	/// <summary>
	/// Base for tool overlays; the defaults draw nothing, report an empty atom list, ignore Update
	/// and report nothing present.
	/// </summary>
	public class CMScreenToolOverlay : Adorner
	{
		public bool UseStereoPair { get; set; }

		public virtual List<CMAtom> Atoms
		{
			get
			{
				return new List<CMAtom>();
			}
		}

		public CMScreenToolOverlay(UIElement adornedElement) : base(adornedElement)
		{
            
		}

		protected virtual void Draw(DrawingContext drawingContext)
		{
		}

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (UseStereoPair)
            {
                // In stereo mode the drawing is made twice, shifted left and right by a quarter of
                // the adorned width, so an 800-pixel element gets copies at -200 and +200; each
                // PushTransform is paired with a Pop so the second copy does not inherit the first
                // shift.
                drawingContext.PushTransform(new TranslateTransform(-0.25 * AdornedElement.RenderSize.Width, 0));
                Draw(drawingContext);
                drawingContext.Pop();

                drawingContext.PushTransform(new TranslateTransform(0.25 * AdornedElement.RenderSize.Width, 0));
                Draw(drawingContext);
                drawingContext.Pop();
            }
            else
                Draw(drawingContext);
        }

        public virtual void Update(Dictionary<CMAtom, Point> pointsForAtoms, double deltaScale)
		{

		}

		public virtual bool IsPresent()
		{
			return false;
		}
	}

	/// <summary>
	/// Shows an ActionSubtitleControl bound to the given data context and places it once, when the
	/// adorner is loaded.
	/// </summary>
	class CMBondDistanceActionOverlay : Adorner
	{
		FrameworkElement _InternalAdornedElement;
		FrameworkElement _child;

		public CMBondDistanceActionOverlay(CMGraphView graphView, object dataContext, CMDockChoice dockChoice) : base(graphView)
		{
			IsHitTestVisible = true;
			_InternalAdornedElement = graphView;

			Child = new ActionSubtitleControl()
			{
				DataContext = dataContext
			};

			Loaded += (s, e) =>
            {
                // Centres the child horizontally: an 800-wide view and a 200-wide child give x =
                // 400 - 100 = 300.
                double x = (_InternalAdornedElement.ActualWidth * 0.5) - Child.DesiredSize.Width * 0.5;
                double y;

                // The bottom-centre dock choice puts the subtitle 10 pixels from the top; any
                // other choice puts it 10 pixels above the bottom edge.
                if (dockChoice == CMDockChoice.kLegendDockChoiceBottomCentre)
                {
                    y = 10;
                }
                else
                {
                    y = _InternalAdornedElement.ActualHeight - Child.DesiredSize.Height - 10;
                }


                Child.Arrange(new Rect(new Point(x, y), Child.DesiredSize));
            };
		}

        public void UpdateInfo(object dataContext)
        {
            Child.DataContext = dataContext;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException();
            return _child;
        }

        public FrameworkElement Child
        {
            get { return _child; }

            set
            {
                // The old child leaves the visual tree before the new one joins, so there is at
                // most one visual child, as VisualChildrenCount and GetVisualChild assume.
                if (_child != null)
                {
                    RemoveVisualChild(_child);
                }

                _child = value;

                if (_child != null)
                {
                    AddVisualChild(_child);
                }
            }
        }

        
    }

	class CMAddDeleteBondOverlay : CMScreenToolOverlay
	{
		Point AtomOneLocation;
		double AtomOneRadius;
		FormattedText AtomOneLabel;

		Point AtomTwoLocation;
		double AtomTwoRadius;
		FormattedText AtomTwoLabel;

		FormattedText BondLabel;

		public CMAtom AtomOne { get; private set; }
		public CMAtom AtomTwo { get; private set; }
		public CMStructure AtomOneStructure { get; private set; }
		/// <summary>
		/// 0 before any atom is fixed, 1 after atom one, 2 once the pair is complete.
		/// </summary>
		int NumberOfClicks;

		IDisplayMessage DisplayMessage;

		public CMAddDeleteBondOverlay(UIElement adornedElement) : base(adornedElement)
		{
			// Resolved only at run time, so in the designer the message service stays null.
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				DisplayMessage = Prism.Ioc.ContainerLocator.Container.Resolve<IDisplayMessage>();
			}

			IsHitTestVisible = false;

			NumberOfClicks = 0;
		}

		/// <summary>
		/// Returns 0 while the pair is incomplete or after a restart; otherwise it returns
		/// SetAtomTwo's result, 1 to add a bond or -1 to delete one.
		/// </summary>
		public int AtomClicked(CMAtom atom, CMStructure structure, Point location, double scale)
		{
			// If no atoms were clicked...
			if (NumberOfClicks == 0)
			{
                DisplayMessage.ShowSubtitle("Click on atom 2", true);

                SetAtomOne(atom, structure, location, scale);

				NumberOfClicks = 1;

				return 0;
			}
			// If one atom was already selected and this is a different atom on the same structure...
			else if (NumberOfClicks == 1 && structure == AtomOneStructure && AtomOne != atom)
			{
				NumberOfClicks = 2;

				return SetAtomTwo(atom, structure, location, scale);
			}

			// Otherwise start again...
			SetAtomOne(atom, structure, location, scale);

			// Reached for a click on atom one again, on a different structure, or after a
			// completed pair; this atom has just become atom one, so any old atom two is dropped.
			AtomTwo = null;

			NumberOfClicks = 1;

			return 0;
		}

		/// <summary>
		/// Sets atoms without advancing the click count or showing a message, which lets atom two
		/// be shown before it is clicked; SetAtomTwo's add-or-delete result is discarded.
		/// </summary>
		public void SetNextAtom(CMAtom atom, CMStructure structure, Point location, double scale)
		{
			if (NumberOfClicks == 0)
			{
				SetAtomOne(atom, structure, location, scale);
			}
			else if (NumberOfClicks == 1 && structure == AtomOneStructure)
			{
				SetAtomTwo(atom, structure, location, scale);
			}
		}

		void SetAtomOne(CMAtom atom, CMStructure structure, Point location, double scale)
		{
			AtomOne = atom;
			AtomOneLocation = location;
			AtomOneStructure = structure;

			// Screen radius is the plot radius times the view scale, e.g. 0.5 × 40 = 20 pixels.
			AtomOneRadius = AtomOne.PlotRadius * scale;

			AtomOneLabel = new FormattedText(atom.LabelForAtomOrSite(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
			AtomOneLabel.SetFontWeight(FontWeights.Bold);
		}

		int SetAtomTwo(CMAtom atom, CMStructure structure, Point location, double scale)
		{
			// Choosing atom one again is ignored and reports 0.
			if (AtomOne == atom) return 0;

			AtomTwo = atom;
			AtomTwoLocation = location;

			AtomTwoRadius = AtomTwo.PlotRadius * scale;

			AtomTwoLabel = new FormattedText(atom.LabelForAtomOrSite(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
			AtomTwoLabel.SetFontWeight(FontWeights.Bold);

			// Default label is the distance between the two atoms' orthogonal coordinates to three
			// decimals, e.g. "1.542 Å".
			string str = string.Format("{0:F3} Å", CMVectorMath.SubtractVector(AtomOne.OrthoCoordinates, AtomTwo.OrthoCoordinates).Magnitude());
			int result = 1;
			// If atom one is already a bonded neighbour of atom two, the label becomes DELETE and
			// the result -1; a null neighbour list counts as no bond and keeps the result at 1.
			var neighbours = structure.BondedNeighbours(AtomTwo);
			if (neighbours != null)
			{
				foreach (var existingNeighbour in neighbours)
				{
					if (AtomOne == existingNeighbour)
					{
						str = "DELETE";
						result = -1;
					}
				}
			}

			BondLabel = new FormattedText(str, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
			BondLabel.SetFontWeight(FontWeights.Bold);

			return result;
		}

		protected override void Draw(DrawingContext drawingContext)
		{
			// Nothing is drawn before atom one exists or once the pair is complete.
			if (AtomOne == null || NumberOfClicks == 2) return;

			CMOverlayUtils.DrawAtomHighlight(drawingContext, AtomOneLocation, AtomOneRadius, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, AtomOneLabel, CMOverlayUtils.LabelOutlinePen);

			// The second atom, distance label, line and arrowheads appear only while atom one is
			// fixed and a candidate atom two has been set.
			if (NumberOfClicks == 0 || AtomTwo == null) return;


			CMOverlayUtils.DrawAtomHighlight(drawingContext, AtomTwoLocation, AtomTwoRadius, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, AtomTwoLabel, CMOverlayUtils.LabelOutlinePen);

			CMOverlayUtils.DrawTextAlongLine(drawingContext, AtomOneLocation, AtomTwoLocation, BondLabel, CMOverlayUtils.LabelOutlinePen);

			// Bond line

			drawingContext.DrawLine(NumberOfClicks == 1 ? CMOverlayUtils.BondInnerDashedPen : CMOverlayUtils.BondInnerSolidPen, AtomOneLocation, AtomTwoLocation);

			// Arrowheads

			Vector dir = Point.Subtract(AtomOneLocation, AtomTwoLocation);
			// dir points from atom two toward atom one, so the arrowhead at atom two faces atom
			// one; the reversed vector serves the arrowhead at atom one.
			dir.Normalize();

			CMOverlayUtils.DrawArrowhead(drawingContext, AtomTwoLocation, dir, 8, CMOverlayUtils.ArrowFillBrush, CMOverlayUtils.ThinOutlinePen);

			dir = Vector.Multiply(-1, dir);

			CMOverlayUtils.DrawArrowhead(drawingContext, AtomOneLocation, dir, 8, CMOverlayUtils.ArrowFillBrush, CMOverlayUtils.ThinOutlinePen);
		}

		public void Clear()
		{
			NumberOfClicks = 0;

			AtomOne = null;
			AtomTwo = null;
		}
	}
}
