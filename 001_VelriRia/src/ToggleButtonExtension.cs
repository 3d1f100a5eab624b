/*
 * Attached bool properties that change how a ToggleButton, ButtonBase or Control opens and shows
 * its ContextMenu. Each change callback acts only when the new value is true: it subscribes
 * handlers and sets ContextMenuService values on the element, and nothing here removes them when
 * the value returns to false. Three properties turn off right-click opening and centre the menu on
 * the element. They then open it from a two-way IsChecked binding, from Click, or from
 * MouseDoubleClick. A fourth property borrows the menu of a visual ancestor, and a fifth toggles
 * an adorner on mouse enter and leave.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Data;
using CMDragDrop.Wpf.Utilities;

namespace VelriRia {
    public static class ToggleButtonExtension {
        /// <summary>
        /// Opt-in for a ToggleButton whose checked state and menu open state follow each other, so
        /// a left click opens the menu and closing the menu unchecks the button.
        /// </summary>
        public static readonly DependencyProperty LeftClickContextMenuProperty =
            DependencyProperty.RegisterAttached(name: "LeftClickContextMenu", propertyType: typeof(bool), ownerType: typeof(ToggleButtonExtension), defaultMetadata: new UIPropertyMetadata(defaultValue: false, propertyChangedCallback: LeftClickContextMenuPropertyChanged));

        #region getters-setters
        public static bool GetLeftClickContextMenu(DependencyObject obj) {
            return (bool)obj.GetValue(LeftClickContextMenuProperty);
        }

        public static void SetLeftClickContextMenu(DependencyObject obj, bool value) {
            obj.SetValue(LeftClickContextMenuProperty, value);
        }
        #endregion

        public static void LeftClickContextMenuPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            // Other element types are ignored, even though the property can be set on any
            // DependencyObject.
            if (o is ToggleButton tb && GetLeftClickContextMenu(tb)) {
                // Points the menu's PlacementTarget at the clicked element so that Center
                // placement is measured against this button.
                tb.Click += (object s, RoutedEventArgs ev) => {
                    var tog = s as FrameworkElement;
                    if (tog.ContextMenu != null)
                        tog.ContextMenu.PlacementTarget = tog;
                };
                // Disabling ContextMenuService stops the right mouse button from opening the menu,
                // which leaves left click as the way in; PlacementMode.Center centres the menu
                // over its placement target.
                tb.SetValue(ContextMenuService.IsEnabledProperty, false);
                tb.SetValue(ContextMenuService.PlacementProperty, PlacementMode.Center);
                // The binding source is the button itself, so the path reads its own
                // ContextMenu.IsOpen; TwoWay with PropertyChanged means checking the button opens
                // the menu at once, and a menu closed any other way unchecks the button.
                var toggleButtonBinding = new Binding {
                    Source = tb,
                    Path = new PropertyPath("ContextMenu.IsOpen"),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                tb.SetBinding(ToggleButton.IsCheckedProperty, toggleButtonBinding);
                // A Binding with neither Source nor Path yields the DataContext, so Tag follows
                // the button's DataContext; an existing Tag binding is left in place.
                if (tb.GetBindingExpression(FrameworkElement.TagProperty) == null)
                    tb.SetBinding(FrameworkElement.TagProperty, new Binding { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }
        }


        /// <summary>
        /// Opt-in that opens the menu from a Click handler instead of through a binding, and
        /// unchecks the button when the menu raises Closed.
        /// </summary>
        public static readonly DependencyProperty OpenContextMenuLeftClickProperty =
            DependencyProperty.RegisterAttached(name: "OpenContextMenuLeftClick", propertyType: typeof(bool), ownerType: typeof(ToggleButtonExtension), defaultMetadata: new UIPropertyMetadata(defaultValue: false, propertyChangedCallback: OpenContextMenuLeftClickPropertyChanged));

        #region getters-setters
        public static bool GetOpenContextMenuLeftClick(DependencyObject obj) {
            return (bool)obj.GetValue(OpenContextMenuLeftClickProperty);
        }

        public static void SetOpenContextMenuLeftClick(DependencyObject obj, bool value) {
            obj.SetValue(OpenContextMenuLeftClickProperty, value);
        }
        #endregion
        public static void OpenContextMenuLeftClickPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            if (o is ToggleButton tb && GetOpenContextMenuLeftClick(tb)) {
                tb.Click += contextMenu_Opened;
                tb.SetValue(ContextMenuService.IsEnabledProperty, false);
                tb.SetValue(ContextMenuService.PlacementProperty, PlacementMode.Center);
                // Unlike the LeftClickContextMenu path, this replaces any Tag binding already on
                // the button.
                tb.SetBinding(FrameworkElement.TagProperty, new Binding { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }
        }

        /// <summary>
        /// Runs on every click, whether the click checked or unchecked the button, and sets IsOpen
        /// to true whenever a menu exists; the button's IsChecked is reset only from
        /// ContextMenu_Closed.
        /// </summary>
        static void contextMenu_Opened(object sender, RoutedEventArgs e) {
            var tog = sender as FrameworkElement;
            if (tog.ContextMenu != null) {
                tog.ContextMenu.PlacementTarget = tog;
                tog.ContextMenu.IsOpen = true;
                // If the user clicks as so fast that the same instance of contextmenu is reopened while it is closing animation, 
                // then the animation would go on infinitely. So watch for Closed event and change the ToggleButton.IsChecked propert there.
                tog.ContextMenu.Closed += ContextMenu_Closed;
            }
        }

        /// <summary>
        /// Unsubscribes itself before anything else, pairing with the subscription made in
        /// contextMenu_Opened so each opening adds one handler that closing removes.
        /// </summary>
        static void ContextMenu_Closed(object sender, RoutedEventArgs e) {
            (sender as ContextMenu).Closed -= ContextMenu_Closed;
            // The button is recovered from PlacementTarget, which contextMenu_Opened set; a target
            // that is not a ToggleButton leaves nothing to uncheck.
            var toggleButton = (sender as ContextMenu).PlacementTarget as ToggleButton;
            if (toggleButton != null)
                toggleButton.IsChecked = false;
        }


        public static readonly DependencyProperty SearchContextMenuInAncestorProperty =
            DependencyProperty.RegisterAttached(name: "SearchContextMenuInAncestor", propertyType: typeof(bool), ownerType: typeof(ToggleButtonExtension), defaultMetadata: new PropertyMetadata(defaultValue: false, propertyChangedCallback: SearchContextMenuInAncestorPropertyChanged));

        #region getters-setters
        public static bool GetSearchContextMenuInAncestor(DependencyObject obj) {
            return (bool)obj.GetValue(SearchContextMenuInAncestorProperty);
        }

        public static void SetSearchContextMenuInAncestor(DependencyObject obj, bool value) {
            obj.SetValue(SearchContextMenuInAncestorProperty, value);
        }
        #endregion
        /// <summary>
        /// Looks up the ancestor once, when the value becomes true and the button is loaded, preferring an Expander to a
        /// Border. The ancestor's menu instance is shared, so its DataContext is overwritten for
        /// both.
        /// </summary>
        public static void SearchContextMenuInAncestorPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            if ((o is ToggleButton tb) && GetSearchContextMenuInAncestor(tb)) {
                // Before Loaded the button may not yet sit under its ancestors, so the lookup is
                // postponed; the handler detaches itself and re-enters this callback with the same
                // event args, when IsLoaded is true.
                if (!tb.IsLoaded) {
                    RoutedEventHandler onLoaded = null;
                    onLoaded = (object s, RoutedEventArgs ev) => {
                        tb.Loaded -= onLoaded;
                        SearchContextMenuInAncestorPropertyChanged(tb, e);
                    };
                    tb.Loaded += onLoaded;
                    return;
                }
                FrameworkElement expander = tb.GetVisualAncestor<Expander>();
                if (expander == null)
                    expander = tb.GetVisualAncestor<Border>();
                if (expander != null) {
                    // The button takes the ancestor's ContextMenu even when that is null,
                    // replacing any menu of its own.
                    tb.ContextMenu = expander.ContextMenu;
                    // DataContext is copied only when both are non-null, so a null ancestor
                    // context keeps whatever the menu already had.
                    if (expander.DataContext != null && tb.ContextMenu != null)
                        tb.ContextMenu.DataContext = expander.DataContext;
                }
            }
        }


        /// <summary>
        /// Opt-in for any ButtonBase that carries a CMDelayButtonOverlay adorner while the mouse is
        /// over it.
        /// </summary>
        public static readonly DependencyProperty HasArrowIndicatorProperty =
            DependencyProperty.RegisterAttached(name: "HasArrowIndicator", propertyType: typeof(bool), ownerType: typeof(ToggleButtonExtension), defaultMetadata: new PropertyMetadata(defaultValue: false, propertyChangedCallback: HasArrowIndicatorPropertyChanged));

        #region getters-setters
        public static bool GetHasArrowIndicator(DependencyObject obj) {
            return (bool)obj.GetValue(HasArrowIndicatorProperty);
        }

        public static void SetHasArrowIndicator(DependencyObject obj, bool value) {
            obj.SetValue(HasArrowIndicatorProperty, value);
        }
        #endregion
        public static void HasArrowIndicatorPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            if ((o is ButtonBase button) && GetHasArrowIndicator(button)) {
                button.MouseLeave += (object s, System.Windows.Input.MouseEventArgs me) => {
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(button);
                    // GetAdorners returns null when the element has no adorners, hence the null
                    // check; only the first CMDelayButtonOverlay found is removed.
                    Adorner[] adorners = layer.GetAdorners(button);
                    if (adorners != null) {
                        if (adorners.Any(a => a is CMDelayButtonOverlay)) {
                            Adorner adorner = adorners.First(a => a is CMDelayButtonOverlay);
                            layer.Remove(adorner);
                        }
                    }
                };
                button.MouseEnter += (object s, System.Windows.Input.MouseEventArgs me) => {
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(button);
                    Adorner[] adorners = layer.GetAdorners(button);
                    // The Any check keeps this handler from adding a second overlay if MouseEnter
                    // fires twice with no MouseLeave between.
                    if ((adorners == null) || (!adorners.Any(a => a is CMDelayButtonOverlay))) {
                        layer.Add(new CMDelayButtonOverlay(button));
                    }
                };
            }
        }

        /// <summary>
        /// Opt-in that opens the menu on double click for any Control, with right-click opening
        /// disabled as for the toggle properties.
        /// </summary>
        public static readonly DependencyProperty OpenContextMenuDoubleClickProperty =
            DependencyProperty.RegisterAttached(name: "OpenContextMenuDoubleClick", propertyType: typeof(bool), ownerType: typeof(ToggleButtonExtension), defaultMetadata: new UIPropertyMetadata(defaultValue: false, propertyChangedCallback: OpenContextMenuDoubleClickPropertyChanged));
        #region getters-setters
        public static bool GetOpenContextMenuDoubleClick(DependencyObject obj) {
            return (bool)obj.GetValue(OpenContextMenuDoubleClickProperty);
        }

        public static void SetOpenContextMenuDoubleClick(DependencyObject obj, bool value) {
            obj.SetValue(OpenContextMenuDoubleClickProperty, value);
        }
        #endregion
        public static void OpenContextMenuDoubleClickPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            if ((o is Control c) && GetOpenContextMenuDoubleClick(c)) {
                // MouseDoubleClick carries MouseButtonEventArgs, which the handler accepts through
                // its RoutedEventArgs parameter; unlike the Click variant, nothing here reacts to
                // the menu closing.
                c.MouseDoubleClick += contextMenuDoubleClick_Opened;
                c.SetValue(ContextMenuService.IsEnabledProperty, false);
                c.SetValue(ContextMenuService.PlacementProperty, PlacementMode.Center);
                c.SetBinding(FrameworkElement.TagProperty, new Binding { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }
        }

        static void contextMenuDoubleClick_Opened(object sender, RoutedEventArgs e) {
            var tog = sender as FrameworkElement;
            if (tog.ContextMenu != null) {
                tog.ContextMenu.PlacementTarget = tog;
                tog.ContextMenu.IsOpen = true;
            }
        }


    }
}
