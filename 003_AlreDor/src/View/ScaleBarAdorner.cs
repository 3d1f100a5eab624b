/*
 * An adorner that places a ScaleBar control over an element and keeps it in step with its
 * VMScaleBar. The constructor copies the element's size into the view model's maximum extents and
 * refreshes them on resize. It also hooks DockChoice and InsetAmount changes to reposition the bar
 * and refresh the adorner layer. Docking to the top or bottom centre sets vertical orientation,
 * while the side and corner positions set horizontal.
 */
using CMUtils;
using AlreDor.Model;
using AlreDor.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AlreDor.View {
    /// <summary>
    /// Adorner to handle the scale-bar
    /// </summary>
    internal class ScaleBarAdorner : DockableAdorner {


        #region variables

        /// <summary>
        /// Returned to the base class through MaxDeltaCen.
        /// </summary>
        double CMLegendMaxDeltaCen = 60;
        private VMScaleBar Legend;

        #endregion

        #region properties

        protected override Thickness Inset => Legend.Inset;
        protected override double MaxDeltaCen => CMLegendMaxDeltaCen;
        protected override CMDockChoice DockChoice {
            get { return Legend.DockChoice; }
            set { Legend.DockChoice = value; }
        }

        #endregion



        public ScaleBarAdorner( FrameworkElement adornedElement, object dataContext ) : base( adornedElement ) {
            // dataContext must be a VMScaleBar, because Legend is used below without a null check.
            Legend = dataContext as VMScaleBar;
            // The initial extents are taken only from a CMGraphView; for any element, the
            // SizeChanged handler below updates them later.
            if (adornedElement is CMGraphView) {
                // base max extents on graphview size
                Legend.MaxHeight = adornedElement.ActualHeight;
                Legend.MaxWidth = adornedElement.ActualWidth;
            }

            Child = new View.ScaleBar {
                DataContext = dataContext,
                ParentView = adornedElement
            };


            // The thumb comes from the ScaleBar control so the base adorner can use it for
            // dragging.
            Thumb = ( Child as View.ScaleBar ).LegendThumb;

            this.Loaded += (s, e) => {
                InvalidateVisual();
                
            };


			adornedElement.SizeChanged += (s, e) => {
				// Sizes with a width of 1 or less, such as before layout, are ignored so they
				// don't set the extents to near zero.
				if (adornedElement.ActualWidth > 1.0) {
					Legend.MaxHeight = adornedElement.ActualHeight;
					Legend.MaxWidth = adornedElement.ActualWidth;
				}
			};


            ( dataContext as System.ComponentModel.INotifyPropertyChanged ).PropertyChanged += 
                (s,e) => {
                // Property names come from StaticReflection member expressions rather than string
                // literals, so renaming a property keeps the comparison correct.
                if (e.PropertyName == StaticReflection.GetMemberName((dataContext as VMScaleBar), l => l.DockChoice)) {
                    OnDockChoiceChanged();
                    // Updating the adorner layer makes it re-render so the new position and
                    // orientation show.
                    AdornerLayer.GetAdornerLayer(this).Update();
                } else if ( e.PropertyName == StaticReflection.GetMemberName((dataContext as VMScaleBar), l => l.InsetAmount)) {
                    UpdatePosition();
                    AdornerLayer.GetAdornerLayer(this).Update();
                }
            };
            // Init runs last, after Legend, Child, Thumb and every handler are set.
            Init();
        }
       
        /// <summary>
        /// Refreshes the view model first so UpdatePosition works from its current values.
        /// </summary>
        public void Update () {
            Legend.Update();
            UpdatePosition();
        }

        protected override void OnDockChoiceChanged() {
            switch (Legend.DockChoice) {
                case CMDockChoice.kLegendDockChoiceTopLeft:
                case CMDockChoice.kLegendDockChoiceTopRight:
                case CMDockChoice.kLegendDockChoiceMiddleLeft:
                case CMDockChoice.kLegendDockChoiceMiddleRight:
                case CMDockChoice.kLegendDockChoiceBottomLeft:
                case CMDockChoice.kLegendDockChoiceBottomRight:
                    // All left and right positions, including the corners, set a horizontal bar.
                    Legend.IsVerticalOrientation = false;
                    break;
                case CMDockChoice.kLegendDockChoiceTopCentre:
                case CMDockChoice.kLegendDockChoiceBottomCentre:
                    // Only top centre and bottom centre set vertical orientation; other enum
                    // values leave it as it was.
                    Legend.IsVerticalOrientation = true;
                    break;
            }

            UpdateLayout();
        }

        protected override void DockChoiceChange(CMDockChoice dockChoice) {
            // Writes to Legend.DockChoice; the PropertyChanged handler in the constructor reacts
            // when the view model reports that property.
            DockChoice = dockChoice;
        }

    }





}
