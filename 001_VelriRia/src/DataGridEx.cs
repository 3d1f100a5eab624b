/*
 * A DataGrid subclass that exposes its selection as the bindable SelectedItemsList and keeps it in
 * step both ways. A user selection copies SelectedItems into a new array and assigns it to the
 * property. An outside assignment runs SynchronizeItems, which sets IsSelected on row containers
 * with the SelectionChanged handler detached. EditMode set to true scrolls to the first selected
 * item and begins editing it. IsValid follows a count of bubbled validation errors. When
 * CanUserAddRows is on, the new-item placeholder row is shown with the "NewRow_ControlTemplate"
 * resource until it is clicked, and gets that template back after each added item is committed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CMUtils;

namespace VelriRia
{
    public class DataGridEx : DataGrid
    {
        /// <summary>
        /// Its change callback fires on every new reference, including the fresh array assigned by
        /// DataGridEx_SelectionChanged, so SynchronizeItems also runs after user selections and
        /// relies on its AreEqual check to stop early.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsListProperty = DependencyProperty.Register("SelectedItemsList", typeof(IList), typeof(DataGridEx), new PropertyMetadata(null, OnSelectedItemsListChanged));
        public IList SelectedItemsList
        {
            get { return (IList)GetValue(SelectedItemsListProperty); }
            set { SetValue(SelectedItemsListProperty, value); }
        }

        //ここに登録したものは続く（）みたいにSetterで実行される。
        private static void OnSelectedItemsListChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            if (!(depObj is DataGridEx))
            {
                return;
            }

            (depObj as DataGridEx).SynchronizeItems(e.NewValue as IList, e.OldValue as IList);
        }


        public static readonly DependencyProperty EditModeProperty = DependencyProperty.Register("EditMode", typeof(bool), typeof(DataGridEx), new PropertyMetadata(false, OnEditModeChanged));
        public bool EditMode
        {
            get { return (bool)GetValue(EditModeProperty); }
            set { SetValue(EditModeProperty, value); }
        }
        private static void OnEditModeChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            var datgridex = depObj as DataGridEx;
            if (datgridex == null)
                return;
            if (!(e.NewValue is bool)) return;
            // Only the change to true acts; setting EditMode back to false does nothing here.
            if ((bool)e.NewValue)
            {
                // Layout is brought up to date before scrolling and moving the current cell onto
                // the selected item.
                datgridex.UpdateLayout();
                if (datgridex.SelectedItemsList != null && datgridex.SelectedItemsList.Count > 0)
                {
                    datgridex.ScrollIntoView(datgridex.SelectedItemsList.Cast<object>().First(), null);
                    datgridex.Focus();
                    // The current cell goes to the first column that is not read-only; First
                    // throws InvalidOperationException if every column is read-only.
                    datgridex.CurrentCell = new DataGridCellInfo(datgridex.SelectedItemsList.Cast<object>().First(), datgridex.Columns.First(c => c.IsReadOnly == false));
                    datgridex.BeginEdit();
                }
            }
        }


        /// <summary>
        /// IsValid defaults to true and binds two-way by default, so a plain binding pushes
        /// validity back to its source; the validate callback accepts every value.
        /// </summary>
        public static readonly DependencyProperty IsValidProperty = DependencyProperty.Register("IsValid", typeof(bool), typeof(DataGridEx), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault), (o) => true);
        public bool IsValid
        {
            get { return (bool)GetValue(IsValidProperty); }
            set { SetValue(IsValidProperty, value); }
        }

        #region Initialize
        public DataGridEx()
        {
            SelectionChanged += DataGridEx_SelectionChanged;
            // AddHandler on the bubbling Validation.Error event lets errors from cells and editors
            // inside the grid reach OnValidationError.
            AddHandler(Validation.ErrorEvent, new RoutedEventHandler(OnValidationError));
            LoadingRow += DataGrid_Standard_LoadingRow;
            UnloadingRow += DataGrid_Standard_UnloadingRow;
            RowEditEnding += DataGrid_Standard_RowEditEnding;
        }

        /// <summary>
        /// Number of validation errors currently reported; IsValid is false while it is above zero.
        /// </summary>
        int ErrorCount = 0;
        /// <summary>
        /// Template captured from the first loaded row and put back on ordinary rows.
        /// </summary>
        ControlTemplate DefaultRowTemplate = null;

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            if (CanUserAddRows == false)
                return;

            // Items still ends with the placeholder, so index Count - 2 is the row just before it:
            // with 5 items that is index 3. The row is reset to the default template in case it
            // still shows the new-row template.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (Items.Count > 2)
                {
                    // Reapply normal template to "last" item
                    this.UpdateLayout();
                    // ContainerFromIndex returns null for rows without a generated container,
                    // which the null check skips.
                    var dataGridRow = (DataGridRow)ItemContainerGenerator.ContainerFromIndex(Items.Count - 2);

                    if (dataGridRow != null)
                    {
                        if (dataGridRow.Template != DefaultRowTemplate)
                        {
                            dataGridRow.Template = DefaultRowTemplate;
                            dataGridRow.UpdateLayout();
                        }
                    }
                }
            }
        }
        ControlTemplate NewRowTemplate = null;

        void DataGrid_Standard_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (CanUserAddRows == false)
                return;

            if (NewRowTemplate == null)
            {
                // FindResource throws if no resource with this key is reachable from the grid.
                NewRowTemplate = (ControlTemplate)FindResource("NewRow_ControlTemplate");
            }

            if (DefaultRowTemplate == null)
            {
                // This capture runs before the placeholder's template is swapped below, so even
                // when the first loaded row is the placeholder its own template is stored.
                DefaultRowTemplate = e.Row.Template;
            }

            if (e.Row.Item == CollectionView.NewItemPlaceholder)
            {
                e.Row.Template = NewRowTemplate;
                e.Row.UpdateLayout();
                // A click on the placeholder turns it into an editable row; the handler is removed
                // again in DataGrid_Standard_UnloadingRow.
                e.Row.MouseLeftButtonDown += Row_MouseLeftButtonDown;
            }
        }
        void DataGrid_Standard_UnloadingRow(object sender, DataGridRowEventArgs e)
        {
            if (CanUserAddRows == false)
                return;

            // The handler is detached only while the row still shows a non-default template,
            // meaning it was never clicked.
            if (e.Row.Item == CollectionView.NewItemPlaceholder && e.Row.Template != DefaultRowTemplate)
            {
                e.Row.MouseLeftButtonDown -= Row_MouseLeftButtonDown;
            }
        }
        void Row_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var row = sender as DataGridRow;
            // The click shows the row normally, makes the placeholder current, starts editing the
            // last item in its first editable column, and commits the row straight away.
            if (row.Item == CollectionView.NewItemPlaceholder && row.Template == NewRowTemplate)
            {
                row.Template = DefaultRowTemplate;
                row.UpdateLayout();
                CurrentItem = row.Item;
                Focus();
                CurrentCell = new DataGridCellInfo(Items.Cast<object>().Last(), Columns.First(c => c.IsReadOnly == false));
                BeginEdit();

                //MovePreviewを出さないようにするため強制的に実行
                this.CommitEdit(DataGridEditingUnit.Row, true);
            }
        }
        void DataGrid_Standard_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (CanUserAddRows == false)
                return;

            // IsAddingNew means a new item is being committed. The reset is posted at
            // ApplicationIdle so it runs after the grid has regenerated the placeholder row at the
            // end.
            if ((CollectionViewSource.GetDefaultView((sender as DataGrid).ItemsSource) as IEditableCollectionView).IsAddingNew)
            {
                Dispatcher.BeginInvoke(new DispatcherOperationCallback(ResetNewItemTemplate), System.Windows.Threading.DispatcherPriority.ApplicationIdle, this);
            }
        }
        object ResetNewItemTemplate(object arg)
        {
            // After the commit, the last container is the new placeholder, which gets the new-row
            // template back.
            var newRow = (DataGridRow)ItemContainerGenerator.ContainerFromIndex(Items.Count - 1);

            if (newRow.Template != NewRowTemplate)
            {
                newRow.Template = NewRowTemplate;
                newRow.UpdateLayout();
            }
            // DispatcherOperationCallback must return an object; the result is not used.
            return null;
        }
        void OnValidationError(object o, RoutedEventArgs args)
        {
            var e = args as ValidationErrorEventArgs;

            var density = this.ItemsSource.Cast<object>().Select(i => this.ItemContainerGenerator.ContainerFromItem(i)).Where(c => c != null).Select(c => Validation.GetErrors(c));

            // Added increments and any other action decrements, so IsValid turns false at the
            // first error and true again once every reported error is removed.
            if (e.Action == ValidationErrorEventAction.Added)
                ErrorCount++;
            else
                ErrorCount--;

            if (ErrorCount > 0)
            {
                IsValid = false;
            }
            else
            {
                IsValid = true;
            }
        }
        #endregion

        void DataGridEx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new array on each change gives the dependency property a new reference, so its
            // callback always runs.
            var list = new object[SelectedItems.Count];
            SelectedItems.CopyTo(list, 0);
            SelectedItemsList = list;
        }
        public void SynchronizeItems(IList newSelectedItems, IList oldSelectedItems)
        {
            if (newSelectedItems != null && oldSelectedItems != null)
            {
                if (newSelectedItems.Cast<object>().AreEqual(oldSelectedItems.Cast<object>()) == true)
                    return;
            }

            // Detaching keeps the IsSelected changes below from re-entering
            // DataGridEx_SelectionChanged and overwriting SelectedItemsList during the sync; it is
            // attached again at the end.
            SelectionChanged -= DataGridEx_SelectionChanged;
            UpdateLayout();
            if (oldSelectedItems != null)
            {
                var oldItems = new List<object>();
                foreach (var oldItem in oldSelectedItems)
                {
                    oldItems.Add(oldItem);
                }
                foreach (var oldItem in oldItems)
                {
                    // Items with no realized row get a null container and are skipped.
                    var row = ItemContainerGenerator.ContainerFromItem(oldItem) as DataGridRow;
                    if (row != null)
                    {
                        var rowselected = (row.GetValue(DataGridRow.IsSelectedProperty) as bool?);
                        if (rowselected == true)
                        {
                            row.SetValue(DataGridRow.IsSelectedProperty, false);
                        }
                    }
                }
            }

            if (newSelectedItems != null)
            {
                foreach (var newItem in newSelectedItems)
                {
                    // Scrolling first lets a virtualized item get a row container before
                    // ContainerFromItem looks it up.
                    ScrollIntoView(newItem);
                    var row = ItemContainerGenerator.ContainerFromItem(newItem) as DataGridRow;
                    if (row != null)
                    {
                        var rowselected = (row.GetValue(DataGridRow.IsSelectedProperty) as bool?);
                        if (rowselected == false)
                        {
                            row.SetValue(DataGridRow.IsSelectedProperty, true);
                        }
                    }
                }
            }
            SelectionChanged += DataGridEx_SelectionChanged;
        }
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // A mouse-up whose original source is the ScrollViewer landed on empty grid space, not
            // on a row, and clears the selection.
            if ((e.OriginalSource as System.Windows.Controls.ScrollViewer) != null)
            {
                UnselectAll();
            }
        }
    }

}
