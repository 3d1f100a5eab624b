/*
 * Contract for an overlay that is given per-atom data and a scale, and that exposes whether it is
 * visible and which atoms it holds.
 */
using System.Collections.Generic;
using System.Windows;
using AlreDor.Model;

namespace AlreDor.View.Overlays
{
    public interface CMIMeasurementOverlay
    {
        void UpdateWithPointsForAtoms(Dictionary<CMAtom, CMAtomOverlayData> atomData, double scale);
        bool Visible { get; }
        List<CMAtom> Atoms { get;  }
    }
}
