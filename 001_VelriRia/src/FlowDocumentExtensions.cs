using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelriRia
{
    public static class FlowDocumentExtensions
    {
        /// <summary>
        /// The document's text as one FormattedText, each run keeping its own font, size, style,
        /// weight, colour and decorations, so an annotation can be measured and drawn as it is
        /// edited. Paragraphs and line breaks start new lines. A finite positive maxWidth wraps the
        /// text at that width.
        /// </summary>
        public static FormattedText GetFormattedText(this FlowDocument document, double maxWidth = double.PositiveInfinity)
        {
            var text = new StringBuilder();
            var runs = new List<(Run run, int start)>();
            bool firstBlock = true;
            foreach (Block block in document.Blocks)
            {
                if (!firstBlock)
                    text.Append(Environment.NewLine);
                firstBlock = false;
                if (block is Paragraph paragraph)
                    AppendInlines(paragraph.Inlines, text, runs);
            }

            var formattedText = new FormattedText(text.ToString(), CultureInfo.CurrentUICulture, document.FlowDirection,
                new Typeface(document.FontFamily, document.FontStyle, document.FontWeight, document.FontStretch),
                document.FontSize, document.Foreground, 1.0);
            foreach (var (run, start) in runs)
            {
                int count = run.Text.Length;
                if (count == 0)
                    continue;
                formattedText.SetFontFamily(run.FontFamily, start, count);
                formattedText.SetFontSize(run.FontSize, start, count);
                formattedText.SetFontStyle(run.FontStyle, start, count);
                formattedText.SetFontWeight(run.FontWeight, start, count);
                formattedText.SetFontStretch(run.FontStretch, start, count);
                formattedText.SetForegroundBrush(run.Foreground, start, count);
                formattedText.SetTextDecorations(run.TextDecorations, start, count);
            }
            if (maxWidth > 0 && !double.IsInfinity(maxWidth))
                formattedText.MaxTextWidth = maxWidth;
            return formattedText;
        }

        private static void AppendInlines(InlineCollection inlines, StringBuilder text, List<(Run run, int start)> runs)
        {
            foreach (Inline inline in inlines)
            {
                if (inline is Run run)
                {
                    runs.Add((run, text.Length));
                    text.Append(run.Text);
                }
                else if (inline is LineBreak)
                    text.Append(Environment.NewLine);
                else if (inline is Span span)
                    AppendInlines(span.Inlines, text, runs);
            }
        }
    }
}
