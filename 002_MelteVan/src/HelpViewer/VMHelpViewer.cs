using PropertyChanged;
using System.Windows;

namespace MelteVan.HelpViewer
{
    /// <summary>
    /// Fody-woven change notification lets Source and Title update a viewer that is already bound.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class VMHelpViewer
    {
        /// <summary>
        /// Set this to path/../help/filename for help files in /help/ subfolder or path/filename for root level files
        /// </summary>
        public string Source { get; set; }
        public string Title { get; set; }

        public VMHelpViewer()
        {
        }
    }
}
