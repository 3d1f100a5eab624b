/*
 * Represents a node in a tree of titled paths and compares nodes by value, recursing through their
 * children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlreDor.Model
{
    [Serializable]
    public class CMFileBrowserElement
    {
        public string Title { get; set; }
        public string Path { get; set; }
        public List<CMFileBrowserElement> Children { get; set; }

        public override bool Equals(object obj)
        {
            CMFileBrowserElement otherElement = obj as CMFileBrowserElement;
            if (otherElement == null) return false;

            // Title uses ordinal equality, while Path uses the culture-sensitive string.Compare.
            bool titlesEqual = (Title.Equals(otherElement.Title) &&
                                string.Compare(Path, otherElement.Path) == 0);

            if (!titlesEqual) return false;

            // Two null child lists count as equal, but a null list and a present list do not.
            if (Children == null)
            {
                if (otherElement.Children != null) return false;

                return true;
            }
            else
            {
                if (otherElement.Children == null) return false;

                // SequenceEqual calls this Equals on each pair in order, so whole subtrees must
                // match, including the order of children.
                return otherElement.Children.SequenceEqual(Children);
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
