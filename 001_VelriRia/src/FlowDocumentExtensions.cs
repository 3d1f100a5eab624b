/*
 * Builds one FormattedText from a FlowDocument. A first pass joins the text of every paragraph,
 * with a newline between paragraphs. A second pass walks the same paragraphs and runs in the same
 * order, applying each run's formatting over its character span. The document's own typeface, size
 * and foreground are the defaults.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelriRia
{
    /// <summary>
    /// Lays a rich text document out as one FormattedText, as an annotation draws it: its
    /// paragraphs one to a line, each run keeping its family, size, weight, style and brush.
    /// </summary>
    public static class FlowDocumentExtensions
    {
        public static FormattedText GetFormattedText(this FlowDocument document)
        {
            return GetFormattedText(document, double.NaN);
        }

        /// <summary>
        /// With a maximum width, lines wrap at it; NaN leaves them unwrapped.
        /// </summary>
        public static FormattedText GetFormattedText(this FlowDocument document, double maxWidth)
        {
            // Only Paragraph blocks and their Run inlines are read, so any other block or inline
            // adds no text.
            var paragraphs = document.Blocks.OfType<Paragraph>().ToList();
            var text = new StringBuilder();
            foreach (Paragraph paragraph in paragraphs)
            {
                if (text.Length > 0) text.Append('\n');
                foreach (Run run in paragraph.Inlines.OfType<Run>())
                    text.Append(run.Text);
            }

            var formattedText = new FormattedText(text.ToString(), CultureInfo.CurrentCulture, document.FlowDirection,
                new Typeface(document.FontFamily, document.FontStyle, document.FontWeight, document.FontStretch),
                document.FontSize, document.Foreground ?? Brushes.Black);
            // A NaN, zero or negative width leaves MaxTextWidth unset, so lines break only at the
            // newlines.
            if (!double.IsNaN(maxWidth) && maxWidth > 0)
                formattedText.MaxTextWidth = maxWidth;
            // The first paragraph's alignment applies to the whole text.
            if (paragraphs.Count > 0)
                formattedText.TextAlignment = paragraphs[0].TextAlignment;

            // Offset into the joined text; it must advance exactly as the first loop appended
            // characters.
            int start = 0;
            foreach (Paragraph paragraph in paragraphs)
            {
                foreach (Run run in paragraph.Inlines.OfType<Run>())
                {
                    int length = run.Text.Length;
                    if (length > 0)
                    {
                        formattedText.SetFontFamily(run.FontFamily, start, length);
                        formattedText.SetFontSize(run.FontSize, start, length);
                        formattedText.SetFontWeight(run.FontWeight, start, length);
                        formattedText.SetFontStyle(run.FontStyle, start, length);
                        if (run.Foreground != null)
                            formattedText.SetForegroundBrush(run.Foreground, start, length);
                    }
                    start += length;
                }
                // Steps over the newline between paragraphs; with "ab" and "cd", the second
                // paragraph starts at 3.
                start++;
            }
            return formattedText;
        }
    }
}
