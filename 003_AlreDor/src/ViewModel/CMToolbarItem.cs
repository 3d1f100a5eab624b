/*
 * View models for a tool strip and three toolbar buttons. VMToolStripItem holds a name, tool,
 * checked flag and tooltip, raising PropertyChanged on each change and deriving its image path and
 * info text from them. VMToolStripMultiItem groups items, subscribes to each item added through
 * AddItem, and unchecks the others when one is checked, mirroring that item's name, tool and
 * tooltip. The toolbar classes only set their text, image, tooltip and visibility in their
 * constructors.
 */
using MelteVan;
using CMUtils;
using System.Linq;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.ViewModel
{
    // Logic for hosting the various MelteVan.CMToolbarItems

    #region Individual tools
    public class VMToolStripItem : System.ComponentModel.INotifyPropertyChanged
    {
        string mItemName;
        /// <summary>
        /// Image is built from Name, so renaming also raises Image, e.g. Name "Select" gives
        /// "/AlreDor;component/Resources/ToolStrip/CMSelectTool.png".
        /// </summary>
        public string Name { get => mItemName; protected set { if (string.Equals(mItemName, value)) return; mItemName = value; RaisePropertyChanged(nameof(Image)); RaisePropertyChanged(nameof(Name)); } }

        Model.CMWindowTool mTool;
        public Model.CMWindowTool Tool { get => mTool; protected set { if (mTool == value) return; mTool = value; RaisePropertyChanged(nameof(Tool)); } }

        /// <summary>
        /// The {0} slot takes Name, so a null Name formats as an empty string and gives
        /// "CMTool.png".
        /// </summary>
        static string ImagePath = "/AlreDor;component/Resources/ToolStrip/CM{0}Tool.png";
        public string Image { get { return string.Format(ImagePath, Name); } }

        bool isChecked;
        public bool IsChecked { get => isChecked; set { if (isChecked == value) return; isChecked = value; RaisePropertyChanged(nameof(IsChecked)); } }

        string itemstring;
        /// <summary>
        /// Info is derived from ToolTip, so it is raised as well.
        /// </summary>
        public string ToolTip { get => itemstring; set { if (string.Equals(itemstring, value)) return; itemstring = value; RaisePropertyChanged(nameof(Info)); RaisePropertyChanged(nameof(ToolTip)); } }
        public string Info
        {
            // Strips every "Tool " occurrence, e.g. "Tool Select atoms" becomes "Select atoms". A
            // null tooltip gives null.
            get { return ToolTip?.Replace("Tool ", ""); }
        }

        /// <summary>
        /// No handler can be attached yet, so these setters raise events to nobody. IsChecked =
        /// false matches the default and returns early.
        /// </summary>
        public VMToolStripItem(string name, Model.CMWindowTool tool, string tooltip)
        {
            this.Name = name;
            this.IsChecked = false;
            this.Tool = tool;
            this.ToolTip = tooltip;
        }

        [field: System.NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    };

    // Only one state can be selected at a time
    public class VMToolStripMultiItem : VMToolStripItem
    {
        /// <summary>
        /// Items added straight to this list rather than through AddItem get no handler, so they
        /// take no part in the exclusive checking.
        /// </summary>
        public System.Collections.Generic.List<VMToolStripItem> _Items;
        public System.Collections.Generic.IEnumerable<VMToolStripItem> Items
        {
            get { return _Items; }
        }

        /// <summary>
        /// The group starts with a null tooltip, so Info stays null until a child raises a change.
        /// </summary>
        public VMToolStripMultiItem(string name, Model.CMWindowTool tool)
            : base(name, tool, null)
        {
            _Items = new System.Collections.Generic.List<VMToolStripItem>();
        }

        // Ensure multiple buttons cannot be pressed simultaneously
        public void AddItem(VMToolStripItem item)
        {
            // Null items are still stored, which is why the queries below filter nulls out.
            _Items.Add(item);

            if (item != null)
            {
                // Check for changing tools 
                (item as System.ComponentModel.INotifyPropertyChanged).PropertyChanged += VMToolStripMultiItem_PropertyChanged;
            }
        }

        /// <summary>
        /// Runs on every child property change, not only IsChecked, because e.PropertyName is never
        /// inspected.
        /// </summary>
        void VMToolStripMultiItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var checkedItem = sender as VMToolStripItem;

            if (checkedItem.IsChecked)
            {
                // Change the tool - different items have different tools 
                Name = checkedItem.Name;

                // Set the other values to false
                foreach (var i in Items.Where(i => i != null && i != checkedItem))
                {
                    // Each uncheck re-enters this handler for that item. That item then finds
                    // checkedItem still checked and is left off, but it briefly copies its own
                    // Tool and ToolTip here.
                    i.IsChecked = false;
                }
            }
            else
            {
                // If no values are true, set this back to true
                if (!Items.Any(i => i != null && i != checkedItem && i.IsChecked)) checkedItem.IsChecked = true;
            }

            // Set the tool and info
            Tool = checkedItem.Tool;
            // The outermost call finishes last, so after checking B while A was checked, these
            // lines end up holding B's values.
            ToolTip = checkedItem.ToolTip;
        }
    };
    #endregion

    /// <summary>
    /// Toolbar button whose tooltip describes toggling the tool strip. "Tools" is passed as its
    /// image path.
    /// </summary>
    public class CMToolbarToolsItem : MelteVan.CMToolbarItem
    {
        public CMToolbarToolsItem() : base()
        {
            Text = "Tools";
            ImagePath = "Tools";
            Visible = true;
            Tooltip = "Toggles the tool strip";
        }
    }

    public class CMToolbarVibrateItem : MelteVan.CMToolbarItem
    {
        public CMToolbarVibrateItem() : base()
        {
            Text = "Vibrate";
            ImagePath = "Spectrum";
            Tooltip = "Simulate vibrational modes and IR spectrum.";
            Visible = true;
        }
    }

    /// <summary>
    /// Besides its normal text, this two-state item gets "Stop Relaxing" and "Stop" as its checked
    /// text and checked image path.
    /// </summary>
    public class CMToolbarRelaxItem : MelteVan.CMToolbarTwoStatesItem
    {
        public CMToolbarRelaxItem() : base()
        {
            Text = "Relax";
            CheckedText = "Stop Relaxing";
            CheckedImagePath = "Stop";
            Tooltip = "Relaxes the current structure";
            Visible = true;
        }
    }
}
