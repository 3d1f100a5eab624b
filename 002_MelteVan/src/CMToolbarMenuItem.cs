namespace MelteVan
{
    using CMUtils;
    using Prism.Commands;
    using System.ComponentModel;

    /// <summary>
    /// Defines the <see cref="CMToolbarMenuItem" />.
    /// </summary>
    public class CMToolbarMenuItem : CMToolbarMenuOption
    {
        /// <summary>
        /// Defines the toolbarItem.
        /// </summary>
        private CMToolbarItem toolbarItem;

        /// <summary>
        /// Gets or sets the ToolbarItem.
        /// </summary>
        public CMToolbarItem ToolbarItem
        {
            get
            {
                return this.toolbarItem;
            }

            private set
            {
                if (object.Equals(this.ToolbarItem, value))
                    return;
                this.toolbarItem = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMToolbarMenuItem"/> class.
        /// </summary>
        /// <param name="toolbarItem">The toolbarItem<see cref="CMToolbarItem"/>.</param>
        public CMToolbarMenuItem(CMToolbarItem toolbarItem)
        {
            // The base parameterless constructor has already installed a toggle-Checked command,
            // which is replaced below.
            this.ToolbarItem = toolbarItem;
            // Text is copied once, so later Text changes on the toolbar item are not followed. A
            // null toolbarItem throws here.
            this.Text = this.ToolbarItem.Text;
            this.Checked = this.ToolbarItem.Visible;
            (this.ToolbarItem as INotifyPropertyChanged).PropertyChanged += CMToolbarMenuItem_PropertyChanged;
            this.CheckedCommand = new DelegateCommand<object>((this1) =>
            {
                // Only Visible is flipped, and the check mark follows through the PropertyChanged
                // handler.
                this.ToolbarItem.Visible = !this.ToolbarItem.Visible;
            });
        }

        /// <summary>
        /// The CMToolbarMenuItem_PropertyChanged.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="PropertyChangedEventArgs"/>.</param>
        private void CMToolbarMenuItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property is matched by string, so renaming Visible on the toolbar item silently
            // stops the check mark from following.
            if (e.PropertyName == "Visible")
            {
                this.Checked = this.ToolbarItem.Visible;
            }
        }
    }
}
