/*
 * Turns marked-up strings into WPF flow-document inlines, and builds fixed-height paragraphs and
 * table cells to hold them. ConvertTags handles the <sub>, <super>, <i>, <bar>, <b> and <grey>
 * tags by splitting runs, recursing into nested and trailing text, and finally breaking runs at
 * newlines. FormatString handles the separate <bold> and <glyph> labels through a chain of static
 * helpers (ConvertTextToInline, FormatText, ProcessLabel, ProcessBold, ProcessGlyph). Those
 * helpers share static typeface, size, color and output fields, which FormatString must set before
 * the chain runs. The <bar> case of ConvertTags reuses FormatString and copies its results out.
 */
using CMUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.ObjectModel;

namespace VelriRia
{
    public static class StringFormatting
    {
        /// <summary>
        /// Opening and closing labels recognised by FormatString; they are separate from the tag
        /// set that ConvertTags uses.
        /// </summary>
        public const string BoldLabel = "<bold>";
        public const string BoldEndLabel = "</bold>";

        public const string GlyphLabel = "<glyph>";
        public const string GlyphEndLabel = "</glyph>";

        /// <summary>
        /// When set, glyph sections are emitted one element per character through
        /// ProcessGlyphWithThinspace instead of as a single Glyphs element.
        /// </summary>
        public static bool UseThinspace;
        /// <summary>
        /// Output of the FormatString chain; FormatString replaces it on each call, so a caller
        /// keeps only the collection it was returned.
        /// </summary>
        private static ObservableCollection<Inline> FormattedText;

        /// <summary>
        /// These four settings are written by FormatString and read by every Process helper, so
        /// those helpers depend on FormatString having run first.
        /// </summary>
        static Typeface FontTypeface;
        static Typeface ThinSpaceTypeface;
        static double FontSize;
        static Color Color;

        /// <summary>
        /// Wraps the whole string in one Run and hands it to the list overload, which does the tag
        /// parsing.
        /// </summary>
        public static IEnumerable<Inline> ConvertTags(string text, CMFont infoFont, Color? color = null)
        {
            return ConvertTags(new List<Inline>() { new Run(text) }, infoFont, color);
        }

