/*
 * Code-behind for the main window. It creates and loads the view model on first activation, asks
 * it whether to save on close, and turns view-model flags into layout changes. The inspector and
 * structures list are either attached in their own grid column or detached: hidden, spanning the
 * grid and offset by a resource margin. A detached panel slides in when the pointer rests at a
 * grid edge for 500 ms and slides out when the pointer moves away, and the storyboards' Completed
 * handlers set the margin that marks it open or closed. Copy-data messages sent to the window are
 * decoded on the UI thread, queued, and handed to a background thread that opens the newest
 * requested file through the view model.
 */
using AlreDor.Model;
using AlreDor.Utils;
using AlreDor.View;
using AlreDor.View.Utils;
using AlreDor.ViewModel;
using log4net;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Formats.Nrbf;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelteVan;
using MelteVan.FontChooser;
using Prism.Commands;
using VelriRia;
using CMUtils;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;
using CMDragDrop.Wpf;

namespace AlreDor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the first Activated event, so the view model is created at most once; later
        /// activations return at once.
        /// </summary>
        bool IsActivated;
        /// <summary>
        /// Width, in device-independent pixels, of the strips at the right and left edges of
        /// gridContent where a resting pointer starts sliding in a detached panel.
        /// </summary>
        private const double PanelActivationMargin = 15;
        /// <summary>
        /// Milliseconds the pointer must stay at one spot inside that strip before the panel slides
        /// in; used as the System.Timers interval.
        /// </summary>
        private const double PanelActivationWaitTimer = 500;
        /// <summary>
        /// Private static field of SystemParameters found by reflection in the static constructor;
        /// null if the lookup finds no such field, in which case EnsureStandardPopupAlignment does
        /// nothing.
        /// </summary>
        private static readonly FieldInfo MenuDropAlignmentField;
        /// <summary>
        /// The one pending slide timer; FireSlidingPanelTimer stops and replaces it, so only the
        /// latest hover can slide a panel.
        /// </summary>
        private System.Timers.Timer SlidingPanelTimer;
        /// <summary>
        /// Panel visibility saved when the window is maximized with HideSidebarsInFullScreenMode
        /// on; it is restored and cleared when the window leaves the maximized state.
        /// </summary>
        private bool InspectorVisibleBackup;
        private bool StructuresListVisibleBackup;

        /// <summary>
        /// Null until the first activation sets the DataContext, and also null when the DataContext
        /// is of another type; several handlers check it before use.
        /// </summary>
        private VMMainWindow ViewModel
        {
            get { return this.DataContext as VMMainWindow; }
        }

        /// <summary>
        /// Wires the window's event handlers; the view model itself is created on the first
        /// activation, not here.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();
                // A view model is made only if no DataContext was set before activation; setting
                // it raises DataContextChanged below, which loads it.
                this.Activated += (s, e) =>
                {
                    if (this.IsActivated)
                        return; ;
                    if (!this.IsActivated)
                        this.IsActivated = true;
                    if (this.DataContext == null)
                    {
                        this.DataContext = new VMMainWindow();
                    }
                };
                SetBehaviors();
                // AskUserToClose gives a three-way answer: true saves and then closes, false
                // closes without saving, and null cancels the close so the window stays open.
                this.Closing += (s, e) =>
                {
                    if (this.DataContext != null)
                    {
                        bool? save = ViewModel.AskUserToClose();
                        if (save == true)
                        {
                            ViewModel.SaveCommand.Execute(null);
                            ViewModel.OnClose();
                        }
                        else if (save == false)
                        {
                            ViewModel.OnClose();
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                    }
                };
                // Subscribes to the new view model's PropertyChanged, then brings the sidebar, log
                // height and log orientation in line with the values the view model already holds.
                this.DataContextChanged += (s, e) =>
                {
                    //force data loading
                    if (this.DataContext != null)
                        (this.DataContext as VMMainWindow).Load();
                    (this.DataContext as INotifyPropertyChanged).PropertyChanged += MainWindow_PropertyChanged;
                    if (this.ViewModel.SidebarVisible)
                    {
                        AttachStructuresList();
                    }
                    else
                    {
                        DetachStructuresList();
                    }
                    this.ViewModel.UpdateLogHeight();
                    UpdateMiddleViewLayout();
                };
                // The Completed handlers put each panel's margin at one of two values, 0 for open
                // and the resource margin for closed, which the IsOpen and IsClose methods test.
                // Adorners on the graph view are hidden while a panel is slid open and shown again
                // once it is closed.
                this.Loaded += (s, e) =>
                {
                    Storyboard sbShow = (this.Resources["sbShowRight"] as Storyboard);
                    sbShow.Completed += (sender, earg) =>
                    {
                        Inspector.Margin = new Thickness(0);
                        HideAdorners();
                    };
                    Storyboard sbHide = (this.Resources["sbHideRight"] as Storyboard);
                    sbHide.Completed += (sender, earg) =>
                    {
                        Inspector.Margin = InspectorMargin;
                        ShowAdorners();
                    };
                    Storyboard sbShowL = (this.Resources["sbShowLeft"] as Storyboard);
                    sbShowL.Completed += (sender, earg) =>
                    {
                        // A slid-in list is kept at least 210 wide, the width DetachStructuresList
                        // gives it.
                        if (StructuresList.Width < 210)
                            StructuresList.Width = 210;
                        StructuresList.Margin = new Thickness(0);
                        HideAdorners();
                    };
                    Storyboard sbHideL = (this.Resources["sbHideLeft"] as Storyboard);
                    sbHideL.Completed += (sender, earg) =>
                    {
                        StructuresList.Margin = StructuresListMargin;
                        ShowAdorners();
                    };
                };
                this.SizeChanged += MainWindow_SizeChanged;
                // Moving the window, not only resizing it, also asks the graph view to resize.
                this.LocationChanged += (s, e) =>
                    {
                        if (this.ViewModel != null)
                            this.ViewModel.GraphView.Resize();
                    };
                // Recomputes the window's minimum size from the frame around the inner grid
                // whenever the graph view changes size.
                GraphView.SizeChanged += (s, e) => CalculateWindowSizeRestrictions();
                // A second Loaded handler, which hooks the window procedure and starts the sync
                // thread once the window has a native handle.
                this.Loaded += MainWindow_Loaded;
                this.FontsCommand = new DelegateCommand(OnFontsCommand);
            }
            catch (Exception) { }
        }

        private void SetBehaviors()
        {
            BehaviorCollection behaviors = Interaction.GetBehaviors(StructuresListView);
            ClickBehavior clickBehavior = new ClickBehavior();
            // Keeps the behavior's active selection and the view model's PrimarySelection in step
            // both ways, updating the source on each change.
            BindingOperations.SetBinding(clickBehavior, ClickBehavior.ActiveSelectionProperty, new Binding("PrimarySelection")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            behaviors.Add(clickBehavior);

            StructuresListView.SetValue(CMDragDrop.Wpf.DragDrop.IsDragSourceProperty, true);
            StructuresListView.SetValue(CMDragDrop.Wpf.DragDrop.IsDropTargetProperty, true);
            // The drop handler is the window's DataContext, reached by element name, so the window
            // must carry a Name for this binding to resolve.
            StructuresListView.SetBinding(CMDragDrop.Wpf.DragDrop.DropHandlerProperty, new Binding("DataContext")
            {
                ElementName = this.Name
            });
        }
        /// <summary>
        /// While Shift is held, the Sort entries of the context menu take their descending form,
        /// and releasing Shift turns them back. Example: "Sort by Name" becomes "Sort by Name
        /// Descending" with CommandParameter false, and goes back to "Sort by Name" with true.
        /// </summary>
        private void ContextMenu_KeyDown(object sender, KeyEventArgs e)
        {
            ContextMenu contextMenu = sender as ContextMenu;
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                if (e.IsDown)
                {
                    foreach (var menu in contextMenu.Items)
                    {
                        if (menu is MenuItem)
                        {
                            MenuItem menuItem = menu as MenuItem;
                            string header = menuItem.Header.ToString();
                            // The Descending test stops key repeat, which raises KeyDown again
                            // while Shift stays down, from appending the word twice.
                            if (header.StartsWith("Sort") && !header.Contains("Descending"))
                            {
                                menuItem.Header = menuItem.Header.ToString() + " Descending";
                                menuItem.CommandParameter = false;
                            }
                        }
                    }
                }
                else
                {
                    RestoreSortCommans(contextMenu);
                }
            }
        }
        /// <summary>
        /// Strips " Descending" from each Sort item that has it and sets its parameter back to
        /// true; entries that are not MenuItems, such as separators, are skipped.
        /// </summary>
        private static void RestoreSortCommans(ContextMenu menu)
        {
            foreach (var item in menu.Items)
            {
                MenuItem menuItem = item as MenuItem;
                if (menuItem != null)
                {
                    string header = menuItem.Header.ToString();
                    if (header.StartsWith("Sort") && header.Contains(" Descending"))
                    {
                        menuItem.Header = header.Replace(" Descending", "");
                        menuItem.CommandParameter = true;
                    }
                }
            }
        }
        /// <summary>
        /// Resets the Sort items on opening, so a menu that closed while Shift was down does not
        /// reopen in the descending form.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu contextMenu = sender as ContextMenu;
            RestoreSortCommans(contextMenu);
        }
        /// <summary>
        /// Filled by WndProc on the UI thread and drained by OnLiveDiffractionThread; the
        /// concurrent queue lets both threads use it without a lock.
        /// </summary>
        private ConcurrentQueue<CrystalDiffractSyncRec> CrystalViewerSyncMessages = new ConcurrentQueue<CrystalDiffractSyncRec>();
        /// <summary>
        /// Auto-reset signal telling the sync thread that the queue has new records; each Set
        /// releases one wait and then resets itself.
        /// </summary>
        private AutoResetEvent CrystalViewerEvent = new AutoResetEvent(false);
        /// <summary>
        /// Copies the list's selection changes into each structure's Selected flag; the foreach
        /// casts every item to VMStructure, so the list must hold only those.
        /// </summary>
        private void StructuresList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (VMStructure addedVM in e.AddedItems)
            {
                addedVM.Selected = true;
            }
            foreach (VMStructure removedVM in e.RemovedItems)
            {
                removedVM.Selected = false;
            }
            // No replot happens while the view model reports that it is restoring state; otherwise
            // the replot runs between the undo manager's Pause(true) and Pause(false).
            if (!ViewModel.RestoringState)
            {
                VMUndo.Instance.Pause(true);
                ViewModel.ReplotAndUpdatePreview(null, false);
                VMUndo.Instance.Pause(false);
            }
        }

        // The inspector's lists hand their selected rows to the view model's selection lists, as
        // copies, since removing rows changes the grid's own SelectedItems.
        private void Bonds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((VMStructure)((FrameworkElement)sender).DataContext).SelectedBonds = new System.Collections.ArrayList(((DataGrid)sender).SelectedItems);
        }

        private void Atoms_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The grid's rows go with its structure: with none (the structure closed) there is no atom list to hand them to.
            if (((FrameworkElement)sender).DataContext is VMStructure structure)
                structure.AtomList.SelectedAtoms = new System.Collections.ArrayList(((DataGrid)sender).SelectedItems);
        }

        // The Info tab's notes box hands its document back to the structure's notes, as rich text.
        private void Notes_LostFocus(object sender, RoutedEventArgs e)
        {
            // The handler is wired to the RichTextBox itself; a box whose DataContext is not a
            // structure is left alone.
            RichTextBox box = (RichTextBox)sender;
            if (!(box.DataContext is VMStructure structure)) return;
            using (MemoryStream stream = new MemoryStream())
            {
                // The whole document, not just the selection, is saved as RTF and replaces Notes
                // each time focus leaves the box.
                new TextRange(box.Document.ContentStart, box.Document.ContentEnd).Save(stream, DataFormats.Rtf);
                structure.Notes = System.Text.Encoding.ASCII.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Hands the view model a fresh ArrayList copy of the selected rows, so later changes to
        /// the grid's selection do not alter it.
        /// </summary>
        private void LatticePlanes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((VMLatticePlanes)((FrameworkElement)sender).DataContext).SelectedLatticePlanes = new System.Collections.ArrayList(((DataGrid)sender).SelectedItems);
        }

        /// <summary>
        /// OfType keeps only VMVolumetricDataset rows, so other selected items are dropped rather
        /// than failing a cast.
        /// </summary>
        private void VolumetricDatasets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((VMVolumetricData)((FrameworkElement)sender).DataContext).SelectedVolumetricDatasets =
                new System.Collections.ObjectModel.ObservableCollection<VMVolumetricDataset>(System.Linq.Enumerable.OfType<VMVolumetricDataset>(((DataGrid)sender).SelectedItems));
        }
        /// <summary>
        /// Type initialization runs before the first window is created, so the alignment is
        /// corrected before any menu opens.
        /// </summary>
        static MainWindow()
        {
            //fix for MenuItem_SubmenuOpened event, it seems that the WPF framework has changed in .Net 3.5 SP1 and the 
            //value of SystemParameters.MenuDropAlignment no longer returns false after evaluating from MenuItem_SubmenuOpened event
            //that MenuDropAlignment value returns false, accessing the private field directly it's the only way i found to have previous behavior
            //that linker does not work with external assemblies, so this is the solution in both cases

            //at least we have this reference info
            // http://blogs.msdn.com/b/wpfsdk/archive/2007/04/26/BTW_2D00_Why_W73_00__2700_s-MenuDropAlignment-is-always-false-when-a-process-starts-and-forcing-it-to-be-false-doesn_2700_t-always-work_3F00_.aspx

            MenuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);

            EnsureStandardPopupAlignment();
            // SystemParameters can refresh its values when system settings change, so the
            // correction is applied again after each static property change.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        }
        private static void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();
        }
        /// <summary>
        /// Writes false into the private field only when MenuDropAlignment reads true and the field
        /// was found; otherwise it does nothing.
        /// </summary>
        private static void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && MenuDropAlignmentField != null)
            {
                MenuDropAlignmentField.SetValue(null, false);
            }
        }
        /// <summary>
        /// Set once in the constructor; opens the font dialog for the Notes box.
        /// </summary>
        public ICommand FontsCommand { get; private set; }
        /// <summary>
        /// Searches the main window's visual tree for the RichTextBox named Notes; if there is
        /// none, the dialog is not shown. The dialog starts from the current font: the family comes
        /// from the selection, or from the whole document when the selection is empty, while size
        /// and color come from the selection itself.
        /// </summary>
        void OnFontsCommand()
        {
            VMFontChooser vmFont = new VMFontChooser();
            FontChooserWindow fontChooser = new FontChooserWindow()
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = VelriRia.WindowsUtil.GetActiveWindow(),
                DataContext = vmFont
            };

            RichTextBox rtb = FindChild<RichTextBox>(Application.Current.MainWindow, "Notes");
            if (rtb != null)
            {
                // With an empty selection, tr widens to the whole document, and that is the range
                // the chosen family is written back to; size, weight, style, stretch and color go
                // to rtb.Selection.
                TextRange tr = rtb.Selection;
                if (tr == null || rtb.Selection.IsEmpty)
                {
                    var doc = rtb.Document;
                    tr = new TextRange(doc.ContentStart, doc.ContentEnd);
                }
                object objProperty;
                objProperty = tr.GetPropertyValue(TextElement.FontFamilyProperty);
                vmFont.SelectedFamily = objProperty as FontFamily;
                objProperty = rtb.Selection.GetPropertyValue(TextElement.FontSizeProperty);
                // GetPropertyValue returns UnsetValue when the range mixes sizes, and the dialog
                // then starts at 12. A mixed family likewise comes back as something other than a
                // FontFamily and leaves SelectedFamily null.
                vmFont.SelectedSize = objProperty != DependencyProperty.UnsetValue ? (objProperty as double?).Value : 12;
                // A color is passed on only when the foreground is a solid brush; other brushes
                // leave the dialog's default.
                SolidColorBrush objColor = rtb.Selection.GetPropertyValue(TextElement.ForegroundProperty) as SolidColorBrush;
                if (objColor != null)
                    vmFont.SelectedColor = objColor.Color;

                // Modal; nothing in the box changes unless the dialog returns true.
                bool? result = fontChooser.ShowDialog();
                if (result == true)
                {
                    rtb.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, vmFont.SelectedSize);
                    tr.ApplyPropertyValue(TextElement.FontFamilyProperty, vmFont.SelectedFamily);
                    rtb.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, vmFont.SelectedTypeface.Weight);
                    rtb.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, vmFont.SelectedTypeface.Style);
                    rtb.Selection.ApplyPropertyValue(TextElement.FontStretchProperty, vmFont.SelectedTypeface.Stretch);
                    rtb.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(vmFont.SelectedColor));

                    // Gives keyboard focus back to the notes box after the dialog has closed.
                    rtb.Focus();
                }
            }
        }
        /// <summary>
        /// Depth-first search of the visual tree for the first T whose Name equals childName, or
        /// the first T of any name when childName is null or empty. It returns null when nothing
        /// matches or when parent is null. An element of type T with a different name is not
        /// searched inside, so a match nested in one is not found.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName)
            where T : DependencyObject
        {
            // Confirm parent and childName are valid. 
            if (parent == null) return null;
            T foundChild = null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                // Only elements that are not T are descended into.
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }

        /// <summary>
        /// With a view model present, nothing happens unless HideSidebarsInFullScreenMode is on.
        /// Maximizing hides both panels and saves which ones were visible. Any other size change
        /// restores the panels saved as visible and clears the saved flags, so a plain resize with
        /// nothing saved changes nothing.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.ViewModel != null && !this.ViewModel.UserPreferences.HideSidebarsInFullScreenMode)
                return;
            if (this.WindowState == WindowState.Maximized)
            {
                // Setting the view model's flag also raises MainWindow_PropertyChanged, which
                // reacts to the same change.
                InspectorVisibleBackup = this.ViewModel.InspectorVisible;
                this.ViewModel.InspectorVisible = false;
                DetachInspector();
                StructuresListVisibleBackup = this.ViewModel.SidebarVisible;
                this.ViewModel.SidebarVisible = false;
                DetachStructuresList();
            }
            else
            {
                if (this.ViewModel != null)
                {
                    if (InspectorVisibleBackup)
                    {
                        this.ViewModel.InspectorVisible = true;
                        this.AttachInspector();
                    }
                    if (StructuresListVisibleBackup)
                    {
                        this.ViewModel.SidebarVisible = true;
                        this.AttachStructuresList();
                    }
                    InspectorVisibleBackup = false;
                    StructuresListVisibleBackup = false;
                }
            }
        }

        /// <summary>
        /// Re-queries CanExecute for these commands as the submenu opens, so their enabled state
        /// matches the view model's current state.
        /// </summary>
        private void MenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            VMUtils.RaiseCanExecuteChanged(ViewModel.SliceCommand);
            VMUtils.RaiseCanExecuteChanged(ViewModel.InsertSpaceCommand);
            VMUtils.RaiseCanExecuteChanged(ViewModel.MakeSlabCommand);
            VMUtils.RaiseCanExecuteChanged(ViewModel.ViewLatticePlaneHorizontallyCommand);
            VMUtils.RaiseCanExecuteChanged(ViewModel.ViewPerpendicularToSelectionCommand);
            ViewModel.UpdateRelaxStructureCommandHeader();
        }

        /// <summary>
        /// A Shift key event over the transform menu makes the view model rebuild two sets of
        /// command headers; what Shift changes is decided there.
        /// </summary>
        private void TransformMenuItem_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                ViewModel.UpdateRelaxStructureCommandHeader();
                ViewModel.UpdateSetViewDirectionCommandsHeader();
            }
        }

        /// <summary>
        /// On each size change, toolbar items whose data is a CMToolbarItem with CanOverflow false
        /// are pinned to the main bar; items without a generated container yet are skipped.
        /// </summary>
        private void ToolBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;
            foreach (var item in toolBar.Items)
            {
                FrameworkElement button = toolBar.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                if (button != null)
                {
                    CMToolbarItem cmItem = button.DataContext as CMToolbarItem;
                    if (cmItem != null)
                    {
                        if (!cmItem.CanOverflow)
                            ToolBar.SetOverflowMode(button, OverflowMode.Never);
                    }
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (Keyboard.FocusedElement == this)
            {
                //shortkeys processed by graphview.xaml.cs
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
        }

        /// <summary>
        /// Drives the sliding panels from the pointer position in gridContent coordinates. Two 24
        /// by 24 corners at the bottom are excluded first: with gridContent at 800 by 600 these are
        /// x 0 to 24 and x 776 to 800, both for y 576 to 600.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point position = e.GetPosition(gridContent);
            /* Avoid AltBar interfere with MagBar */
            Rect altBarRect = new Rect(0, gridContent.ActualHeight - 24, 24, 24);
            if (altBarRect.Contains(position))
                return;
            Rect magBarRect = new Rect(gridContent.ActualWidth - 24, gridContent.ActualHeight - 24, 24, 24);
            if (magBarRect.Contains(position))
                return;

            /* Inspector panel */
            if (!this.ViewModel.InspectorVisible)
            {
                // For a closed inspector, a pointer in the 15-wide right strip (x 785 to 800 for a
                // width of 800) starts the rest timer. For an open one, a pointer left of the
                // inspector's left edge (x below 550 for an inspector 250 wide) starts the hide
                // storyboard.
                if (InspectorIsClose())
                {
                    Rect target = new Rect((gridContent.ActualWidth - PanelActivationMargin), 0, PanelActivationMargin, gridContent.ActualHeight);
                    if (target.Contains(position))
                    {
                        this.FireSlidingPanelTimer(position, Inspector);
                    }
                }
                else if (InspectorIsOpen())
                {
                    if (position.X < (gridContent.ActualWidth - Inspector.ActualWidth))
                    {
                        Storyboard sbHide = (this.Resources["sbHideRight"] as Storyboard);
                        sbHide.Begin(Inspector);
                    }
                }
            }

            /* StructuresList panel */
            if (!this.ViewModel.SidebarVisible)
            {
                // The list works the same way on the left: the strip is x 0 to 15, and an open
                // list hides once x passes the view model's StructuresListWidth, which must hold a
                // value here.
                if (StructuresListIsClose())
                {
                    Rect target = new Rect(0, 0, PanelActivationMargin, gridContent.ActualHeight);
                    if (target.Contains(position))
                    {
                        this.FireSlidingPanelTimer(position, StructuresList);
                    }
                }
                else if (StructuresListIsOpen())
                {
                    if (position.X > this.ViewModel.StructuresListWidth.Value)
                    {
                        Storyboard sbHide = (this.Resources["sbHideLeft"] as Storyboard);
                        sbHide.Begin(StructuresList);
                    }
                }
            }
        }

        /// <summary>
        /// Read from the window resources, which must hold a double under this key, or Value
        /// throws.
        /// </summary>
        private double MinLogHeight
        {
            get { return (this.Resources["MinLogHeight"] as Nullable<Double>).Value; }
        }
        private double MinLogWidth
        {
            get { return (this.Resources["MinLogWidth"] as Nullable<Double>).Value; }
        }

        /// <summary>
        /// Reacts to view-model flags. Attachment is marked by grid placement, as the Attach
        /// methods set it: column 3 for the inspector and column span 1 for the list. When
        /// maximized, a true flag attaches only a panel not already placed there. In the normal
        /// state the flag is followed directly.
        /// </summary>
        private void MainWindow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.DataContext == null)
                return;
            if (e.PropertyName == StaticReflection.GetMemberName<VMMainWindow>(ViewModel, v => v.InspectorVisible))
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    if (this.ViewModel.InspectorVisible && Grid.GetColumn(Inspector) != 3)
                    {
                        this.AttachInspector();
                        this.ShowAdorners();
                    }
                    else
                    {
                        this.DetachInspector();
                    }
                }
                else
                {
                    if (this.ViewModel.InspectorVisible)
                    {
                        this.AttachInspector();
                        this.ShowAdorners();
                    }
                    else
                    {
                        this.DetachInspector();
                    }
                }
            }
            if (e.PropertyName == StaticReflection.GetMemberName<VMMainWindow>(ViewModel, v => v.SidebarVisible))
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    if (this.ViewModel.SidebarVisible && Grid.GetColumnSpan(StructuresList) != 1)
                    {
                        this.AttachStructuresList();
                        this.ShowAdorners();
                    }
                    else
                    {
                        this.DetachStructuresList();
                    }
                }
                else
                {
                    if (this.ViewModel.SidebarVisible)
                    {
                        this.AttachStructuresList();
                        this.ShowAdorners();
                    }
                    else
                    {
                        this.DetachStructuresList();
                    }
                }
            }
            // Changing the orientation rebuilds the grid's rows or columns.
            if (e.PropertyName == StaticReflection.GetMemberName<VMMainWindow>(ViewModel, v => v.UseVerticalLayout))
            {
                UpdateMiddleViewLayout();
            }
        }

        private void HideAdorners()
        {
            this.GraphView.HideAdorners();
        }

        private void ShowAdorners()
        {
            this.GraphView.ShowAdorners();
        }

        /// <summary>
        /// The System.Timers callback runs off the UI thread, so it goes through the Dispatcher.
        /// The panel slides only if the pointer is still exactly where it was when the timer
        /// started, that is, if it stayed still for 500 ms.
        /// </summary>
        private void FireSlidingPanelTimer(Point mousePosition, Visual visual)
        {
            // A new call cancels the pending timer, so moving within the strip keeps pushing the
            // slide back until the pointer stops.
            if (this.SlidingPanelTimer != null)
            {
                this.SlidingPanelTimer.Stop();
                this.SlidingPanelTimer = null;
            }
            // AutoReset false makes the timer fire once.
            this.SlidingPanelTimer = new System.Timers.Timer(PanelActivationWaitTimer)
            {
                AutoReset = false
            };
            this.SlidingPanelTimer.Elapsed += (timerO, timerE) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (Mouse.GetPosition(this.gridContent).Equals(mousePosition))
                    {
                        if (visual == this.Inspector)
                            SlideInspector();
                        else if (visual == this.StructuresList)
                            SlideStructuresList();
                    }
                }));
            };
            this.SlidingPanelTimer.Start();
        }

        private Thickness InspectorMargin
        {
            get { return (this.Resources["inspectorMargin"] as Nullable<Thickness>).Value; }
        }

        private void AttachInspector()
        {
            this.Inspector.Visibility = System.Windows.Visibility.Visible;
            Grid.SetColumn(this.Inspector, 3);
            Grid.SetColumnSpan(this.Inspector, 1);
            this.Inspector.Margin = new Thickness(0);
        }

        /// <summary>
        /// Detached means hidden, spanning columns 0 to 3, and moved to the closed margin;
        /// SlideInspector and the storyboards then move it in and out.
        /// </summary>
        private void DetachInspector()
        {
            this.Inspector.Visibility = System.Windows.Visibility.Hidden;
            Grid.SetColumn(this.Inspector, 0);
            Grid.SetColumnSpan(this.Inspector, 4);
            this.Inspector.Margin = this.InspectorMargin;
        }

        /// <summary>
        /// Closed and open are told apart by exact margin equality, so a margin partway through an
        /// animation matches neither.
        /// </summary>
        private bool InspectorIsClose()
        {
            return this.Inspector.Margin.Equals(this.InspectorMargin);
        }

        private bool InspectorIsOpen()
        {
            return this.Inspector.Margin.Equals(new Thickness(0));
        }

        /// <summary>
        /// An attached inspector is detached first so the slide starts from the closed position;
        /// the show storyboard's Completed handler then sets the margin to 0.
        /// </summary>
        private void SlideInspector()
        {
            if (Grid.GetColumn(Inspector) == 3)
            {
                this.DetachInspector();
            }
            this.Inspector.Visibility = System.Windows.Visibility.Visible;
            Storyboard sbShow = (this.Resources["sbShowRight"] as Storyboard);
            sbShow.Begin(this.Inspector);
        }

        private Thickness StructuresListMargin
        {
            get { return (this.Resources["structuresListMargin"] as Nullable<Thickness>).Value; }
        }

        /// <summary>
        /// Width NaN lets the attached list stretch to fill its single column.
        /// </summary>
        private void AttachStructuresList()
        {
            this.StructuresList.Visibility = System.Windows.Visibility.Visible;
            Grid.SetColumnSpan(this.StructuresList, 1);
            this.StructuresList.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            this.StructuresList.Width = Double.NaN;
            this.StructuresList.Margin = new Thickness(0);
        }

        /// <summary>
        /// A detached list spans four columns but is left-aligned, fixed at 210 wide and placed at
        /// the closed margin.
        /// </summary>
        private void DetachStructuresList()
        {
            this.StructuresList.Visibility = System.Windows.Visibility.Hidden;
            Grid.SetColumnSpan(this.StructuresList, 4);
            this.StructuresList.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            this.StructuresList.Width = 210;
            this.StructuresList.Margin = this.StructuresListMargin;
        }

        private bool StructuresListIsClose()
        {
            return this.StructuresList.Margin.Equals(this.StructuresListMargin);
        }

        private bool StructuresListIsOpen()
        {
            return this.StructuresList.Margin.Equals(new Thickness(0));
        }

        /// <summary>
        /// An attached list, marked by column span 1, is detached first so the slide starts from
        /// the closed position.
        /// </summary>
        private void SlideStructuresList()
        {
            if (Grid.GetColumnSpan(StructuresList) == 1)
            {
                this.DetachStructuresList();
            }
            this.StructuresList.Visibility = System.Windows.Visibility.Visible;
            Storyboard sbShowL = (this.Resources["sbShowLeft"] as Storyboard);
            sbShowL.Begin(this.StructuresList);
        }

        /// <summary>
        /// Caps the log so the graph keeps its minimum size. In the vertical layout the log column
        /// may be at most the grid width less column 0's minimum and column 1's width: for a grid
        /// 1200 wide with column 1 at, say, 6, that is 1200 - 400 - 6 = 794.
        /// </summary>
        private void gridContent_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (ViewModel != null)
            {
                if (ViewModel.UseVerticalLayout)
                {
                    // UpdateMiddleViewLayout builds three definitions; grids with any other count
                    // are left alone.
                    if (gridContent.ColumnDefinitions.Count == 3)
                    {
                        ColumnDefinition colDef0 = gridContent.ColumnDefinitions[0];
                        ColumnDefinition colDef1 = gridContent.ColumnDefinitions[1];
                        ColumnDefinition colDef2 = gridContent.ColumnDefinitions[2];
                        colDef2.MaxWidth = gridContent.ActualWidth - colDef0.MinWidth - colDef1.ActualWidth;
                    }
                }
                else
                {
                    if (gridContent.RowDefinitions.Count == 3)
                    {
                        RowDefinition rowDef0 = gridContent.RowDefinitions[0];
                        RowDefinition rowDef1 = gridContent.RowDefinitions[1];
                        RowDefinition rowDef2 = gridContent.RowDefinitions[2];

                        if (ViewModel.RulerVisible)
                            rowDef0.MinHeight = 432d;
                        else
                            rowDef0.MinHeight = 400d;

                        // The graph row's minimum is 432 with the ruler shown and 400 without. For
                        // a grid 900 high, with the ruler shown and a 6-high row 1, the log row's
                        // maximum is 900 - 432 - 6 = 462.
                        rowDef2.MaxHeight = gridContent.ActualHeight - rowDef0.MinHeight - rowDef1.ActualHeight;
                    }
                }
                // The view model gets the new size whether or not a cap was set.
                ViewModel.MiddleViewSize = e.NewSize;
            }
        }

        /// <summary>
        /// Tells the view model the space the window takes round its panels (frame, menu and
        /// toolbar), and takes back the minimum window size it works out from it.
        /// </summary>
        private void CalculateWindowSizeRestrictions()
        {
            if (ViewModel == null)
                return;
            // For a 1280 by 800 window around a 1264 by 720 Grid, this gives a border width of 16
            // and a border height of 80.
            ViewModel.BorderWidth = ActualWidth - Grid.ActualWidth;
            ViewModel.BorderHeight = ActualHeight - Grid.ActualHeight;
            MinWidth = ViewModel.MinWidth;
            MinHeight = ViewModel.MinHeight;
        }

        /// <summary>
        /// Rebuilds gridContent as three columns for the vertical layout, or three rows otherwise:
        /// the graph with a 400 minimum, an auto-sized splitter slot, and the log. Both rows and
        /// columns are cleared first, so the grid ends up with only one kind.
        /// </summary>
        private void UpdateMiddleViewLayout()
        {
            if (ViewModel.UseVerticalLayout)
            {
                gridContent.RowDefinitions.Clear();
                gridContent.ColumnDefinitions.Clear();
                ColumnDefinition col0 = new ColumnDefinition()
                {
                    Name = "col0",
                    MinWidth = 400
                };
                ColumnDefinition col1 = new ColumnDefinitionExtended()
                {
                    Name = "col1",
                    Width = GridLength.Auto
                };
                // The splitter slot and the log slot both follow LogVisible through the extended
                // definition's Visible property.
                col1.SetBinding(ColumnDefinitionExtended.VisibleProperty, "LogVisible");
                ColumnDefinition col2 = new ColumnDefinitionExtended()
                {
                    Name = "col2",
                    Width = GridLength.Auto,
                    MinWidth = MinLogWidth
                };
                col2.SetBinding(ColumnDefinitionExtended.VisibleProperty, "LogVisible");
                // The log column's width binds two-way to the same LogHeight property that the row
                // layout uses, so one stored size serves both orientations.
                Binding bindingLogWidth = new Binding("LogHeight")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                col2.SetBinding(ColumnDefinition.WidthProperty, bindingLogWidth);
                gridContent.ColumnDefinitions.Add(col0);
                gridContent.ColumnDefinitions.Add(col1);
                gridContent.ColumnDefinitions.Add(col2);

                GridSplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                GridSplitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                GridSplitter.ResizeDirection = GridResizeDirection.Columns;
                GridSplitter.Cursor = Cursors.SizeWE;
                // The 3-wide borders on each side, offset by margins of -3, let the splitter reach
                // over its neighbouring cells.
                GridSplitter.BorderThickness = new Thickness(3, 0, 3, 0);
                GridSplitter.Margin = new Thickness(-3, 0, -3, 0);
                Log.BorderThickness = new Thickness(1, 0, 0, 0);
                MainWindowLogger.InvalidateMeasure();
            }
            else
            {
                gridContent.ColumnDefinitions.Clear();
                gridContent.RowDefinitions.Clear();
                RowDefinition row0 = new RowDefinition()
                {
                    MinHeight = 400
                };
                RowDefinition row1 = new RowDefinitionExtended()
                {
                    Height = GridLength.Auto
                };
                row1.SetBinding(RowDefinitionExtended.VisibleProperty, "LogVisible");
                RowDefinition row2 = new RowDefinitionExtended()
                {
                    Height = GridLength.Auto,
                    MinHeight = MinLogHeight
                };
                row2.SetBinding(RowDefinitionExtended.VisibleProperty, "LogVisible");
                Binding bindingLogHeight = new Binding("LogHeight")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                row2.SetBinding(RowDefinition.HeightProperty, bindingLogHeight);
                gridContent.RowDefinitions.Add(row0);
                gridContent.RowDefinitions.Add(row1);
                gridContent.RowDefinitions.Add(row2);

                GridSplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                GridSplitter.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                GridSplitter.ResizeDirection = GridResizeDirection.Rows;
                GridSplitter.Cursor = Cursors.SizeNS;
                GridSplitter.BorderThickness = new Thickness(0, 3, 0, 3);
                GridSplitter.Margin = new Thickness(0, -3, 0, -3);
                Log.BorderThickness = new Thickness(0, 1, 0, 1);
            }
        }

        /// <summary>
        /// Forwards the button click to the view model's command with no parameter.
        /// </summary>
        private void AdjustSpin_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.AdjustSpinCommand.Execute(null);
        }

        /// <summary>
        /// Runs after the window has a native handle, which the hook needs. The thread is a
        /// background STA thread, so it does not keep the process alive on exit.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            HwndSource hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            hwndSource.AddHook(new HwndSourceHook(WndProc));
            var thread = new Thread(this.OnLiveDiffractionThread)
            {
                IsBackground = true,
                Name = "CrystalViewerThread"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Finds the window through Application.Current.MainWindow. A WM_COPYDATA payload is copied
        /// out of the sender's buffer, decoded as one class record of the sync type and queued, and
        /// then the sync thread is signalled; the message is marked handled and 1 is returned.
        /// Empty payloads and failures return 0 unhandled, and failures also log a warning.
        /// </summary>
        static IntPtr WndProc(System.IntPtr hwnd, int msg, IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (msg == CopyDataStruct.WM_COPYDATA)
            {
                try
                {
                    CopyDataStruct cds = (CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));
                    if (cds.cbData > 0)
                    {
                        byte[] buffer = new byte[cds.cbData];
                        Marshal.Copy(cds.lpData, buffer, 0, cds.cbData);
                        MemoryStream ms = new MemoryStream(buffer);
                        // The record is read as data, building no object that the message names;
                        // only a sync record's fields are taken from it.
                        ClassRecord record = NrbfDecoder.DecodeClassRecord(ms);
                        // Any other type name is rejected before fields are read; the four fields
                        // are then read by name.
                        if (record.TypeName.FullName != typeof(CrystalDiffractSyncRec).FullName)
                            throw new SerializationException("Unexpected type in sync message: " + record.TypeName.FullName);
                        var sync = new CrystalDiffractSyncRec { version = record.GetInt32("version"), replace = record.GetBoolean("replace"), title = record.GetString("title"), data = record.GetString("data") };
                        mainWindow.CrystalViewerSyncMessages.Enqueue(sync);
                        mainWindow.CrystalViewerEvent.Set();
                        handled = true;
                        return new IntPtr(1);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.WarnFormat("Could not process CrsytalViewerThread: {0}", ex.ToString());
                }
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Runs for the life of the process. Each wake-up drains the queue and keeps only the
        /// newest record, so if records A, B and C arrived together, only C is opened. The title is
        /// only logged, and data is the path passed to LoadFileCommand.
        /// </summary>
        private void OnLiveDiffractionThread()
        {
            CrystalDiffractSyncRec crystalDiffractSync = new CrystalDiffractSyncRec();
            while (true)
            {
                CrystalViewerEvent.WaitOne();
                CrystalDiffractSyncRec syncRec;
                while (CrystalViewerSyncMessages.TryDequeue(out syncRec))
                {
                    crystalDiffractSync = syncRec;
                }
                var task = Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Logger.Instance.DebugFormat("CrystalViewerThread requests opening file " + crystalDiffractSync.title + " with path " + crystalDiffractSync.data);
                    this.ViewModel.LoadFileCommand.Execute(crystalDiffractSync.data);
                }));
                // Blocks this thread until the UI thread has run the load, so loads started from
                // this thread do not overlap.
                task.Wait();
                Thread.Sleep(10);
            }
        }
    }
}
