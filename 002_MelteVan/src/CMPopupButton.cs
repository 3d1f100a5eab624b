using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelteVan
{
    /// <summary>
    /// Following steps 1a or 1b and then 2 to use this custom control in a XAML file.
    ///
    /// Step 1a) Using this custom control in a XAML file that exists in the current project.
    /// Add this XmlNamespace attribute to the root element of the markup file where it is 
    /// to be used:
    ///
    ///     xmlns:MyNamespace="clr-namespace:MelteVan"
    ///
    ///
    /// Step 1b) Using this custom control in a XAML file that exists in a different project.
    /// Add this XmlNamespace attribute to the root element of the markup file where it is 
    /// to be used:
    ///
    ///     xmlns:MyNamespace="clr-namespace:MelteVan;assembly=MelteVan"
    ///
    /// You will also need to add a project reference from the project where the XAML file lives
    /// to this project and Rebuild to avoid compilation errors:
    ///
    ///     Right click on the target project in the Solution Explorer and
    ///     "Add Reference"->"Projects"->[Select this project]
    ///
    ///
    /// Step 2)
    /// Go ahead and use your control in the XAML file.
    ///
    ///     <MyNamespace:CMPopupButton/>
    ///
    /// </summary>
    public partial class CMPopupButton : ToggleButton
    {
        static CMPopupButton()
        {
            // Makes WPF look up the default style keyed by this type rather than ToggleButton's.
            // Without it the control keeps the ToggleButton template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CMPopupButton), new FrameworkPropertyMetadata(typeof(CMPopupButton)));
        }

        public CMPopupButton()
        {
            // Loads the paired XAML part of this class and must run before any named element from
            // that markup is used.
            this.InitializeComponent();
        }
    }
}
