// Stand-in for the CMDragDrop drag-and-drop library, which no registry here serves: only the members this program calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CMDragDrop.Wpf
{
    /// <summary>
    /// Drops items into the target list at the insert index. Within one list the items are
    /// moved; from another list they are copied, so the source keeps them.
    /// </summary>
    public class DefaultDropHandler : IDropTarget
    {
        public virtual void DragOver(IDropInfo dropInfo)
        {
            if (CanAcceptData(dropInfo))
            {
                dropInfo.Effects = ReferenceEquals(dropInfo.DragInfo.SourceCollection, dropInfo.TargetCollection) ? DragDropEffects.Move : DragDropEffects.Copy;
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            }
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            var target = (IList)dropInfo.TargetCollection;
            var items = ExtractData(dropInfo.Data).Cast<object>().ToList();
            int insertIndex = Math.Min(dropInfo.InsertIndex, target.Count);

            if (dropInfo.Effects == DragDropEffects.Move && dropInfo.DragInfo.SourceCollection is IList source)
            {
                foreach (var item in items)
                {
                    int index = source.IndexOf(item);
                    if (index == -1)
                        continue;
                    source.RemoveAt(index);
                    if (ReferenceEquals(source, target) && index < insertIndex)
                        insertIndex--;
                }
            }
            foreach (var item in items)
                target.Insert(insertIndex++, item);
        }

        /// <summary>
        /// True when the target is a list that can grow and every dragged item fits its element
        /// type.
        /// </summary>
        protected virtual bool CanAcceptData(IDropInfo dropInfo)
        {
            if (dropInfo?.DragInfo == null || dropInfo.Data == null)
                return false;
            if (!(dropInfo.TargetCollection is IList list) || list.IsReadOnly || list.IsFixedSize)
                return false;
            var elementType = GetElementType(list);
            return ExtractData(dropInfo.Data).Cast<object>().All(item => elementType.IsInstanceOfType(item));
        }

        /// <summary>The dragged items: data itself when it is a list of them, else data alone.</summary>
        public static IEnumerable ExtractData(object data)
        {
            if (data is IEnumerable enumerable && !(data is string))
                return enumerable;
            return new[] { data };
        }

        internal static Type GetElementType(IEnumerable collection)
        {
            var enumerableType = collection.GetType().GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerableType?.GetGenericArguments()[0] ?? typeof(object);
        }
    }
}
