/*
 * Defines a toolbar item whose constructor sets fixed label text, an image key, a tooltip and a
 * grouped flag that starts true.
 */
using System.Windows.Controls;
using System.Windows;
using CMUtils;
using MelteVan;
using PropertyChanged;

namespace AlreDor.ViewModel {
    public class CMToolbarRotatorItem : CMToolbarItem  {
		public bool IsGrouped { get; set; }

        public CMToolbarRotatorItem() {
            Text = "Rotate";
            ImagePath = "Rotator";
            IsGrouped = true;
            Tooltip = "Displays a popover with rotation controls.";
        }
    }
}
