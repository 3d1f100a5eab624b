/*
 * Holds the text of single key boxes and groups them in sets of four. KeyTextCollection creates
 * its four KeyText items and listens to each one. When an item's text changes, it upper-cases text
 * that starts with a lower-case letter, clears text whose first character is not a letter, and
 * raises its own PropertyChanged named "KeyText".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AlreDor.ViewModel {
	public class KeyText : INotifyPropertyChanged {
		private string _text;

		#region NotifyPropertyChanged boilerplate
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raised when a property on this object has a new value.
		/// </summary>
		protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, eventArgs);
		}

		protected void RaisePropertyChanged(string propertyName)
		{
			RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		#endregion // NotifyPropertyChanged boilerplate

		public string Text {
			get { return _text; }
			set {
				// Ordinal comparison means "a" and "A" differ, so the upper-casing done by
				// KeyTextCollection is stored and raised; an unchanged value raises nothing.
				if (string.Equals(_text, value, StringComparison.Ordinal))
					return;
				_text = value;
				RaisePropertyChanged(nameof(Text));
			}
		}
	}

	public class KeyTextCollection : List<KeyText>, INotifyPropertyChanged
	{
		public KeyTextCollection() : base()
		{
			for (int i = 0; i < 4; i++)
			{
				// Text is set before the handler is attached, so filling a new box raises nothing
				// to the collection.
				KeyText kt = new KeyText() { Text = string.Empty };
				(kt as INotifyPropertyChanged).PropertyChanged += KeyTextCollection_PropertyChanged;
				this.Add(kt);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			var propertyChanged = PropertyChanged;
			if (propertyChanged != null)
			{
				propertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private void KeyTextCollection_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			KeyText kt = sender as KeyText;
			if (!string.IsNullOrEmpty(kt.Text))
			{
				if (char.IsLetter(kt.Text, 0))
				{
					// Setting Text here re-enters this handler with upper-case text, which passes
					// both checks, so "KeyText" is raised twice for one lower-case edit.
					if (!char.IsUpper(kt.Text, 0))
						kt.Text = kt.Text.ToUpper();
				}
				else
				{
					kt.Text = string.Empty;
				}
			}
			OnPropertyChanged("KeyText");
		}
		public void Reset()
		{
			foreach (var k in this)
				k.Text = string.Empty;
		}

	}
}
