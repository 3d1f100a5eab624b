namespace MelteVan
{
    /// <summary>
    /// Defines the <see cref="CMToolbarMenuItemSeparator" />.
    /// </summary>
    public class CMToolbarMenuItemSeparator : CMIToolbarMenuItem
    {
    }
}
