/*
 * Defines a toolbar item labelled "Rotate Molecule" with the "RotateMolecule" image key.
 */
namespace AlreDor.ViewModel
{
	public class CMToolbarRotateMoleculeItem : MelteVan.CMToolbarItem
	{   
		public CMToolbarRotateMoleculeItem()
		{
			Text = "Rotate Molecule";
			
			ImagePath = "RotateMolecule";
		}
	}
}
