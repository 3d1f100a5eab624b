/*
 * Lets the user choose an ellipsoid drawing style for atoms. The command built in the constructor
 * writes the picked value into SelectedAtomStyle, which a parent can bind to.
 * PlotEllipsoidAsSphere is a separate flag that the control's XAML can read.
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
    /// Interaction logic for CMAtomEllipsoidStyleControl.xaml
    /// </summary>
    public partial class CMAtomEllipsoidStyleControl : UserControl
    {
        public ICommand SelectAtomStyleCommand { get; private set; }

        public static readonly DependencyProperty SelectedAtomStyleProperty;
        public static readonly DependencyProperty PlotEllipsoidAsSphereProperty;

        public CMEllipsoidStyle SelectedAtomStyle
        {
            get => (CMEllipsoidStyle)GetValue(SelectedAtomStyleProperty);
            set => SetValue(SelectedAtomStyleProperty, value);
        }

        public bool PlotEllipsoidAsSphere
        {
            get => (bool)GetValue(PlotEllipsoidAsSphereProperty);
            set => SetValue(PlotEllipsoidAsSphereProperty, value);
        }

        static CMAtomEllipsoidStyleControl()
        {
            // The default is CMEllipsoidStyle.kEllipsoidStyleBlank. BindsTwoWayByDefault makes a
            // binding written without a Mode still push each pick back to its source.
            SelectedAtomStyleProperty = DependencyProperty.Register(
                "SelectedAtomStyle",
                typeof(CMEllipsoidStyle),
                typeof(CMAtomEllipsoidStyleControl),
                new FrameworkPropertyMetadata(CMEllipsoidStyle.kEllipsoidStyleBlank,
                 FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

            // Plain PropertyMetadata with a default of false, so unlike the style this flag is not
            // two-way by default.
            PlotEllipsoidAsSphereProperty = DependencyProperty.Register(
               "PlotEllipsoidAsSphere",
               typeof(bool),
               typeof(CMAtomEllipsoidStyleControl),
               new PropertyMetadata(false));
        }

        public CMAtomEllipsoidStyleControl()
        {
            InitializeComponent();

            // A null parameter does nothing. Otherwise the style is stored first, and only then is
            // WindowsUtil.CloseOpenPopups called.
            SelectAtomStyleCommand = new DelegateCommand<CMEllipsoidStyle?>(s =>
            {
                if (s != null)
                {
                    SelectedAtomStyle = (CMEllipsoidStyle)s;
                    WindowsUtil.CloseOpenPopups();
                }
            });

            // The DataContext is set on the inner root element, not on the control itself. The
            // XAML then binds to this control's properties, while bindings placed on the control
            // by its parent keep the inherited context.
            root.DataContext = this;
        }

    
    }
}
