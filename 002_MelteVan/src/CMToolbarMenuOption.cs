namespace MelteVan
{
    using CMUtils;
    using Prism.Commands;
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows.Input;

    /// <summary>
    /// Defines the <see cref="CMToolbarMenuOption" />.
    /// </summary>
    public class CMToolbarMenuOption : CMIToolbarMenuItem, INotifyPropertyChanged
    {
        /// <summary>
        /// Defines the text.
        /// </summary>
        private string text;

        /// <summary>
        /// Defines the checkedCommand.
        /// </summary>
        private ICommand checkedCommand;

        /// <summary>
        /// Defines the _Checked.
        /// </summary>
        private bool _Checked;

        /// <summary>
        /// Defines the _Checkable.
        /// </summary>
        private bool _Checkable;

        /// <summary>
        /// Gets or sets the Text.
        /// </summary>
        public string Text
        {
            get
            {
                return this.text;
            }

            set
            {
                // The comparison is ordinal, so a change in case alone still raises notification.
                if (string.Equals(this.text, value, StringComparison.Ordinal))
                    return;
                this.text = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the CheckedCommand.
        /// </summary>
        public ICommand CheckedCommand
        {
            get
            {
                return this.checkedCommand;
            }

            // The setter is protected so CMToolbarMenuItem can replace the command after the base
            // constructor has set it.
            protected set
            {
                if (object.Equals(this.CheckedCommand, value))
                    return;
                this.checkedCommand = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Checked.
        /// </summary>
        public bool Checked
        {
            get
            {
                return this._Checked;
            }

            set
            {
                if (this._Checked == value)
                    return;
                this._Checked = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Checkable.
        /// </summary>
        public bool Checkable
        {
            get
            {
                return this._Checkable;
            }

            set
            {
                if (this._Checkable == value)
                    return;
                this._Checkable = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMToolbarMenuOption"/> class.
        /// </summary>
        public CMToolbarMenuOption()
        {
            // Set the default command.
            this.CheckedCommand = new DelegateCommand<object>((this1) =>
            {
                // The command parameter is ignored, and the option toggles its own check mark.
                this.Checked = !this.Checked;
            });
            this.Checkable = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMToolbarMenuOption"/> class.
        /// </summary>
        /// <param name="text">The text<see cref="string"/>.</param>
        /// <param name="checkedCommand">The checkedCommand<see cref="ICommand"/>.</param>
        public CMToolbarMenuOption(string text, ICommand checkedCommand)
        {
            this.Text = text;
            // Unlike the parameterless constructor, this installs no toggle, so Checked changes
            // only when the given command or the option's owner sets it.
            this.CheckedCommand = checkedCommand;
            this.Checkable = false;
        }

        /// <summary>
        /// Defines the PropertyChanged.
        /// </summary>
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged;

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
