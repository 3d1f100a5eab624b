/*
 * A TextBlock whose inline content can be bound. Assigning a non-null ObservableCollection<Inline>
 * to InlineList clears the block's Inlines and adds the collection's items. A null value leaves
 * the current inlines in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VelriRia
{
    public class BindableTextBlock : TextBlock
    {
        public static readonly DependencyProperty InlineListProperty =
           DependencyProperty.Register("InlineList", typeof(ObservableCollection<Inline>), typeof(BindableTextBlock),
              new UIPropertyMetadata(
                 null,
                 new PropertyChangedCallback(OnPropertyChanged)));

        public ObservableCollection<Inline> InlineList
        {
            get { return (ObservableCollection<Inline>)GetValue(InlineListProperty); }
            set { SetValue(InlineListProperty, value); }
        }

        /// <summary>
        /// This runs only when the property is given a new collection. Items added to the same
        /// ObservableCollection later do not pass through this callback.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                BindableTextBlock _this = (BindableTextBlock)sender;
                _this.Inlines.Clear();
                _this.Inlines.AddRange((IEnumerable<Inline>)e.NewValue);
            }
        }

        private void InlineCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if(e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                int index = e.NewItems.Count - 1;
                Inline inline = e.NewItems[index] as Inline;
                this.Inlines.Add(inline);
            }
        }
    }
}
