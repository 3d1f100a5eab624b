/*
 * Turns compact chemical formula strings into element-to-amount dictionaries, writes the
 * structure's visible atoms to several text file formats, keeps the list of coordination
 * polyhedra, and finds candidate bonds by distance. Each file writer opens its path with
 * FileMode.Create, converts each atom's fractional coordinates to Cartesian ones through
 * FracToOrthoTransformationMatrix, and writes one line per atom. Many export and report methods
 * are virtual, with empty or placeholder bodies for subclasses to override. The polyhedron methods
 * each build a complete new list and pass it to SetPolyhedra. Bond finding first compacts the
 * atoms with TurboAtomsWithCount, then NewBondsForSpecification matches atoms by symbol and tests
 * squared distances against each specification's range.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using AlreDor.Utils;
using CMUtils;

#endregion
namespace AlreDor.Model
{
	public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
	{
		#region - Formula parsing -
        /// <summary>
        /// Parses a formula such as "Fe2O3" into {Fe: 2, O: 3}, with 1 as the default amount. It
        /// returns null for null or empty input, for input with no letters or digits, and when the
        /// parsed symbols do not use up every letter of the input. Input that still contains a
        /// space after trimming goes to the space-delimited parser.
        /// </summary>
        public static Dictionary<string, double> DictionaryWithArbitraryFormulaString(string formulaString)
        {
            if (string.IsNullOrEmpty(formulaString))
                return null;

            // Only trailing whitespace is trimmed, so "Fe2O3 " stays on this parser while "Fe 2 O
            // 3" goes to the space-delimited one.
            formulaString = formulaString.TrimEnd();
            if (formulaString.Contains(" "))
                return DictionaryWithSpaceDelimitedFormulaString(formulaString);

            string utfFormula = StringUtils.ToUTF8(formulaString, true);
            Dictionary<string, double> formulaDict = new Dictionary<string, double>();
            string cleanFormula = string.Empty;
            int letterCount = 0;

            int charIndex = 0;
            while (charIndex < utfFormula.Length)
            {
                char c = utfFormula[charIndex++];
                // Only letters, digits and '.' are kept, so brackets are dropped and not expanded:
                // "Ca(OH)2" becomes "CaOH2" and parses as Ca 1, O 1, H 2.
                if (char.IsLetter(c) || char.IsDigit(c) || c == '.')
                {
                    cleanFormula += c.ToString();
                    // Every kept letter is counted here so the final check can compare it with the
                    // total length of the parsed symbols.
                    if (char.IsLetter(c)) letterCount++;
                }
            }

            int length = cleanFormula.Length;
            if (length == 0)
                return null;

            // Only a lowercase first character is capitalised, so "fe2o3" becomes "Fe2o3". The
            // later 'o' is then never read as an element, and the letter check rejects the whole
            // formula.
            if (cleanFormula[0] >= 'a' && cleanFormula[0] <= 'z')
            {
                cleanFormula = char.ToUpper(cleanFormula[0]) + cleanFormula.Substring(1);
            }

            charIndex = 0;
            // Each uppercase letter starts a symbol, and characters not used by a symbol or its
            // number are skipped. Skipped letters are what make the letter check fail.
            while (charIndex < length)
            {
                string element = string.Empty;
                double amount = 1.0;
                char c = cleanFormula[charIndex++];
                if (!char.IsUpper(c))
                    continue;

                element += c.ToString();
                // A symbol takes at most one following lowercase letter, so every key is one or
                // two letters long.
                if (cleanFormula.Length > charIndex)
                {
                    // Reading ahead moves charIndex past the next character. If that character is
                    // not lowercase, the decrement below steps back so the number scan still sees
                    // it.
                    char next = cleanFormula[charIndex++];
                    if (char.IsLower(next))
                        element += next.ToString();
                    else
                        charIndex--;
                }

                if (charIndex < length)
                {
                    // The amount is the longest run of digits and dots straight after the symbol,
                    // so "O2.5" gives 2.5. A run that does not parse, such as "1.2.3", leaves
                    // amount at 0 because TryParse failed, but the index still moves past the run.
                    string numberString = new string(cleanFormula.Substring(charIndex).TakeWhile(n => char.IsDigit(n) || n == '.').ToArray());
                    if (numberString.Length > 0)
                    {
                        double.TryParse(numberString, NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
                        charIndex += numberString.Length;
                    }
                }

                string key = StringUtils.FromUTF8(element);
                double existingAmount;
                // A repeated element adds its amounts together: "CH3CH3" gives C 2, H 6.
                if (formulaDict.TryGetValue(key, out existingAmount))
                {
                    amount += existingAmount;
                }
                formulaDict[key] = amount;
            }

            int keyLetterCount = 0;
            foreach (string key in formulaDict.Keys)
            {
                keyLetterCount += key.Length;
            }

            // Example: "Fe2O3" has 3 letters, and Fe plus O account for 3, so the dictionary is
            // returned. "Fe2o3" has 3 letters but only Fe was parsed (2 letters), so the result is
            // null.
            return keyLetterCount == letterCount ? formulaDict : null;
        }

        /// <summary>
        /// Adds all amounts, so the dictionary for "Fe2O3" gives 5. The dictionary must not be
        /// null, and the parser above can return null.
        /// </summary>
        public static double FormulaSumForDictionary(Dictionary<string, double> formulaDict)
        {
            double sum = 0.0;
            foreach (double amount in formulaDict.Values)
            {
                sum += amount;
            }
            return sum;
        }
		#endregion
		#region - String preparation for export -
		/// <summary>
		/// The base coordinate, coordination, distance and distortion text methods return a
		/// placeholder message until a subclass overrides them.
		/// </summary>
		public virtual string CoordinatesString()
		{
			return "Subclass method passed to superclass";
		}

		public virtual string VisibleCoordinationString()
		{
			return "Subclass method passed to superclass";
		}

		/// <summary>
		/// For a molecule the base returns a note naming the structure in place of the placeholder.
		/// </summary>
		public virtual string CrystalCoordinationString()
		{
			if (IsMolecule)
			{
				return string.Format(CultureInfo.InvariantCulture, "({0} is a molecule)", Name);
			}

			return "Subclass method passed to superclass";
		}

		public virtual string DistancesAndAnglesString()
		{
			return "Subclass method passed to superclass";
		}

		public virtual string PolyhedralDistortionIndicesString()
		{
			if (IsMolecule)
			{
				return string.Format(CultureInfo.InvariantCulture, "({0} is a molecule)", Name);
			}

			return "Subclass method passed to superclass";
		}
		#endregion
		#region - Writing and Exporting Files -
		/// <summary>
		/// Writes the atom count on the first line, then one line per visible atom: symbol, 1-based
		/// serial, then x y z with six decimals. If there are no visible atoms, the file has
		/// already been created and is left empty.
		/// </summary>
		public virtual void WriteChem3D(string path, string title)
		{
            using (Stream stream = new FileStream(path, FileMode.Create))
            {
                using (var writer = new StreamWriter(stream))
                {
                    var visibleAtoms = VisibleAtoms.ToList();
					if (visibleAtoms == null || visibleAtoms.Count == 0) return;

                    // The transformation matrix is built once and applied to every atom.
                    CMMatrix fracToOrthoTransform = FracToOrthoTransformationMatrix();

                    writer.WriteLine("{0}", visibleAtoms.Count);

                    int atomIndex = 0;
                    foreach (var atom in visibleAtoms)
                    {
                        // Fractional coordinates times the matrix give Cartesian coordinates. The
                        // serial is incremented inside the format call, so the first atom is
                        // numbered 1.
                        CMVector oCoord = CMMatrixMath.MultiplyVector(fracToOrthoTransform, atom.FracCoordinates);
                        writer.WriteLine("{0} {4} {1:F6} {2:F6} {3:F6}", atom.PrincipalElementSymbol(), oCoord.X, oCoord.Y, oCoord.Z, ++atomIndex);
                    }

                }
            }
        }

        /// <summary>
        /// In the base class the CIF, CMTX, VASP, RMC, CASTEP and DL_POLY writers do nothing and
        /// create no file.
        /// </summary>
        public virtual void WriteCIF(string path, string title)
		{
		}

		public virtual void WriteCMTX(string path, string title, string version)
		{
		}

		public virtual void WriteVASP(string path, string title)
		{
		}

		public virtual void WriteRMC(string path, string title, string version)
		{
		}

		public virtual void WriteCASTEPCell(string path, string title, string version)
		{
		}

		/// <summary>
		/// The header, body and footer must be written in this order, because the footer closes the
		/// CENTER, BODY and HTML tags that the header opened. The using blocks flush and close the
		/// file.
		/// </summary>
		public virtual void WriteHTML(string path, string title)
		{
            using (Stream stream = new FileStream(path, FileMode.Create))
            {
                using (var writer = new StreamWriter(stream))
                {
                    WriteHTMLHeader(writer, title);
                    WriteHTML(writer);
                    WriteHTMLFooter(writer);
                }
            }
        }

        /// <summary>
        /// The report body hook writes nothing in the base class, so a base report holds only the
        /// header and footer.
        /// </summary>
        protected virtual void WriteHTML(StreamWriter file)
		{
		}

		/// <summary>
		/// Writes the document type, a head carrying the title, and a heading that says whether the
		/// structure is molecular or crystal. It then writes the model name and, if StringNotes is
		/// not empty, a one-cell table holding the notes as HTML paragraphs.
		/// </summary>
		protected virtual void WriteHTMLHeader(StreamWriter writer, string title)
		{
			string fixTitle = StringUtils.ToUTF8(title, true);

			writer.WriteLine("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\"");
			writer.WriteLine("        \"http://www.w3.org/TR/html4/loose.dtd\">");
			writer.WriteLine("<HTML>");
			writer.WriteLine("\t<HEAD>");
			writer.WriteLine("\t\t<META NAME=\"GENERATOR\" CONTENT=\"ZalsaTor X for Windows\">");
			writer.WriteLine("\t\t<TITLE>{0}</TITLE>", fixTitle);
			writer.WriteLine("\t</HEAD>\n");
			writer.WriteLine("\t<BODY BGCOLOR=\"#FFFFFF\">");
			writer.WriteLine("\t\t<CENTER>");
			writer.Write("\t\t\t<FONT SIZE=\"-1\">ZalsaTor ");
			if (IsMolecule)
				writer.Write("Molecular ");
			else
				writer.Write("Crystal ");
			writer.WriteLine("Structure Report</FONT>");
			writer.WriteLine("\t\t\t<H1>{0}</H1>", fixTitle);
			writer.WriteLine("\t\t\t<P>{0} Model</P>", StringUtils.ToUTF8(Name, true));
			writer.WriteLine("\t\t\t<br><br>");
			if (!string.IsNullOrEmpty(StringNotes))
			{
				writer.WriteLine("\t\t\t<TABLE WIDTH=\"{0}\" BGCOLOR=\"{1}\" BORDER=\"{2}\" CELLSPACING=\"{3}\" CELLPADDING=\"{4}\">", kHTMLTableWidth, kHTMLTableBorderColor, 0, 1, 3);
				writer.WriteLine("\t\t\t\t<TR><TD BGCOLOR=\"#FFFFFF\">");
				writer.Write("\t\t\t\t\t<P>");
				string strNote = StringNotes;

				// The ampersand is replaced before any entity is added. Otherwise the '&' in
				// "&deg;" or "&lt;" would itself become "&amp;". Dashes become "--" first, and
				// they contain no characters that are replaced later.
				const string DEGREE_SYM = "°";
				const string ANGSTROM_SYM = "Å";
				const string EN_DASH = "–";
				const string EM_DASH = "—";
				const string AMPERSAND = "&";
				const string QUOTE = "\"";
				const string SINGLE_QUOTE = "'";
				const string MORE_THAN = ">";
				const string LESS_THAN = "<";
				const string LEFT_SINGLE_QUOTE = "‘";
				const string RIGHT_SINGLE_QUOTE = "’";
				const string LEFT_DOUBLE_QUOTE = "“";
				const string RIGHT_DOUBLE_QUOTE = "”";
				strNote = strNote.Replace(EN_DASH, "--");
				strNote = strNote.Replace(EM_DASH, "--");
				strNote = strNote.Replace(AMPERSAND, "&amp;");
				strNote = strNote.Replace(DEGREE_SYM, "&deg;");
				strNote = strNote.Replace(ANGSTROM_SYM, "&Aring;");
				strNote = strNote.Replace(QUOTE, "&quot;");
				strNote = strNote.Replace(SINGLE_QUOTE, "&#x27;");
				strNote = strNote.Replace(MORE_THAN, "&gt;");
				strNote = strNote.Replace(LESS_THAN, "&lt;");
				strNote = strNote.Replace(LEFT_DOUBLE_QUOTE, "&ldquo;");
				strNote = strNote.Replace(RIGHT_DOUBLE_QUOTE, "&rdquo;");
				strNote = strNote.Replace(LEFT_SINGLE_QUOTE, "&lsquo;");
				strNote = strNote.Replace(RIGHT_SINGLE_QUOTE, "&rsquo;");

				// charCount counts the characters written since the last line break, after the
				// entity replacement. The first space reached after more than 80 characters
				// becomes a newline in the HTML source, which a browser still shows as a space.
				for (int charCount = 0, i = 0; i < strNote.Length; i++, charCount++)
				{
					char c = strNote[i];
					switch (c)
					{
						// Each '\n' or '\r' on its own closes the paragraph and opens a new one,
						// so a "\r\n" pair leaves an empty paragraph between the two.
						case '\n':
						case '\r':
							writer.Write("</P>\n\t\t\t\t\t<P>");
							charCount = 0;
							break;

						// A tab becomes four non-breaking spaces but advances charCount by one
						// only.
						case '\t':
							writer.Write("&nbsp;&nbsp;&nbsp;&nbsp;");
							break;

						case ' ':
							if (charCount > 80)
							{
								writer.Write("\n\t\t\t\t\t");
								charCount = 0;
							}
							else
								writer.Write("{0}", c);
							break;

						default:
							writer.Write("{0}", c);
							break;
					}
				}
				writer.WriteLine("\t\t\t\t\t</P>");
				writer.WriteLine("\t\t\t\t</TD></TR>");
				writer.WriteLine("\t\t\t</TABLE>");
			}
			writer.WriteLine("\t\t\t<br>");
		}

		protected virtual void WriteHTMLFooter(StreamWriter writer)
		{
			writer.WriteLine("\t\t\t<br>");
			writer.WriteLine("\t\t\t<TABLE WIDTH=\"{0}\" BORDER=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\">", kHTMLTableWidth);
			writer.WriteLine("\t\t\t\t<TR><TD ALIGN=\"CENTER\">");
			writer.WriteLine("\t\t\t\t<HR>");
			writer.WriteLine("\t\t\t\t");
			writer.WriteLine("\t\t\t\t<FONT SIZE=\"-1\">");
			writer.WriteLine("\t\t\t\t\tThis page was created by ZalsaTor X for Windows<br>");
			writer.WriteLine("\t\t\t\t\t<A HREF=\"https://www.zalsator.example\">www.zalsator.example</A>");
			writer.WriteLine("\t\t\t\t</FONT>");
			writer.WriteLine("\t\t\t\t</TD></TR>");
			writer.WriteLine("\t\t\t</TABLE>");
			writer.WriteLine("\t\t</CENTER>");
			writer.WriteLine("\t</BODY>");
			writer.WriteLine("</HTML>");
		}

		/// <summary>
		/// Writes HEADER and REMARK lines, then an ATOM record for each visible atom, then CONECT
		/// records. With no visible atoms, the file ends after the remarks.
		/// </summary>
		public virtual void WritePDB(string path, string title)
		{
            using (Stream stream = new FileStream(path, FileMode.Create))
            {
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine("HEADER    {0}    ", StringUtils.ToUTF8(title, true));
                    writer.WriteLine("REMARK   1");
                    writer.WriteLine("REMARK   1 This file was generated by ZalsaTor X for Windows");
                    writer.WriteLine("REMARK   1 http://zalsator.example");
                    writer.WriteLine("REMARK   1");

                    var visibleAtoms = VisibleAtoms.ToList();
					if (visibleAtoms == null || visibleAtoms.Count == 0) return;

                    CMMatrix fracToOrthoTransform = FracToOrthoTransformationMatrix();

                    int atomIndex = 0;
                    foreach (var atom in visibleAtoms)
                    {
                        string symbol = atom.PrincipalElementSymbol();
                        string utf8Symbol = StringUtils.ToUTF8(symbol, true);
                        string elemString = string.Empty;
                        // The element field is always two characters: "C" becomes " C", "Fe" stays
                        // "Fe", and longer symbols are cut to their first two characters.
                        if (utf8Symbol.Length < 2)
                        {
                            elemString += " ";
                            elemString += utf8Symbol[0];
                        }
                        else
                        {
                            elemString += utf8Symbol[0];
                            elemString += utf8Symbol[1];
                        }

                        CMVector oCoord = CMMatrixMath.MultiplyVector(fracToOrthoTransform, atom.FracCoordinates);
                        // The record uses fixed columns: a serial 5 wide, the element field,
                        // residue MOL, coordinates 8 wide with 3 decimals, then occupancy 1.00 and
                        // temperature factor 0.00, each 6 wide with 2 decimals. The element field
                        // is repeated near the end.
                        writer.WriteLine("ATOM  {0,5} {1,2}   MOL H   0    {2,8:F3}{3,8:F3}{4,8:F3}{5,6:F2}{6,6:F2}          {7,2}0 ", ++atomIndex, elemString, oCoord.X, oCoord.Y, oCoord.Z, 1.00, 0.00, elemString);
                    }

                    // This map gives each visible atom the same 1-based serial it got in its ATOM
                    // record, so CONECT lines match those serials. Neighbours not found in the map
                    // are skipped.
                    Dictionary<CMAtom, int> atomToIndex = new Dictionary<CMAtom, int>();
                    atomIndex = 0;
                    foreach (var atom in visibleAtoms)
                    {
                        atomToIndex.Add(atom, ++atomIndex);
                    }

                    string bondsString = string.Empty;
                    atomIndex = 0;
                    foreach (var atom in visibleAtoms)
                    {
                        ++atomIndex;
                        List<CMAtom> primaryNeighbours = PrimaryBondedNeighbours(atom);
                        if (primaryNeighbours == null || primaryNeighbours.Count == 0) continue;

                        // A CONECT line holds at most four neighbour serials, and more neighbours
                        // start a new line for the same atom. Example: atom 3 bonded to 1, 2, 4,
                        // 5, 6 and 7 gives "CONECT    3    1    2    4    5" and then "CONECT    3
                        // 6    7".
                        int conectCount = 0;
                        foreach (var neighbour in primaryNeighbours.Where(b => b.Visible))
                        {
                            int neighbourIndex;
                            if (!atomToIndex.TryGetValue(neighbour, out neighbourIndex)) continue;

                            if (conectCount == 0)
                            {
                                // The line text is started again only when the first serial of a
                                // new line is added. A full line has already been written and
                                // conectCount reset before this.
                                bondsString = string.Format("CONECT{0,5}", atomIndex);
                            }
                            string newBondString = string.Format("{0,5}", neighbourIndex);
                            bondsString += newBondString;
                            conectCount++;
                            if (conectCount == 4)
                            {
                                writer.WriteLine("{0}", bondsString);
                                conectCount = 0;
                            }
                        }
                        if (conectCount > 0)
                        {
                            // incomplete bond record
                            writer.WriteLine("{0}", bondsString);
                        }
                    }
                }
            }
        }

        public virtual void WriteDLPOLY(string path, string title)
		{
		}

		/// <summary>
		/// Opens the file and hands the writer to the stream overload, so other callers can write
		/// XYZ text to a writer they already hold.
		/// </summary>
		public virtual void WriteXYZ(string path, string title)
		{
            using (Stream stream = new FileStream(path, FileMode.Create))
            {
                using (var writer = new StreamWriter(stream))
                {
                    WriteXYZ(writer);
                }
            }
        }

        /// <summary>
        /// Writes the count line, an empty comment line, then symbol x y z with six decimals for
        /// each visible atom. The element symbol comes from the atom's site when it has one,
        /// otherwise from the atom itself.
        /// </summary>
        public virtual void WriteXYZ(StreamWriter writer)
        {
            var visibleAtoms = VisibleAtoms.ToList();
            if (visibleAtoms == null || visibleAtoms.Count == 0) return;

            writer.WriteLine("{0}", visibleAtoms.Count);
            writer.WriteLine();

            CMMatrix fracToOrthoTransform = FracToOrthoTransformationMatrix();
            foreach (var atom in visibleAtoms)
            {
                CMVector oCoord = CMMatrixMath.MultiplyVector(fracToOrthoTransform, atom.FracCoordinates);
                string symbol = string.Empty;
                if (atom.Site != null) symbol = atom.Site.PrincipalElementSymbol();
                else symbol = atom.PrincipalElementSymbol();
                writer.WriteLine("{0} {1:F6} {2:F6} {3:F6}", StringUtils.ToUTF8(symbol, true), oCoord.X, oCoord.Y, oCoord.Z);
            }
        }


        /// <summary>
        /// Writes a non-periodic archive (PBC=OFF) with a date line from the current local time in
        /// general format, which depends on the current culture. Then comes one line per atom: the
        /// label, left-aligned in 6 characters, three coordinates 14 wide with 9 decimals, and the
        /// element. The block ends with two "end" lines.
        /// </summary>
        public virtual void WriteDMol3(string path, string title)
		{
            using (Stream stream = new FileStream(path, FileMode.Create))
            {
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine("!BIOSYM archive 3");
                    writer.WriteLine("PBC=OFF");
                    writer.WriteLine();

                    writer.WriteLine("!DATE     {0:G}", DateTime.Now);

                    CMMatrix fracToOrthoTransform = FracToOrthoTransformationMatrix();

                    // The filter applies to Atoms here, not to VisibleAtoms. An atom that has a
                    // site is also skipped below when that site is hidden, and the element comes
                    // from the site.
                    var visibleAtoms = from a in Atoms where a.Visible select a;
                    foreach (var atom in visibleAtoms)
                    {
                        string elem;
                        if (atom.Site != null)
                        {
                            if (!atom.Site.Visible) continue;
                            elem = atom.Site.PrincipalElementSymbol();
                        }
                        else
                        {
                            elem = atom.PrincipalElementSymbol();
                        }
                        CMVector oCoord = CMMatrixMath.MultiplyVector(fracToOrthoTransform, atom.FracCoordinates);
                        writer.WriteLine("{0,-6}{1,14:F9} {2,14:F9} {3,14:F9} dmol       1        {4}  0.000", StringUtils.ToUTF8(atom.LabelForAtomOrSiteWithoutSpaces(), true), oCoord.X, oCoord.Y, oCoord.Z, StringUtils.ToUTF8(elem, true));
                    }
                    writer.WriteLine("end");
                    writer.WriteLine("end");
                }
            }
        }
        #endregion
        #region - From MDL Chime -
        /// <summary>
        /// Creates polyhedra only for atoms that do not already host one, then adds the existing
        /// polyhedra back unchanged. Atoms with fewer than three primary neighbours get no
        /// polyhedron. In a crystal, atoms whose neighbour count is below their site's coordination
        /// number get none either.
        /// </summary>
        public void GeneratePolyhedra()
        {
            List<CMAtom> hostAtoms = new List<CMAtom>();
            foreach (CMPolyhedron poly in Polyhedra)
            {
                if (poly.HostAtom != null)
                    hostAtoms.Add(poly.HostAtom);
            }

            var existingHostAtoms = new HashSet<CMAtom>(hostAtoms);
            var allAtoms = new HashSet<CMAtom>(Atoms);
            // Leaving out current hosts means running this again adds no duplicates, and it keeps
            // any changes already made to existing polyhedra.
            IEnumerable<CMAtom> atomsToConsider = allAtoms.Except(existingHostAtoms);

            List<CMPolyhedron> finalPolyhedra = new List<CMPolyhedron>();
            Dictionary<CMAtom, List<CMAtom>> atomToPrimaryNeighbours = new Dictionary<CMAtom, List<CMAtom>>();

            foreach (CMAtom atom in atomsToConsider)
            {
                List<CMAtom> primaryNeighbours = PrimaryBondedNeighbours(atom);
                if (primaryNeighbours == null || primaryNeighbours.Count < 3)
                    continue;

                if (!IsMolecule)
                {
                    // Only atoms with a site are checked here; in a crystal an atom without a site
                    // passes on the count of three alone.
                    if (atom.Site != null && primaryNeighbours.Count < atom.Site.CoordNum)
                    {
                        continue;
                    }
                }

                // The neighbour list is stored for each host so the parallel loop can look it up
                // without working out the bonds again. The dictionary is only read inside that
                // loop.
                atomToPrimaryNeighbours.Add(atom, primaryNeighbours);

                CMPolyhedron poly = CMPolyhedron.Create(atom);
                if (poly != null)
                    finalPolyhedra.Add(poly);
            }

            bool hasBlankPoly = false;

            // Faces are built in parallel. Each iteration writes only to its own polyhedron and
            // reads the shared settings and the dictionary. The style comes from the host's site
            // if it has one, otherwise from the host atom.
            System.Threading.Tasks.Parallel.ForEach(finalPolyhedra, (poly) =>
            {
                var primaryNeighbours = atomToPrimaryNeighbours[poly.HostAtom];
                poly.GenerateFacesWithVertices(primaryNeighbours, AllowConcavePolyhedra, MaxPolyhedralOutOfPlaneTolerance);
                // Null faces mean no faces could be built. The flag only ever goes from false to
                // true, and it starts the removal pass below.
                if (poly.Faces != null)
                {
                    poly.Reflectivity = PolyReflectivity.Clone();
                    poly.FrameStyle = PolyFrameStyle;

                    CMSite site = poly.HostAtom.Site;
                    if (site != null) poly.Style = site.PolyStyle;
                    else poly.Style = poly.HostAtom.PolyStyle;
                }
                else
                {
                    hasBlankPoly = true;
                }
            });

            if (hasBlankPoly)
            {
                Logger.Instance.Debug("*** Removing blank polyhedra ***");
                List<CMPolyhedron> polysToRemove = new List<CMPolyhedron>();
                foreach (CMPolyhedron poly in finalPolyhedra)
                {
                    if (poly.Faces == null)
                    {
                        polysToRemove.Add(poly);
                    }
                }
                if (polysToRemove.Count > 0)
                {
                    finalPolyhedra = finalPolyhedra.Except(polysToRemove).ToList();
                }
                Logger.Instance.DebugFormat("...removed {0} polyhedra; {1} remaining", polysToRemove.Count, finalPolyhedra.Count);
            }

            // The existing polyhedra go after the new ones, so the list handed to SetPolyhedra
            // holds both.
            if (Polyhedra != null && Polyhedra.Count > 0)
            {
                finalPolyhedra.AddRange(Polyhedra);
            }

            SetPolyhedra(finalPolyhedra);
        }

        /// <summary>
        /// Replaces the polyhedron hosted by atom and returns whether a new one was made. With
        /// fewer than three primary neighbours it returns false and leaves the list as it was. If
        /// creation returns null, the old polyhedron is still removed and the result is false.
        /// </summary>
        public bool UpdatePolyhedronForAtom(CMAtom atom)
        {
            List<CMAtom> primaryNeighbours = PrimaryBondedNeighbours(atom);
            if (primaryNeighbours == null || primaryNeighbours.Count < 3)
                return false;

            List<CMPolyhedron> finalPolyhedra = new List<CMPolyhedron>();
            foreach (var existingPoly in Polyhedra)
            {
                if (existingPoly.HostAtom != atom)
                {
                    finalPolyhedra.Add(existingPoly);
                }
            }

            CMPolyhedron poly = CMPolyhedron.Create(atom, primaryNeighbours, AllowConcavePolyhedra, MaxPolyhedralOutOfPlaneTolerance);
            if (poly != null)
            {
                poly.Reflectivity = PolyReflectivity.Clone();
                poly.FrameStyle = PolyFrameStyle;
                finalPolyhedra.Add(poly);

                if (atom.Site != null) poly.Style = atom.Site.PolyStyle;
                else poly.Style = atom.PolyStyle;
            }

            SetPolyhedra(finalPolyhedra);

            return poly != null;
        }

        /// <summary>
        /// Keeps only polyhedra whose host and every vertex are in retainedAtoms, and drops all
        /// others, including ones whose host is not retained. A null or empty argument returns with
        /// no change.
        /// </summary>
        public void PurgeUnusedPolyhedraForRetainedAtoms(IEnumerable<CMAtom> retainedAtoms)
        {
            if (retainedAtoms == null || retainedAtoms.Count() == 0) return;

            var retainedAtomsSet = new HashSet<CMAtom>(retainedAtoms);
            List<CMPolyhedron> finalPolyhedra = new List<CMPolyhedron>();
            foreach (var existingPoly in Polyhedra)
            {
                if (retainedAtomsSet.Contains(existingPoly.HostAtom))
                {
                    bool isUsed = true;
                    var vertices = existingPoly.Vertices;
                    foreach (var vertex in vertices)
                    {
                        if(!retainedAtomsSet.Contains(vertex))
                        {
                            isUsed = false;
                            break;
                        }
                    }
                    if (isUsed)
                    {
                        finalPolyhedra.Add(existingPoly);
                    }
                }
            }

            SetPolyhedra(finalPolyhedra);
        }


        /// <summary>
        /// Builds "[n]" plus a shape word when one is known. Examples: 4 bonds and a 4-face
        /// polyhedron give "[4] tetrahedral"; 1 bond gives "[1] one-sided"; 5 bonds with no
        /// polyhedron give "[5]". Zero bonds return "No bonds".
        /// </summary>
        public string CoordinationStringForAtomDescriptor(CMAtomDescriptor atomDescriptor)
        {
            string result = "???";
            string coordString = null;

            int coordNum = CoordNumForAtomDescriptor(atomDescriptor);
            if (coordNum == 0)
                return "No bonds";
            else if (coordNum == 1)
            {
                coordString = "one-sided";
            }
            else if (coordNum == 2)
            {
                coordString = "linear";
            }
            else //* Try to get shape from polyhedron data
            {
                CMPolyhedron poly = null;
                // Any descriptor that is not a CMAtom is cast to CMSite, so other descriptor types
                // would throw here.
                if (atomDescriptor is CMAtom)
                    poly = PolyhedronWithHostAtom((CMAtom)atomDescriptor);
                else
                    poly = PolyhedronWithHostSite((CMSite)atomDescriptor);

                if (poly != null)
                {
                    int numFaces = poly.Faces.Count;
                    // A single face means all the vertices lie in one plane, so the shape name
                    // depends on the bond count. A face count not listed here adds no word.
                    if (numFaces == 1)
                    {
                        if (coordNum == 3)
                        {
                            coordString = "tri-planar";
                        }
                        else if (coordNum == 4)
                        {
                            coordString = "sq-planar";
                        }
                        else
                        {
                            coordString = "planar";
                        }
                    }
                    else if (numFaces == 4)
                    {
                        coordString = "tetrahedral";
                    }
                    else if (numFaces == 6)
                    {
                        coordString = "cuboid";
                    }
                    else if (numFaces == 8)
                    {
                        coordString = "octahedral";
                    }
                    else if (numFaces == 12)
                    {
                        coordString = "dodecahedral";
                    }
                }
            }
                
            result = string.Format(CultureInfo.InvariantCulture, "[{0}]", coordNum);
            
            if (!string.IsNullOrEmpty(coordString))
            {
                result += string.Format(CultureInfo.InvariantCulture, " {0}", coordString);
            }
            
            return result;
        }
        #endregion

        #region - Bondbox -
        /// <summary>
        /// Returns an array the size of Atoms; only the first numAtoms entries are filled. For a
        /// molecule every atom is kept. For a crystal, atoms outside the range are left out. If
        /// every bond specification is primary, only atoms with a site and fewer primary neighbours
        /// than its coordination number are kept. Any non-primary specification turns that second
        /// filter off.
        /// </summary>
        private TurboAtom[] TurboAtomsWithCount(ref int numAtoms)
		{
            numAtoms = 0;
            int atomCount = 0;

            TurboAtom[] turboAtoms = new TurboAtom[Atoms.Count];

            bool overrideCoordination = false;
            foreach (var spec in BondSpecs)
            {
                if (!spec.IsPrimaryBond)
                {
                    overrideCoordination = true;
                    break;
                }
            }

            for (int atomIndex = 0; atomIndex < Atoms.Count; atomIndex++)
            {
                CMAtom atom = Atoms[atomIndex];

                if (!IsMolecule)
                {
                    if (!RangeIncludesPoint(atom.FracCoordinates))
                        continue;

                    if (!overrideCoordination)
                    {
                        if (atom.Site == null)
                            continue;

                        int coordNum = NumPrimaryBondedNeighbours(atom);
                        if (coordNum >= atom.Site.CoordNum)
                            continue;
                    }
                }

                string symbol = atom.PrincipalElementSymbol();
                if (string.IsNullOrEmpty(symbol))
                    symbol = "??";

                // index keeps the atom's position in Atoms. The bond code works on positions in
                // this compacted array and writes bonds using index.
                turboAtoms[atomCount].index = atomIndex;
                turboAtoms[atomCount].symbol = StringUtils.ToUTF8(symbol, true);
                turboAtoms[atomCount].fracCoordinates = atom.FracCoordinates;
                turboAtoms[atomCount].orthoCoordinates = atom.OrthoCoordinates;
                atomCount++;
            }

            numAtoms = atomCount;

            return turboAtoms;
        }

        /// <summary>
        /// Returns pairs of Atoms indices whose squared distance lies between the squared minimum
        /// and maximum of spec, and gives the count in numBondsFound. It returns null when either
        /// symbol matches no atom.
        /// </summary>
        private TurboBond[] NewBondsForSpecification(CMBondSpecification spec, TurboAtom[] turboAtoms, int numTurboAtoms, ref int numBondsFound)
        {
            numBondsFound = 0;

            // When both ends have the same element, the from-list and to-list are the same, and
            // the check below keeps only toAtomIndex less than atomIndex, so each pair is recorded
            // once.
            bool isSelfBond = spec.FromSymbol.Equals(spec.ToSymbol);

            double maxDistance = spec.MaxDistance;
            double minDistance = spec.MinDistance;
            // Comparing squares avoids square roots. With min 1.0 and max 2.5 the bounds are 1.0
            // and 6.25, so a distance of 2.0 (squared 4.0) is accepted.
            double minDistanceSq = minDistance * minDistance;
            double maxDistanceSq = maxDistance * maxDistance;

            int fromCount = numTurboAtoms;
            // On entry count is how many turbo entries to scan; on return it is how many matched
            // the symbol.
            int[] fromIndices = IndicesForAtoms(turboAtoms, spec.FromSymbol, ref fromCount);
            if (fromCount == 0)
                return null;

            int toCount = numTurboAtoms;
            int[] toIndices = null;
            if (isSelfBond)
            {
                toIndices = fromIndices;
                toCount = fromCount;
            }
            else
            {
                toIndices = IndicesForAtoms(turboAtoms, spec.ToSymbol, ref toCount);
                if (toCount == 0)
                    return null;
            }

            //*** sweep and prune data setup

            int sortCount = toCount;
            // Three copies of the to-atom positions, each sorted by one Cartesian axis, are passed
            // with the lookup tables to TurboBoxAtoms.
            int[] xSortedToIndices = new int[sortCount];    // indices of values sorted in ascending order
            int[] ySortedToIndices = new int[sortCount];    // ditto
            int[] zSortedToIndices = new int[sortCount];    // ditto

            for (int i = 0; i < toCount; i++)
            {
                xSortedToIndices[i] = ySortedToIndices[i] = zSortedToIndices[i] = toIndices[i];
            }

            Array.Sort(xSortedToIndices, (index1, index2) =>
            {
                if (turboAtoms[index1].orthoCoordinates.X > turboAtoms[index2].orthoCoordinates.X)
                    return 1;
                else if (turboAtoms[index1].orthoCoordinates.X < turboAtoms[index2].orthoCoordinates.X)
                    return -1;
                else
                    return 0;
            });

            Array.Sort(ySortedToIndices, (index1, index2) =>
            {
                if (turboAtoms[index1].orthoCoordinates.Y > turboAtoms[index2].orthoCoordinates.Y)
                    return 1;
                else if (turboAtoms[index1].orthoCoordinates.Y < turboAtoms[index2].orthoCoordinates.Y)
                    return -1;
                else
                    return 0;
            });

            Array.Sort(zSortedToIndices, (index1, index2) =>
            {
                if (turboAtoms[index1].orthoCoordinates.Z > turboAtoms[index2].orthoCoordinates.Z)
                    return 1;
                else if (turboAtoms[index1].orthoCoordinates.Z < turboAtoms[index2].orthoCoordinates.Z)
                    return -1;
                else
                    return 0;
            });


            // The tables are indexed by turbo position. The first holds each to-atom's rank in the
            // y-sorted list and the second its rank in the z-sorted list.
            int[] xSortedToIndexLUT = new int[numTurboAtoms];
            int[] ySortedToIndexLUT = new int[numTurboAtoms];
            for (int i = 0; i < toCount; i++)
            {
                xSortedToIndexLUT[ySortedToIndices[i]] = i;
                ySortedToIndexLUT[zSortedToIndices[i]] = i;
            }

            // TurboBoxAtoms fills this buffer with candidate to-atom positions, and its return
            // value says how many entries are valid.
            int[] atomIndices = new int[sortCount];

            // Space starts at 16 bonds per from-atom, grows by kMaxInfoPositions whenever it
            // fills, and is cut to the exact count at the end.
            int guessCount = fromCount * 16;
            var bonds = new TurboBond[guessCount];
            int numBondsInBondList = 0;
            numBondsFound = 0;

            // for bonding each from-atom...
            for (int fromIndex = 0; fromIndex < fromCount; fromIndex++)
            {
                int atomIndex = fromIndices[fromIndex];
                // The candidates come from a search limited by maxDistance. Each one still gets
                // the exact distance and range test below.
                int atomCount = TurboBoxAtoms(turboAtoms[atomIndex].orthoCoordinates, maxDistance, turboAtoms,
                    xSortedToIndices, ySortedToIndices, zSortedToIndices,
                    xSortedToIndexLUT, ySortedToIndexLUT,
                    toCount, atomIndices);
                for (int i = 0; i < atomCount; i++)
                {
                    // figure the to-atom to bond to
                    int toAtomIndex = atomIndices[i];

                    //  for self-bonding, pairs are only done once
                    if (isSelfBond && toAtomIndex >= atomIndex)
                        continue;

                    TurboAtom fromAtom = turboAtoms[atomIndex];
                    TurboAtom toAtom = turboAtoms[toAtomIndex];

                    // Two turbo entries with the same Atoms index would be an atom bonded to
                    // itself, so the pair is logged and skipped.
                    if (fromAtom.index == toAtom.index)
                    {
                        Logger.Instance.Debug("Logic failure at -newBondsForSpecification:atoms:count:bondsFound:");
                        continue;
                    }

                    // check for range compliance
                    double distanceSq = TurboDistanceSq(fromAtom, toAtom);
                    if (distanceSq > maxDistanceSq || distanceSq < minDistanceSq)
                        continue;

                    // The bond records the Atoms indices, not turbo positions, so callers can use
                    // them on Atoms directly.
                    TurboBond bond = bonds[numBondsInBondList];
                    bond.index1 = fromAtom.index;
                    bond.index2 = toAtom.index;
                    bonds[numBondsInBondList++] = bond;

                    // see if we need to allocate more memory for bond_info
                    if (numBondsInBondList >= guessCount)
                    {
                        // Checking after each append keeps a free slot for the next write.
                        guessCount += kMaxInfoPositions;
                        Array.Resize<TurboBond>(ref bonds, guessCount);
                    }
                }
            }

            Array.Resize<TurboBond>(ref bonds, numBondsInBondList);

            numBondsFound = numBondsInBondList;
            return bonds;
        }

        //* Called during bondbox bond generation

        private int[] IndicesForAtoms(TurboAtom[] turboAtoms, string symbol, ref int count)
        {
            // Scans the first count turbo entries and keeps the positions whose symbol equals the
            // converted symbol; the result is cut to the number of matches.
            int maxCount = count;
            
            int[] indices = new int[maxCount];

            string utfElemSymbol = StringUtils.ToUTF8(symbol, true);
            int elemCount = 0;
            for (int atomIndex = 0; atomIndex < maxCount; atomIndex++)
            {
                if (turboAtoms[atomIndex].symbol.Equals(utfElemSymbol))
                {
                    indices[elemCount++] = atomIndex;
                }
            }

            Array.Resize<int>(ref indices, elemCount);
            count = elemCount;

            return indices;
        }

        /// <summary>
        /// Gives the squared Cartesian distance: (0,0,0) and (1,2,2) give 1 + 4 + 4 = 9.
        /// </summary>
        private double TurboDistanceSq(TurboAtom atom1, TurboAtom atom2)
        {
            double dx = atom1.orthoCoordinates.X - atom2.orthoCoordinates.X;
            double dy = atom1.orthoCoordinates.Y - atom2.orthoCoordinates.Y;
            double dz = atom1.orthoCoordinates.Z - atom2.orthoCoordinates.Z;
            return dx * dx + dy * dy + dz * dz;
        }
        #endregion
    }
}
