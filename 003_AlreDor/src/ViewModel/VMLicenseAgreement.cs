/*
 * Sets up the license dialog, relabeling the base OK and Cancel buttons as Accept and Decline.
 */
namespace AlreDor.ViewModel
{
	public class VMLicenseAgreement : VMMenuBase
	{
		#region Fields
		
		#endregion Fields
		
		#region Ctor
		
		public VMLicenseAgreement() : 
			base("Licence Agreement" )
		{
			OkText = "Accept";
			CancelText = "Decline";
		}

        #endregion Ctor		
	}
}
