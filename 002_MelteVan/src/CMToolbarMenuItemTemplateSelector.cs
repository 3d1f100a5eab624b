using System.Windows;
using System.Windows.Controls;

namespace MelteVan
{
    /// <summary>
    /// Defines the <see cref="CMToolbarMenuItemTemplateSelector" />.
    /// </summary>
    public class CMToolbarMenuItemTemplateSelector : ItemContainerTemplateSelector
    {
        #region Properties

        /// <summary>
        /// Gets or sets the MenuOption.
        /// </summary>
        public DataTemplate MenuOption { get; set; }

        /// <summary>
        /// Gets or sets the MenuOptionContextual.
        /// </summary>
        public DataTemplate MenuOptionContextual { get; set; }

        /// <summary>
        /// Gets or sets the MenuOptionSeparator.
        /// </summary>
        public DataTemplate MenuOptionSeparator { get; set; }

        #endregion

        /// <summary>
        /// The SelectTemplate.
        /// </summary>
        /// <param name="item">The item<see cref="object"/>.</param>
        /// <param name="parentItemsControl">The parentItemsControl<see cref="ItemsControl"/>.</param>
        /// <returns>The <see cref="DataTemplate"/>.</returns>
        public override DataTemplate SelectTemplate(object item, ItemsControl parentItemsControl)
        {
            if ((parentItemsControl != null) && (item != null))
            {
                // CMToolbarMenuItem derives from CMToolbarMenuOption, so it must be tested first.
                // Reversing the checks would give item entries the plain option template.
                if (item is CMToolbarMenuItem)
                {
                    return this.MenuOptionContextual;
                }
                else if (item is CMToolbarMenuOption)
                {
                    return this.MenuOption;
                }
                else if (item is CMToolbarMenuItemSeparator)
                {
                    return this.MenuOptionSeparator;
                }
            }

            // A missing parent, a null item or an unknown type falls back to the default template.
            return null;
        }
    }
}
