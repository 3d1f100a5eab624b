/*
 * Lists three font styles, Normal, Italic and Oblique, numbered 0 to 2.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelriRia
{
    public enum FontStyle { Normal = 0, Italic = 1, Oblique = 2 };
}
