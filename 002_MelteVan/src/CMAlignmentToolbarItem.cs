/*
 * Memberless toolbar item that the template selector maps to AlignmentItemTemplate.
 */
namespace MelteVan
{
	public class CMAlignmentToolbarItem : CMToolbarItem
	{
	}
}
