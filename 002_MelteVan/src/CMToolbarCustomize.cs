/*
 * Backs a toolbar customisation dialog: AllItems is the palette and VisibleItems is the edited
 * toolbar, laid out as three sections split by two marker items, LEFT and RIGHT. BuildVisibleItems
 * must run first to create VisibleItems with the markers in place. The drag-and-drop overrides
 * then decide which moves are allowed. The OK command turns each item's section into its Alignment
 * and strips the markers. DefaultItems must be set before the default command is used.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using Prism.Commands;

using CMDragDrop.Wpf;

namespace MelteVan
{
	public class CMToolbarCustomize : DefaultDropHandler, System.ComponentModel.INotifyPropertyChanged
	{
		#region Properties
		/// <summary>
		/// Dropping into this list removes the item from the toolbar and leaves the palette
		/// unchanged.
		/// </summary>
		public ObservableCollection<CMToolbarItem> AllItems { get; private set; }
		public ObservableCollection<CMToolbarItem> VisibleItems { get; private set; }
		public List<CMToolbarItem> DefaultItems { get; set; }
		public ICommand CancelCommand { get; private set; }
		public ICommand DefaultToolbarCommand { get; private set; }
		public ICommand OkCommand { get; private set; }
		#endregion
		
		public CMToolbarCustomize(IEnumerable<CMToolbarItem> allItems)
		{
			CancelCommand = new DelegateCommand(() => OnCancelCommand());
			DefaultToolbarCommand = new DelegateCommand(() => OnDefaultToolbarCommand());
			OkCommand = new DelegateCommand(() => OnOkCommand());

			// VisibleItems stays null until BuildVisibleItems runs.
			AllItems = new ObservableCollection<CMToolbarItem>(allItems);
		}

		/// <summary>
		/// Sorting relies on the enum order Left &lt; Center &lt; Right. LEFT goes after the last
		/// left item, or first if there is none. RIGHT goes after the last centre item, or straight
		/// after LEFT if there is none. [L1,C1,R1] becomes [L1,LEFT,C1,RIGHT,R1]. visibleItems must not be null.
		/// </summary>
		public void BuildVisibleItems(IEnumerable<CMToolbarItem> visibleItems)
		{
			// OrderBy is stable, so items keep their relative order within each alignment.
			visibleItems = visibleItems.OrderBy(i => i.Alignment);
			var visibleList = visibleItems.ToList();
			var insertLeftBefore = visibleItems.LastOrDefault(i => i.Alignment == System.Windows.HorizontalAlignment.Left);
			visibleList.Insert(insertLeftBefore != null ? visibleList.IndexOf(insertLeftBefore) + 1 : 0, new CMAlignmentToolbarItem { Text = "LEFT" });
			var insertRightBefore = visibleItems.LastOrDefault(i => i.Alignment == System.Windows.HorizontalAlignment.Center);
			// With no centre items, FindIndex locates the LEFT marker, so RIGHT goes directly
			// after it.
			visibleList.Insert(insertRightBefore != null ? visibleList.IndexOf(insertRightBefore) + 1 : visibleList.FindIndex(i => i is CMAlignmentToolbarItem) + 1, new CMAlignmentToolbarItem { Text = "RIGHT" });
			VisibleItems = new ObservableCollection<CMToolbarItem>(visibleList);
		}

		/// <summary>
		/// Markers can never be dragged. Drops into the palette are allowed only from the other
		/// list. Drops into the toolbar reject an item it already holds when that item comes from
		/// the other list, except space items, which may repeat. Reordering within one list is
		/// allowed.
		/// </summary>
		protected override bool CanAcceptData(IDropInfo dropInfo)
		{
			if (dropInfo.Data is CMAlignmentToolbarItem)
				return false;
			
			if (dropInfo.TargetCollection == AllItems)
			{
				if (dropInfo.TargetCollection == dropInfo.DragInfo.SourceCollection)
					return false;
					
				return base.CanAcceptData(dropInfo);
			}
			else if (dropInfo.TargetCollection.Cast<CMToolbarItem>().Contains(dropInfo.Data) &&
				!(dropInfo.Data is CMSpaceToolbarItem) &&
			    dropInfo.TargetCollection != dropInfo.DragInfo.SourceCollection)
				return false;
			
			if (base.CanAcceptData(dropInfo))
				return true;
			
			return false;
		}
		
		public override void Drop(IDropInfo dropInfo)
		{
			if (dropInfo.TargetCollection == AllItems)
			{
				// If dropping back into all items, remove the item from the source collection.
				var draggedItems = DefaultDropHandler.ExtractData(dropInfo.Data);
				var source = dropInfo.DragInfo.SourceCollection as System.Collections.IList;
				foreach (var item in draggedItems)
				{
					var index = source.IndexOf(item);
					if (index != -1)
						source.RemoveAt(index);
				}
			}
			else
				base.Drop(dropInfo);
		}
		
		public override void DragOver(IDropInfo dropInfo)
		{
			// Only the palette target is handled here, and it gets the Move effect only when the
			// drop is accepted.
			if (dropInfo.TargetCollection == AllItems)
			{
				if (this.CanAcceptData(dropInfo))
					dropInfo.Effects = System.Windows.DragDropEffects.Move;
			}
			else
				base.DragOver(dropInfo);
		}
		
		void OnOkCommand()
		{
			// Each marker passed moves to the next section: [A, LEFT, B, RIGHT, C] makes A Left, B
			// Center and C Right.
			var currentAlignment = System.Windows.HorizontalAlignment.Left;
			foreach (CMToolbarItem item in VisibleItems)
			{
				if (item is CMAlignmentToolbarItem)
					currentAlignment++;
				else
					item.Alignment = currentAlignment;
			}
			// ToList takes a snapshot first, because removing items while enumerating the
			// collection would throw.
			foreach (var marker in VisibleItems.Where(i => i is CMAlignmentToolbarItem).ToList())
				VisibleItems.Remove(marker);
		}
		
		void OnDefaultToolbarCommand()
		{
			this.BuildVisibleItems(DefaultItems);
		}
		void OnCancelCommand()
		{
			return;
		}
		
		#region INotifyPropertyChanged Members
		
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		
		protected void RaisePropertyChanged(System.ComponentModel.PropertyChangedEventArgs eventArgs)
		{
			// Copying the handler to a local keeps an unsubscribe between the null check and the
			// call from causing a null call.
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if (propertyChanged != null)
				propertyChanged(this, eventArgs);
		}
		#endregion
	}
}
