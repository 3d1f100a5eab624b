/*
 * Lets the user choose a sphere style for atoms. The command stores the picked CMSphereStyle in
 * SelectedAtomStyle, which binds two-way by default so a parent binding receives the choice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelriRia;
using AlreDor.Model;
using Prism.Commands;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMAtomStyleControl.xaml
    /// </summary>
    public partial class CMAtomStyleControl : UserControl
    {
        public ICommand SelectAtomStyleCommand { get; private set; }

        public static readonly DependencyProperty SelectedAtomStyleProperty;

        public CMSphereStyle SelectedAtomStyle
        {
            get => (CMSphereStyle)GetValue(SelectedAtomStyleProperty);
            set => SetValue(SelectedAtomStyleProperty, value);
        }

        static CMAtomStyleControl()
        {
            // Starts at CMSphereStyle.kSphereStyleBlank. Two-way by default, so the parent's
            // binding is updated on each pick.
            SelectedAtomStyleProperty = DependencyProperty.Register(
                "SelectedAtomStyle",
                typeof(CMSphereStyle),
                typeof(CMAtomStyleControl),
                new FrameworkPropertyMetadata(CMSphereStyle.kSphereStyleBlank,
                 FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        }

        public CMAtomStyleControl()
        {
            InitializeComponent();

            // Null is ignored. A real style is assigned first, and WindowsUtil.CloseOpenPopups is
            // then called.
            SelectAtomStyleCommand = new DelegateCommand<CMSphereStyle?>(s =>
            {
                if (s != null)
                {
                    SelectedAtomStyle = (CMSphereStyle)s;
                    WindowsUtil.CloseOpenPopups();
                }
            });

            // The root element is bound to the control so the XAML sees the command and property,
            // while the control keeps its inherited DataContext.
            root.DataContext = this;
        }
    }
}
