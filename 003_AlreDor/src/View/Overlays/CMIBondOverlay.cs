/*
 * Contract for an overlay that is told which atom was clicked, in which structure, where, and at
 * what scale.
 */
using AlreDor.Model;
using System.Windows;

namespace AlreDor.View.Overlays
{
    public interface CMIBondOverlay
    {
        void AtomClicked(CMAtom atom, CMStructure structure, Point location, double scale);
    }
}
