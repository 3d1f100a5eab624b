/*
 * A TextBlock whose Inlines can be bound through InlineList, which accepts any
 * IEnumerable<Inline>. Each non-null value assigned replaces all current inlines with its items.
 * Null leaves them unchanged.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VelriRia
{
    public class FormattedTextBlock : TextBlock
    {
        public static readonly DependencyProperty InlineListProperty =
           DependencyProperty.Register("InlineList", typeof(IEnumerable<Inline>), typeof(FormattedTextBlock),
              new UIPropertyMetadata(
                 null,
                 new PropertyChangedCallback(OnPropertyChanged)));

        public IEnumerable<Inline> InlineList
        {
            get { return (IEnumerable<Inline>)GetValue(InlineListProperty); }
            set { SetValue(InlineListProperty, value); }
        }

        /// <summary>
        /// The sequence is enumerated once, when it is assigned. Later changes to it are not picked
        /// up.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                FormattedTextBlock _this = (FormattedTextBlock)sender;
                _this.Inlines.Clear();
                _this.Inlines.AddRange((IEnumerable<Inline>)e.NewValue);
            }
        }
    }
}
