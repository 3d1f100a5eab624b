/*
 * Defines how the distance explorer can colour distances: not at all, by the starting atom or
 * site, or by the starting or ending element. Each value carries a Description with its display
 * label.
 */
using AlreDor.Model;
using MelteVan;
using System.Windows;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace AlreDor.ViewModel
{
    public enum CMDistanceExplorerColorMode { [Description("None")]kDistanceExplorerColorByNone, [Description("From Atom/Site")]kDistanceExplorerColorByFromAtom, [Description("From Element")]kDistanceExplorerColorByFromElement, [Description("To Element")]kDistanceExplorerColorByToElement }
}
