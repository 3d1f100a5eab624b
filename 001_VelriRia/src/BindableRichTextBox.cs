/*
 * A RichTextBox whose document content can be set through data binding, either as a sequence of
 * WPF blocks (BlocksList) or as a string (Text). Assigning Text loads RTF, or plain text converted
 * to RTF, into the whole document, then overwrites its formatting with Segoe UI 14, normal weight
 * and style, no background, and the ForegroundColor brush. ForegroundColor has no change callback
 * and is read only while Text is applied, so it must be set before Text to affect it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelriRia
{
    public class BindableRichTextBox : RichTextBox
    {
        /// <summary>
        /// Defaults to null; the change callback acts only on a non-null value.
        /// </summary>
        public static readonly DependencyProperty BlocksListProperty =
           DependencyProperty.Register("BlocksList", typeof(IEnumerable<Block>), typeof(BindableRichTextBox),
              new UIPropertyMetadata(
                 null,
                 new PropertyChangedCallback(OnPropertyChanged)));

        public IEnumerable<Block> BlocksList
        {
            get { return (IEnumerable<Block>)GetValue(BlocksListProperty); }
            set { SetValue(BlocksListProperty, value); }
        }

        /// <summary>
        /// Replaces every block in the document with the new sequence; assigning null leaves the
        /// current content in place.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                BindableRichTextBox box = (BindableRichTextBox)sender;
                IEnumerable<Block> list = e.NewValue as IEnumerable<Block>;
                box.Document.Blocks.Clear();
                box.Document.Blocks.AddRange(list);
            }
        }

        /// <summary>
        /// Default colour with ToBrush's scaling: components 0, 0, 0 and 1 become bytes 0, 0, 0 and
        /// 255, giving opaque black.
        /// </summary>
        public static readonly DependencyProperty ForegroundColorProperty =
           DependencyProperty.Register("ForegroundColor", typeof(CMUtils.CMColor), typeof(BindableRichTextBox),
              new UIPropertyMetadata(new CMUtils.CMColor(0, 0, 0, 1),
                 null));

        public CMUtils.CMColor ForegroundColor
        {
            get { return (CMUtils.CMColor)GetValue(ForegroundColorProperty); }
            set { SetValue(ForegroundColorProperty, value); }
        }


        public static readonly DependencyProperty TextProperty =
          DependencyProperty.Register("Text", typeof(string), typeof(BindableRichTextBox),
             new UIPropertyMetadata(
                "",
                new PropertyChangedCallback(OnTextChanged)));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// A null value does nothing; an empty string only clears the document.
        /// </summary>
        private static void OnTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                BindableRichTextBox box = (BindableRichTextBox)sender;
                string str = e.NewValue as string;
                // Empty text clears the document, and text that is not RTF (some importers write
                // plain notes) is loaded as plain text.
                if (string.IsNullOrEmpty(str))
                    box.Document.Blocks.Clear();
                else if (!str.TrimStart().StartsWith(@"{\rtf", System.StringComparison.Ordinal))
                    str = CMUtils.StringUtils.PlainTextToRtf(str);
                // The TextRange spans the entire document, so Load replaces its content instead of
                // appending to it.
                if (!string.IsNullOrEmpty(str))
                {
                    // The RTF string is turned into bytes with ASCII encoding, which writes '?'
                    // for any character above 127.
                    MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(str));
                    TextRange range = new TextRange(box.Document.ContentStart, box.Document.ContentEnd);
                    range.Load(stream, DataFormats.Rtf);
                    // The fixed font and colour are applied only when something was loaded, so the
                    // RTF's own colours, fonts, sizes, bold and italics are discarded.
                    if (!range.IsEmpty)
                    {
                        range.ApplyPropertyValue(TextElement.ForegroundProperty, ToBrush(box.ForegroundColor));
                        range.ApplyPropertyValue(TextElement.BackgroundProperty, null);
                        range.ApplyPropertyValue(TextElement.FontFamilyProperty, "Segoe UI");
                        range.ApplyPropertyValue(TextElement.FontSizeProperty, 14.0d);
                        range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                        range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                    }
                }
            }
        }

        /// <summary>
        /// Each CMColor component is treated as a fraction and multiplied by 255 before the byte
        /// cast, which truncates: 0.5 becomes 127.5, then 127.
        /// </summary>
        public static Brush ToBrush(CMUtils.CMColor color)
        {
            return new SolidColorBrush(Color.FromArgb((byte)(color.Alpha * 255), (byte)(color.Red * 255), (byte)(color.Green * 255), (byte)(color.Blue * 255)));
        }
    }
}
