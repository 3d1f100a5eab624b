/*
 * Lists the collections a browser can show; None is zero, so it is the enum's default.
 */
using System.Windows;

namespace AlreDor.ViewModel
{
    public enum BrowserCollection { None, Documentation, Recent, Favourite, Example, Library }
}
