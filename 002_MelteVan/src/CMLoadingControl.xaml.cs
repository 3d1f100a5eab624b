/*
 * Implements a loading overlay whose text and visibility come from two dependency properties. Each
 * property's change callback pushes the new value into the control: LoadingText goes into the Text
 * element defined in XAML, and Show sets Visibility. The registered defaults are "Loading" and
 * false. The callbacks run only when a value changes from those defaults, so the constructor sets
 * the starting visibility itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelteVan
{
    /// <summary>
    /// Interaction logic for CMLoadingControl.xaml
    /// </summary>
    public partial class CMLoadingControl : UserControl
    {
        public static readonly DependencyProperty LoadingTextProperty =
            DependencyProperty.Register("LoadingText", typeof(string), typeof(CMLoadingControl), new PropertyMetadata("Loading", new PropertyChangedCallback(LoadingTextChangedCallback)));

        public string LoadingText
        {
            get { return (string)GetValue(LoadingTextProperty); }
            set { SetValue(LoadingTextProperty, value); }
        }

        public static void LoadingTextChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = d as CMLoadingControl;
            if (c == null) { return; }
            if (e.NewValue == null) { return; }
            // Null values were filtered out just above, so only real strings reach the Text
            // element.
            c.Text.Text = e.NewValue as string;
        }

        public static readonly DependencyProperty ShowProperty =
            DependencyProperty.Register("Show", typeof(bool), typeof(CMLoadingControl), new PropertyMetadata(false, new PropertyChangedCallback(ShowChangedCallback)));

        public bool Show
        {
            get { return (bool)GetValue(ShowProperty); }
            set { SetValue(ShowProperty, value); }
        }

        public static void ShowChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = d as CMLoadingControl;
            if (c == null) { return; }
            if (e.NewValue == null) { return; }
            if (e.NewValue as bool? == true)
            {
                c.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden, rather than Collapsed, keeps the control's layout space reserved while
                // it is not shown.
                c.Visibility = Visibility.Hidden;
            }
        }
        public CMLoadingControl()
        {
            InitializeComponent();
            // This matches Show's default of false, because the Show callback does not run for the
            // default value.
            this.Visibility = Visibility.Hidden;
        }
    }
}
