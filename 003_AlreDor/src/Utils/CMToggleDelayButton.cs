using System.Windows.Controls.Primitives;

namespace AlreDor.Utils {
    /// <summary>
    /// A toggle button that also has a popup menu (its ContextMenu), which ShowPopup opens below it.
    /// </summary>
    public class CMToggleDelayButton : ToggleButton {
        public void ShowPopup() {
            if (ContextMenu == null)
                return;
            ContextMenu.PlacementTarget = this;
            ContextMenu.Placement = PlacementMode.Bottom;
            ContextMenu.IsOpen = true;
        }
    }
}
