/*
 * A search box whose text is mirrored into the two-way Search property. The bound source is
 * written only on explicit commits: Return, the cancel button, or every keystroke when LiveUpdate
 * is on. DefaultText acts as a placeholder, shown centered when the box is empty and cleared on
 * focus. The history menu lists SearchModes as checkable items, then a separator, then the History
 * strings, and it is rebuilt whenever History, its contents or SearchMode change. Choosing a mode
 * sets SearchMode, and choosing a history entry copies it into the text box and focuses it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using Prism.Commands;

namespace MelteVan
{
	// Search Mode Structure
	public class CMSearchMode
	{
		/// <summary>
		/// Passed as the menu item's command parameter and compared with SearchMode to decide which
		/// item is checked.
		/// </summary>
		public int Id { get; set; }
		public string Description { get; set; }

		public CMSearchMode()
		{
		}
	}
	
	/// <summary>
	/// Interaction logic for CMSearcher.xaml
	/// </summary>
	public partial class CMSearcher : UserControl
	{

		/// <summary>
		/// The Explicit trigger means bindings to Search never write back on their own; the
		/// handlers below call UpdateSource to commit.
		/// </summary>
		public static readonly DependencyProperty SearchProperty = DependencyProperty.Register("Search", typeof(string), typeof(CMSearcher),
			new FrameworkPropertyMetadata(OnSearchChangedCallback) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.Explicit, BindsTwoWayByDefault = true });

		public static readonly DependencyProperty HistoryProperty = DependencyProperty.Register("History", typeof(ObservableCollection<string>), typeof(CMSearcher), new PropertyMetadata(OnHistoryPropertyChangedCallback));

		public static readonly DependencyProperty DefaultTextProperty = DependencyProperty.Register("DefaultText", typeof(string), typeof(CMSearcher), new PropertyMetadata("Search", OnDefaultTextPropertyChangedCallback));

		public static readonly DependencyProperty SearchModeProperty = DependencyProperty.Register("SearchMode", typeof(int), typeof(CMSearcher), new PropertyMetadata(0, OnSearchModePropertyChangedCallback));

		/// <summary>
		/// Copies a new non-null Search into the text box; a null value leaves the box unchanged.
		/// </summary>
		public static void OnSearchChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CMSearcher searcher = d as CMSearcher;
			if (searcher != null)
			{
				if (e.NewValue != null)
				{
					if (searcher.text != null) searcher.text.Text = e.NewValue as string;
				}
			}
		}

		public string Search
		{
			get { return (string) GetValue(SearchProperty); }
			set { SetValue(SearchProperty, value); }
		}

		/// <summary>
		/// Subscribes to the new collection's changes and rebuilds the menu at once. SearchModes
		/// must already be non-null here, because the rebuild calls Any on it.
		/// </summary>
		public static void OnHistoryPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CMSearcher searcher = d as CMSearcher;
			if (searcher != null)
			{
				if (searcher.History != null)
				{
					searcher.History.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(searcher.History_CollectionChanged);
					searcher.History_CollectionChanged(null, null);
				}

			}
		}

		/// <summary>
		/// Ignores its arguments, so it is also called directly with nulls to rebuild from current
		/// state. For modes with Id 0 and 1 and SearchMode 1, the menu holds two checkable items
		/// with only the second checked, a separator, then one item per history string.
		/// </summary>
		void History_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			List<object> items = new List<object>();

			if(SearchModes.Any())
			{
				items.AddRange(SearchModes.Select( s => new MenuItem { Header = s.Description, IsCheckable = true, Tag = s.Id, IsChecked = SearchMode == s.Id, Command = SearchModeCommand, CommandParameter = s.Id } ));
				items.Add(new Separator());
			}

			if (History != null)
				items.AddRange(History.Select(s => new MenuItem {Header = s, Command = HistoryCommand, CommandParameter = s}).ToList());
			history.ItemsSource = items;
		}
		public ObservableCollection<string> History
		{
			get { return (ObservableCollection<string>)GetValue(HistoryProperty); }
			set { SetValue(HistoryProperty, value); }
		}

		/// <summary>
		/// Writes DefaultText into Search only when search modes exist; in the constructor
		/// SearchModes is still empty, so assigning DefaultText there leaves Search untouched.
		/// </summary>
		public static void OnDefaultTextPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CMSearcher searcher = d as CMSearcher;
			if (searcher != null)
			{
				if (searcher.SearchModes != null && searcher.SearchModes.Count > 0)
				{
					searcher.SetValue(SearchProperty, searcher.DefaultText);
				}
			}
		}
		public string DefaultText
		{
			get { return (string) GetValue(DefaultTextProperty); }
			set { SetValue(DefaultTextProperty, value); }
		}

		public bool LiveUpdate { get; set; }

		public Brush EnabledBackground
		{
			set
			{
				border.Background = value;
			}
		}

		public int SearchMode
		{
			get { return (int) GetValue(SearchModeProperty); }
			set { SetValue(SearchModeProperty, value); }
		}

		public static void OnSearchModePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CMSearcher searcher = d as CMSearcher;
			if (searcher != null)
			{
				searcher.History_CollectionChanged(null, null);
			}
		}

		public List<CMSearchMode> SearchModes { get; set; }


 		/// <summary>
 		/// SearchModes and both commands are created before InitializeComponent, so they exist
 		/// before any menu rebuild reads them.
 		/// </summary>
 		public CMSearcher()
		{
			
			LiveUpdate = false;
			SearchModes = new List<CMSearchMode>();
			HistoryCommand = new DelegateCommand<string>(OnHistoryCommand);
			SearchModeCommand = new DelegateCommand<int?>(OnSearchModeCommand);

			InitializeComponent();
			root.DataContext = this;

			DefaultText = "hkl";
		}

		/// <summary>
		/// Clears the placeholder on focus, so the user starts typing into an empty, left-aligned
		/// box.
		/// </summary>
		private void text_GotFocus(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(text.Text) || text.Text.Equals(DefaultText))
			{
				SetValue(SearchProperty, string.Empty);
				text.TextAlignment = TextAlignment.Left;
			}
		}

		private void text_LostFocus(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(text.Text))
			{
				SetValue(SearchProperty, DefaultText);
				text.TextAlignment = TextAlignment.Center;
			}
		}

		/// <summary>
		/// Shows cancel only for real text, not the placeholder. Every change is copied into
		/// Search, but it reaches the bound source only when LiveUpdate is true.
		/// </summary>
		private void text_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (cancel != null)
			{
				if (!string.IsNullOrEmpty(text.Text) && !text.Text.Equals(DefaultText))
				{
					cancel.Visibility = Visibility.Visible;
				}
				else
				{
					cancel.Visibility = Visibility.Collapsed;
				}
			}

			SetValue(SearchProperty, text.Text);

			if (LiveUpdate)
			{
				var be = GetBindingExpression(SearchProperty);
				if (be != null) be.UpdateSource();
			}

		}

		/// <summary>
		/// Restores the placeholder and commits it, so the bound source receives DefaultText rather
		/// than an empty string.
		/// </summary>
		private void cancel_Click(object sender, RoutedEventArgs e)
		{
			SetValue(SearchProperty, DefaultText);
			text.TextAlignment = TextAlignment.Center;

			var be = GetBindingExpression(SearchProperty);
			if (be != null) be.UpdateSource();
		}

		private void text_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				var be = GetBindingExpression(SearchProperty);
				if (be != null) be.UpdateSource();
				text.SelectAll();
			}
		}

		/// <summary>
		/// A null parameter is ignored. The chosen entry goes into Search but is not committed
		/// here; it reaches the source only through LiveUpdate or a later Return.
		/// </summary>
		private void OnHistoryCommand( string o)
		{
			switch (o)
			{
				case null:
					break;

				default:
					SetValue(SearchProperty, o);
					text.TextAlignment = TextAlignment.Left;
					search.IsChecked = false;

					text.Focus();
					text.SelectAll();
					break;
			}

		}

		/// <summary>
		/// Setting SearchMode fires its callback, which rebuilds the menu so the check mark follows
		/// the new mode.
		/// </summary>
		private void OnSearchModeCommand(int? searchMode)
		{
			SearchMode = searchMode.Value;
		}

		ICommand HistoryCommand;
		ICommand SearchModeCommand;

		private void Popup_Opened(object sender, EventArgs e)
		{

		}
		public void GetFocus()
		{
			Keyboard.Focus(text);
		}
	}
}
