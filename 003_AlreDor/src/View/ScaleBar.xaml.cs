/*
 * A user control that draws a scale bar bound to a VMScaleBar. It listens to the view model,
 * setting the bar's width from ScaleBarLength when Size changes and redrawing when InsetAmount
 * changes. Any left press on the control marks the view model as selected. ScaleBarSampleData
 * holds constant values for colour, text, font and flags.
 */
using CMUtils;
using AlreDor.Model;
using AlreDor.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for ScaleBar.xaml
    /// </summary>
    public partial class ScaleBar : UserControl {
        const double SCScaleBarSnapToDockDistance = 25;
        const double SCScaleBarTextOffset = 8;
        const double SCScaleBarMinLength = 50;
        const double SCScaleBarInnerInsetAmount = 10;
        const double SCScaleBarMinThickness = 0.25;
        const double SCScaleBarMaxThickness = 100;
        const double SCScaleBarDashLength = 3;



        #region Properties                    -----------------------------------------------------------

        VMScaleBar ViewModel {
            get {
                return DataContext as VMScaleBar;
            }
        }

        public double GuideLength { get; set; }
        public double InsetAmount { get; set; }
        public double Thickness { get; set; }
        /// <summary>
        /// Set to the adorned element by ScaleBarAdorner when it creates this control.
        /// </summary>
        public FrameworkElement ParentView { get; set; }

        #endregion


        // Constructor

        public ScaleBar() {
            InitializeComponent();
            this.DataContextChanged += ScaleBar_DataContextChanged;
        }

        private void ScaleBar_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Subscribes only when the data context is a VMScaleBar, since the handler reads
            // ViewModel members without a null check.
            if (DataContext != null && DataContext is VMScaleBar) {
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // A Size change is applied by copying ScaleBarLength into the bar element's Width.
            if (e.PropertyName == "Size") {
                bar.Width = ViewModel.ScaleBarLength;
            } else if ( e.PropertyName == "InsetAmount") {
                InvalidateVisual();
            }
        }


        /// <summary>
        /// Using the preview event marks the bar selected even when a child element, such as the
        /// thumb, handles the press itself.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnPreviewMouseLeftButtonDown(e);
            Console.WriteLine("ScaleBar selected");
            ViewModel.IsSelected = true;
        }
    }


    public class ScaleBarSampleData {
        public CMColor Color => new CMColor( 1.0, 1.0, 1.0, 0.95 );
        public string ScaleText => "2.5 Å";
        public bool IsSelected => false;
        public bool UseOutline => true;
        public bool UseShadow => true;
        public double FontSize => 20;
        public string FontFamily => "Verdana";
    }

}
