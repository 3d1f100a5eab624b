/*
 * Holds the state of a titled, collapsible inspector panel: its title, whether it is expanded and
 * whether it is visible. PropertyChanged is raised only when one of these values actually changes,
 * so bound UI sees no redundant notifications. The constructor leaves a new panel collapsed and
 * visible.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelteVan
{
    /// <summary>
    /// Collapsible panel for inspector.
    /// </summary>
    public class CMInspectorPanel : INotifyPropertyChanged
    {
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                // Titles are compared ordinally, so a change in letter case alone still counts as
                // a change.
                if (string.Equals(_title, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (_isExpanded == value)
                {
                    return;
                }
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                if (_visible == value)
                {
                    return;
                }
                _visible = value;
                OnPropertyChanged("Visible");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;


        public CMInspectorPanel(string title)
        {
            Title = title;
            IsExpanded = false;
            Visible = true;
        }

        /// <summary>
        /// The handler is copied to a local before the null check, so a listener removed between
        /// the check and the call cannot cause a null invocation. The setters pass explicit names,
        /// which override the caller-name default.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private string _title;
        private bool _isExpanded;
        private bool _visible;
    }
}
