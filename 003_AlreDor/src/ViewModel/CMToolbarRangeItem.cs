/*
 * Defines a toolbar entry labelled Range, setting its icon key and tooltip; it does not set
 * Visible.
 */
using MelteVan;

namespace AlreDor.ViewModel
{
    public class CMToolbarRangeItem : CMToolbarItem
    {
        public CMToolbarRangeItem()
        {
            Text = "Range";
            ImagePath = "Range";
            Tooltip = "Shows the Range sheet, letting you adjust the numbers of atoms along each of the crystallographic x-, y- and z- axes.";
        }
    }
}
