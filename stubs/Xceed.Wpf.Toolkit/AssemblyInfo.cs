// Stand-in for Xceed.Wpf.Toolkit (Extended WPF Toolkit), which no registry here serves:
// only the members this program calls, built on WPF's own controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsPrefix("http://schemas.xceed.com/wpf/xaml/toolkit", "xctk")]
