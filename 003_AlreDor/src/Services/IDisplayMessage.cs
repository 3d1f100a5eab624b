/*
 * Declares user-facing message calls: Boolean-returning confirmations, typed notices, a subtitle
 * that is transient unless told otherwise, fixed alerts, a three-way choice, a save-file prompt
 * returning a String, and Hide.
 */
namespace AlreDor.Services
{
    using System;

    public interface IDisplayMessage
    {
        Boolean Show(String title, String msg);
        Boolean Show(String title, String msg, String okOption, String cancelOption);
        void ShowInformation(String title, String msg);
        void ShowWarning(String title, String msg);
        void ShowAlert(String title, String msg);
        void ShowError(String title, String msg);
        void ShowSubtitle(String msg, Boolean transient = true);
        void ShowFrameworkAlert();
        void ShowNoBondingAlert();
        void ShowNoMoleculeAlert();
        /// <summary>
        /// The Boolean? result allows a third state, null, alongside true and false.
        /// </summary>
        Boolean? ShowThreeOptionAlert(String title, String msg, String firstOption, String secondOption, String thirdOption);
        String SaveFile(FileInformation[] extensions, String fileName);
        void ShowSync(String title, String msg);
        void Hide();
    }
}