        /// <summary>
        /// Each Run is restyled with the font and color. Only the earliest tag in it is handled at
        /// this level: text before the tag becomes a plain run, the tagged content is styled, and
        /// text after the closing tag is converted recursively. Inlines that are not Runs pass
        /// through unchanged.
        /// </summary>
        public static IEnumerable<Inline> ConvertTags(this IEnumerable<Inline> inputInlines, CMFont infoFont, Color? color = null)
        {
            string[] tags = new string[] { "<sub>", "<super>", "<i>", "<bar>", "<b>", "<grey>" };
            List<Inline> inlines = new List<Inline>();
            // An explicit color overrides the font's own color for every run produced here and in
            // the recursive calls that pass it on.
            Color tempColor = color != null ? color.Value : infoFont.Color;
            foreach (var item in inputInlines)
            {
                bool handled = false;
                if (item is Run run)
                {
                    run.Foreground = new SolidColorBrush(tempColor);
                    run.FontFamily = infoFont.Typeface.FontFamily;
                    run.FontSize = infoFont.Size;
                    string runString = run.Text;

                    // Position of the first tag of any kind; for example, "H<sub>2</sub>O" gives
                    // 1.
                    int index = IndexOfAny(run.Text, tags);

                    if (index != -1)
                    {
                        string tag = string.Empty;
                        // Picks the tag whose first occurrence sits at that position. No two tags
                        // in the list can start matching at the same offset, so at most one
                        // matches.
                        foreach (var item1 in tags)
                        {
                            if (run.Text.IndexOf(item1) == index)
                            {
                                tag = item1;
                                break;
                            }
                        }
                        // The closing tag is derived by inserting a slash, so "<super>" becomes
                        // "</super>".
                        string tagEnd = tag.Replace("<", "</");
                        handled = true;

                        // Text before the tag becomes its own run, and it may be empty when the
                        // tag starts the string.
                        string newRunStr = runString.Substring(0, runString.IndexOf(tag));
                        inlines.Add(new Run(newRunStr) { Foreground = new SolidColorBrush(tempColor), FontFamily = infoFont.Typeface.FontFamily, FontSize = infoFont.Size });

                        // The slice runs from the tag to the first matching closing tag,
                        // inclusive. For "H<sub>2</sub>O" the tag is at 1 and the closing tag at
                        // 7, giving length 7-1+6=12 and the slice "<sub>2</sub>".
                        string tagText = runString.Substring((runString.IndexOf(tag)), (runString.IndexOf(tagEnd) - runString.IndexOf(tag)) + tagEnd.Length);
                        // Stripping every occurrence of the pair leaves only the content, "2" in
                        // the example.
                        tagText = tagText.Replace(tag, "").Replace(tagEnd, "");
                        // The original Run object is reused for the content, keeping the font and
                        // color already applied above.
                        run.Text = tagText;
                        switch (tag)
                        {
                            case "<sub>":
                                // Plain content is styled directly. Content that still holds tags
                                // is converted recursively inside a Span that carries the
                                // subscript size and alignment.
                                if (IndexOfAny(run.Text, tags) == -1)
                                {
                                    run.FontSize = infoFont.Size * 0.65;
                                    run.BaselineAlignment = BaselineAlignment.Subscript;
                                    inlines.Add(run);
                                }
                                else
                                {
                                    Span sp = new Span() { FontSize = infoFont.Size * 0.65, BaselineAlignment = BaselineAlignment.Subscript, FontFamily = infoFont.Typeface.FontFamily };
                                    sp.Inlines.AddRange(ConvertTags(run.Text, infoFont,color));
                                    inlines.Add(sp);
                                }
                                break;
                            case "<super>":
                                // Superscript content is not scanned for further tags, so any tags
                                // inside it stay as literal text.
                                run.FontSize = infoFont.Size * 0.55;
                                run.BaselineAlignment = BaselineAlignment.Superscript;
                                inlines.Add(run);
                                break;
                            case "<i>":
                                if (IndexOfAny(run.Text, tags) == -1)
                                {
                                    run.FontStyle = FontStyles.Italic;
                                    inlines.Add(run);
                                }
                                else
                                {
                                    Span sp = new Span() { FontStyle = FontStyles.Italic, FontFamily= infoFont.Typeface.FontFamily };
                                    sp.Inlines.AddRange(ConvertTags(run.Text, infoFont, color));
                                    inlines.Add(sp);
                                }
                                break;
                            case "<bar>":
                                // Each character gets a combining mark placed before it at full
                                // size, and the character itself is set two points smaller. Both
                                // pieces come from FormatString, and its returned collections are
                                // copied into this list.
                                foreach (var letter in tagText)
                                {
                                    inlines.AddRange(FormatString("͞", infoFont.Typeface,infoFont.Size, tempColor));
                                    inlines.AddRange(FormatString(letter.ToString(), infoFont.Typeface, infoFont.Size-2, tempColor));
                                }
                                break;
                            case "<b>":
                                if (IndexOfAny(run.Text, tags) == -1)
                                {
                                    run.FontWeight = FontWeights.Bold;
                                    inlines.Add(run);
                                }
                                else
                                {
                                    Span sp = new Span() { FontWeight = FontWeights.Bold, FontFamily= infoFont.Typeface.FontFamily };
                                    // Nested bold content is converted with a font whose
                                    // FamilyTypeface is the family's upright, normal-stretch bold
                                    // face (null if the family lists none). The font carries the
                                    // current color, because no color argument is passed to the
                                    // recursive call.
                                    CMFont font = new CMFont(infoFont.FamilyName);
                                    font.FamilyTypeface = infoFont.FontFamily.FamilyTypefaces.FirstOrDefault(t => t.Style == FontStyles.Normal && t.Stretch == FontStretches.Normal && t.Weight == FontWeights.Bold);
                                    font.Size = infoFont.Size;
                                    font.Color = tempColor;
                                    sp.Inlines.AddRange(ConvertTags(run.Text, font));
                                    inlines.Add(sp);
                                }
                                break;
                            case "<grey>":
                                if (IndexOfAny(run.Text, tags) == -1)
                                {
                                    run.Foreground = Brushes.Gray;
                                    inlines.Add(run);
                                }
                                else
                                {
                                    Span sp = new Span() { Foreground = Brushes.Gray, FontFamily= infoFont.Typeface.FontFamily };
                                    // Gray is passed on explicitly because ConvertTags recolors
                                    // every nested run, which would otherwise override the Span's
                                    // gray foreground.
                                    sp.Inlines.AddRange(ConvertTags(run.Text, infoFont,Colors.Gray));
                                    inlines.Add(sp);
                                }
                                break;
                        }
                        // Everything after the first closing tag is converted recursively, so
                        // further tags later in the same run are handled there; "O" in the
                        // example.
                        string endTagSubstring = runString.Substring(runString.IndexOf(tagEnd) + tagEnd.Length);
                        if (!string.IsNullOrEmpty(endTagSubstring))
                        {
                            var list = ConvertTags(new List<Inline>() { new Run(endTagSubstring) }, infoFont,tempColor);
                            inlines.AddRange(list);
                        }
                    }
                }
                // Runs without tags are added here already restyled, and non-Run inlines are added
                // untouched.
                if (!handled)
                {
                    inlines.Add(item);
                }
            }
            // Second pass: every Run is cut at each Environment.NewLine into a Run, a LineBreak
            // and the remaining Run, copying all formatting to each piece. For example, "a" +
            // NewLine + "b" gives Run "a", LineBreak, Run "b". Spans are not searched for
            // newlines.
            var list1 = new List<Inline>();
            foreach (var item in inlines)
            {
                if (item is Run newRun)
                {
                    int newLineIndex = -1;
                    while ((newLineIndex = newRun.Text.IndexOf(Environment.NewLine)) != -1)
                    {
                        list1.Add(new Run(newRun.Text.Substring(0, newLineIndex)) { Foreground = newRun.Foreground, FontFamily = newRun.FontFamily, FontSize = newRun.FontSize, FontWeight = newRun.FontWeight, FontStyle = newRun.FontStyle, BaselineAlignment = newRun.BaselineAlignment });
                        list1.Add(new LineBreak());
                        newRun = new Run(newRun.Text.Substring(newLineIndex + Environment.NewLine.Length)) { Foreground = newRun.Foreground, FontFamily = newRun.FontFamily, FontSize = newRun.FontSize, FontWeight = newRun.FontWeight, FontStyle = newRun.FontStyle, BaselineAlignment = newRun.BaselineAlignment };
                    }
                    list1.Add(newRun);
                }
                else
                {
                    list1.Add(item);
                }
            }
            return list1;
        }

