/*
 * Adapts the graph view for the packing explorer. Rotation either turns the explorer's molecule
 * once or rotates each visible structure in place. Dragging and point clicks are passed on to the
 * explorer given at construction. The RotateMolecule flag, false by default, chooses between the
 * two rotation modes.
 */
using System.Linq;
using System.Windows;
using AlreDor.Model;
using CMUtils;

namespace AlreDor.ViewModel
{
	//------------------------------------------------------------
	#region --- Class VMPackingExplorerGraphView ---

	public class VMPackingExplorerGraphView : VMGraphView
	{
		public bool RotateMolecule { get; set; }
		/// <summary>
		/// Set only by the constructor and dereferenced by every forwarding method, so a null
		/// explorer makes those calls throw.
		/// </summary>
		private VMPackingExplorer PackingExplorer;

		//------------------------------------------------------------

		public VMPackingExplorerGraphView(VMPackingExplorer moleculeToCrystal)
		{
			ToolStrip = new VMToolStrip();
			RotateMolecule = false;
			PackingExplorer = moleculeToCrystal;
		}

		//------------------------------------------------------------

		public override void Rotate(double xAmount, double yAmount, double zAmount, bool redraw = true)
		{
			// With no visible structures the loop body never runs, so even molecule mode rotates
			// nothing; ToList takes a copy to iterate over.
			foreach (var structure in VMUtils.VisibleStructures(Structures).ToList())
			{
				// In molecule mode the explorer rotates the molecule once, however many
				// structures are visible.
				if (RotateMolecule)
				{
					PackingExplorer.RotateMolecule(xAmount, yAmount, zAmount);
					break;
				}
				else
				{
					// Rotate A Single Lattice So Use Structure.Rotate
					structure.Rotate((float)xAmount, (float)yAmount, (float)zAmount);
					// With several visible structures a replot follows each one's rotation; redraw
					// false skips the replots.
					if (redraw)
					{
						ReplotAndUpdatePreview(false);
					}
				}
			}
		}

		//------------------------------------------------------------

		public override void MoveStructures(Vector deltaV)
		{
			// The Y component is negated before it is passed on, e.g. a drag of (5, 3) moves the
			// molecule by (5, -3).
			PackingExplorer.MoveMolecule(deltaV.X, -deltaV.Y);
		}

		//------------------------------------------------------------

		public void SelectAtomAtPoint(Point pt)
		{
			PackingExplorer.SelectAtomAtPoint(pt);
		}

		//------------------------------------------------------------

		public void MeasureDistanceAtPoint(Point pt)
		{
			PackingExplorer.MeasureDistanceAtPoint(pt);
		}
	}
	#endregion
	//------------------------------------------------------------
}
