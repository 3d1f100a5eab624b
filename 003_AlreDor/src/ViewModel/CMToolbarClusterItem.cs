/*
 * Defines a toolbar entry labelled Cluster that starts hidden, setting its icon key and tooltip in
 * the constructor.
 */
using MelteVan;

namespace AlreDor.ViewModel
{
    public class CMToolbarClusterItem : CMToolbarItem
    {
        public CMToolbarClusterItem()
        {
            Text = "Cluster";
            ImagePath = "RangeCluster";
            Visible = false;
            Tooltip = "Shows the Cluster sheet, letting you define a spherical cluster around any atom, site or selection.";
        }
    }
}