        /// <summary>
        /// Sets the shared state, starts a fresh output collection, parses the text and returns
        /// that collection. The thin-space typeface is rebuilt on every call.
        /// </summary>
        public static ObservableCollection<Inline> FormatString(string text, Typeface typeface, double fontSize, Color color)
        {
            ThinSpaceTypeface = new Typeface(
                new FontFamily("Segoe UI"),
                FontStyles.Normal,
                FontWeights.Normal,
                FontStretches.Normal);

            FontTypeface = typeface;
            FontSize = fontSize;
            FormattedText = new ObservableCollection<System.Windows.Documents.Inline>();
            Color = color;
            ConvertTextToInline(text);
            return FormattedText;
        }

        /// <summary>
        /// Returns the smallest start index found for any of the values, or -1; for example,
        /// "x&lt;i&gt;y&lt;b&gt;" with both tags gives 1.
        /// </summary>
        private static int IndexOfAny(string test, string[] values)
        {
            int minIndex = -1;
            foreach (string value in values)
            {
                int index = test.IndexOf(value);
                if (index >= 0)
                {
                    if (minIndex >= 0)
                    {
                        if (index < minIndex)
                        {
                            minIndex = index;
                        }
                    }
                    else
                    {
                        minIndex = index;
                    }
                }
            }

            return minIndex; // if minIndex == -1 => none of the strings found
        }

