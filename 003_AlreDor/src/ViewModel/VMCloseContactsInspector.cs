/*
 * Defines a "Close Contacts" inspector panel that sets only its title and image key, plus a plain
 * IsEnabled flag.
 */
using AlreDor.Model;
using CMUtils;

namespace AlreDor.ViewModel
{
	public class VMCloseContactsInspector : VMInspectorPanelBase
	{
		public bool IsEnabled { get; set; }

		public VMCloseContactsInspector()
			: base("Close Contacts")
		{
			ImagePath = "GroupCloseContacts";
		}
	}
}
