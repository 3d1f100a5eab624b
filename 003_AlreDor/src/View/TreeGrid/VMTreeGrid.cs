/*
 * A view model that flattens a VMAtom tree into a row list for a grid. Display is rebuilt on every
 * read from Source, from the mode, the sort column and direction, and each node's IsVisible flag.
 * The constructor subscribes to VMAtom's static expand and collapse events. Those handlers change
 * child visibility and announce a new Display, and sorting and mode changes announce it the same
 * way.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using AlreDor.ViewModel;

namespace AlreDor.View.TreeGrid
{
    /// <summary>
    /// View Model for a very basic tree grid sample.
    /// </summary>
    public class VMTreeGrid : INotifyPropertyChanged
    {
        ListSortDirection Direction;
        /// <summary>
        /// Name of a VMAtom property to sort by; null or empty means no sorting. Direction applies
        /// only when a column is set.
        /// </summary>
        string Column;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool hierarchicalMode;
        public bool HierarchicalMode
        {
            get
            {
                return this.hierarchicalMode;
            }
            set
            {
                bool oldValue = this.hierarchicalMode;
                // Setting the current value again raises no notifications.
                if (oldValue == value)
                    return;
                this.hierarchicalMode = value;
                OnPropertyChanged("Display");
                this.OnHierarchicalModeChanged();
                OnPropertyChanged("HierarchicalMode");
            }
        }

        System.Collections.ObjectModel.ObservableCollection<VMAtom> Source;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        System.Collections.IList selectedAtoms;
        public System.Collections.IList SelectedAtoms
        {
            get
            {
                return this.selectedAtoms;
            }
            set
            {
                // Equal or identical lists are ignored, so no change is announced.
                if (object.Equals(this.selectedAtoms, value))
                    return;
                this.selectedAtoms = value;
                OnPropertyChanged("SelectedAtoms");
            }
        }

        /// <summary>
        /// The collection of VMAtom Models that will be rendered as rows within the TreeView.
        /// </summary>
        public ObservableCollection<VMAtom> Display
        {
            get
            {
                // Looked up by name through reflection; an unknown name gives null and the rows
                // stay unsorted.
                PropertyInfo property = !string.IsNullOrEmpty(Column)
                ? typeof(VMAtom).GetProperty(this.Column)
                : null;

                if (HierarchicalMode)
                {
                    if (property != null)
                    {
                        // Roots are sorted, and each root's Children is replaced with a sorted
                        // copy. This goes one level deep and changes the model's collections. The
                        // result is flattened depth-first so that children follow their parent.
                        var sorted = SortBy(Source, property, Direction);
                        foreach (var r in sorted)
                            r.Children = new ObservableCollection<VMAtom>(SortBy(r.Children, property, Direction));

                        return new ObservableCollection<VMAtom>(IterateTree(sorted));
                    }
                    else
                    {
                        return new ObservableCollection<VMAtom>(IterateTree(Source));
                    }
                }
                else
                {
                    // In flat mode the tree is flattened first and the whole list is then sorted,
                    // so children are no longer grouped under their parents.
                    IEnumerable<VMAtom> ie = IterateTree(Source);
                    if (property != null)
                    {
                        ie = SortBy(ie, property, Direction);
                    }
                    return new ObservableCollection<VMAtom>(ie);
                }
            }
        }

        public VMTreeGrid(IEnumerable<VMAtom> source)
        {
            this.HierarchicalMode = true;
            // The items are copied into a new collection; later changes to the sequence passed in
            // do not reach Display.
            Source = new ObservableCollection<VMAtom>(source);
            VMAtom.RowExpanding += RowDef_RowExpanding;
            VMAtom.RowCollapsing += RowDef_RowCollapsing;
        }


        /// <summary>
        /// Sets the column and direction by which the nodes should be sorted.
        /// </summary>
        public void SortBy(string column, ListSortDirection direction)
        {
            Column = column;
            Direction = direction;
            OnPropertyChanged("Display");
        }


        /// <summary>
        /// Sorts the nodes by the given property and direction.
        /// </summary>
        IEnumerable<VMAtom> SortBy(IEnumerable<VMAtom> collection, PropertyInfo prop, ListSortDirection direction)
        {
            // Lazy ordering on reflected values compared with the default comparer; the property
            // values need to be comparable when the result is enumerated.
            return direction == ListSortDirection.Ascending
                ? collection.OrderBy(r => prop.GetValue(r, null))
                : collection.OrderByDescending(r => prop.GetValue(r, null));
        }

        void OnHierarchicalModeChanged()
        {
            OnPropertyChanged("Display");
        }

        /// <summary>
        /// Important! Iterates the nodes in a grid adding referenced vm's to the Display collection.
        /// </summary>
        IEnumerable<VMAtom> IterateTree(IEnumerable<VMAtom> source)
        {
            // In hierarchical mode, roots are always yielded whatever their IsVisible flag. In
            // flat mode, nodes with Level 0 are skipped. Descendants go through the single-node
            // overload.
            foreach (var parent in source)
            {
                if (HierarchicalMode)
                {
                    yield return parent;
                }
                else
                {
                    if (parent.Level != 0) yield return parent;
                }

                foreach (var child in parent.Children)
                    foreach (var r in IterateTree(child))
                        yield return r;
            }
        }

        /// <summary>
        /// Important! Iterates the nodes in a grid adding referenced vm's to the Display collection.
        /// </summary>
        IEnumerable<VMAtom> IterateTree(VMAtom parent)
        {
            // In hierarchical mode, a node that is not visible hides its whole subtree. Flat mode
            // ignores visibility. For example, a root with a visible child and a hidden grandchild
            // gives root and child in hierarchical mode, but child and grandchild in flat mode.
            if (HierarchicalMode)
            {
                if (!parent.IsVisible) yield break;
                yield return parent;
            }
            else
            {
                if (parent.Level != 0) yield return parent;
            }

                if (parent.Children != null)
                {
                    foreach (var child in parent.Children)
                    {
                        foreach (var r in IterateTree(child))
                        {
                            yield return r;
                        }
                    }
                }
        }

        /// <summary>
        /// On row click display children if exist.
        /// </summary>
        void RowDef_RowExpanding(VMAtom row)
        {
            // Only direct children become visible; deeper rows keep their own flags, so previously
            // expanded branches reappear as they were.
            if (row.Children != null)
            {
                foreach (var c in row.Children) c.IsVisible = true;
                OnPropertyChanged("Display");
            }
        }

        /// <summary>
        /// On row collapsing make all subrows invisible.
        /// </summary>
        void RowDef_RowCollapsing(VMAtom row)
        {
            if (row.Children != null)
            {
                foreach (var c in row.Children)
                {
                    // If parent was expanded we need to collapse all subsequent hierarchies
                    if (row.IsExpanded.HasValue && row.IsExpanded.Value)
                        RowDef_RowCollapsing(c);

                    c.IsVisible = false;
                }
                OnPropertyChanged("Display");
            }
        }

        protected virtual void OnPropertyChanged(string prop)
        {
            // The event is raised only when there are subscribers; the property name goes in the
            // event arguments.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
