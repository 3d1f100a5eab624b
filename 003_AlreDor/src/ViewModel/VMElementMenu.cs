/*
 * Holds one entry of the element menu: its label, enabled and main-element flags, and an optional
 * submenu.
 */
using System.Collections.Generic;

namespace AlreDor.ViewModel
{
    public class VMElementMenu
    {
        /// <summary>
        /// One-letter symbols are padded with a trailing space, as in "C ", so comparisons
        /// elsewhere trim first.
        /// </summary>
        public string Label { get; private set; }
        public bool IsEnabled { get; set; }
        public bool IsMainElement { get; set; }
        /// <summary>
        /// Null for plain entries, and set for the "More" entry, which holds the full element list.
        /// </summary>
        public List<VMElementMenu> Subitems { get; set; }

        public VMElementMenu(string label)
        {
            this.Label = label;
            this.IsEnabled = true;
            this.IsMainElement = false;
            this.Subitems = null;
        }
    }
}
