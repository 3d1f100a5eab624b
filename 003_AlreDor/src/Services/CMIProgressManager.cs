/*
 * Declares progress-reporting calls: cancel, query cancellation, set progress, show a message and
 * hand over a result.
 */
namespace AlreDor.Services
{
    using System;

    public interface CMIProgressManager
    {
        void Cancel();

        Boolean IsCancel();

        void SetProgress(int progress);

        void ShowMessage(String message);

        void SetResult(Object result);
    }
}
