using System;
using System.Globalization;
using System.Text;

namespace CMUtils
{
    /// <summary>
    /// Text helpers for reading and writing files: UTF-8 text, accents, rich text, labels.
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// Returns the text as it is written out: in composed form, one character per letter, and
        /// with stripAccents set also without accents ("é" becomes "e"), so fixed-width columns line
        /// up. Null gives an empty string.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="stripAccents"></param>
        /// <returns></returns>
        public static string ToUTF8(this string text, bool stripAccents = false)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            if (!stripAccents)
                return text.Normalize(NormalizationForm.FormC);
            StringBuilder builder = new StringBuilder(text.Length);
            foreach (char c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    builder.Append(c);
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Returns text read from a file as UTF-8 bytes that were taken one byte per character
        /// ("Ã©" for "é") as the characters they encode. Text that is not such bytes, or not valid
        /// UTF-8, is returned unchanged. Null gives an empty string.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string FromUTF8(this string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            byte[] bytes = new byte[text.Length];
            bool ascii = true;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] > 0xFF)
                    return text;
                if (text[i] > 0x7F)
                    ascii = false;
                bytes[i] = (byte)text[i];
            }
            if (ascii)
                return text;
            try
            {
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return text;
            }
        }

        /// <summary>
        /// Returns plain text as a rich text document, one paragraph per line.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string PlainTextToRtf(this string text)
        {
            StringBuilder rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\f0\fs20 ");
            string normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (char c in normalized)
            {
                if (c == '\\' || c == '{' || c == '}')
                    rtf.Append('\\').Append(c);
                else if (c == '\n')
                    rtf.Append(@"\par ");
                else if (c == '\t')
                    rtf.Append(@"\tab ");
                else if (c > 0x7F)
                    rtf.Append(@"\u").Append((int)(short)c).Append('?');
                else
                    rtf.Append(c);
            }
            return rtf.Append('}').ToString();
        }

        /// <summary>
        /// Returns the text of a rich text document: paragraphs and line breaks as new lines,
        /// escaped and Unicode characters decoded, font, colour and other tables left out. Text
        /// that is not rich text is returned unchanged.
        /// </summary>
        /// <param name="rtf"></param>
        /// <returns></returns>
        public static string RTFToText(string rtf)
        {
            if (string.IsNullOrEmpty(rtf) || !rtf.TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal))
                return rtf ?? string.Empty;
            StringBuilder text = new StringBuilder();
            // Depth at which a skipped destination ({\fonttbl ...}, {\*\...}) began; -1 when none.
            int depth = 0, skipDepth = -1, skipChars = 0;
            bool groupStart = false;
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{') { depth++; groupStart = true; continue; }
                if (c == '}') { if (depth == skipDepth) skipDepth = -1; depth--; continue; }
                bool first = groupStart;
                groupStart = false;
                if (c == '\\' && i + 1 < rtf.Length)
                {
                    char next = rtf[++i];
                    if (next == '\\' || next == '{' || next == '}')
                    {
                        if (skipDepth < 0) text.Append(next);
                    }
                    else if (next == '*')
                    {
                        if (skipDepth < 0) skipDepth = depth;
                    }
                    else if (next == '\'' && i + 2 < rtf.Length)
                    {
                        int code = Convert.ToInt32(rtf.Substring(i + 1, 2), 16);
                        i += 2;
                        if (skipChars > 0) skipChars--;
                        else if (skipDepth < 0) text.Append(Encoding.GetEncoding(1252).GetString(new[] { (byte)code }));
                    }
                    else if (char.IsLetter(next))
                    {
                        int start = i;
                        while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                        string word = rtf.Substring(start, i - start);
                        int numStart = i;
                        if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i]))) i++;
                        while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                        string number = rtf.Substring(numStart, i - numStart);
                        // A space ends the control word and belongs to it; anything else is text.
                        if (i >= rtf.Length || rtf[i] != ' ') i--;
                        if (first && (word == "fonttbl" || word == "colortbl" || word == "stylesheet" || word == "info" || word == "pict"))
                            skipDepth = depth;
                        if (skipDepth >= 0)
                            continue;
                        if (word == "par" || word == "line")
                            text.Append(Environment.NewLine);
                        else if (word == "tab")
                            text.Append('\t');
                        else if (word == "u" && number.Length > 0)
                        {
                            text.Append((char)(short)int.Parse(number, CultureInfo.InvariantCulture));
                            // The character after \uN is the stand-in for readers without Unicode.
                            skipChars = 1;
                        }
                    }
                    continue;
                }
                if (skipDepth >= 0 || c == '\r' || c == '\n')
                    continue;
                if (skipChars > 0) { skipChars--; continue; }
                text.Append(c);
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns the two characters packed in a 16-bit value, the high byte first, as older files
        /// store element symbols ("Fe" is 0x4665).
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ShortToTwoChars(ushort value)
        {
            return new string(new[] { (char)(value >> 8), (char)(value & 0xFF) });
        }

        /// <summary>
        /// Returns at most the first length characters.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string Truncate(this string text, int length)
        {
            if (text == null || text.Length <= length)
                return text;
            return text.Substring(0, length);
        }

        /// <summary>
        /// True when the text has the form of an element symbol: a capital letter, then at most
        /// one small letter ("O", "Fe"; not "fe", "FE" or "Fe3+").
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static bool IsValidElementSymbol(this string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 2)
                return false;
            if (text[0] < 'A' || text[0] > 'Z')
                return false;
            return text.Length == 1 || (text[1] >= 'a' && text[1] <= 'z');
        }

        /// <summary>
        /// Returns the text broken into lines of at most width characters, at spaces where it can.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="width"></param>
        /// <returns></returns>
        public static string Wrap(string text, int width)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            StringBuilder wrapped = new StringBuilder();
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = paragraph;
                while (line.Length > width)
                {
                    int cut = line.LastIndexOf(' ', width);
                    if (cut <= 0)
                        cut = width;
                    wrapped.AppendLine(line.Substring(0, cut).TrimEnd());
                    line = line.Substring(cut).TrimStart();
                }
                wrapped.AppendLine(line);
            }
            return wrapped.ToString();
        }

        /// <summary>
        /// Returns the text with its first letter upper case and the rest lower case, as element
        /// symbols are written ("FE" and "fe" become "Fe").
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string Capitalize(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return char.ToUpperInvariant(text[0]) + text.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the text with the character at index replaced.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="index"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        public static string ChangeCharacter(this string text, int index, char c)
        {
            char[] chars = text.ToCharArray();
            chars[index] = c;
            return new string(chars);
        }

        /// <summary>
        /// Returns Miller indices with a bar tag over negative ones, as VMUtils.FormatHKL writes
        /// them: (1, -2, 0) gives "1 &lt;bar&gt;2&lt;/bar&gt; 0".
        /// </summary>
        public static string FormatHKLMacron(int h, int k, int l)
        {
            return FormatIndices(h, k, l);
        }

        /// <summary>
        /// Returns four-index (hkil) Miller-Bravais indices in the same form.
        /// </summary>
        public static string FormatHKILMacron(int h, int k, int i, int l)
        {
            return FormatIndices(h, k, i, l);
        }

        private static string FormatIndices(params int[] indices)
        {
            StringBuilder s = new StringBuilder();
            foreach (int index in indices)
            {
                if (s.Length > 0)
                    s.Append(' ');
                if (index < 0)
                    s.Append("<bar>").Append(-index).Append("</bar>");
                else
                    s.Append(index);
            }
            return s.ToString();
        }
    }
}
