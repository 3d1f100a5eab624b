/*
 * Window that fills its rich text box with the licence file from the executable's folder and sets
 * a true dialog result when OK is clicked.
 */
using AlreDor.ViewModel;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for LicenceAgreementWindow.xaml
	/// </summary>
	public partial class LicenceAgreementWindow : Window
	{
		public LicenceAgreementWindow()
		{
			InitializeComponent();

			LoadFile("CMS Licence Agreement.rtf", rtb);
		}

		static void LoadFile(string filename, RichTextBox richTextBox)
		{
			if (string.IsNullOrEmpty(filename))
			{
				throw new System.ArgumentNullException();
			}

			var executingFolder = VMUtils.GetExecutingPath();
			var dataFile = Path.Combine(executingFolder, filename);

			// A missing file makes the constructor throw, so no window instance is created.
			if (!File.Exists(dataFile))
			{
				throw new FileNotFoundException();
			}

			using (var stream = File.OpenRead(dataFile))
			{
				var range = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
				var format = DataFormats.Text;
				var extension = Path.GetExtension(filename);
				// Extension matching ignores case; anything other than .xaml or .rtf is read as
				// plain text, and the load replaces the whole document.
				if (string.Compare(extension, ".xaml", true) == 0)
				{
					format = DataFormats.Xaml;
				}
				else if (string.Compare(extension, ".rtf", true) == 0)
				{
					format = DataFormats.Rtf;
				}
				range.Load(stream, format);
			}
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}
	}
}
