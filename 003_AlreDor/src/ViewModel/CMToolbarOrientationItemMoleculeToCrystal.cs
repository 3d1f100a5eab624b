/*
 * Builds an "Orientation" toolbar group from three child items: an "Axis" view-direction item, a
 * rotator item, and a "Spin" item that runs whatever command the caller passes to the constructor.
 */
using System.Windows.Input;

namespace AlreDor.ViewModel
{
	public class CMToolbarOrientationItemMoleculeToCrystal : MelteVan.CMToolbarItem
	{
		public CMToolbarViewDirectionItem ViewDirection { get; private set; }
		public MelteVan.CMToolbarItem Rotate { get; private set; }
		public MelteVan.CMToolbarItem Spin { get; private set; }

		//------------------------------------------------------------

		public CMToolbarOrientationItemMoleculeToCrystal(ICommand spinCommand)
		{
			Text = "Orientation";
			ViewDirection = new CMToolbarViewDirectionItem
			{
				Text = "Axis"
			};
			Rotate = new CMToolbarRotatorItem();

			Spin = new MelteVan.CMToolbarItem {
				Text = "Spin", 
				ExecuteCommand = spinCommand
			};
		}
	}
}
