/*
 * Reads a plain-text ICSD crystal record into one crystal structure. LoadData splits the whole
 * text into Lines and walks them with the shared LineIndex cursor. Each entry starts with a
 * four-character card at the indentation of the first usable line, and indented lines below it
 * continue that card. Descriptive cards are gathered as tagged notes, the cell and space group
 * cards set the crystal's parameters, and atom cards go to ReadAtoms, which advances the same
 * cursor and steps back one line when it meets the next card. The crystal is added to Structures
 * only when at least one site was read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.Files
{
  public partial class CMICSDFileImporter : FileImporter
  {
    private StreamReader DataFile;
    private Model.CMCrystal Crystal;
    /// <summary>
    /// Cursor into Lines shared by LoadData and ReadAtoms. A reader that meets the start of the
    /// next card decrements it so the main loop reads that line again.
    /// </summary>
    private int LineIndex;
    private string[] Lines;
    private int NumLines;
    
    #region constant strings

    /// <summary>
    /// Card names are compared with the first four characters after the indentation is removed, so
    /// shorter names are padded with spaces to four characters.
    /// </summary>
    const string kControlCardCollectionNumber = "COL ";
    const string kControlCardDate = "DATE";
    const string kControlCardName = "NAME";
    const string kControlCardMineralName = "MINR";
    const string kControlCardChemicalFormula = "FORM";
    const string kControlCardTitle = "TITL";
    const string kControlCardReference = "REF ";
    const string kControlCardAuthors = "AUT ";
    const string kControlCardCellParameters = "CELL";
    const string kControlCardSpacegroup = "SGR ";
    const string kControlCardAtoms = "At  ";
    const string kControlCardParameters = "PARM";
    const string kControlCardScatteringFactor = "Atom";
    const string kControlCardRemark = "REM ";
    /// <summary>
    /// A card of four spaces is a blank card and is skipped.
    /// </summary>
    const string kControlCardBlank = "    ";
    #endregion

    #region Constructor
    public CMICSDFileImporter() : base(null, false)
    {
      Crystal = null;
    }
    #endregion

    #region FileLoader subclass
    public override bool Import(Stream stream, string name)
    {
      try
      {

        FileName = name;

        // Both the caller's stream and the reader are disposed when loading ends, whether it
        // succeeds or fails.
        using (stream)
        using (DataFile = new StreamReader(stream))
          return LoadData();

      }
      catch (Exception e)
      {
        // Any exception thrown while parsing ends here: it is logged, and the import reports
        // failure.
        Logger.Instance.Warn($"Error importing ICSD file: {e.ToString()}");
      }

      return false;
    }

    public override MemoryStream IconImage()
    {
      return GetIcon("icsd");
    }
    #endregion

    #region Loading
    bool LoadData()
    {
      // An empty stream fails without setting Error.
      if (DataFile.BaseStream.Length == 0)
        return false;
      
      if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
      {
        Error = "Unable to read file!";
        ErrorDetail = $"This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)";
        return false;
      }

      string lineBuffer = DataFile.ReadToEnd();
      // Empty entries are kept so that the indices still match the file's lines; the loops below
      // skip them.
      Lines = lineBuffer.Split(NewLineSeparators, StringSplitOptions.None);
      NumLines = Lines.Count();
      LineIndex = 0;

      string buffer = string.Empty;

      Crystal = NewCrystal();
      Crystal.Name = FileName;

      int offset = 0;
      // The indentation is fixed once, from the first line of at least four characters. Its first
      // character above a space becomes the offset that is stripped from every later card line.
      bool controlCardLocated = false;
      string controlCardValue = string.Empty;
      string notes = string.Empty;

      while (LineIndex < NumLines)
      {
        buffer = Lines[LineIndex++];

        if (string.IsNullOrEmpty(buffer))
          continue;

        if (!controlCardLocated)
        {
          if (buffer.Length < 4)
            continue;

          string ascii = buffer.ToUTF8(false);

          for (int Index = 0; Index < buffer.Length; Index++)
          {
            if (ascii[Index] > ' ')
            {
              offset = Index;
              controlCardLocated = true;
              break;
            }
          }//for
        }

        if (!controlCardLocated)
          continue;

        //Remove the left offset so we can always read the control cards at the left most col. 
        if (offset > 0)
          buffer = buffer.Substring(Math.Min(offset, buffer.Length));

        string controlCard = string.Empty;

        // A line shorter than four characters leaves controlCard empty, and it ends up in the
        // final else, which skips it.
        if (buffer.Length >= 4)
        {
          controlCard = buffer.Substring(0, 4);
          controlCardValue = buffer.Substring(controlCard.Length, buffer.Length - controlCard.Length);
        }

        // Atom, parameter and scattering-factor cards are not merged with their following lines,
        // because their own readers consume those lines. Every other card appends the lines that
        // follow while their character at the offset column is a space or a control character. The
        // first line with a printable character there is pushed back as the next card.
        if (!buffer.StartsWith(kControlCardAtoms) &&
            !buffer.StartsWith(kControlCardParameters) &&
            !buffer.StartsWith(kControlCardScatteringFactor))
        {
          while (LineIndex < NumLines)
          {
            buffer = Lines[LineIndex++];

            if (string.IsNullOrEmpty(buffer) || buffer.Length <= offset)
              continue;

            if (offset > 0 && buffer.Length > (offset + 4))
              buffer = buffer.Substring(0, (offset + 4));

            string ascii = buffer.ToUTF8();

            if (ascii[offset] < '!')
              controlCardValue += buffer;
            else
            {
              LineIndex--;
              break;
            }
          }//while
        }//if

        // Descriptive cards are collected as text tagged with <b>, which TaggedTextToRTF converts
        // once all lines are read. Each entry is followed by a blank line, except remarks.
        if (controlCard.Equals(kControlCardCollectionNumber))
        {
          notes += string.Format(CultureInfo.InvariantCulture, "Imported from an ICSD file: {0}", controlCardValue);
          notes += Environment.NewLine;
          notes += Environment.NewLine;
        }
        else if (controlCard.Equals(kControlCardDate))
        {
          notes += string.Format(CultureInfo.InvariantCulture, "<b>Date:</b> {0}", controlCardValue);
          notes += Environment.NewLine;
          notes += Environment.NewLine;
        }
        else if (controlCard.Equals(kControlCardName))
        {
          notes += string.Format(CultureInfo.InvariantCulture, "<b>Name:</b> {0}", controlCardValue);
          notes += Environment.NewLine;
          notes += Environment.NewLine;
        }
        else if (controlCard.Equals(kControlCardMineralName))
        {
          notes += string.Format(CultureInfo.InvariantCulture, "<b>Mineral Name:</b> {0}", controlCardValue);
          notes += Environment.NewLine;
          notes += Environment.NewLine;
        }
        else if (controlCard.Equals(kControlCardChemicalFormula))
        {
          notes += string.Format(CultureInfo.InvariantCulture, "<b>Formula:</b> {0}", controlCardValue);
          notes += Environment.NewLine;
          notes += Environment.NewLine;
        }
        else if (controlCard.Equals(kControlCardBlank))
        {
          continue;
        }
        else if (controlCard.Equals(kControlCardTitle))
        {
          notes += string.Format(CultureInfo.InvariantCulture, "<b>Title:</b> {0}", controlCardValue);
          notes += Environment.NewLine;
          notes += Environment.NewLine;
        }
        else if (controlCard.Equals(kControlCardReference))
        {
          notes += string.Format(CultureInfo.InvariantCulture, "<b>Reference:</b> {0}", controlCardValue);
          notes += Environment.NewLine;
          notes += Environment.NewLine;
        }
        else if (controlCard.Equals(kControlCardAuthors))
        {
          notes += string.Format(CultureInfo.InvariantCulture, "<b>Authors:</b> {0}", controlCardValue);
          notes += Environment.NewLine;
          notes += Environment.NewLine;
        }
        else if (controlCard.Equals(kControlCardCellParameters))
        {
          // A cell or space group card that cannot be read stops the whole import, with Error
          // already set by the reader.
          if (!ReadCellParameters(controlCardValue))
            return false;
        }
        else if (controlCard.Equals(kControlCardSpacegroup))
        {
          if (!ReadSymmetry(controlCardValue))
            return false;
        }
        else if (controlCard.Equals(kControlCardAtoms))
        {
          // The atom card passes the line from the card name on, while PARM passes only the text
          // after it. ReadAtoms measures its margin from that text's leading whitespace.
          if (!ReadAtoms(buffer))
            return false;
        }
        else if (controlCard.Equals(kControlCardParameters))
        {
          if (!ReadAtoms(controlCardValue))
            return false;
        }
        else if (controlCard.Equals(kControlCardScatteringFactor))
        {
          //no need to read scattering factors, skip these lines:
          while (LineIndex < NumLines)
          {
            // Scattering-factor lines are skipped until a printable character appears at the
            // offset column. That line is pushed back for the outer loop.
            buffer = Lines[LineIndex++];

            if (buffer.Length <= offset)
              continue;

            string ascii = buffer.ToUTF8();
            if (ascii[offset] >= '!')
            {
              LineIndex--;
              break;
            }
          }//while
        }
        else if (controlCard.Equals(kControlCardRemark))
        {
          notes += string.Format(CultureInfo.InvariantCulture, "<b>Notes:</b> {0}", controlCardValue);
          notes += Environment.NewLine;
        }
        else
        {
          continue;
        }

      } //while

      // When no site was read, the notes and parameters are dropped and the import fails.
      if (Crystal.Sites != null && Crystal.Sites.Count > 0)
      {
        Crystal.Notes = this.TaggedTextToRTF(notes);
        Crystal.PreviewImage = new CMImage(PreviewImage());
        // Generate runs after the notes and preview are set and before the optional bond
        // generation, which works on the generated structure.
        Crystal.Generate();
        if (UserPreferences.AutoGenerateBondsOnFileImport)
        {
          Crystal.AutoGenerateBonds();
        }
        Structures.Add(Crystal);
        return true;
      }
      else
      {
        return false;
      }

    }

    bool ReadCellParameters(string buffer)
    {
      string utfCText = buffer.ToUTF8();     
      string str = utfCText;

      // Bracketed uncertainties are removed first. Every character other than a sign, comma, dot
      // or digit is then turned into a space, so labels such as "a=" become separators.
      DeleteBracketedTextInCString(ref str);
      int I = 0;
      char c;
      while (I < str.Length)
      {
        c = str[I];

        switch (c)
        {
          case '+':
          case ',':
          case '-':
          case '.':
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
            break;
          default:
            str = str.ChangeCharacter(I, ' ');
            break;
        }
        I++;
      }

      double margin = 0.0;
      double A = margin, B = margin, C = margin, Alpha = margin, Beta = margin, Gamma = margin;

      bool success = true;
      // At least six numbers are needed, in the order a, b, c, alpha, beta, gamma; any extra
      // numbers are ignored. For example, "5.431(2) 5.431(2) 5.431(2) 90. 90. 90." gives a = b = c
      // = 5.431 and all angles 90.
      string[] values = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // AllowThousands with the invariant culture reads "1,234" as 1234.
      NumberStyles numberStyle = NumberStyles.Float | NumberStyles.AllowThousands;
      if (values.Length < 6)
      {
        success = false;
      }
      else
      {
        if (!double.TryParse(values[0], numberStyle, CultureInfo.InvariantCulture, out A))
          success = false;
        if (!double.TryParse(values[1], numberStyle, CultureInfo.InvariantCulture, out B))
          success = false;
        if (!double.TryParse(values[2], numberStyle, CultureInfo.InvariantCulture, out C))
          success = false;
        if (!double.TryParse(values[3], numberStyle, CultureInfo.InvariantCulture, out Alpha))
          success = false;
        if (!double.TryParse(values[4], numberStyle, CultureInfo.InvariantCulture, out Beta))
          success = false;
        if (!double.TryParse(values[5], numberStyle, CultureInfo.InvariantCulture, out Gamma))
          success = false;
      }

      if (success)
      {
        Crystal.A = A;
        Crystal.B = B;
        Crystal.C = C;
        Crystal.Alpha = Alpha;
        Crystal.Beta = Beta;
        Crystal.Gamma = Gamma;
        return true;
      }
      else
      {
        Error = "Error reading cell parameters from ICSD file at line:";
        ErrorDetail = buffer;
        return false;
      }
    }

    bool ReadSymmetry(string buffer)
    {
      string utfCText = buffer.ToUTF8();
      string str = utfCText;

      string spaceGroupName = string.Empty;

      int I, start, K, J, spaceGroupNumber;
      int endofline, reverseOrHex;

      // When a "(" appears after the first character, the text between it and the next ")" is
      // taken as the symbol as it stands, and no conversion is attempted.
      if ((I = str.IndexOf("(")) > 0)
      {
        K = 0;
        while (str[I = I + 1] != ')')
        {
          spaceGroupName = spaceGroupName + str[I];
          if (K > 18)
          {
            break;
          }
        }

        Crystal.SpaceGroupSymbol = spaceGroupName.FromUTF8();

        return true;
      }
      else
      {
        start = 0;
        endofline = str.Length;
        I = 0;
        // The symbol starts at the first capital letter within the first 80 characters, or at
        // index 0 if there is none.
        while (I < 80 && I < str.Length)
        {
          if (str[I] >= 'A' && str[I] <= 'Z')
          {
            start = I;
            break;
          }

          I++;
        }

        I = start;
        while (I < 80 && I < str.Length)
        {
          // The symbol ends at the first blank that is followed by another blank or by the end of
          // the text, so single spaces inside it are kept. For example, in "P 21/c  Z=4" the end
          // falls at index 6, which gives "P 21/c".
          if (str[I] <= ' ' && (I + 1 >= str.Length || str[I + 1] <= ' '))
          {
            endofline = I;
            break;
          }

          I++;
        }

        Crystal.LatticeType = str[start];

        J = 0;
        I = start;
        while (I < endofline && I < str.Length)
        {
          spaceGroupName = spaceGroupName + str[I];
          if (J >= 20)
          {
            break;
          }
          I++;
        }

        J = spaceGroupName.Length - 1;
        reverseOrHex = 0;
        // A trailing S or s sets the flag to 1, and a trailing Z or z sets it to 2.
        // ConvertSpacegroupSymbol receives this flag and the name by reference.
        if (spaceGroupName[J] == 'S' || spaceGroupName[J] == 's')
        {
          reverseOrHex = 1;
        }
        else if (spaceGroupName[J] == 'Z' || spaceGroupName[J] == 'z')
        {
          reverseOrHex = 2;
        }

        // An unrecognised symbol is replaced by "P 1" after an alert, so the import carries on.
        if (CMSpaceGroups.ConvertSpacegroupSymbol(ref spaceGroupName, ref reverseOrHex) == false)
        {
          ShowAlert("Error reading spacegroup in ICSD file", $"Cannot understand spacegroup '{spaceGroupName}'. A default 'P 1' spacegroup will be used instead.");

          spaceGroupName = "P 1";
        }

        Crystal.SpaceGroupSymbol = spaceGroupName.FromUTF8();

        return true;
      }
    }

    /// <summary>
    /// Reads the indented lines under an atom card, one site per line: the label, then the
    /// oxidation state and the Wyckoff site (multiplicity and letter), then x, y, z and the site
    /// occupancy, each number possibly followed by a bracketed uncertainty. A line whose label
    /// names a site already read (the thermal parameters under PARM) adds nothing. The first line
    /// with a printable character at the margin is pushed back as the next card.
    /// </summary>
    bool ReadAtoms(string buffer)
    {
      // The working list starts from the sites already on the crystal, so labels read under an
      // earlier card count as duplicates.
      var sites = Crystal.Sites.ToList();
      int margin = buffer.Length - buffer.TrimStart().Length;
      while (LineIndex < NumLines)
      {
        string line = Lines[LineIndex++];
        if (string.IsNullOrWhiteSpace(line))
          continue;
        string ascii = line.ToUTF8();
        if (ascii.Length > margin && ascii[margin] > ' ')
        {
          LineIndex--;
          break;
        }

        DeleteBracketedTextInCString(ref ascii);
        string[] words = ascii.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 4 || sites.Any(site => site.Label == words[0]))
          continue;

        // The coordinates follow the Wyckoff letter ("4 a" or "4a"); without one they are the
        // three numbers after the label.
        int first = 1;
        // Example: in "Si1 Si4+ 8 a 0.125 0.25 0.5 1." the word "a" is at index 3, so first is 4
        // and x is 0.125. With "8a" instead, the Wyckoff word is at index 2 and first is 3.
        for (int i = 1; i < words.Length; i++)
        {
          string w = words[i];
          if (char.IsLetter(w[w.Length - 1]) && (w.Length == 1 || char.IsDigit(w[0])))
          {
            first = i + 1;
            break;
          }
        }
        // Lines that lack three numbers after the Wyckoff word are skipped rather than treated as
        // errors.
        if (words.Length < first + 3)
          continue;

        double x, y, z, occupancy = 1.0;
        if (!double.TryParse(words[first], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
            !double.TryParse(words[first + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
            !double.TryParse(words[first + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
        {
          Error = "Error reading atoms from ICSD file at line:";
          ErrorDetail = line;
          return false;
        }
        if (words.Length > first + 3)
          double.TryParse(words[first + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out occupancy);

        // Each new site is numbered from 1 in the order it joins the list.
        sites.Add(new Model.CMSite(words[0].FromUTF8(), occupancy, new CMVector(x, y, z), sites.Count + 1));
      }
      Crystal.SetSites(sites);
      return true;
    }

    void DeleteBracketedTextInCString(ref string cs)
    {
      int openPos;
      // Each pass removes the text from the first "(" through the first ")". Replace also deletes
      // every other copy of that same text. An unclosed "(" removes everything from it to the end.
      // For example, "5.431(2)" becomes "5.431".
      while ((openPos = cs.IndexOf("(")) > 0)
      {
        int closePos = cs.IndexOf(")");
        if (closePos != -1)
        {
          string removeStr = cs.Substring(openPos, (closePos - openPos) + 1);
          cs = cs.Replace(removeStr, "");
        }
        else
        {
          string remainderStr = cs.Substring(openPos);
          cs = cs.Replace(remainderStr, "");
        }
      }
    }
    #endregion
  }
}
