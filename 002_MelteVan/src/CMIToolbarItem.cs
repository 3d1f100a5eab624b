/*
 * Declares a readable and settable WPF horizontal alignment for implementing items.
 */
using System.Windows;

namespace MelteVan
{
    public interface CMIToolbarItem
    {
        HorizontalAlignment Alignment { get; set; }
    }
}
