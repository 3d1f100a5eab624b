/*
 * Builds a row of equal-width toggle buttons, one for each item in the ToolbarItems dependency
 * property. Each button sits in its own grid column with its item as data context. Buttons are
 * regenerated on every Loaded event. The first button is positioned Left and the last Right, so
 * they pick up edge styles, and only the last has a right border, so neighbours share single
 * borders. After a forced layout pass, every button is widened to the largest measured width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelteVan.Toolbar
{
    /// <summary>
    /// Interaction logic for MultiToolbarItem.xaml
    /// </summary>
    public partial class MultiToolbarItem : UserControl
    {
        public IEnumerable<CMIToolbarItem> ToolbarItems
        {
            get { return (IEnumerable<CMIToolbarItem>)GetValue(ToolbarItemsProperty); }
            set { SetValue(ToolbarItemsProperty, value); }
        }
        public static readonly DependencyProperty ToolbarItemsProperty =
            DependencyProperty.Register("ToolbarItems", typeof(IEnumerable<CMIToolbarItem>), typeof(MultiToolbarItem), new PropertyMetadata(default(IEnumerable<CMIToolbarItem>), OnToolbarItemsChanged));
        public static void OnToolbarItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        public MultiToolbarItem()
        {
            InitializeComponent();
            // Buttons are built on each Loaded; setting ToolbarItems later does not rebuild them.
            Loaded += MultiToolbarItem_Loaded;
        }

        private void MultiToolbarItem_Loaded(object sender, RoutedEventArgs e)
        {
            GenerateItems();
        }

        /// <summary>
        /// Generate buttons but make all of them the same width.
        /// </summary>
        public void GenerateItems()
        {
            // Null or empty items leave any buttons already in the grid untouched.
            if (ToolbarItems == null || !ToolbarItems.Any())
            {
                return;
            }
            int i = 0;
            Grid.Children.Clear();
            Grid.ColumnDefinitions.Clear();
            //Add buttons
            foreach (CMIToolbarItem item in ToolbarItems)
            {
                // A new ColumnDefinition is star-sized by default, giving each item its own
                // column.
                Grid.ColumnDefinitions.Add(new ColumnDefinition());
                ToolbarToggleButton b = new ToolbarToggleButton();
                b.BorderThickness = new Thickness(1, 1, 0, 1);
                // With a single item only this branch runs, so that button is positioned Left and
                // keeps no right border.
                if (i == 0)
                {
                    b.Position = HorizontalAlignment.Left;
                }
                else if (i == ToolbarItems.Count() - 1)
                {
                    b.Position = HorizontalAlignment.Right;
                    b.BorderThickness = new Thickness(1, 1, 1, 1);
                }
                b.DataContext = item;
                b.SetValue(Grid.ColumnProperty, i++);
                Grid.Children.Add(b);    
            }
            //Redo layout
            Grid.UpdateLayout();
            //Find max width
            double maxWidth = Grid.Children.Cast<ToolbarToggleButton>().Max(b => b.ActualWidth);
            //Set all widths to max
            foreach (var item in Grid.Children)
            {
                ToolbarToggleButton b = item as ToolbarToggleButton;
                if (b != null)
                {
                    // ActualWidth was read after UpdateLayout, so maxWidth is the widest natural
                    // width; for example, widths 40, 55 and 48 all become 55.
                    b.Width = maxWidth;
                }
            }
        }
    }
}
