namespace MelteVan
{
    /// <summary>
    /// An entry of a toolbar's context menu: a <see cref="CMToolbarMenuOption" /> (or the
    /// <see cref="CMToolbarMenuItem" /> that shows or hides a toolbar item) or a
    /// <see cref="CMToolbarMenuItemSeparator" />. CMToolbarMenuItemTemplateSelector picks the
    /// template by the entry's type.
    /// </summary>
    public interface CMIToolbarMenuItem
    {
    }
}
