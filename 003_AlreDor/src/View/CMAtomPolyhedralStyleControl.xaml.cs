/*
 * Lets the user choose a polyhedral drawing style. A command parameter is copied into
 * SelectedAtomStyle, which reports back to a parent binding. CanDrawSolidPolyhedra is an input
 * flag that the XAML can read.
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
    /// Interaction logic for CMAtomPolyhedralStyleControl.xaml
    /// </summary>
    public partial class CMAtomPolyhedralStyleControl : UserControl
    {
        public ICommand SelectAtomStyleCommand { get; private set; }

        public static readonly DependencyProperty SelectedAtomStyleProperty;
        public static readonly DependencyProperty CanDrawSolidPolyhedraProperty;

        public CMPolyStyle SelectedAtomStyle
        {
            get => (CMPolyStyle)GetValue(SelectedAtomStyleProperty);
            set => SetValue(SelectedAtomStyleProperty, value);
        }

        public bool CanDrawSolidPolyhedra
        {
            get => (bool)GetValue(CanDrawSolidPolyhedraProperty);
            set => SetValue(CanDrawSolidPolyhedraProperty, value);
        }

        static CMAtomPolyhedralStyleControl()
        {
            // The blank style CMPolyStyle.kPolyStyleBlank is the default. BindsTwoWayByDefault
            // lets a parent binding receive the chosen style without declaring Mode=TwoWay.
            SelectedAtomStyleProperty = DependencyProperty.Register(
                "SelectedAtomStyle",
                typeof(CMPolyStyle),
                typeof(CMAtomPolyhedralStyleControl),
                new FrameworkPropertyMetadata(CMPolyStyle.kPolyStyleBlank,
                 FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

            // The default is true, so the flag reads as allowed unless a parent sets or binds it
            // to false.
            CanDrawSolidPolyhedraProperty = DependencyProperty.Register(
               "CanDrawSolidPolyhedra",
               typeof(bool),
               typeof(CMAtomPolyhedralStyleControl),
               new PropertyMetadata(true));
        }

        public CMAtomPolyhedralStyleControl()
        {
            InitializeComponent();

            // Null parameters are ignored. For a real style, the property is assigned and then
            // WindowsUtil.CloseOpenPopups is called.
            SelectAtomStyleCommand = new DelegateCommand<CMPolyStyle?>(s =>
            {
                if (s != null)
                {
                    SelectedAtomStyle = (CMPolyStyle)s;
                    WindowsUtil.CloseOpenPopups();
                }
            });

            // Binding the inner root element to this control lets the XAML reach SelectedAtomStyle
            // and the command, while the control itself keeps the DataContext it inherits from its
            // parent.
            root.DataContext = this;
        }
    }
}
