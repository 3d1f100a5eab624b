namespace MelteVan
{
    using CMUtils;
    using Prism.Commands;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using Xceed.Wpf.Toolkit;

    /// <summary>
    /// Defines the <see cref="CMToolbar" />.
    /// </summary>
    public class CMToolbar : INotifyPropertyChanged
    {
        /// <summary>
        /// Defines the items.
        /// </summary>
        private IList<CMIToolbarMenuItem> items;

        /// <summary>
        /// Defines the contextMenuItems.
        /// </summary>
        private IList<CMIToolbarMenuItem> contextMenuItems;

        /// <summary>
        /// Defines the visibleItems.
        /// </summary>
        private ObservableCollection<CMToolbarItem> visibleItems;

        /// <summary>
        /// Defines the visibility.
        /// </summary>
        private ToolbarVisibility visibility;

        /// <summary>
        /// Defines the oldVisibility.
        /// </summary>
        private ToolbarVisibility oldVisibility;

        /// <summary>
        /// Defines the IconText.
        /// </summary>
        private CMToolbarMenuOption IconText;

        /// <summary>
        /// Defines the IconOnly.
        /// </summary>
        private CMToolbarMenuOption IconOnly;

        /// <summary>
        /// Defines the Hidden.
        /// </summary>
        private CMToolbarMenuOption Hidden;

        /// <summary>
        /// Defines the Customize.
        /// </summary>
        private CMToolbarMenuOption Customize;

        /// <summary>
        /// Defines the VMCustomizeWindow.
        /// </summary>
        private CMToolbarCustomize VMCustomizeWindow;

        /// <summary>
        /// Gets or sets the Items.
        /// </summary>
        public IList<CMIToolbarMenuItem> Items
        {
            get
            {
                return this.items;
            }

            private set
            {
                // Lists compare by reference, so passing the same list instance raises no
                // notification.
                if (object.Equals(this.Items, value))
                    return;
                this.items = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the ContextMenuItems.
        /// </summary>
        public IList<CMIToolbarMenuItem> ContextMenuItems
        {
            get
            {
                return this.contextMenuItems;
            }

            private set
            {
                if (object.Equals(this.ContextMenuItems, value))
                    return;
                this.contextMenuItems = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the VisibleItems.
        /// </summary>
        public ObservableCollection<CMToolbarItem> VisibleItems
        {
            get
            {
                return this.visibleItems;
            }

            private set
            {
                if (object.Equals(this.VisibleItems, value))
                    return;
                this.visibleItems = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the Visibility.
        /// </summary>
        public ToolbarVisibility Visibility
        {
            get
            {
                return this.visibility;
            }

            set
            {
                if (this.visibility == value)
                    return;
                this.visibility = value;
                // Check marks are updated before PropertyChanged is raised, so listeners already
                // see matching IconText and IconOnly states.
                this.OnVisibilityChanged();
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the OldVisibility.
        /// </summary>
        private ToolbarVisibility OldVisibility
        {
            get
            {
                return this.oldVisibility;
            }

            set
            {
                if (this.oldVisibility == value)
                    return;
                this.oldVisibility = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Defines the PropertyChanged.
        /// </summary>
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Defines the <see cref="Item" />.
        /// </summary>
        [Serializable]
        public class Item
        {
            /// <summary>
            /// Gets or sets the Text.
            /// </summary>
            public string Text { get; set; }

            /// <summary>
            /// Gets or sets the Alignment.
            /// </summary>
            public HorizontalAlignment Alignment { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether IsSpace.
            /// </summary>
            public bool IsSpace { get; set; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMToolbar"/> class.
        /// Initializes a new instance of the <see cref="CMToolbar"/> class.
        /// </summary>
        public CMToolbar()
        {
            this.Visibility = ToolbarVisibility.IconText;
            this.Items = new List<CMIToolbarMenuItem>();
            this.ContextMenuItems = new List<CMIToolbarMenuItem>();
            this.BuildVisibleItems();

            // The IconText and IconOnly commands only set Visibility, and their check marks follow
            // from OnVisibilityChanged.
            this.IconText = new CMToolbarMenuOption("Icon and Text", new DelegateCommand(() => this.Visibility = ToolbarVisibility.IconText));
            this.IconOnly = new CMToolbarMenuOption("Icon Only", new DelegateCommand(() => this.Visibility = ToolbarVisibility.IconOnly));
            // Hidden is a toggle rather than a display mode. The mode in use before hiding is kept
            // in OldVisibility, so showing the toolbar returns to icon-and-text or icon-only, and
            // the option text flips to match.
            this.Hidden = new CMToolbarMenuOption("Hide Toolbar", new DelegateCommand(() =>
            {
                if (this.Visibility == ToolbarVisibility.Hidden)
                {
                    this.Visibility = this.OldVisibility;
                    this.Hidden.Text = "Hide Toolbar";
                }
                else
                {
                    this.OldVisibility = this.Visibility;
                    this.Visibility = ToolbarVisibility.Hidden;
                    this.Hidden.Text = "Show Toolbar";
                }
            }))
            { Checkable = false };
            this.Customize = new CMToolbarMenuOption("Customize Toolbar...", new DelegateCommand(() => this.OnCustomizeToolbar()));
            // Build the context menu in the desired order.
            this.ContextMenuItems.Add(this.IconText);
            this.ContextMenuItems.Add(this.IconOnly);
            // The separator splits the display-mode options from the hide and customize commands.
            this.ContextMenuItems.Add(new CMToolbarMenuItemSeparator());
            this.ContextMenuItems.Add(this.Hidden);
            this.ContextMenuItems.Add(this.Customize);

            // The options did not exist when Visibility was set at the top of the constructor, so
            // their check marks are synchronized here.
            this.OnVisibilityChanged();
        }

        /// <summary>
        /// The AddItem.
        /// </summary>
        /// <param name="item">The item<see cref="CMToolbarItem"/>.</param>
        public void AddItem(CMToolbarItem item)
        {
            // Each toolbar item is wrapped in a menu item, so its check mark in the context menu
            // mirrors the item's Visible flag.
            this.Items.Add(new CMToolbarMenuItem(item));
            // Rebuilding follows only the Items order and the Visible flags, so any custom order
            // or spaces in VisibleItems are replaced.
            this.BuildVisibleItems();
        }

        /// <summary>
        /// The CommitDefaultToolbar.
        /// </summary>
        public void CommitDefaultToolbar()
        {
            // OfType skips options and separators. Distinct drops a toolbar item added more than
            // once, so the dialog lists each item once.
            List<CMToolbarItem> allItems = this.Items.Select(i => i).OfType<CMToolbarMenuItem>().Select(i => i.ToolbarItem).Distinct().ToList();
            // Remove and existing spaces.
            allItems.RemoveAll(i => i is CMSpaceToolbarItem);
            // Add the new spaces.
            allItems.Add(new CMSpaceToolbarItem());
            // This must run before the Customize command runs, because this is the only place in
            // this class that creates VMCustomizeWindow.
            this.VMCustomizeWindow = new CMToolbarCustomize(allItems);
            // This is a snapshot of the visible list at commit time, kept as the dialog's default
            // layout.
            this.VMCustomizeWindow.DefaultItems = this.VisibleItems.ToList();
        }

        /// <summary>
        /// The BuildVisibleItems.
        /// </summary>
        private void BuildVisibleItems()
        {
            // Get the visible items from the menu items in the list.
            this.VisibleItems = new ObservableCollection<CMToolbarItem>(this.Items.Select(i => i).OfType<CMToolbarMenuItem>().Select(i => i.ToolbarItem).Where(i => i.Visible).ToList());
        }

        /// <summary>
        /// The OnVisibilityChanged.
        /// </summary>
        private void OnVisibilityChanged()
        {
            this.IconText.Checked = this.Visibility == ToolbarVisibility.IconText;
            this.IconOnly.Checked = this.Visibility == ToolbarVisibility.IconOnly;
        }

        /// <summary>
        /// The OnCustomizeToolbar.
        /// </summary>
        private void OnCustomizeToolbar()
        {
            // The dialog starts from the current visible list, not from the default layout.
            this.VMCustomizeWindow.BuildVisibleItems(this.VisibleItems);
            ToolbarCustomization c = new ToolbarCustomization()
            {
                DataContext = this.VMCustomizeWindow,
                Owner = Application.Current.MainWindow
            };
            bool? result = c.ShowDialog();
            // A false or null result leaves the toolbar untouched.
            if (result == true)
            {
                this.VisibleItems.Clear();
                // All is used only for its side effect; the lambda returns true so every item is
                // visited and hidden.
                this.VMCustomizeWindow.AllItems.All(i => { i.Visible = false; return true; });
                // "This.VisibleItems.Clear()", above, does not reset the 
                // visible flag on the items; this still needs to be done.
                foreach (CMToolbarItem i in this.VMCustomizeWindow.VisibleItems.Where(i => !(i is CMAlignmentToolbarItem)))
                {
                    // Alignment items from the dialog are not placed on the toolbar, and the rest
                    // are added in the dialog's order.
                    this.VisibleItems.Add(i);
                    i.Visible = true;
                }
            }
        }

        /// <summary>
        /// The GetState.
        /// </summary>
        /// <returns>The <see cref="List{Item}"/>.</returns>
        public List<Item> GetState()
        {
            // Items are saved by their Text. A space saves only its alignment, since every space
            // is the same kind of item.
            return this.VisibleItems.Select(i => new Item() { Text = i.Text, Alignment = i.Alignment, IsSpace = i is CMSpaceToolbarItem }).ToList();
        }

        /// <summary>
        /// The RestoreState.
        /// </summary>
        /// <param name="visibleItems">The visibleItems<see cref="List{Item}"/>.</param>
        public void RestoreState(List<Item> visibleItems)
        {
            // A null state leaves the current layout as it is, while an empty list clears the
            // toolbar.
            if (visibleItems != null)
            {
                this.VisibleItems.Clear();
                this.Items.OfType<CMToolbarMenuItem>().All(i => { i.ToolbarItem.Visible = false; return true; });
                foreach (Item item in visibleItems)
                {
                    if (item.IsSpace)
                    {
                        // Spaces are recreated as new instances rather than looked up in Items.
                        this.VisibleItems.Add(new CMSpaceToolbarItem() { Alignment = item.Alignment });
                    }
                    else
                    {
                        // Saved items are matched by menu text. The first item with that text
                        // wins, and a text with no match is skipped.
                        CMToolbarMenuItem m = this.Items.FirstOrDefault(i => i is CMToolbarMenuItem && (i as CMToolbarMenuItem).Text == item.Text) as CMToolbarMenuItem;
                        if (m != null)
                        {
                            this.VisibleItems.Add(m.ToolbarItem);
                            // Visible is set so the item's menu entry shows as checked.
                            m.ToolbarItem.Visible = true;
                            m.ToolbarItem.Alignment = item.Alignment;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The OnPropertyChanged.
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/>.</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
