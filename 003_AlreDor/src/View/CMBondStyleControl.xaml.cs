/*
 * A user control exposing a two-way bindable bond style, which starts as kBondStyleBlank, and a
 * command that sets it. The control sets itself as the data context of the XAML element named
 * root, so the markup there can bind to the command and the property. A style chosen through the
 * command is stored and then WindowsUtil.CloseOpenPopups is called.
 */
using Prism.Commands;
using System.Windows;
using System.Windows.Controls;
using AlreDor.Model;
using VelriRia;
using System.Windows.Input;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for CMBondStyleControl.xaml
	/// </summary>
	public partial class CMBondStyleControl : UserControl
	{
        public static readonly DependencyProperty SelectedBondStyleProperty =
            DependencyProperty.Register("SelectedBondStyle", typeof(CMBondStyle), typeof(CMBondStyleControl), new FrameworkPropertyMetadata(CMBondStyle.kBondStyleBlank, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public CMBondStyle SelectedBondStyle
        {
            get { return (CMBondStyle)GetValue(SelectedBondStyleProperty); }
            set { SetValue(SelectedBondStyleProperty, value); }
        }

        public ICommand SelectBondStyleCommand
        {
            get;
            private set;
        }
        public CMBondStyleControl()
		{
			InitializeComponent();
            // The parameter is nullable, and a null parameter does nothing: the style is left
            // unchanged and popups stay open.
            SelectBondStyleCommand = new DelegateCommand<CMBondStyle?>(s =>
            {
                if(s != null)
                {
                    SelectedBondStyle = s.Value;
                    WindowsUtil.CloseOpenPopups();
                }

            });

            // The element named root is created by InitializeComponent, so this must come after
            // that call.
            root.DataContext = this;
        }
    }
}