        /// <summary>
        /// Repeatedly passes the unprocessed tail to FormatText, which returns how far it consumed,
        /// and stops on -1. For "a&lt;bold&gt;b&lt;/bold&gt;c" the first call returns 15, and the
        /// second call receives "c", adds it as plain text and returns -1.
        /// </summary>
        private static void ConvertTextToInline(string text)
        {
            string strFormat = text;
            int nFormatedTextLength = 0;

            while (true)
            {
                strFormat = strFormat.Substring(nFormatedTextLength);
                int nEndLabelIndex = FormatText(strFormat);
                if (nEndLabelIndex == -1)
                {
                    break;
                }
                else
                {
                    nFormatedTextLength = nEndLabelIndex;
                }
            }
        }

        static int FormatText(string text)
        {
            // An empty tail, as left when the text ends exactly at a closing label, ends the loop
            // without adding a run.
            if (string.IsNullOrEmpty(text))
            {
                return -1;
            }

            // Whichever label occurs first in the text is processed first. Everything before it
            // is added as one plain run.
            var indexBold = text.IndexOf(BoldLabel);
            var indexGlyph = text.IndexOf(GlyphLabel);
            if (indexBold != -1 && (indexGlyph == -1 || indexBold < indexGlyph))
            {
                return ProcessLabel(text, indexBold, BoldLabel, BoldEndLabel, ProcessBold);
            }

            if (indexGlyph != -1)
            {
                return ProcessLabel(text, indexGlyph, GlyphLabel, GlyphEndLabel, ProcessGlyph);
            }

            // No labels remain, so the whole tail becomes one plain run in the typeface's weight,
            // and -1 stops the loop.
            FormattedText.Add(new Run(text)
            {
                FontFamily = FontTypeface.FontFamily,
                FontSize = FontSize,
                FontWeight = FontTypeface.Weight,
                Foreground = new SolidColorBrush(Color)
            });
            return -1;

        }

        /// <summary>
        /// Adds the text before the label as a plain run, applies FormatLabel to the content, and
        /// returns the offset just past the closing label. The closing label is searched from the
        /// start of the text, so its first occurrence is used.
        /// </summary>
        static int ProcessLabel(string text, int index, string label, string endLabel, Action<string> FormatLabel)
        {
            int endLabelIndex = text.IndexOf(endLabel);
            if (endLabelIndex == -1)
            {
                // An opening label with no closing label anywhere in the remaining text is
                // rejected with an exception.
                throw new Exception("Text with label and without end label");
            }

            if (index > 0)
            {
                FormattedText.Add(new Run(text.Substring(0, index))
                {
                    FontFamily = FontTypeface.FontFamily,
                    FontSize = FontSize,
                    FontWeight = FontTypeface.Weight,
                    Foreground = new SolidColorBrush(Color)
                });

            }

            // Content lies between the end of the opening label and the closing label; for
            // "a<bold>b</bold>" that is index 7 with length 8-7=1, giving "b".
            string substring = text.Substring(index + label.Length, endLabelIndex - (index + label.Length));
            // Empty or whitespace-only content adds nothing, but the labels are still consumed
            // through the returned offset.
            if (!string.IsNullOrWhiteSpace(substring))
            {
                FormatLabel(substring);
            }

            return endLabelIndex + endLabel.Length;
        }

        /// <summary>
        /// No Foreground is set, so bold runs take the color inherited from their container rather
        /// than the shared Color.
        /// </summary>
        static void ProcessBold(string text)
        {
            FormattedText.Add(new Run(text)
            {
                FontFamily = FontTypeface.FontFamily,
                FontWeight = FontWeights.Bold,
                FontSize = FontSize
            });
        }

