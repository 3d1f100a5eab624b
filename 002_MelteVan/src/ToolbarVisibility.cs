using System;
using System.Windows.Markup;

namespace MelteVan
{
    /// <summary>
    /// Defines how items of Type Button, CheckBox or SplitButton are visible in the Toolbar
    /// </summary>
    public enum ToolbarVisibility
    {
        /// <summary>
        /// Show icon and text in the toolbar
        /// </summary>
        IconText,

        /// <summary>
        /// Show only the icon in the toolbar
        /// </summary>
        IconOnly,

        /// <summary>
        /// Show only the text in the toolbar
        /// </summary>
        TextOnly,

        /// <summary>
        /// Hides the Toolbar entirely
        /// </summary>
        Hidden
    }
}
