/*
 * Parses a CIF crystallographic text file into CMCrystal or CMMolecule structures. It loads the
 * whole text into Contents and walks it with a single character cursor, CurrentChar, which the
 * reading helpers advance, rewind and restore. LoadData recognises data_ blocks, loop_ blocks and
 * single name/value pairs; each value is read by GetDatum and passed to ProcessItem, which routes
 * it by name prefix to handlers that fill the current Crystal, the ActiveSite being assembled, or
 * the chemical and citation fields. A site moves from ActiveSite into Sites whenever a field it
 * already holds arrives again, which is how loop rows become separate sites. When the next data_
 * line or the end of the text is reached and both cell and coordinate data were seen,
 * AddCIFStructure turns the collected state into structures, and Reset then clears the per-block
 * state before NewCrystal starts the next block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using System.Windows;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using AutoMapper;
using System.Text.RegularExpressions;

using VelriRia;
using System.Windows.Media;
using System.Windows.Documents;
using System.Text;
using MelteVan;

namespace AlreDor.Files
{

    public class CMCIFFileImporter : FileImporter
    {
        /// <summary>
        /// The whole file text, read once by LoadData; every scanning helper indexes into it, and
        /// GetDatum cuts its values out of it as substrings.
        /// </summary>
        string Contents;
        /// <summary>
        /// Index of the next character GetChar will return. PutChar steps it back, and
        /// GetLoopSizeWithNumberOfItems and IsWhiteSpaceBefore save and restore it so they can look
        /// ahead or behind without losing their place.
        /// </summary>
        int CurrentChar;
        /// <summary>
        /// Length of Contents; GetChar treats reaching it as the end of the file. It stays zero
        /// until LoadData has read the text, so any earlier scan reads nothing.
        /// </summary>
        int MaxChars;

        /// <summary>
        /// Set by any _cell item, even one whose value fails to parse; together with
        /// HasAsymmetricUnit it decides whether a finished data block becomes a structure.
        /// </summary>
        bool HasLatticeParameters;
        /// <summary>
        /// Set once an atom item leaves ActiveSite with all three coordinate values present,
        /// fractional or Cartesian, since both kinds are stored in FracCoordinates.
        /// </summary>
        bool HasAsymmetricUnit;
        /// <summary>
        /// True when a space group name or table number passed CMSpaceGroups.CheckSymmetry; any
        /// explicit symmetry operator clears it again, and AddCIFStructure falls back to P 1 when
        /// it is false and no operators were read.
        /// </summary>
        bool HasValidSpacegroup;
        /// <summary>
        /// Set by any _atom_site_cartn_ item; ConvertCIFSite then treats the stored coordinates as
        /// Cartesian, and AddCIFStructure builds a molecule instead of a crystal when no
        /// transformation matrix was given.
        /// </summary>
        bool UsesCartesianCoordinates;
        /// <summary>
        /// Filled one element at a time from the _atom_sites_fract_tran_matrix_ij items, where i
        /// picks the row and j the X, Y or Z component.
        /// </summary>
        CMCIFMatrix TransformationMatrix;
        /// <summary>
        /// Offset added after multiplying Cartesian coordinates by TransformationMatrix; a zero
        /// vector is used in its place when it was never set.
        /// </summary>
        CMCIFVector TranslationVector;

        /// <summary>
        /// Counts the unterminated quoted strings GetDatum ran into.
        /// </summary>
        int NumFileWarnings;
        /// <summary>
        /// Counts sites whose thermal ellipsoid could not be created in ConvertCIFSite;
        /// InvalidEllipsoidString below lists the labels of the first nine of them.
        /// </summary>
        int NumEllipsoidWarnings;
        /// <summary>
        /// Stays null until the first ellipsoid failure; AddCIFStructure shows its alert only when
        /// this is non-empty.
        /// </summary>
        string InvalidEllipsoidString;

        /// <summary>
        /// First word after data_; becomes the structure name, except that FileName is used for
        /// blocks named global or ams_data.
        /// </summary>
        string CurrentDataBlockName;
        /// <summary>
        /// Site being assembled from atom items. The same instance is reused for every site, so
        /// UnloadActiveSite stores a clone and then clears it.
        /// </summary>
        CIFSite ActiveSite;
        /// <summary>
        /// Finished sites of the current data block, converted into CMSite objects by
        /// AddCIFStructure.
        /// </summary>
        List<CIFSite> Sites;
        /// <summary>
        /// Number of loops in this block whose header names an _atom_site item; above one,
        /// UnloadActiveSite merges rows that describe the same site, such as a coordinate row and a
        /// later anisotropic row for the same label.
        /// </summary>
        int NumAtomSiteLoops;

        /// <summary>
        /// Crystal for the current data block, created by NewCrystal at each data_ line; while it
        /// is null, symmetry and cell items are rejected.
        /// </summary>
        CMCrystal Crystal = null;

        /// <summary>
        /// Taken from _chemical_name_systematic and from the first formula item seen, and placed at
        /// the top of the structure notes.
        /// </summary>
        string ChemicalName;
        string ChemicalFormula;

        /// <summary>
        /// Citation fields gathered from _publ, _journal and _citation items and formatted into the
        /// notes by AddCIFStructure; a zero year or volume means none was read.
        /// </summary>
        string PublicationAuthors;
        string PublicationTitle;
        string PublicationJournal;
        string PublicationAbstract;
        int PublicationYear;
        int PublicationVolume;
        string PublicationFirstPage;
        string PublicationLastPage;

        /// <summary>
        /// Sites of the current block grouped by disorder group, keyed by the group number as an
        /// invariant-culture string; sites with no group are stored under "0".
        /// </summary>
        Dictionary<string, List<CMSite>> SiteArraysForPartNumbers;

        /// <summary>
        /// The scanner starts with no text; Reset sets up the per-block fields so the importer is
        /// in a usable state before any data_ line is read.
        /// </summary>
        public CMCIFFileImporter(bool withProgress) : base(null, withProgress)
        {
            Contents = null;
            CurrentChar = MaxChars = 0;

            Reset();
        }

        /// <summary>
        /// Clears all per-block state and sets Crystal to null, so a new crystal must be created
        /// afterwards. LoadData calls it at every data_ line, after the previous block has been
        /// turned into a structure.
        /// </summary>
        void Reset()
        {
            Crystal = null;
            CurrentDataBlockName = "Untitled";

            SiteArraysForPartNumbers = new Dictionary<string, List<CMSite>>();

            HasLatticeParameters = false;
            HasAsymmetricUnit = false;
            HasValidSpacegroup = false;

            InvalidEllipsoidString = null;
            NumFileWarnings = 0;
            NumEllipsoidWarnings = 0;

            ActiveSite = new CIFSite();

            Sites = new List<CIFSite>();
            NumAtomSiteLoops = 0;

            UsesCartesianCoordinates = false;
            TransformationMatrix = new CMCIFMatrix();
            TranslationVector    = new CMCIFVector();

            ChemicalName = null;
            ChemicalFormula = null;

            PublicationAuthors  = null;
            PublicationTitle    = null;
            PublicationJournal  = null;
            PublicationAbstract = null;
            PublicationYear    = 0;
            PublicationVolume  = 0;
            PublicationFirstPage = null;
            PublicationLastPage  = null;
        }

        #region Import

        /// <summary>
        /// Runs ImportData through the base class's ImportWithProgress, handing on the stream and
        /// name.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            return ImportWithProgress(ImportData, stream, name);
        }

        /// <summary>
        /// Returns true only when LoadData produced at least one structure. Any exception thrown
        /// while parsing, including the FormatException the numeric helpers raise for unreadable
        /// numbers, is logged and turned into false.
        /// </summary>
        bool ImportData(Stream stream, string name)
        {
            // FileName is also used by AddCIFStructure as the structure name for blocks named
            // global or ams_data.
            FileName = name;
            try
            {
                // The stream is disposed here whatever the outcome, so callers must not use it
                // afterwards.
                using (stream)
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        if (LoadData(streamReader))
                        {
                            // Every structure is hidden first and only the first one shown, so
                            // later data blocks and the extra disorder-group crystals start
                            // hidden.
                            foreach (CMStructure structure in Structures)
                            {
                                structure.Visible = false;
                            }
                            // First cannot throw here, because LoadData returns true only when
                            // Structures is non-empty.
                            Structures.First().Visible = true;

                            return true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The exception is logged and not rethrown, so the caller sees only the false
                // result.
                Logger.Instance.ErrorFormat("Error importing CIF file: {0}", exc.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns the icon resource named cif through the base class's GetIcon.
        /// </summary>
        public override MemoryStream IconImage()
        {
            return GetIcon(@"cif");
        }

        #endregion

        #region GetData

        /// <summary>
        /// Advances the cursor by up to numCharacters, stopping silently at the end of Contents;
        /// LoadData uses it to step over the four keyword characters that IsDataCommand or
        /// IsLoopCommand left in place.
        /// </summary>
        void Move(int numCharacters)
        {
            for (int i = 0; i < numCharacters; i++)
            { char c; GetChar(out c); }
        }
        /// <summary>
        /// At the end of Contents it returns false with '\0' and does not move; otherwise it
        /// returns the character at CurrentChar and advances by one.
        /// </summary>
        bool GetChar(out char c)
        {
            c = '\0';

            if (CurrentChar < MaxChars)
            {
                c = Contents[CurrentChar];
                CurrentChar++;

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the character before the one most recently read and leaves the cursor where it
        /// was: with CurrentChar at k it steps back to k - 2, reads that character, and moves
        /// forward again to k. After reading the ';' of "ab;" (CurrentChar 3) it yields 'b'. At
        /// position zero nothing has been read, so it returns false and '\0'.
        /// </summary>
        bool GetPreviousCharacter(out char prevChar)
        {
            if (CurrentChar == 0)
            {
                prevChar = '\0';
                return false;
            }
            else
            {
                PutChar();
                PutChar();
                GetChar(out prevChar);
                Move(1);
                return true;
            }
        }

        /// <summary>
        /// Steps back one character with no bounds check; callers use it to unread a character they
        /// have just read.
        /// </summary>
        void PutChar()
        {
            CurrentChar--;
        }

        /// <summary>
        /// Reads from the cursor up to the next line end and returns the text without the
        /// terminator, passed through StringUtils.FromUTF8; LoadData uses it for data block names
        /// and to skip lines it cannot interpret.
        /// </summary>
        string GetLine()
        {
            const int MaxChars = 1024;
            char c;
            int count = 0;
            string line = string.Empty;

            while (GetChar(out c))
            {
                // A carriage return ends the line; the following character is consumed only when
                // it is a line feed, so CRLF counts as one line end and a lone CR leaves the next
                // line's first character unread.
                if (c == '\r')
                {
                    GetChar(out c);
                    if (c != '\n')
                    {
                        PutChar();
                    }
                    break;
                }
                else if (c == '\n')
                {
                    break;
                }

                if (count < MaxChars)
                {
                    line += c.ToString();
                }
            }

            return StringUtils.FromUTF8(line);
        }

        /// <summary>
        /// Consumes everything up to and including the next line end, treating CRLF, CR and LF
        /// alike; this is how text after a comment '#' is discarded.
        /// </summary>
        void SkipRestOfLine()
        {
            char c;
            while (GetChar(out c))
            {
                if (c == '\r')
                {
                    // The character after a CR is put back only when one was actually read and it
                    // is not a line feed.
                    if (GetChar(out c))
                    {
                        if (c != '\n')
                        {
                            PutChar();
                        }
                    }
                    break;
                }
                else if (c == '\n')
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads an item name whose leading underscore the caller has already consumed: it adds '_'
        /// back and appends characters until one at or below space, which is consumed too. For
        /// "_cell_length_a 5.43" it returns "_cell_length_a" and leaves the cursor on "5.43". If
        /// nothing follows the underscore it returns an empty string, which LoadData treats as
        /// fatal.
        /// </summary>
        string GetItem()
        {
            int i = 0;
            string s = string.Empty;

            s += "_";

            char c;
            // The length test stops the name growing once it holds 255 characters; any further
            // name characters are left for the next read.
            while ((s.Length + 1) < 256 && GetChar(out c))
            {
                if (c > ' ')
                {
                    s += c.ToString();
                    i++;
                }
                else
                {
                    break;
                }
            }

            if (i == 0)
            {
                return "";
            }

            return StringUtils.FromUTF8(s);
        }

        /// <summary>
        /// True when the last character read begins a line, that is, the character before it is CR
        /// or LF, or nothing has been read yet; GetDatum uses it to decide whether a ';' opens or
        /// closes a text field.
        /// </summary>
        bool IsFirstCharacterOnLine()
        {
            char prevChar;

            if (GetPreviousCharacter(out prevChar))
            {
                return IsEndOfLineCharacter(prevChar);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Reads one CIF value starting at the cursor and returns it trimmed, with the unknown and
        /// inapplicable markers turned into an empty string and backslash codes turned into
        /// Unicode. Leading blanks and comments are skipped, stringType tracks the form of the
        /// value, and each kept character increments i, the first one also setting startOfDatum.
        /// The result is cut out of Contents in one piece, so delimiters may only be skipped before
        /// the first kept character or at the end. A missing value yields an empty string.
        /// </summary>
        string GetDatum()
        {
            string s = "";
            int i = 0;
            int nonWhitespaceChars = 0;
            long startOfDatum = 0;

            char nonWhitespacefirstChar = '\0', backChar, c;

            const int NoString = 0;
            const int SingleQuotedString = 1;
            const int DoubleQuotedString = 2;
            const int SemicolonQuotedString = 3;
            const int Unquoted = 4;

            // stringType starts at NoString, moves to a quoted, text-field or Unquoted form with
            // the first significant character, and from then on decides how whitespace, quotes and
            // semicolons are treated.
            int stringType = 0;
            bool done = false;
            bool whiteSpaceBefore;

            done = false;
            while (!done)
            {
                if (!GetChar(out c))
                {
                    done = true;
                    break;
                }

                switch (c)
                {
                    //******************************************************************/
                    //******************************************************************/

                    case '#':
                        {
                            // Looks at the character just before '#': after a line end, or after
                            // whitespace while no quoted string or text field is open, the '#'
                            // starts a comment that runs to the end of the line. Otherwise it is
                            // an ordinary character of the value, as in the unquoted "C#1" or
                            // inside quotes.
                            GetPreviousCharacter(out backChar);

                            whiteSpaceBefore = false;
                            if (IsEndOfLineCharacter(backChar))
                            {
                                whiteSpaceBefore = true;
                            }
                            else if (Char.IsWhiteSpace(backChar))
                            {
                                if (stringType == NoString || stringType == Unquoted)
                                {
                                    whiteSpaceBefore = true;
                                }
                            }

                            if (whiteSpaceBefore == true)
                            {
                                SkipRestOfLine();
                            }
                            else
                           {
                                if (i == 0)
                                {
                                    startOfDatum = CurrentChar - 1;
                                }
                                i++;
                            }
                            break;
                        }

                    //******************************************************************/

                    case '_':
                        {
                            // With no value started, an underscore begins the next item's name, so
                            // it is put back and an empty value returned; this is how a tag
                            // followed directly by another tag reads as empty. Inside a value it
                            // is kept, as in "C_1".
                            if (stringType == NoString)
                            {
                                PutChar();
                                done = true;
                            }
                            else
                            {
                                if (i == 0)
                                {
                                    startOfDatum = CurrentChar - 1;
                                }
                                i++;
                            }
                            break;
                        }

                    //******************************************************************/

                    case '\n':
                    case '\r':
                        {
                            // A line end finishes an unquoted value and is skipped before any
                            // value has started; inside a ';' text field it is kept as part of the
                            // text.
                            if (stringType == Unquoted)
                            {
                                done = true;
                                break;
                            }
                            else
                            {
                                // Quoted strings may not span lines: the value is cut at the line
                                // end, a warning is logged, and the characters read so far are
                                // still returned.
                                if (stringType == SingleQuotedString || stringType == DoubleQuotedString)
                                {
                                    Logger.Instance.Warn(String.Format("ERROR in CIF file: unterminated string at character {0}", CurrentChar - 1));
                                    NumFileWarnings++;
                                    done = true;
                                    break;
                                }
                                else if (stringType == NoString)
                                {
                                    break;
                                }
                            }

                            if (i == 0)
                            {
                                startOfDatum = CurrentChar - 1;
                            }
                            i++;
                            break;
                        }

                    //******************************************************************/

                    case ' ':
                    case '\t':
                        {
                            // Spaces and tabs end an unquoted value and are skipped before one
                            // starts; inside quotes or a text field they are kept.
                            if (stringType == Unquoted)
                            {
                                done = true;
                                break;
                            }
                            else
                            {
                                if (stringType == NoString)
                                {
                                    break;
                                }
                            }

                            if (i == 0)
                            {
                                startOfDatum = CurrentChar - 1;
                            }
                            i++;
                            break;
                        }

                    //******************************************************************/

                    case '\'':
                        {
                            // The opening quote is not part of the value, so startOfDatum is set
                            // by the first character after it.
                            if (stringType == NoString)
                            {
                                stringType = SingleQuotedString;
                            }
                            else if (stringType == SingleQuotedString)
                            {
                                // A quote closes the string only when the next character is
                                // whitespace or a line end, and that character is put back for the
                                // next read. Otherwise the quote is kept as text, so 'x'y' yields
                                // x'y.
                                char nextChar;
                                if (!GetChar(out nextChar) || Char.IsWhiteSpace(nextChar) || IsEndOfLineCharacter(nextChar))
                                {
                                    PutChar();
                                    done = true;
                                    break;
                                }

                                PutChar();
                                if (i == 0)
                                {
                                    startOfDatum = CurrentChar - 1;
                                }
                                i++;
                            }
                            else
                            {
                                // Inside a double-quoted string, a text field or an unquoted
                                // value, a single quote is an ordinary character.
                                if (i == 0)
                                {
                                    startOfDatum = CurrentChar - 1;
                                }
                                i++;
                            }
                            break;
                        }

                    //******************************************************************/

                    case '"':
                        {
                            // The opening double quote is skipped just as a single quote is, so
                            // the value starts with the character after it.
                            if (stringType == NoString)
                            {
                                stringType = DoubleQuotedString;
                            }
                            else if (stringType == DoubleQuotedString)
                            {
                                // A closing double quote counts only when followed by whitespace
                                // or end of file, the same rule as for single quotes.
                                char nextChar;
                                bool gotNext = GetChar(out nextChar);
                                if (gotNext)
                                    PutChar();
                                if (!gotNext || Char.IsWhiteSpace(nextChar) || IsEndOfLineCharacter(nextChar))
                                {
                                    done = true;
                                    break;
                                }

                                if (i == 0)
                                {
                                    startOfDatum = CurrentChar - 1;
                                }
                                i++;
                            }
                            else
                            {
                                // Inside any other form a double quote is kept as text.
                                if (i == 0)
                                {
                                    startOfDatum = CurrentChar - 1;
                                }
                                i++;
                            }
                            break;
                        }

                    //******************************************************************/

                    case ';':
                        {
                            // A semicolon is a delimiter only as the first character of a line: it
                            // opens a text field when no value has started and closes an open one.
                            // Anywhere else, or inside quotes or an unquoted value, it is kept. A
                            // line holding only ';', a line 'line one', then a line starting with
                            // ';' yields 'line one' once the surrounding line breaks are trimmed.
                            if (IsFirstCharacterOnLine())
                            {
                                if (stringType == NoString)
                                {
                                    stringType = SemicolonQuotedString;
                                }
                                else if (stringType == SemicolonQuotedString)
                                {
                                    done = true;
                                    break;
                                }
                                else
                                {
                                    if (i == 0)
                                    {
                                        startOfDatum = CurrentChar - 1;
                                    }
                                    i++;
                                }
                            }
                            else
                            {
                                if (i == 0)
                                {
                                    startOfDatum = CurrentChar - 1;
                                }
                                i++;
                            }
                            break;
                        }

                    //******************************************************************/

                    default:
                        {
                            // Any other character starts or continues the value; if no quoted form
                            // was opened, the value is unquoted and ends at the next whitespace or
                            // line end.
                            if (i == 0)
                            {
                                startOfDatum = CurrentChar - 1;
                            }
                            i++;
                            if (stringType == NoString)
                            {
                                stringType = Unquoted;
                            }
                            break;
                        }
                }
            }

            //s = string containing entire result string, including whitespace
            //i = number of characters in result string, including whitespace
            //nonWhitespaceChars =  number of non-whitespace characters in result string
            //nonWhitespacefirstChar = first non-whitespace character

            if (i > 0)
            {
                // The value is taken from Contents as one substring of i characters, which is why
                // every kept character must directly follow the previous one.
                char[] stringAsArray = Contents.Substring((int)startOfDatum, i).ToCharArray();

                // Only the first two non-blank characters matter, enough to recognise a value that
                // is a lone '?' or '.'.
                nonWhitespaceChars = 0;
                for (int index = 0; index < i; index++)
                {
                    c = stringAsArray[index];

                    if (c > ' ')
                    {
                        if (nonWhitespaceChars == 0)
                        {
                            nonWhitespacefirstChar = c;
                        }
                        nonWhitespaceChars++;

                        if (nonWhitespaceChars > 1)
                        {
                            break;
                        }
                    }
                }

                if (nonWhitespaceChars > 0)
                {
                    // CIF uses a lone ? for an unknown value and a lone . for an inapplicable one;
                    // a quoted '?' also ends here, since the quotes are not part of the counted
                    // text.
                    if (nonWhitespaceChars == 1 && (nonWhitespacefirstChar == '?' || nonWhitespacefirstChar == '.'))
                    {
                        // missing datum, leave the result empty
                    }
                    else
                    {
                        s = new string(stringAsArray);
                    }
                }
            }

            // Trimming removes the line breaks a ';' text field carries at its start and end,
            // together with any surrounding blanks.
            s = s.Trim();
            s = s.Trim(Environment.NewLine.ToCharArray());

            // Convert some special character combinations into their Unicode equivalents

            if (s.Contains(@"\"))
            {
                // Only values containing a backslash reach these replacements; the rest are
                // returned as they are.
                s = s.Replace(@"\%", "°");

                // The double-backslash words are replaced before the single-letter codes;
                // otherwise codes such as \r inside \\rightarrow or \t inside \\times would turn
                // their letters into Greek first.
                s = s.Replace(@"\\rightarrow", "→");
                s = s.Replace(@"\\leftarrow", "←");
                s = s.Replace(@"\\simeq", "≃");
                s = s.Replace(@"\\sim", "~");
                s = s.Replace(@"\\infty", "∞");
                s = s.Replace(@"\\times", "×");
                s = s.Replace(@"\\neq", "≠");

                // A backslash followed by a Latin capital gives a Greek capital letter.
                s = s.Replace(@"\A", "Α");
                s = s.Replace(@"\B", "Β");
                s = s.Replace(@"\C", "Χ");
                s = s.Replace(@"\D", "Δ");
                s = s.Replace(@"\E", "E");
                s = s.Replace(@"\F", "Φ");
                s = s.Replace(@"\G", "Γ");
                s = s.Replace(@"\H", "Η");
                s = s.Replace(@"\I", "Ι");
                s = s.Replace(@"\K", "Κ");
                s = s.Replace(@"\L", "Λ");
                s = s.Replace(@"\M", "Μ");
                s = s.Replace(@"\N", "Ν");
                s = s.Replace(@"\O", "Ο");
                s = s.Replace(@"\P", "Π");
                s = s.Replace(@"\Q", "Θ");
                s = s.Replace(@"\R", "Ρ");
                s = s.Replace(@"\S", "Σ");
                s = s.Replace(@"\T", "Τ");
                s = s.Replace(@"\U", "Υ");
                s = s.Replace(@"\W", "Ω");
                s = s.Replace(@"\X", "Ξ");
                s = s.Replace(@"\Y", "Ψ");
                s = s.Replace(@"\Z", "Ζ");

                // A backslash followed by a lowercase Latin letter gives a Greek small letter.
                s = s.Replace(@"\a", "α");
                s = s.Replace(@"\b", "β");
                s = s.Replace(@"\c", "χ");
                s = s.Replace(@"\d", "δ");
                s = s.Replace(@"\e", "ε");
                s = s.Replace(@"\f", "φ");
                s = s.Replace(@"\g", "γ");
                s = s.Replace(@"\h", "η");
                s = s.Replace(@"\i", "ι");
                s = s.Replace(@"\k", "κ");
                s = s.Replace(@"\l", "λ");
                s = s.Replace(@"\m", "μ");
                s = s.Replace(@"\m", "ν");
                s = s.Replace(@"\o", "ο");
                s = s.Replace(@"\p", "π");
                s = s.Replace(@"\p", "π");
                s = s.Replace(@"\q", "θ");
                s = s.Replace(@"\r", "ρ");
                s = s.Replace(@"\s", "σ");
                s = s.Replace(@"\t", "τ");
                s = s.Replace(@"\u", "υ");
                s = s.Replace(@"\w", "ω");
                s = s.Replace(@"\x", "ξ");
                s = s.Replace(@"\y", "ψ");
                s = s.Replace(@"\z", "ζ");

                // A backslash, an accent sign and a letter give the accented letter: ' for acute,
                // ` for grave, ^ for circumflex, < for caron, a comma for cedilla, a double quote
                // for diaeresis and / for the slashed O.
                s = s.Replace(@"\'A", "Á");
                s = s.Replace(@"\'E", "É");
                s = s.Replace(@"\'I", "Í");
                s = s.Replace(@"\'O", "Ó");
                s = s.Replace(@"\'U", "Ú");
                s = s.Replace(@"\'Y", "Ý");
                s = s.Replace(@"\'a", "á");
                s = s.Replace(@"\'e", "é");
                s = s.Replace(@"\'i", "í");
                s = s.Replace(@"\'o", "ó");
                s = s.Replace(@"\'u", "ú");
                s = s.Replace(@"\'y", "ý");

                s = s.Replace(@"\`A", "À");
                s = s.Replace(@"\`E", "È");
                s = s.Replace(@"\`I", "Ì");
                s = s.Replace(@"\`O", "Ò");
                s = s.Replace(@"\`U", "Ù");
                s = s.Replace(@"\`a", "à");
                s = s.Replace(@"\`e", "è");
                s = s.Replace(@"\`i", "ì");
                s = s.Replace(@"\`o", "ò");
                s = s.Replace(@"\`u", "ù");

                s = s.Replace(@"\^A", "Â");
                s = s.Replace(@"\^O", "Ô");
                s = s.Replace(@"\^a", "â");
                s = s.Replace(@"\^i", "î");
                s = s.Replace(@"\^o", "ô");

                s = s.Replace(@"\<a", "ǎ");
                s = s.Replace(@"\<c", "č");
                s = s.Replace(@"\<e", "ě");
                s = s.Replace(@"\<n", "ň");
                s = s.Replace(@"\<r", "ř");
                s = s.Replace(@"\<s", "š");

                s = s.Replace(@"\,C", "Ç");
                s = s.Replace(@"\,c", "ç");

                s = s.Replace(@"\""A", "Ä");
                s = s.Replace(@"\""E", "Ë");
                s = s.Replace(@"\""I", "Ï");
                s = s.Replace(@"\""O", "Ö");
                s = s.Replace(@"\""U", "Ü");
                s = s.Replace(@"\""a", "ä");
                s = s.Replace(@"\""e", "ë");
                s = s.Replace(@"\""i", "ï");
                s = s.Replace(@"\""o", "ö");
                s = s.Replace(@"\""u", "ü");

                s = s.Replace(@"\/O", "Ø");
                s = s.Replace(@"\/o", "ø");

                s = s.Replace(@"\%A", "Å");
                s = s.Replace(@"\%a", "å");
                s = s.Replace(@"\%U", "Ů");
                s = s.Replace(@"\%u", "ů");
            }

            return s;
        }

        /// <summary>
        /// Only CR and LF count as line ends; spaces and tabs are handled separately as whitespace.
        /// </summary>
        private bool IsEndOfLineCharacter(char c)
        {
            return (c == '\n' || c == '\r');
        }

        /// <summary>
        /// Called right after a 'd' or 'D' has been read: it reads the next four characters,
        /// lowercases them and compares them with "ata_", then puts all four back, so the cursor is
        /// unchanged and the caller must Move(4) to consume them. If the file ends within those
        /// four characters it returns false.
        /// </summary>
        bool IsDataCommand()
        {
            //data_ starts a data block (case is ignored according to the specification)

            string s = string.Empty;
            for (int i = 0; i < 4; i++)
            {
                char c;
                if (!GetChar(out c))
                    return false;

                s = s + Char.ToLower(c);
            }
            PutChar();
            PutChar();
            PutChar();
            PutChar();

            if (s == "ata_")
                return true;

            return false;
        }

        /// <summary>
        /// Same check for "oop_" after an 'l' or 'L'; LoadData then moves past the four characters,
        /// and StillInLoop uses it to notice the start of another loop.
        /// </summary>
        bool IsLoopCommand()
        {
            // loop_ starts a new sub-block with the data block (again case is ignored according to the CIF specification!)

            string s = string.Empty;
            for (int i = 0; i < 4; i++)
            {
                char c;
                if (!GetChar(out c))
                    return false;

                s = s + Char.ToLower(c);
            }
            PutChar();
            PutChar();
            PutChar();
            PutChar();

            if (s == "oop_")
                return true;

            return false;
        }

        /// <summary>
        /// Counts the rows of a loop body by reading numItems values per row until StillInLoop
        /// reports the end, then rewinds to where it started so ProcessLoop can read the same
        /// values again. For a three-item header followed by "C1 0.1 0.2 C2 0.3 0.4" and then
        /// "_cell_length_a", numLines becomes 2. A header with no items returns false.
        /// </summary>
        bool GetLoopSizeWithNumberOfItems(int numItems, ref int numLines)
        {
            if (numItems == 0)
            {
                return false;
            }

            int mark = CurrentChar;

            numLines = 0;
            // The end of the loop is checked only at row boundaries, so every started row is read
            // as a full row; a value missing at the very end reads as empty, because GetDatum
            // stops at the next item's underscore.
            while (StillInLoop())
            {
                for (int i = 0; i < numItems; i++)
                {
                    string s = GetDatum();

                    if (s == null)
                    {
                        // missing data in loop

                        string msg = String.Format("Missing data in CIF loop for item {0} at line {1}", (i + 1), (numLines + 1));
                        Logger.Instance.Warn(msg);
                        WindowLogger.Instance.Info(msg);

                        // The cursor is put back on both exits, so counting never consumes any of
                        // the loop body.
                        CurrentChar = mark;
                        return false;
                    }
                }
                numLines++;
            }

            CurrentChar = mark;
            return true;
        }

        /// <summary>
        /// Skips whitespace and '#' comments to the next significant character and reports whether
        /// another loop row follows. An underscore, which is put back for the caller, the keywords
        /// loop_ and data_, or the end of the file end the loop. A character matching none of these
        /// cases is put back and counts as the start of another row.
        /// </summary>
        bool StillInLoop()
        {
            bool stillInLoop = true;

            bool done = false;
            while (!done)
            {
                char c;

                if (!GetChar(out c))
                {
                    stillInLoop = false;
                    done = true;
                }
                else if (c > ' ')
                {
                    switch (c)
                    {
                        case '#':
                            {
                                SkipRestOfLine();
                                break;
                            }

                        case '_':
                            {
                                PutChar();
                                stillInLoop = false;
                                done = true;
                                break;
                            }

                        case 'l':
                        case 'L':
                            {
                                if (IsLoopCommand())
                                    stillInLoop = false;
                                done = true;
                                break;
                            }

                        case 'd':
                        case 'D':
                            {
                                if (IsDataCommand())
                                    stillInLoop = false;
                                done = true;
                                break;
                            }

                        default:
                            {
                                PutChar();
                                done = true;
                                break;
                            }
                    }
                }
            }

            return stillInLoop;
        }

        #endregion

        #region LoadData

        /// <summary>
        /// Loads the text, then scans it one character at a time, folding capitals to lowercase so
        /// keywords match regardless of case. '#' skips a comment line, data_ closes the previous
        /// block and starts a new one, loop_ hands over to ProcessLoop, and '_' reads one item name
        /// and its value; all other characters, including whitespace, are passed over. It returns
        /// true only when at least one structure was built.
        /// </summary>
        bool LoadData(StreamReader dataFile)
        {
            var length = dataFile.BaseStream.Length;
            // An empty stream fails at once without setting Error.
            if (length == 0) return false;

            SetProgressMessage("Preparing to read from a CIF file...");

            var encoding = dataFile.CurrentEncoding;
            // The reader's current encoding is compared with Encoding.UTF8 before anything is
            // read; when they differ, Error and ErrorDetail are set and nothing is parsed.
            if (encoding != Encoding.UTF8) {
                Error = "Syntax error in CIF File";
                ErrorDetail = String.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            // The whole text is held in memory; MaxChars must be set before the first GetChar call
            // or the scan sees an empty file.
            Contents = dataFile.ReadToEnd();
            MaxChars = Contents.Length;

            SetProgressMessage("Loading data from a CIF file...");

            char c;

            while (GetChar(out c))
            {
                if (c >= 'A' && c <= 'Z')
                {
                    c = Char.ToLower(c);
                }
                if (c == '#')
                {
                    SkipRestOfLine();
                }
                else if (c == 'd')
                {
                    if (IsDataCommand())
                    {
                        // Steps over "ata_", which IsDataCommand left in place.
                        Move(4);

                        string blockName = GetLine();

                        string blockNameWithoutCodes = "Untitled";
                        if (blockName != null && blockName.Length > 0)
                        {
                            // Only the first space-separated word names the block: "data_NaCl rock
                            // salt" gives "NaCl", and an empty name keeps "Untitled".
                            String[] components = blockName.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (components.Length > 0)
                                blockNameWithoutCodes = components[0];
                        }

                        // The previous block is turned into a structure before Reset discards its
                        // state; a block lacking either cell items or complete coordinates
                        // produces no structure.
                        if (HasLatticeParameters && HasAsymmetricUnit)
                        {
                            AddCIFStructure();
                        }

                        // Reset sets Crystal to null and the name to "Untitled", so the new
                        // crystal and block name must be assigned after it.
                        Reset();
                        Crystal = NewCrystal();
                        CurrentDataBlockName = blockNameWithoutCodes;
                    }
                    else
                    {
                        // A 'd' that does not begin data_ is put back, and its whole line is read,
                        // logged and skipped.
                        PutChar();
                        string s = GetLine();
                        Logger.Instance.Warn(String.Format("Error processing CIF file; skipping line: '{0}'", s));
                    }
                }
                else if (c == 'l')
                {
                    if (IsLoopCommand())
                    {
                        Move(4);

                        // A malformed loop aborts the whole import, whereas a failing single item
                        // below only records Error and ErrorDetail while parsing continues.
                        if (!ProcessLoop())
                        {
                            return false;
                        }
                    }
                    else
                    {
                        PutChar();
                        string s = GetLine();
                        Logger.Instance.Warn(String.Format("Error processing CIF file; skipping line: '{0}'", s));
                    }
                }
                else if (c == '_')
                {
                    // The '_' was consumed by the scan above; GetItem adds it back to the name.
                    string item = GetItem();
                    if (item.Length < 2)
                    {
                        return false;
                    }

                    // The value may be empty when the item has none or holds ? or ., and each
                    // handler decides whether an empty value is acceptable.
                    string datum = GetDatum();
                    if (datum == null)
                    {
                        return false;
                    }

                    // The result is not checked here: a value that fails, such as an unreadable
                    // cell length, leaves Error and ErrorDetail set but does not stop the import.
                    ProcessItem(item, datum);
                }
            }

            // The last block has no following data_ line, so it is turned into a structure here;
            // the Crystal test also covers files that never had a data_ line.
            if (HasLatticeParameters && HasAsymmetricUnit && Crystal != null)
            {
                AddCIFStructure();
            }

            return (Structures.Count > 0);
        }

        /// <summary>
        /// Reads a loop header, the item names after loop_, and then its rows. A name runs from '_'
        /// to the next whitespace or '#', and the first other character outside a name ends the
        /// header and is put back as the first value. Rows are counted by
        /// GetLoopSizeWithNumberOfItems and then read in order, each value going to ProcessItem
        /// under its column's name, so within a row the items arrive just as if written one after
        /// another.
        /// </summary>
        bool ProcessLoop()
        {
            int numItems = 0, numLines = 0;
            bool done = false, inItem = false;
            string item = string.Empty;

            List<string> items =  new List<string>();
            while (!done)
            {
                char c;
                // A file that ends inside the header is a syntax error.
                if (!GetChar(out c))
                {
                    done = true;
                    Error = "Syntax error in CIF File";
                    ErrorDetail = "Unexpected end of file detected";
                    return false;
                }

                switch (c)
                {
                    case '_':
                        {
                            // An underscore outside a name starts a new name; inside a name it is
                            // simply appended.
                            if (!inItem)
                            {
                                inItem = true;
                                item = string.Empty;
                            }
                            item += c.ToString();
                            break;
                        }

                    case '\t':
                    case '\n':
                    case '\r':
                    case ' ':
                    // A '#' ends any name in progress, and the rest of its line is skipped as a
                    // comment.
                    case '#':
                        {
                            if (inItem)
                            {
                                inItem = false;
                                items.Add(StringUtils.FromUTF8(item));
                            }

                            if (c == '#')
                                SkipRestOfLine();

                            break;
                        }

                    // Any other character extends the current name; outside a name it is the first
                    // value of the loop body and is put back for the row reader.
                    default:
                        {
                            if (inItem)
                            {
                                item += c.ToString();
                            }
                            else
                            {
                                done = true;
                                PutChar();
                            }

                            break;
                        }
                }
            }

            numItems = items.Count;

            foreach (string  itemString in items)
            {
                // The name is compared as written, before ProcessItem lowercases it; the break
                // makes each loop add at most one to the count.
                if (itemString.StartsWith("_atom_site"))
                {
                    {
                        NumAtomSiteLoops++;
                        break;
                    }
                }
            }

            // how many lines are there?

            if (!GetLoopSizeWithNumberOfItems(numItems, ref numLines))
            {
                Error = "Syntax error in CIF File";

                // The first header item identifies the loop in the message; a loop without header
                // items gets its own text.
                if (numItems > 0)
                    ErrorDetail = string.Format("One or more data values are missing from the loop that begins with the item \"{0}\". Please check this file.", items[0]);
                else
                    ErrorDetail = "Loop statement encountered with no header items";

                return false;
            }
           
            // Values are read row by row in header order, so for a loop headed by label and x the
            // values go label, x, label, x and so on.
            for (int n = 0; n < numLines; n++)
            {
                foreach (string i in items)
                {
                        string d = GetDatum();

                        if (d == null)
                        {
                            Error = "Syntax error in CIF File";
                            ErrorDetail = String.Format("One or more data values are missing from the loop that includes item \"{0}\"", i);
                            return false;
                        }

                        // A failing value ends the import: ProcessItem has already filled Error
                        // and ErrorDetail, and returning false stops LoadData.
                        if (!ProcessItem(i, d))
                        {
                            return false;
                        }
                
                }
            }

            // The last row's site is still in ActiveSite, because sites are flushed only when a
            // later row repeats a field; storing it now lets the next loop or item start with an
            // empty site.
            if (!ActiveSite.IsBlank())
            {
                UnloadActiveSite();
            }

            return true;
        }

        /// <summary>
        /// Routes one name/value pair by the lowercased name's prefix to the symmetry, cell, atom,
        /// citation or chemical handling; any other name is ignored and counts as success. An empty
        /// name or a null value fails without touching Error. On failure the item and value are
        /// written to Error and ErrorDetail for the caller.
        /// </summary>
        bool ProcessItem(string item, string theString)
        {
            bool success = true;
            
            if (string.IsNullOrEmpty(item) || theString == null) return false;

            item = item.ToLower();

            if (item.StartsWith("_symmetry") || item.StartsWith("_space"))
            {
                success = ProcessSymmetryItem(item, theString);
            }
            else if (item.StartsWith("_cell"))
            {
                success = ProcessCellItem(item, theString);
                // Set even when the value failed, so a block with any _cell item counts as having
                // lattice parameters.
                HasLatticeParameters = true;
            }
            else if (item.StartsWith("_atom_site_aniso") || item.StartsWith("_atom"))
            {
                success = ProcessAtomItem(item, theString);

                if (success)
                {
                    // Cartesian coordinates are stored in FracCoordinates too, so they also mark
                    // the block as having atoms.
                    if ((ActiveSite.FracCoordinates.X != null) && (ActiveSite.FracCoordinates.Y != null) && (ActiveSite.FracCoordinates.Z != null))
                    {
                        HasAsymmetricUnit = true;
                    }
                }
            }
            else if (item.StartsWith("_publ") || item.StartsWith("_journal") || item.StartsWith("_citation"))
            {
                success = ProcessPublicationItem(item, theString);
            }
            else if (item.StartsWith("_chemical"))
            {           
                //Item is something like _chemical_name_systematic etc.
                if (item.Equals("_chemical_name_systematic"))
                {
                    ChemicalName = theString;
                }
                else if (item.Equals("_chemical_formula_structural") || item.Equals("_chemical_formula_sum"))
                {
                    //Use first formula found.
                    if (string.IsNullOrEmpty(ChemicalFormula))
                        ChemicalFormula = theString;
                }
            }

            if (!success)
            {
                Error = String.Format("Error reading CIF File");
                ErrorDetail =  string.Format("Item: '{0}'\\nDatum: '{1}'",item,theString);
            }

            return success;
        }

        /// <summary>
        /// Handles space group and symmetry operator items. An empty value is accepted and ignored;
        /// with no Crystal, before any data_ line, every other value fails. Explicit operators take
        /// precedence: once Geps holds any, a name or number only sets the lattice letter, and each
        /// new operator clears any symbol found earlier.
        /// </summary>
        bool ProcessSymmetryItem(string item, string theString)
        {
            Debug.Assert(theString != null);

            if (string.IsNullOrEmpty(theString)) return true;

            int n = 0;

            if (Crystal == null) return false;
  
            // Both the older symmetry item and the space group item are accepted here, as for the
            // number and operator items below.
            if (item == "_symmetry_space_group_name_h-m" || item == "_space_group_name_h-m_alt")
            {
                //_symmetry_space_group_name_h-m structures are of the form "R -3 1 V" or  "P 63/m m c" etc (the lower-case is strictly wrong, but...)

                var firstChar = theString[0];
                // The first character must be a letter, such as the P of "P 21/c"; it becomes
                // Crystal.LatticeType in upper case.
                if (!char.IsLetter(firstChar)) return false;

                Crystal.LatticeType = Char.ToUpper(firstChar);

                //We only need to use this name if we don't already have ZalsaTor symmetry ops:

              if (Crystal.Geps.Count == 0)
                {
                    string space = StringUtils.ToUTF8(theString, true);
                    // When the symbol contains '{', '[' or '<', everything before the first of
                    // them is dropped and only the rest is passed on.
                    int i = space.IndexOfAny(new char[] { '{', '[', '<' });
                    if (i != -1)
                    {
                        space = space.Substring(i);
                    }

                    int cnum = 0;
                    // ConvertSpacegroupSymbol may rewrite the symbol and sets cnum, which is
                    // stored as the origin choice once CheckSymmetry accepts the symbol.
                    CMSpaceGroups.ConvertSpacegroupSymbol(ref space, ref cnum);

                    if (CMSpaceGroups.CheckSymmetry(ref space, cnum, 0.0, 0.0, 0.0, ref n) == true)
                    {
                        Crystal.SpaceGroupSymbol = StringUtils.FromUTF8(space);
                        Crystal.OriginChoice = cnum;
                        HasValidSpacegroup = true;
                    }
                }
            }
            else if (item == "_symmetry_int_tables_number" || item == "_space_group_it_number")
            {
                // A table number is used only when there are no operators and no valid symbol yet,
                // so a name read earlier wins over it.
                if (Crystal.Geps.Count == 0 && (HasValidSpacegroup == false))
                {
                    // A value that is not a plain integer makes Convert.ToInt32 throw, and
                    // ImportData then reports the import as failed.
                    int spaceNum = Convert.ToInt32(theString);
                    string spaceGroupName =  string.Format("{0}", spaceNum) ;
                    int originTest = 0;

                    if (CMSpaceGroups.CheckSymmetry(ref spaceGroupName, originTest, 0.0, 0.0, 0.0, ref n) == true)
                    {
                        Crystal.SpaceGroupSymbol = StringUtils.FromUTF8(spaceGroupName);
                        HasValidSpacegroup = true;
                    }
                }
            }
            else if (item == "_symmetry_equiv_pos_as_xyz" || item == "_space_group_symop_operation_xyz")
            {   //Add a general-equivalent symmetry operator.
                // Explicit operators replace any symbol found earlier; AddCIFStructure later
                // detects the space group from the collected operators.
                Crystal.SpaceGroupSymbol = null;
                HasValidSpacegroup = false;

                // An operator containing '.' is only logged; it is still added.
                if (theString.Contains("."))
                {
                    Logger.Instance.WarnFormat(string.Format("Illegal symmetry string detected: '{0}'", theString));
                }

                string card;
                // The operator text is normalised by UpdateSymmCard and then parsed into a
                // CMSymmetryOperator added to Geps.
                CMUtils.CMSpaceGroups.UpdateSymmCard(StringUtils.ToUTF8(theString, true), out card);
                string s =  StringUtils.FromUTF8(card);
                var gep = new CMSymmetryOperator(s);
                Crystal.Geps.Add(gep);
            }

            return true;
        }

        /// <summary>
        /// Stores cell lengths and angles with their uncertainties. Lengths given with a _pm or _nm
        /// suffix are scaled to angstroms by 0.01 and 10: "_cell_length_a_pm 543.1(2)" gives A =
        /// 5.431 and SigmaA = 0.002. An unreadable length fails the item, while an unreadable
        /// angle, including ? or ., falls back to 90. Other _cell names are accepted and ignored.
        /// </summary>
        bool ProcessCellItem(string item, string theString)
        {
            if (Crystal == null) return false;

            double value;
            double sigma;

            bool hasValue;
            bool hasSigma = false;

            if (item == "_cell_length_a")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);

                Crystal.A = value;
                Crystal.SigmaA = sigma;

                if (!hasValue) return false;
            }
            else if (item == "_cell_length_a_pm")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (!hasValue) return false;

                Crystal.A = 0.01 * value;
                Crystal.SigmaA = 0.01 * sigma;
            }
            else if (item == "_cell_length_a_nm")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (!hasValue) return false;

                Crystal.A = 10.0 * value;
                Crystal.SigmaA = 10.0 * sigma;
            }
            else if (item == "_cell_length_b")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (!hasValue) return false;

                Crystal.B = value;
                Crystal.SigmaB = sigma;
            }
            else if (item == "_cell_length_b_pm")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (!hasValue) return false;

                Crystal.B = 0.01 * value;
                Crystal.SigmaB = 0.01 * sigma;
            }
            else if (item == "_cell_length_b_nm")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (!hasValue) return false;

                Crystal.B = 10.0 * value;
                Crystal.SigmaB = 10.0 * sigma;
            }
            else if (item == "_cell_length_c")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (!hasValue) return false;

                Crystal.C = value;
                Crystal.SigmaC = sigma;
            }
            else if (item == "_cell_length_c_pm")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (!hasValue) return false;

                Crystal.C = 0.01 * value;
                Crystal.SigmaC = 0.01 * sigma;
            }
            else if (item == "_cell_length_c_nm")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (!hasValue) return false;

                Crystal.C = 10.0 * value;
                Crystal.SigmaC = 10.0 * sigma;
            }
            else if (item == "_cell_angle_alpha")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (hasValue)
                {
                    Crystal.Alpha = value;
                    Crystal.SigmaAlpha = sigma;
                }
                else
                    Crystal.Alpha = 90.0;
            }
            else if (item == "_cell_angle_beta")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (hasValue)
                {
                    Crystal.Beta = value;
                    Crystal.SigmaBeta = sigma;
                }
                else
                    Crystal.Beta = 90.0;
            }
            else if (item == "_cell_angle_gamma")
            {
                hasValue = GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma);
                if (hasValue)
                {
                    Crystal.Gamma = value;
                    Crystal.SigmaGamma = sigma;
                }
                else
                    Crystal.Gamma = 90.0;
            }

            // Any parenthesised uncertainty on a cell value marks the crystal as carrying errors.
            if (hasSigma) Crystal.HasErrors = true;

            return true;
        }


        /// <summary>
        /// Maps one atom item onto ActiveSite, or onto the transformation matrix and vector for
        /// Cartesian data, and always returns true; malformed numbers either throw from the helpers
        /// or are left unset. Rows are split by repetition: a label or type symbol, or a number
        /// whose slot is already filled, first moves the current site into Sites. For a loop of
        /// label and x with rows "C1 0.1" and "C2 0.2", the C2 label flushes C1 before C2 is
        /// stored.
        /// </summary>
        bool ProcessAtomItem(string item, string theString)
        {
            if (item == "_atom_site_label" || item == "_atom_site_aniso_label")
            {
                // The anisotropic label also starts a new site, so rows of an anisotropic loop
                // become separate sites that UnloadActiveSite merges with the coordinate rows by
                // label.
                if (!string.IsNullOrEmpty(ActiveSite.Label))  UnloadActiveSite();
                ActiveSite.Label = theString;
            }
            else if (item == "_atom_site_fract_x")
            {
                // Coordinates keep their uncertainty: "0.2345(12)" sets X to 0.2345 and Sigma.X to
                // 0.0012.
                ProcessCIFFloat(ActiveSite.FracCoordinates, ActiveSite.Sigma, () => ActiveSite.FracCoordinates.X, () => ActiveSite.Sigma.X, theString);
            }
            else if (item == "_atom_site_fract_y")
            {
                ProcessCIFFloat(ActiveSite.FracCoordinates, ActiveSite.Sigma, () => ActiveSite.FracCoordinates.Y, () => ActiveSite.Sigma.Y, theString);
            }
            else if (item == "_atom_site_fract_z")
            {
                ProcessCIFFloat(ActiveSite.FracCoordinates, ActiveSite.Sigma, () => ActiveSite.FracCoordinates.Z, () => ActiveSite.Sigma.Z, theString);
            }
            else if (item == "_atom_site_cartn_x")
            {
                // Cartesian values are stored in FracCoordinates as they are; ConvertCIFSite
                // converts them later with the matrix, and without one they become molecule
                // coordinates.
                UsesCartesianCoordinates = true;
                ProcessCIFFloat(ActiveSite.FracCoordinates, () => ActiveSite.FracCoordinates.X, theString);
            }
            else if (item == "_atom_site_cartn_y")
            {
                UsesCartesianCoordinates = true;
                ProcessCIFFloat(ActiveSite.FracCoordinates, () => ActiveSite.FracCoordinates.Y, theString);
            }
            else if (item == "_atom_site_cartn_z")
            {
                UsesCartesianCoordinates = true;
                ProcessCIFFloat(ActiveSite.FracCoordinates, () => ActiveSite.FracCoordinates.Z, theString);
            }
            else if (item == "_atom_sites_cartn_tran_vector_1")
            {
                // The translation components are added after the matrix product in ConvertCIFSite.
                ProcessCIFFloat(TranslationVector, () => TranslationVector.X, theString);
            }
            else if (item == "_atom_sites_cartn_tran_vector_2")
            {
                ProcessCIFFloat(TranslationVector, () => TranslationVector.Y, theString);
            }
            else if (item == "_atom_sites_cartn_tran_vector_3")
            {
                ProcessCIFFloat(TranslationVector, () => TranslationVector.Z, theString);
            }
            else if (item == "_atom_sites_fract_tran_matrix_11")
            {
                // Matrix item ij writes row i, with j = 1, 2, 3 selecting X, Y and Z.
                ProcessCIFFloat(TransformationMatrix.Row1, () => TransformationMatrix.Row1.X, theString);
            }
            else if (item == "_atom_sites_fract_tran_matrix_12")
            {
                ProcessCIFFloat(TransformationMatrix.Row1, () => TransformationMatrix.Row1.Y, theString);
            }
            else if (item == "_atom_sites_fract_tran_matrix_13")
            {
                ProcessCIFFloat(TransformationMatrix.Row1, () => TransformationMatrix.Row1.Z, theString);
            }
            else if (item == "_atom_sites_fract_tran_matrix_21")
            {
                ProcessCIFFloat(TransformationMatrix.Row2, () => TransformationMatrix.Row2.X, theString);
            }
            else if (item == "_atom_sites_fract_tran_matrix_22")
            {
                ProcessCIFFloat(TransformationMatrix.Row2, () => TransformationMatrix.Row2.Y, theString);
            }
            else if (item == "_atom_sites_fract_tran_matrix_23")
            {
                ProcessCIFFloat(TransformationMatrix.Row2, () => TransformationMatrix.Row2.Z, theString);
            }
            else if (item == "_atom_sites_fract_tran_matrix_31")
            {
                ProcessCIFFloat(TransformationMatrix.Row3, () => TransformationMatrix.Row3.X, theString);
            }
            else if (item == "_atom_sites_fract_tran_matrix_32")
            {
                ProcessCIFFloat(TransformationMatrix.Row3, () => TransformationMatrix.Row3.Y, theString);
            }
            else if (item == "_atom_sites_fract_tran_matrix_33")
            {
                ProcessCIFFloat(TransformationMatrix.Row3, () => TransformationMatrix.Row3.Z, theString);
            }
            else if (item == "_atom_site_occupancy")
            {
                // The lambda's parameter only names the property; the value is read from and
                // written to the ActiveSite field. Only the leading number is kept, so "0.5(1)"
                // stores 0.5 and drops the uncertainty.
                ProcessCIFFloat(ActiveSite => ActiveSite.Occupancy, theString);
            }
            else if (item == "_atom_site_type_symbol")
            {
                if (!string.IsNullOrEmpty(ActiveSite.Symbol)) UnloadActiveSite();
                ActiveSite.Symbol = theString;
            }
            else if (item == "_atom_site_disorder_group")
            {
                // A disorder group of "2" stores 2 and "-1" stores -1; an empty value leaves it
                // unset, and the site later falls into group 0.
                ProcessCIFInt(ActiveSite => ActiveSite.DisorderGroup, theString);
            }
            else if (item == "_atom_site_u_iso_or_equiv")
            {
                // Isotropic U and B are stored separately; ConvertCIFSite prefers anisotropic data
                // and, among isotropic values, U over B.
                ProcessCIFFloat(ActiveSite => ActiveSite.UIso, theString);
            }
            else if (item == "_atom_site_aniso_u_11")
            {
                // U_ij fills row i, column j of UAni; all nine components are stored as given.
                ProcessCIFFloat(ActiveSite.UAni.Row1, () => ActiveSite.UAni.Row1.X, theString);
            }
            else if (item == "_atom_site_aniso_u_12")
            {
                ProcessCIFFloat(ActiveSite.UAni.Row1, () => ActiveSite.UAni.Row1.Y, theString);
            }
            else if (item == "_atom_site_aniso_u_13")
            {
                ProcessCIFFloat(ActiveSite.UAni.Row1, () => ActiveSite.UAni.Row1.Z, theString);
            }
            else if (item == "_atom_site_aniso_u_21")
            {
                ProcessCIFFloat(ActiveSite.UAni.Row2, () => ActiveSite.UAni.Row2.X, theString);
            }
            else if (item == "_atom_site_aniso_u_22")
            {
                ProcessCIFFloat(ActiveSite.UAni.Row2, () => ActiveSite.UAni.Row2.Y, theString);
            }
            else if (item == "_atom_site_aniso_u_23")
            {
                ProcessCIFFloat(ActiveSite.UAni.Row2, () => ActiveSite.UAni.Row2.Z, theString);
            }
            else if (item == "_atom_site_aniso_u_31")
            {
                ProcessCIFFloat(ActiveSite.UAni.Row3, () => ActiveSite.UAni.Row3.X, theString);
            }
            else if (item == "_atom_site_aniso_u_32")
            {
                ProcessCIFFloat(ActiveSite.UAni.Row3, () => ActiveSite.UAni.Row3.Y, theString);
            }
            else if (item == "_atom_site_aniso_u_33")
            {
                ProcessCIFFloat(ActiveSite.UAni.Row3, () => ActiveSite.UAni.Row3.Z, theString);
            }
            else if (item == "_atom_site_b_iso_or_equiv")
            {
                // The B items mirror the U items above and are scaled to U only when the ellipsoid
                // is built in ConvertCIFSite.
                ProcessCIFFloat(ActiveSite => ActiveSite.BIso, theString);
            }
            else if (item == "_atom_site_aniso_b_11")
            {
                ProcessCIFFloat(ActiveSite.BAni.Row1, () => ActiveSite.BAni.Row1.X, theString);
            }
            else if (item == "_atom_site_aniso_b_12")
            {
                ProcessCIFFloat(ActiveSite.BAni.Row1, () => ActiveSite.BAni.Row1.Y, theString);
            }
            else if (item == "_atom_site_aniso_b_13")
            {
                ProcessCIFFloat(ActiveSite.BAni.Row1, () => ActiveSite.BAni.Row1.Z, theString);
            }
            else if (item == "_atom_site_aniso_b_21")
            {
                ProcessCIFFloat(ActiveSite.BAni.Row2, () => ActiveSite.BAni.Row2.X, theString);
            }
            else if (item == "_atom_site_aniso_b_22")
            {
                ProcessCIFFloat(ActiveSite.BAni.Row2, () => ActiveSite.BAni.Row2.Y, theString);
            }
            else if (item == "_atom_site_aniso_b_23")
            {
                ProcessCIFFloat(ActiveSite.BAni.Row2, () => ActiveSite.BAni.Row2.Z, theString);
            }
            else if (item == "_atom_site_aniso_b_31")
            {
                ProcessCIFFloat(ActiveSite.BAni.Row3, () => ActiveSite.BAni.Row3.X, theString);
            }
            else if (item == "_atom_site_aniso_b_32")
            {
                ProcessCIFFloat(ActiveSite.BAni.Row3, () => ActiveSite.BAni.Row3.Y, theString);
            }
            else if (item == "_atom_site_aniso_b_33")
            {
                ProcessCIFFloat(ActiveSite.BAni.Row3, () => ActiveSite.BAni.Row3.Z, theString);
            }

            return true;
        }

        // https://stackoverflow.com/questions/11079481/how-to-use-linq-expression-to-set-property-value

        void ProcessCIFInt<T>(Expression<Func<CIFSite, T>> exp, string theString)
        {
            // Sets an integer property of ActiveSite, named through the expression, from the
            // leading digits of theString; an empty value leaves it untouched. If the property
            // already holds a value, the current site is flushed first so the new value starts a
            // new site. A value with no leading digits, such as a letter, gives an empty match and
            // Convert.ToInt32 throws FormatException.
            if (string.IsNullOrEmpty(theString)) return;

            var memberExp = (exp.Body as MemberExpression);
            if (memberExp != null)
            {
                var propInfo = memberExp.Member as PropertyInfo;

                int? propValue;
                var value = propInfo.GetValue(ActiveSite, null);
                // The property value is boxed, so only a non-null int counts as already set.
                propValue = value as int?;
                if (propValue != null)
                    UnloadActiveSite();

                var match = Regex.Match(theString, @"^-?\d*");
                if (match.Success)
                {
                    propInfo.SetValue(ActiveSite, Convert.ToInt32(match.Value, CultureInfo.InvariantCulture), null);
                }
                else
                {
                    throw new FormatException(string.Format("{0} is not a valid int value.", theString));
                }
            }
            else
            {
                throw new ArgumentException("The expression has to MemberExpression.");
            }
        }

        void ProcessCIFFloat<T>(Expression<Func<CIFSite, T>> exp, string theString)
        {
            if (string.IsNullOrEmpty(theString)) return;

            var memberExp = (exp.Body as MemberExpression);
            if (memberExp != null)
            {
                var propInfo = memberExp.Member as PropertyInfo;

                double? propValue;
                var value = propInfo.GetValue(ActiveSite, null);
                propValue = value as double?;
                if (propValue != null)
                    UnloadActiveSite();

                var match = Regex.Match(theString, @"^-?\d*\.?\d*");
                if (match.Success)
                {
                    propInfo.SetValue(ActiveSite, Convert.ToDouble(match.Value, CultureInfo.InvariantCulture), null);
                }
                else
                {
                    throw new FormatException(string.Format("{0} is not a valid double value.", theString));
                }
            }
            else
            {
                throw new ArgumentException("The expression has to MemberExpression.");
            }
        }
        /// <summary>
        /// Sets one component of vectorValue, named through the expression, with the same
        /// leading-number parse; it fills the transformation matrix rows and the translation
        /// vector.
        /// </summary>
        void ProcessCIFFloat<T>(CMCIFVector vectorValue, Expression<Func<T>> exp, string theString)
        {
            if (string.IsNullOrEmpty(theString)) return;

            var memberExp = (exp.Body as MemberExpression);
            if (memberExp != null)
            {
                var propInfo = memberExp.Member as PropertyInfo;

                double? propValue;
                var value = propInfo.GetValue(vectorValue, null);
                propValue = value as double?;
                if (propValue != null)
                    UnloadActiveSite();

                var match = Regex.Match(theString, @"^-?\d*\.?\d*");
                if (match.Success)
                {
                    propInfo.SetValue(vectorValue, Convert.ToDouble(match.Value, CultureInfo.InvariantCulture), null);
                }
                else
                {
                    throw new FormatException(string.Format("{0} is not a valid double value.", theString));
                }
            }
            else
            {
                throw new ArgumentException("The expression has to MemberExpression.");
            }
        }

        /// <summary>
        /// Sets a component of vector and, when the value carries a parenthesised uncertainty, the
        /// matching component of sigmaVector, both parsed by GetValueAndErrorFromString, which also
        /// applies exponents. A value that fails to parse leaves both unset without an error, and
        /// an already filled component flushes the current site first, as a repeat in a loop row.
        /// </summary>
        void ProcessCIFFloat<T>(CMCIFVector vector, CMCIFVector sigmaVector, Expression<Func<T>> valueExp, Expression<Func<T>> sigmaValueExp, string theString)
        {
            if (string.IsNullOrEmpty(theString)) return;

            var memberExp = (valueExp.Body as MemberExpression);
            if (memberExp != null)
            {
                var valuePropInfo = memberExp.Member as PropertyInfo;

                double? propValue;
                var value = valuePropInfo.GetValue(vector, null);
                propValue = value as double?;
                if (propValue != null)
                    UnloadActiveSite();

                var sigmaValuePropInfo = (sigmaValueExp.Body as MemberExpression).Member as PropertyInfo;

                double dvalue, dsigma;
                bool hasError;
                if (GetValueAndErrorFromString(theString, out dvalue, out dsigma, out hasError))
                {
                    valuePropInfo.SetValue(vector, dvalue, null);
                    if (hasError)
                        sigmaValuePropInfo.SetValue(sigmaVector, dsigma, null);
                }
            }
            else
            {
                throw new ArgumentException("The expression has to MemberExpression.");
            }
        }

        /// <summary>
        /// Stores citation fields for the notes text. Values are trimmed and the text sequences \n
        /// and \r are turned into spaces. Each _publ_author_name is appended, so rows "A" and "B"
        /// of an author loop give "A, B". Year and volume must be plain integers; when parsing
        /// fails TryParse leaves them at 0, and AddCIFStructure then leaves them out.
        /// </summary>
        bool ProcessPublicationItem(string item, string dataString)
        {
            item = item.Trim();

            dataString = dataString.Trim();
            dataString = dataString.Replace(@"\n", " ");
            dataString = dataString.Replace(@"\r", " ");

            if (item == "_publ_section_title")  //Publication title
            {
                PublicationTitle = dataString;
            }
            else if (item == "_publ_author_name")
            {
                if (!string.IsNullOrEmpty(PublicationAuthors))
                {
                    PublicationAuthors = String.Format(CultureInfo.InvariantCulture, "{0}, {1}", PublicationAuthors, dataString);
                }
                else
                {
                    PublicationAuthors = dataString; //First author only
                }
            }
            else if (item == "_publ_section_abstract")
            {
                PublicationAbstract = dataString;
            }
            else if (item == "_journal_name_full" || item == "_citation_journal_full")
            {
                PublicationJournal = dataString;
            }
            else if (item == "_journal_year" || item == "_citation_year")
            {
                if (!int.TryParse(dataString, out PublicationYear))
                {
                    Logger.Instance.WarnFormat("Error parsing publication year {0}", dataString);
                }
            }
            else if (item == "_journal_volume" || item == "_citation_journal_volume")
            {
                if (!int.TryParse(dataString, out PublicationVolume))
                {
                    Logger.Instance.WarnFormat("Error parsing publication volume {0}", dataString);
                }
            }
            else if (item == "_journal_page_first" || item == "_citation_page_first")
            {
                PublicationFirstPage = dataString;
            }
            else if (item == "_journal_page_last" || item == "_citation_page_last")
            {
                PublicationLastPage = dataString;
            }

            return true;
        }

        #endregion

        #region Utils

        /// <summary>
        /// Stores ActiveSite as a finished site and clears it for the next one. With more than one
        /// atom-site loop in the block, it first looks for an existing site that FitsSite accepts:
        /// if both carry labels they must be equal, and if either lacks one the first fitting site
        /// is taken, and the match absorbs ActiveSite through MergeWithSite. Otherwise a clone is
        /// appended, since ActiveSite itself is reused. A coordinate row and a later anisotropic
        /// row both labelled C1 thus end up as one site.
        /// </summary>
        void UnloadActiveSite()
        {
            bool addedToSite = false;

            if (NumAtomSiteLoops > 1)
            {
                foreach (CIFSite site in Sites)
                {
                    if (site.FitsSite(ActiveSite))
                    {
                        if (!string.IsNullOrEmpty(site.Label) && !string.IsNullOrEmpty(ActiveSite.Label))
                        {
                            if (site.Label == ActiveSite.Label)
                            {
                                site.MergeWithSite(ActiveSite);
                                addedToSite = true;
                                break;
                            }
                        }
                        else
                        {
                            site.MergeWithSite(ActiveSite);
                            addedToSite = true;
                            break;
                        }
                    }
                }
            }

            if (!addedToSite)
            {
                Sites.Add(ActiveSite.Clone());
            }
            ActiveSite.Clear();
        }

        #endregion

        /// <summary>
        /// Turns the current block's state into structures: it builds the notes, settles the space
        /// group, converts each site, names the crystal and adds either the crystal or, for
        /// Cartesian data without a matrix, a molecule to Structures. When there are more than two
        /// disorder groups including group 0, hidden extra crystals combine group 0 with each other
        /// group. It ends by clearing the disorder groups and alerting about discarded ellipsoids.
        /// </summary>
        void AddCIFStructure()
        {
            //Create a crystal and store it away as a CMStructure
            string tagForFormattedNotes = string.Empty;
            
            // The notes are first built as text with <b> and <i> tags and line breaks, and
            // converted to RTF further down.
            if (!String.IsNullOrEmpty(ChemicalName))
                tagForFormattedNotes +=  string.Format(CultureInfo.InvariantCulture, @"<b>{0}</b>{1}", ChemicalName, Environment.NewLine);

            if (!string.IsNullOrEmpty(ChemicalFormula))
            {
                ChemicalFormula = CMStructure.TaggedStringForFormulaString(ChemicalFormula);

                tagForFormattedNotes += string.Format(CultureInfo.InvariantCulture, "{0}{1}", ChemicalFormula, Environment.NewLine);
            }

            if (!string.IsNullOrEmpty(PublicationAuthors)
                || !string.IsNullOrEmpty(PublicationTitle)
                || !string.IsNullOrEmpty(PublicationJournal))
            {
                if (tagForFormattedNotes.Length>0) tagForFormattedNotes += Environment.NewLine;
                // The citation reads authors (year) title. journal volume:first - last., each part
                // included only when present, and a zero year or volume left out.
                tagForFormattedNotes +=  "<i>Crystal structure data from: ";

                if (!string.IsNullOrEmpty(PublicationAuthors))    tagForFormattedNotes += string.Format(CultureInfo.InvariantCulture, "{0} ", PublicationAuthors);
                if (PublicationYear > 0)    tagForFormattedNotes += string.Format(CultureInfo.InvariantCulture, "({0}) ", PublicationYear);
                if (!string.IsNullOrEmpty(PublicationTitle))      tagForFormattedNotes += string.Format(CultureInfo.InvariantCulture, "{0}. ", PublicationTitle);
                if (!string.IsNullOrEmpty(PublicationJournal))    tagForFormattedNotes += string.Format(CultureInfo.InvariantCulture, "{0} ", PublicationJournal);
                if (PublicationVolume>0)    tagForFormattedNotes += string.Format(CultureInfo.InvariantCulture, "{0}:", PublicationVolume);
                if (!string.IsNullOrEmpty(PublicationFirstPage))    tagForFormattedNotes += string.Format(CultureInfo.InvariantCulture, "{0} - ", PublicationFirstPage);
                if (!string.IsNullOrEmpty(PublicationLastPage))    tagForFormattedNotes += string.Format(CultureInfo.InvariantCulture, "{0}.", PublicationLastPage);

                tagForFormattedNotes += "</i>" + Environment.NewLine;
            }

            tagForFormattedNotes += "(Imported from a CIF file.)" + Environment.NewLine;

            // get notes as string

            using (var stream = new MemoryStream())
            {
                // The reader wraps the same MemoryStream the RTF is saved into, so the stream is
                // rewound before the RTF is read back as a string for Crystal.Notes.
                using (var reader = new StreamReader(stream))
                {
                    var font = new CMFont("Segoe UI");
                    // ConvertTags turns the tagged text into WPF inlines, which go into a single
                    // paragraph of a FlowDocument whose content is then saved as RTF.
                    IEnumerable<Inline> inlines = StringFormatting.ConvertTags(tagForFormattedNotes, font, null);

                    var flowDoc = new FlowDocument();
                    flowDoc.TextAlignment = TextAlignment.Left;
                    flowDoc.FontSize = font.Size;
                    flowDoc.FontStyle = font.FamilyTypeface.Style;


                    var convertedContent = new Paragraph();
                    convertedContent.Inlines.AddRange(inlines);
                    flowDoc.Blocks.Add(convertedContent);

                    var range = new TextRange(flowDoc.ContentStart, flowDoc.ContentEnd);
                    range.Save(stream, DataFormats.Rtf);

                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    var resultString = reader.ReadToEnd();

                    Crystal.Notes = resultString;
                }
            }


            // With neither operators nor a recognised symbol the structure is built in P 1 after
            // an alert; otherwise DetectSpaceGroup checks the symmetry, and when that fails the
            // symbol is cleared so the operators alone are used.
            if (Crystal.Geps.Count == 0 && HasValidSpacegroup == false)
            {
                ShowAlert("Missing, or unrecognized spacegroup", String.Format(@"This file does not contain a list of symmetry operators or a valid spacegroup symbol. A default spacegroup of 'P 1' will be used instead."));
                Crystal.SpaceGroupSymbol = "P 1";
            }
            else
            {
               if (!Crystal.DetectSpaceGroup())
                {
                    ShowAlert("Spacegroup detection failed!", String.Format(CultureInfo.InvariantCulture, @"Unable to verify the symmetry in this file; ZalsaTor will rely on the {0} general-equivalent positions to build the structure.", Crystal.Geps.Count));
                    Crystal.SpaceGroupSymbol = "";
                }
            }

            // The reciprocal cell must exist before the sites are converted, because anisotropic
            // ellipsoids are built from AStar, BStar and CStar.
            Crystal.CalculateReciprocalCell();

            //We finally get to convert the CIFSite structures into CMSites, which create CMAtoms when the crystal.generate method is run:

            var siteList = new List<CMSite>();

            // The sites built here are also sorted into per-disorder-group lists, used below for
            // the combined structures.
            foreach (CIFSite cifSite in Sites)
            {
                CMSite cmSite = ConvertCIFSite(cifSite);
                if (cmSite != null)
                {
                    // Each converted site also goes into the list for its disorder group, with
                    // group 0 for sites that have none.
                    cmSite.ResetColorAndRadius();
                    siteList.Add(cmSite);

                    //Add it to the site array for that part-number:

                    int partNumber = 0;

                    if (cifSite.DisorderGroup != null)
                    {
                        partNumber = cifSite.DisorderGroup.Value;
                    }

                    List<CMSite> sitesList = SiteArrayForPartNumber(partNumber);
                    if (sitesList == null)
                        sitesList = AddSiteArrayWithPartNumber(partNumber);

                    sitesList.Add(cmSite);
                }
                else
                {
                    Logger.Instance.Warn(String.Format("Error loading crystal site {0}", cifSite.Label));
                    // The first site that fails to convert stops the loop: sites converted so far
                    // are kept and the rest are dropped, with Error already set by ConvertCIFSite.
                    break;
                }
            }

            Crystal.SetSites(siteList);

            //Need a title for the crystal structure: use data_ item if it's set:
            string dataBlockName = CurrentDataBlockName.ToLower();
            // global and ams_data are generic block names, so the file name is used as the
            // structure name instead.
            if (dataBlockName.Equals("global") || dataBlockName.Equals("ams_data"))
            {   //Global is a default value: in fact we need a name much more than we need this
                CurrentDataBlockName = FileName;
            }

            Crystal.Name = CurrentDataBlockName;

            // Without a transformation matrix the Cartesian values cannot be made fractional, so
            // they are kept as atom positions of a molecule.
            if ((UsesCartesianCoordinates == true)  && (TransformationMatrix.Set == false))
            {
                ShowAlert("Missing or incomplete transformation matrix!", string.Format(@"A valid transformation matrix is required to convert Cartesian to fractional coordinates (and to align the unit cell vectors). In the absence of this matrix, the structure will be loaded as a 'molecule'."));
                CMMolecule molecule = ProcessMoleculeWithCrystal(Crystal);
                Structures.Add(molecule);
            }
            else
            {
                ProcessCrystal(Crystal);
                Structures.Add(Crystal);
            }

            //See if there are multiple site arrays: if so, the user might want to create 'full' structures: e.g. full structure for part-number 1 = part-number '0' + part-number 1.

            //How many site-arrays of part numbers are there?

            if (SiteArraysForPartNumbers.Count > 2)
            {
                // The main crystal is renamed whenever there are more than two group lists, but
                // the extra crystals are built only when one of the lists is group 0.
                Crystal.Name += @" [Full Structure]";

                List<CMSite> siteArray0 = SiteArrayForPartNumber(0);

                if (siteArray0 != null)
                {
                    // Keys are strings, so groups are visited in string order, with "10" before
                    // "2".
                    foreach (var pair in SiteArraysForPartNumbers.OrderBy(p => p.Key))
                    {
                        if (pair.Key != "0")
                        {
                            // Each extra crystal is a clone of the main one holding the group 0
                            // sites plus the sites of group N, named with "[Groups 0 + N]",
                            // processed on its own and added hidden.
                            CMCrystal tempCrystal = (CMCrystal)Crystal.Clone();

                            var pn0 = siteArray0.Clone().ToList();

                            List<CMSite> pnN = pair.Value;
                            {
                                var pn1 = pnN.ToList();
                                var allSites = new List<CMSite>();
                                if (pn0 != null)
                                {
                                    allSites.AddRange(pn0);
                                }

                                allSites.AddRange(pn1);
                                tempCrystal.SetSites(allSites);
                                tempCrystal.Name = string.Format(CultureInfo.InvariantCulture, "{0} [Groups 0 + {1}]", CurrentDataBlockName, pair.Key);
                                tempCrystal.Visible = false;
                                ProcessCrystal(tempCrystal);
                                Structures.Add(tempCrystal);
                            }
                        }
                    }
                }
            }

            // Reset site arrays

            ClearDisorderGroups();

            // Did we notice that some ellipsoids are improper in any way?

            if (!string.IsNullOrEmpty(InvalidEllipsoidString))
          {
                // The message gives the number of failed sites and up to nine of their labels,
                // collected in ConvertCIFSite.
                ShowAlert("Invalid data detected!",String.Format( "Invalid thermal ellipsoid data were detected for {0} sites and have been discarded. A diffraction pattern will be plotted, but may not match the expected result. Please check your data for:\\n\\n{1}", NumEllipsoidWarnings, InvalidEllipsoidString));
            }
        }

        /// <summary>
        /// Builds a molecule from the crystal's sites when Cartesian coordinates have no
        /// transformation matrix. Sites are merged and sorted as for a crystal, but each becomes a
        /// CMAtom: AutoMapper copies the descriptor properties, and OrthoCoordinates take the
        /// stored coordinates, which in this path are the unconverted Cartesian values. Bonds are
        /// generated only when the user preference asks for it.
        /// </summary>
        CMMolecule ProcessMoleculeWithCrystal(CMCrystal theCrystal)
        {
            theCrystal.MergeDuplicateSites(false);
            theCrystal.SortSitesByLabel();

            var atoms = new List<CMAtom>();
            foreach (CMSite s in theCrystal.Sites)
            {
                var atom = new CMAtom(s.PrincipalElementSymbol());
                // copy all properties of site to new atom
                Mapper.Map<CMAtomDescriptor, CMAtom>(s, atom);
                atom.OrthoCoordinates = s.FracCoordinates.Clone();
                atoms.Add(atom);
            }

            var molecule = new CMMolecule(theCrystal); //Tell the molecule it's part of a crystal structure...
            molecule.SetAtoms(atoms); //Update the molecule atoms: this will generate the bonds etc. too.

            if (UserPreferences.AutoGenerateBondsOnFileImport)
                molecule.AutoGenerateBonds();

            molecule.RequestAutoScale();//Auto-scale to view...

            molecule.PreviewImage = new CMImage(PreviewImage());
            return molecule;
        }


        /// <summary>
        /// Prepares a crystal for display: merges duplicate sites, honouring the hexagonal-fraction
        /// preference, sorts them by label, calls Generate, adds bonds when the preference asks for
        /// it, requests auto-scaling and stores a preview image.
        /// </summary>
        void ProcessCrystal(CMCrystal theCrystal)
        {
            theCrystal.MergeDuplicateSites(UserPreferences.AutoDetectHexagonalFractions);
            theCrystal.SortSitesByLabel();
            theCrystal.Generate();

            if (UserPreferences.AutoGenerateBondsOnFileImport)
                theCrystal.AutoGenerateBonds();

            theCrystal.RequestAutoScale();

            theCrystal.PreviewImage = new CMImage(PreviewImage());
        }

        /// <summary>
        /// Converts one CIFSite into a CMSite, filling defaults: an empty label becomes "blank", a
        /// missing symbol is derived from the label while a present one goes through
        /// ValidateElementSymbol, and a missing occupancy becomes 1.0. Without coordinates it
        /// records an error and returns null, which stops AddCIFStructure's site loop. It then
        /// copies the uncertainties and builds a thermal ellipsoid from the first available of
        /// anisotropic U, anisotropic B, isotropic U and isotropic B.
        /// </summary>
        CMSite ConvertCIFSite(CIFSite theSite)
        {
            CMSite cmSite = null;

            if (string.IsNullOrEmpty(theSite.Label))
            {
                theSite.Label = "blank";
            }

            if (string.IsNullOrEmpty(theSite.Symbol))
            {
                //Symbol is missing from CIF: we need to derive the element symbol from the label: 

                if (!string.IsNullOrEmpty(theSite.Label))
                    theSite.Symbol = CMElements.ElementSymbolWithSiteLabel(theSite.Label);
                else
                    theSite.Symbol = "?";
            }
            else
            {
                theSite.Symbol = CMElements.ValidateElementSymbol(theSite.Symbol);
            }

            if (theSite.Occupancy == null)
            {
                theSite.Occupancy = 1.0;
            }

            // Each site gets a single occupant, its element symbol with the site's occupancy.
            var symbol = new CMSiteOccupant(theSite.Symbol, theSite.Occupancy.Value);

            CMVector fracCoordinates;

            if (!theSite.FracCoordinates.Set)
            {
                string msg = string.Format("Missing or invalid fractional coordinates for site label: '{0}'", theSite.Label);
                Logger.Instance.Warn(msg);
                WindowLogger.Instance.Info(msg);
                Error = "Error reading CIF file:";
                ErrorDetail = msg;
                return null;
            }
            else
            {
                // Cartesian coordinates become matrix times position plus translation: with the
                // matrix diag(0.2, 0.2, 0.2), position (1, 2, 3) and no translation, the result is
                // (0.2, 0.4, 0.6). Without a matrix they pass through unchanged for the molecule
                // path.
                if (UsesCartesianCoordinates)
                {
                    if (TransformationMatrix.Set)
                    {
                        CMUtils.CMMatrix matrix = TransformationMatrix.Matrix();
                        CMVector translationVector;

                        if (TranslationVector.Set)
                            translationVector = TranslationVector.Vector();
                        else
                            translationVector = new CMVector(0.0, 0.0, 0.0);

                        CMVector orthoCoordinates = theSite.FracCoordinates.Vector();

                        CMVector product = CMMatrixMath.MultiplyVector(matrix, orthoCoordinates);
                        fracCoordinates = CMVectorMath.Add(product, translationVector);
                    }
                    else
                    {
                        fracCoordinates = theSite.FracCoordinates.Vector();
                    }
                }
                else
                {
                    fracCoordinates = theSite.FracCoordinates.Vector();
                }

                // Everything went alright: return new CMSite

                cmSite = new CMSite(fracCoordinates.X, fracCoordinates.Y, fracCoordinates.Z, theSite.Label,
                                    new List<CMSiteOccupant> { symbol }, 0);

                CMVector sigma = cmSite.SigmaFrac;

                // Only uncertainties that were actually read are copied, and any one of them marks
                // the crystal as carrying errors.
                if (theSite.Sigma.X != null)
                {
                    sigma.X = theSite.Sigma.X.Value;
                    Crystal.HasErrors = true;
                }
                if (theSite.Sigma.Y != null)
                {
                    sigma.Y = theSite.Sigma.Y.Value;
                    Crystal.HasErrors = true;
                }
                if (theSite.Sigma.Z != null)
                {
                    sigma.Z = theSite.Sigma.Z.Value;
                    Crystal.HasErrors = true;
                }

                cmSite.SigmaFrac = sigma;

                // ValidateEllipsoid is called on the site before HasEllipsoid decides whether any
                // thermal data is used.
                theSite.ValidateEllipsoid();

                if (theSite.HasEllipsoid())
                {
                    // The choice goes U tensor, B tensor, isotropic U, isotropic B, keyed on
                    // whether the first tensor component or the isotropic value was read.
                    if (theSite.UAni.Row1.X != null)
                    {
                        CMUtils.CMMatrix mat = theSite.UAni.Matrix();
                        var te = CMAnisotropicThermalEllipsoid.Create(mat, Crystal.AStar, Crystal.BStar, Crystal.CStar);

                        cmSite.ThermalEllipsoid = te;
                    }
                    else if (theSite.BAni.Row1.X != null)
                    {
                        CMUtils.CMMatrix mat = theSite.BAni.Matrix();
                        // B equals 8π² times U, so the B tensor is scaled by 1/(8π²) before being
                        // used as a U tensor: a B component of about 0.79 becomes about 0.01.
                        mat = CMMatrixMath.MultiplyScalar(mat, 1 / (8.0 * Math.PI * Math.PI));

                        var te = CMAnisotropicThermalEllipsoid.Create(mat, Crystal.AStar, Crystal.BStar, Crystal.CStar);
                        cmSite.ThermalEllipsoid = te;
                    }
                    else if (theSite.UIso != null)
                    {
                        var te = CMThermalEllipsoid.CreateUIso(theSite.UIso.Value);

                        cmSite.ThermalEllipsoid = te;
                    }
                    else if (theSite.BIso != null)
                    {
                        var te = CMThermalEllipsoid.CreateBIso(theSite.BIso.Value);

                        cmSite.ThermalEllipsoid = te;
                    }
                    else
                    {
                        Logger.Instance.Warn(@"Error at -convertCIFSite: unexpected thermal ellipsoid setting");
                    }

                    // A null ellipsoid is counted and its label appended to InvalidEllipsoidString
                    // for the first nine failures; the tenth appends "..." and later ones only
                    // raise the count.
                    if (cmSite.ThermalEllipsoid == null)
                    {
                        NumEllipsoidWarnings++;
                        if (string.IsNullOrEmpty(InvalidEllipsoidString))
                            InvalidEllipsoidString = "";
                        if (NumEllipsoidWarnings < 10)
                        {
                            InvalidEllipsoidString += string.Format("{0}  ", theSite.Label);
                        }
                        else
                        {
                            if (NumEllipsoidWarnings == 10)
                                InvalidEllipsoidString += "...";
                        }
                    }
                    else
                        Crystal.HasEllipsoids = true;
                }

                return cmSite;
            }
        }

        #region Site Arrays  

        /// <summary>
        /// Looks up a disorder group's list by the group number formatted with the invariant
        /// culture, such as "-1" for group -1, and returns null when the group has no list yet.
        /// </summary>
        List<CMSite> SiteArrayForPartNumber(int partNumber)
        {
            List<CMSite> sitesList;

            string partNum = String.Format(CultureInfo.InvariantCulture, "{0}", partNumber);


            if (SiteArraysForPartNumbers.TryGetValue(partNum, out sitesList))
                return sitesList;

            return null;
        }

        /// <summary>
        /// Creates and registers an empty list for a group, replacing any list already stored under
        /// the same key.
        /// </summary>
        List<CMSite> AddSiteArrayWithPartNumber(int partNumber)
        {
            List<CMSite> siteList;

            siteList = new List<CMSite>();
            string partNum = String.Format(CultureInfo.InvariantCulture, "{0}", partNumber);
            SiteArraysForPartNumbers[partNum] = siteList;
            return siteList;
        }

        /// <summary>
        /// Empties the group lists so the next block's sites are not mixed with this one's.
        /// </summary>
        void ClearDisorderGroups()
        {
            if (SiteArraysForPartNumbers != null)
            {
                SiteArraysForPartNumbers.Clear();
            }
        }

        #endregion

        /// <summary>
        /// Parses a CIF number with an optional exponent and an uncertainty in parentheses, such as
        /// "5.4310(12)" or "1.25E-3(2)". It blanks out E or e, '(' and ')', splits the rest on
        /// spaces and reads the mantissa, exponent and uncertainty digits by position, then scales
        /// the uncertainty by the mantissa's decimal places and applies the exponent to both. It
        /// returns false for an empty string, too few parts or any conversion error, leaving value
        /// at 0 or negative infinity.
        /// </summary>
        bool GetValueAndErrorFromString(string theString,  out double value, out double sigma, out bool hasSigma)
        {
            hasSigma = false;
            value = 0;
            sigma = 0;

            if (string.IsNullOrEmpty(theString)) return false;

            theString = StringUtils.ToUTF8(theString, true);

            int len = theString.Length;
            if (len == 0) return false;

            // scan string for exponents

            int dsigma = 0;
            int nsigma = 0;
            bool hasEX = false;

            char c;
            for (int i = 0; i < len; i++)
            {
                c = theString[i];

                switch (c)
                {
                    case 'E':
                    case 'e':
                        {
                            hasEX = true;
                            // Blanking the markers turns "1.25E-3(2)" into "1.25 -3 2 ", so the
                            // parts separate on spaces; hasEX and hasSigma record which parts are
                            // present.
                            theString = StringUtils.ChangeCharacter(theString, i, ' ');
                            break;
                        }

                    case '(':
                        {
                            hasSigma = true;
                            theString = StringUtils.ChangeCharacter(theString, i, ' ');
                            break;
                        }

                    case ')':
                        {
                            theString = StringUtils.ChangeCharacter(theString, i, ' ');
                            break;
                        }
                }
            }

            // extract values

            int count = 0;
            try
            {
                string[] dataStrings = theString.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                count = dataStrings.Length;

                // Parts are positional: the mantissa first, then the exponent if E was present,
                // then the uncertainty digits if '(' was present.
                if (hasEX && hasSigma)
                {
                    if (dataStrings.Length < 3)
                        return false;

                    value = Convert.ToDouble(dataStrings[0], CultureInfo.InvariantCulture);
                    dsigma = Convert.ToInt32(dataStrings[1], CultureInfo.InvariantCulture);
                    nsigma = Convert.ToInt32(dataStrings[2], CultureInfo.InvariantCulture);
                }
                else if (hasEX)
                {
                    if (dataStrings.Length < 2)
                        return false;

                    value = Convert.ToDouble(dataStrings[0], CultureInfo.InvariantCulture);
                    dsigma = Convert.ToInt32(dataStrings[1], CultureInfo.InvariantCulture);
                }
                else if (hasSigma)
                {
                    if (dataStrings.Length < 2)
                        return false;

                    value = Convert.ToDouble(dataStrings[0], CultureInfo.InvariantCulture);
                    nsigma = Convert.ToInt32(dataStrings[1], CultureInfo.InvariantCulture);
                }
                else
                {
                    if (dataStrings.Length < 1)
                        return false;

                    value = Convert.ToDouble(dataStrings[0], CultureInfo.InvariantCulture);
                }

                if (count == 0)
                {
                    value = double.NegativeInfinity;
                    return false;
                }
            }
            catch
            {
                // Any conversion failure, such as a letter where a number is expected, returns
                // false with value set to negative infinity.
                value = double.NegativeInfinity;
                return false;
            }

            // work out any esd value

            if (hasSigma)
            {
                // The uncertainty counts units of the mantissa's last decimal place, so the
                // decimal places are counted in the first number only, stopping at the first space
                // after a digit. "5.4310(12)" has four, so sigma is 12 / 10^4 = 0.0012; "12(3)"
                // has none, so sigma is 3.
                int numberOfDecimalPlaces = 0;
                int numberString = 0;
                bool sawPoint = false;
                bool done = false;

                for (int i = 0; i < len && !done; i++)
                {
                    switch (theString[i])
                    {
                        case ' ':
                            {
                                if (numberString > 0)
                                    done = true;
                                break;
                            }
                        case '.':
                            {
                                sawPoint = true;
                                break;
                            }
                        case '0':
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                            {
                                numberString++;
                                if (sawPoint)
                                    numberOfDecimalPlaces++;
                                break;
                            }
                        case '/':   // ignore the sigma value from a fraction
                            {
                                break;
                            }
                    }
                }

                if (numberOfDecimalPlaces > 0)
                {
                    sigma = nsigma / Math.Pow(10.0, numberOfDecimalPlaces);
                }
                else
                {
                    sigma = nsigma;
                }
            }

            // multiple value and sigma by the exponent factors if applicable

            if (hasEX)
            {
                // The exponent scales both value and uncertainty: "1.25E-3(2)" gives 1.25 and 0.02
                // before scaling, then 0.00125 and 0.00002.
                double expFactor = Math.Pow(10.0, dsigma);

                value *= expFactor;
                sigma *= expFactor;
            }

            return true;
        }

        /// <summary>
        /// Reports whether only spaces and tabs lie between the start of the line and the character
        /// before the one most recently read, scanning backwards from that character and putting
        /// the cursor back afterwards. It returns false at the first character above space, and
        /// true at a line end or once the position falls to zero or below.
        /// </summary>
        bool IsWhiteSpaceBefore()
        {
            char prevchar = '\0';
            bool done = false;
            bool isWhitespaceBefore = true;

            // start from current character

            int mark = CurrentChar;

            // search backwards until we hit a non-space character or EOF

            while (!done)
            {
                CurrentChar -= 2;

                if (CurrentChar <= 0)
                {
                    break;
                }

                GetChar(out prevchar);
                if (prevchar > ' ')
                {
                    isWhitespaceBefore = false;
                    break;
                }
                else if (IsEndOfLineCharacter(prevchar))
                {
                    break;
                }
            }

            // reset to saved place
            CurrentChar = mark;

            // return result
            return isWhitespaceBefore;
        }

    }
}