        /// <summary>
        /// Builds one Glyphs element for the whole section. Each U+00AF or U+203E is written as
        /// U+00AF and paired with the digits after it, and the Indices string gives each overline
        /// an advance width of zero so it draws over the next digit.
        /// </summary>
        static void ProcessGlyph(string text)
        {
            if (UseThinspace)
            {
                ProcessGlyphWithThinspace(text);
                return;
            }

            if (!FontTypeface.TryGetGlyphTypeface(out GlyphTypeface glyphTypeface))
            {
                throw new InvalidOperationException("No glyphtypeface found");
            }

            string indices = string.Empty;
            string unicodeString = string.Empty;
            for (int n = 0; n < text.Length; n++)
            {
                var c = text[n];

                // Both overline characters are normalised to U+00AF in the output string.
                if (c == '\u00AF' || c == '\u203E')
                {
                    unicodeString += '\u00AF';
                    if (n != 0)
                        indices += ",;";
                    // Reads the character after the overline, so an overline must not be the last
                    // character of the section.
                    var nextChar = text[n + 1];
                    if (char.IsDigit(nextChar))
                    {
                        unicodeString += nextChar;
                        // An Indices entry of ",0" keeps the default glyph and sets its advance
                        // width to zero. Tracing "¯12" gives the UnicodeString "¯1¯2" and the
                        // Indices ",0;,;,0;", whose entries are zero, default, zero, and an empty
                        // default, one for each character.
                        indices += ",0";
                        n++;
                    }
                    // Each further digit gets its own overline, so a whole run of digits is
                    // overlined.
                    for (int n1 = n + 1; n1 < text.Length; n1++)
                    {
                        if (char.IsDigit(text[n1]))
                        {
                            unicodeString += '\u00AF';
                            unicodeString += text[n1];
                            indices += ";,;";
                            indices += ",0";
                            n = n1;
                        }
                        else
                        {
                            break;
                        }
                    }

                }
                else
                {
                    unicodeString += c;
                    if (n != 0)
                        indices += ",";
                }

                // Each character closes its entry with ';' once the string is non-empty. For "a¯1"
                // this gives ",;,0;": a default entry for "a", zero width for the overline, and a
                // default entry for "1".
                if (!string.IsNullOrEmpty(indices))
                {
                    indices += ";";
                }
            }


            var glyps1 = new Glyphs()
            {
                Indices = indices,
                Fill = new SolidColorBrush(Color),
                UnicodeString = unicodeString,
                FontUri = glyphTypeface.FontUri,

                FontRenderingEmSize = FontSize
            };

            // The Glyphs element is hosted inline and aligned to the text bottom so that it sits
            // on the surrounding line.
            InlineUIContainer grid1 = new InlineUIContainer() { BaselineAlignment = BaselineAlignment.TextBottom };

            grid1.Child = glyps1;
            FormattedText.Add(grid1);
        }

