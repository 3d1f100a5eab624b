/*
 * Sends log4net events to the main window's log TextBox and provides a text search over it. Append
 * looks up the TextBox by name on first use and posts each rendered event to the TextBox's
 * dispatcher. Search steps through successive matches of the same text and wraps to the start.
 * CancelSearch clears the selection and resets the position.
 */
using MelteVan;
using log4net.Appender;
using log4net.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlreDor.View.Utils {
    /// <summary>
    /// Custom log4net appender
    /// http://logging.apache.org/log4net/
    /// </summary>
    public class WindowLoggerAppender : AppenderSkeleton {
        private TextBox _RichTextBox;
        private CMSearcher _Searcher;
        /// <summary>
        /// Holds the index just past the last match, or -1 to make the next search start at 0.
        /// </summary>
        private int _PreviousTextPointer = 0;
        private string _PreviousSearchString = null;

        protected override void Append(LoggingEvent loggingEvent) {
            if (_RichTextBox == null) {
                // If the window has no such element, the fields stay null and the lookup is
                // retried on the next event.
                _RichTextBox = (TextBox)Application.Current.MainWindow.FindName("MainWindowLogger");
                _Searcher = (CMSearcher) Application.Current.MainWindow.FindName("MainWindowLogSearcher");
            }

            if (_RichTextBox != null)
                _RichTextBox.Dispatcher.BeginInvoke(new Action((() => {
                    _RichTextBox.AppendText(base.RenderLoggingEvent(loggingEvent));
                    _RichTextBox.ScrollToEnd();
                })));
        }

        public void Search(string text) {

            int startPosition = -1;
            if (_PreviousTextPointer != -1 && _PreviousSearchString != null && _PreviousSearchString.Equals(text)) {
                startPosition = _PreviousTextPointer;
            }
            else {
                startPosition = 0;
            }


            int indexOf = _RichTextBox.Text.IndexOf(text, startPosition, StringComparison.CurrentCultureIgnoreCase);
            if (indexOf != -1) {
                _PreviousSearchString = text;
                _PreviousTextPointer = indexOf + text.Length;
                _RichTextBox.Select(indexOf, text.Length);

                var scope = FocusManager.GetFocusScope(_RichTextBox);
                FocusManager.SetFocusedElement(scope, _RichTextBox);
                _RichTextBox.Focus();

                // After the match is selected, focus moves to the previous element in tab order if
                // the TextBox holds keyboard focus.
                var tRequest = new TraversalRequest(FocusNavigationDirection.Previous);
                if (Keyboard.FocusedElement is UIElement keyboardFocus) {
                    if (keyboardFocus == _RichTextBox) {
                        keyboardFocus.MoveFocus(tRequest);
                    }
                }
            }
            else {
                // The search wraps around once. For "err" in "err ok err", the matches at 0 and 7
                // leave the pointer at 10. The next search misses, resets to -1 and retries from
                // 0, and a second miss ends in CancelSearch.
                if (_PreviousTextPointer != -1) {
                    _PreviousTextPointer = -1;
                    Search(text);
                }
                else {
                    CancelSearch();
                }
            }
        }

        public void CancelSearch() {
            _PreviousTextPointer = -1;
            if (_RichTextBox != null) {
                _RichTextBox.Select(0, 0);
            }
        }
    }
}
