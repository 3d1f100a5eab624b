using System.Windows.Input;

namespace AlreDor.Services
{
    /// <summary>
    /// Only one progress display is driven through this service at a time, so Show, SetProgress and
    /// Hide calls from one task must not interleave with another.
    /// </summary>
    public interface IProgressBarService
    {
        // Call with msg and a cacnel command to allow the user to cancel the process - the cancel command should run the cancel operation
        // Call with maximum to show a progress bar and progress numbers. Use SetProgress() to update it
        void Show(string msg, ICommand cancelCommand, double? maximum);
        // Call with just a message for a progress spinner with no progress number
        void Show(string msg);
        // Shows a progress bar that blocks the UI until Hide() is called
        void ShowSync(string msg, ICommand cancelCommand = null);
        // Call to update the progress bar as you progress through your calculations from a background thread
        void SetProgress(double percentage);
        // Instead of setting progress, you can call this to increment by one. If maximum is sent, it will also set the max first
        void IncrementProgress(double? maximum = null);
        // Call to reset as you proceed through the work, to reset the bar
        void Reset();
        // Call to hide the progress bar if it is shown
        void Hide();
        // Call this to change the status without a full run through of the cycle
        void ChangeStatus(string msg);
    }
}