        /// <summary>
        /// Same overline grouping as ProcessGlyph, but each overline group becomes its own Glyphs
        /// element and every other character its own Run. This lets thin-space characters use a
        /// different font.
        /// </summary>
        static void ProcessGlyphWithThinspace(string text)
        {
            if (!FontTypeface.TryGetGlyphTypeface(out GlyphTypeface glyphTypeface))
            {
                throw new InvalidOperationException("No glyphtypeface found");
            }

            // The Indices string is built per group here, so "¯1" alone yields ",0;" with the
            // overline at zero width over the "1".
            for (int n = 0; n < text.Length; n++)
            {
                var c = text[n];

                if (c == '\u00AF' || c == '\u203E')
                {
                    string glyphString = string.Empty;
                    glyphString += '\u00AF';
                    string indices = string.Empty;

                    var nextChar = text[n + 1];
                    if (char.IsDigit(nextChar))
                    {
                        glyphString += nextChar;
                        indices += ",0";
                        n++;
                    }

                    for (int n1 = n + 1; n1 < text.Length; n1++)
                    {
                        if (char.IsDigit(text[n1]))
                        {
                            glyphString += '\u00AF';
                            glyphString += text[n1];
                            indices += ";,;";
                            indices += ",0";
                            n = n1;
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(indices))
                    {
                        indices += ";";
                    }

                    Glyphs glyph = new Glyphs()
                    {
                        Indices = indices,
                        Fill = new SolidColorBrush(Color),
                        UnicodeString = glyphString,
                        FontUri = glyphTypeface.FontUri,
                        FontRenderingEmSize = FontSize
                    };
                    // Each overline group is a separate inline container, bottom-aligned like the
                    // single-element form and marked ultra-condensed.
                    InlineUIContainer cm1 = new InlineUIContainer() { BaselineAlignment = BaselineAlignment.TextBottom, FontStretch = FontStretches.UltraCondensed };
                    cm1.Child = glyph;
                    FormattedText.Add(cm1);
                }
                else if (c == '\u2009' || c == '\u202F')
                {
                    // U+2009 and U+202F are drawn in the Segoe UI typeface built by FormatString,
                    // not in the section's own font.
                    FormattedText.Add(new Run(c.ToString())
                    {
                        FontFamily = ThinSpaceTypeface.FontFamily,
                        FontSize = FontSize,
                        FontWeight = ThinSpaceTypeface.Weight,
                        Foreground = new SolidColorBrush(Color)
                    });
                }
                else
                {
                    // Any other character becomes a single-character run in the section's font,
                    // size, weight and color.
                    FormattedText.Add(new Run(c.ToString())
                    {
                        FontFamily = FontTypeface.FontFamily,
                        FontSize = FontSize,
                        FontWeight = FontTypeface.Weight,
                        Foreground = new SolidColorBrush(Color)
                    });
                }
            }
        }

        /// <summary>
        /// checks if given font name contains the requested character
        /// </summary>
        public static bool IsCharacter(char character, string fontName)
        {
            CMFont font = new CMFont(fontName);
            // False if the font has no glyph typeface, otherwise whether its character map
            // contains the character.
            bool result = font.Typeface.TryGetGlyphTypeface(out GlyphTypeface glyphTypeface);
            return result && glyphTypeface.CharacterToGlyphMap.ContainsKey(character);
        }

        /// <summary>
        /// A null sequence yields an empty paragraph. The line height is fixed at 20 with
        /// BlockLineHeight, so every line takes exactly 20 units, whatever the font sizes or
        /// baseline shifts inside it.
        /// </summary>
        public static Paragraph DataParagraph(IEnumerable<Inline> inlines)
        {
            Paragraph paragraph = new Paragraph();
            if (inlines != null)
            {
                paragraph.Inlines.AddRange(inlines);
            }
            paragraph.LineHeight = 20;
            paragraph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            return paragraph;
        }

        /// <summary>
        /// Single-inline form with the same null handling and the same fixed 20-unit line layout.
        /// </summary>
        public static Paragraph DataParagraph(Inline inline)
        {
            Paragraph paragraph = new Paragraph();
            if (inline != null)
            {
                paragraph.Inlines.Add(inline);
            }
            paragraph.LineHeight = 20;
            paragraph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            return paragraph;
        }

        /// <summary>
        /// Label cells are right-aligned so that they line up against the data column, and they use
        /// the same 20-unit line height as the paragraphs.
        /// </summary>
        public static TableCell LabelTableCell(Block block)
        {
            return new TableCell(block)
            {
                TextAlignment = TextAlignment.Right,
                LineHeight = 20,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
        }

        /// <summary>
        /// Data cells add 4 units of left padding to separate them from the label, and they can
        /// span several columns (one by default).
        /// </summary>
        public static TableCell DataTableCell(Block block, int columnSpan = 1)
        {
            return new TableCell(block)
            {
                LineHeight = 20,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Padding = new Thickness(4, 0, 0, 0),
                ColumnSpan = columnSpan
            };
        }

        /// <summary>
        /// Appends a row to the table's first row group, so the table must already have at least
        /// one row group. The row holds the label in bold and the value as plain text.
        /// </summary>
        public static void CreateNewLabelValue(Table table, string label, string value)
        {
            var trNewRow = new TableRow();
            table.RowGroups[0].Rows.Add(trNewRow);
            trNewRow.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run(label)))));
            trNewRow.Cells.Add(DataTableCell(DataParagraph(new Run(value))));
        }
    }

}
