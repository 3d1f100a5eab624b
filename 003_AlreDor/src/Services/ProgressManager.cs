/*
 * Adapts a BackgroundWorker and the DoWorkEventArgs of its running DoWork handler so that worker
 * code can report progress, post status text to the UI thread, check for cancellation and hand
 * back a result. SetProgress stores the percentage that ShowMessage later displays with each
 * message.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace AlreDor.Services {
    internal class ProgressManager : CMIProgressManager {
        private BackgroundWorker BackgroundWorker;
        private DoWorkEventArgs DoWorkEvents;
        private IProgressBarService ProgressBarService;
        private int Progress;

        public ProgressManager(BackgroundWorker backgroundWorker, DoWorkEventArgs doWorkEvents, IProgressBarService progressBarService) {
            BackgroundWorker = backgroundWorker;
            DoWorkEvents = doWorkEvents;
            ProgressBarService = progressBarService;
        }

        public void Cancel() {
            // Marks the run as cancelled for RunWorkerCompleted; IsCancel instead reads
            // CancellationPending, which CancelAsync sets.
            DoWorkEvents.Cancel = true;
        }

        public bool IsCancel() {
            return BackgroundWorker.CancellationPending;
        }

        public void ShowMessage(string message) {
            Application.Current.Dispatcher.Invoke(new System.Action(() => ProgressBarService.Show(message, null, this.Progress)));
        }

        public void SetProgress(int progress) {
            this.Progress = progress;
            // BackgroundWorker throws here unless WorkerReportsProgress is enabled.
            BackgroundWorker.ReportProgress(progress);
        }

        public void SetResult(object result) {
            DoWorkEvents.Result = result;
        }
    }
}
