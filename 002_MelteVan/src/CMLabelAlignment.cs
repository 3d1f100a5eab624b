/*
 * Lists four label placements numbered from 1, so the default zero value matches no named member.
 */
using Prism.Events;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Serialization;

namespace MelteVan
{
    public enum CMLabelAlignment
    {
        Top=1,
        Bottom=2,
        Float=3,
        FloatBelow=4
    }
}
