using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CMUtils
{
    /// <summary>
    /// Copies and comparisons of whole lists.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Returns a new, empty list of the same element type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <returns></returns>
        public static List<T> Empty<T>(this IEnumerable<T> items)
        {
            return new List<T>();
        }

        /// <summary>
        /// Returns a new list holding a clone of each item.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <returns></returns>
        public static List<T> Clone<T>(this IEnumerable<T> items) where T : ICloneable
        {
            return items.Select(item => (T)item.Clone()).ToList();
        }

        /// <summary>
        /// Returns a new list holding a clone of each item, through CMIClone.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <returns></returns>
        public static List<T> CMClone<T>(this IEnumerable<T> items) where T : CMIClone<T>
        {
            return items.Select(item => item.Clone()).ToList();
        }

        /// <summary>
        /// Returns true when both hold the same items, in any order.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <param name="others"></param>
        /// <returns></returns>
        public static bool AreEqual<T>(this IEnumerable<T> items, IEnumerable<T> others)
        {
            List<T> list = items.ToList();
            List<T> otherList = others.ToList();
            if (list.Count != otherList.Count)
                return false;
            // Each match is taken out, so repeated items must be repeated as often in both.
            foreach (T item in list)
            {
                if (!otherList.Remove(item))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the items to the collection one by one.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collection"></param>
        /// <param name="items"></param>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
                collection.Add(item);
        }
    }
}
