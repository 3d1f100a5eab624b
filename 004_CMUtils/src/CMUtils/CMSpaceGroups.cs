/*
 * Holds a table of every space-group setting, keyed by its Hall symbol, and derives the rest from
 * it. GroupFromHall expands a Hall symbol into generators and Closure multiplies them out into the
 * full operator set, with translations held as integers in 24ths of a cell. The static constructor
 * builds each setting's full group through the locked FullGroups cache and keeps one operator per
 * rotation as its GEPs. Look-ups go through FindIndex, which compacts a symbol or number and then
 * narrows the candidates by cell choice and origin choice; the public methods turn the index it
 * returns into symbols, crystal systems, cell constraints or operator cards. Identification runs
 * the other way: cards are parsed into operators, their lattice is inferred from repeated
 * rotations, and the centred set is compared with each setting's cached group, optionally over
 * every origin shift in 24ths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CMUtils
{
    /// <summary>
    /// The 230 space groups in the 530 settings of the International Tables (every origin
    /// choice, cell choice and axis setting), with look-up by symbol or number, their general
    /// equivalent positions (GEPs), lattice centring and cell constraints, and identification of a
    /// group from a list of operators.
    /// Each setting is stored by its Hall symbol, from which its operators are generated. GEPs are
    /// listed without the lattice centring translations, which Bravais gives separately; for R
    /// groups the operators are those of hexagonal axes unless the cell angles are all equal.
    /// </summary>
    public static class CMSpaceGroups
    {
        /// <summary>
        /// Means no cell choice; FindIndex treats it, like any value other than
        /// CellChoiceRhombohedral, as asking for hexagonal axes when the symbol names an R group.
        /// </summary>
        public const char CellChoiceNone = '\0';
        /// <summary>
        /// Marks the hexagonal-axes entry of an R group; those entries have R Hall symbols, so
        /// their full group carries the two extra R centring translations.
        /// </summary>
        public const char CellChoiceHexagonal = 'H';
        /// <summary>
        /// Marks the rhombohedral-axes entry of an R group; those entries have P Hall symbols with
        /// the body-diagonal axis, so their full group has no centring, and GetCrystalSystem
        /// reports 6 for them.
        /// </summary>
        public const char CellChoiceRhombohedral = 'R';

        /// <summary>
        /// The most operators a group can have with its centring (F m -3 m has 192).
        /// </summary>
        public const int MaxGEPs = 192;

        /// <summary>
        /// Crystal system names by index: 1 triclinic to 8 cubic, 6 being a trigonal R group on
        /// rhombohedral axes; 0 stands for all systems.
        /// </summary>
        public static readonly string[] CrystalSystemStrings =
        {
            "All Crystal Systems", "Triclinic", "Monoclinic", "Orthorhombic", "Tetragonal", "Trigonal", "Rhombohedral", "Hexagonal", "Cubic"
        };

        /// <summary>
        /// One setting of a space group. Symbols are Hermann-Mauguin with spaces ("P 21/c",
        /// "P 1 21/c 1"); the Schoenflies symbol ("C2h^5") is given only for the conventional
        /// settings. originChoice is 1 or 2 for groups with two origins, else 0; cellChoice is
        /// 'H' or 'R' for the axes of an R group, '1' to '3' for a monoclinic cell choice.
        /// </summary>
        public class SpacegroupRec
        {
            /// <summary>
            /// Group number 1 to 230; the closing entry uses 999, and every loop over the table
            /// stops one short of the end to skip it.
            /// </summary>
            public int num;
            /// <summary>
            /// Kept as a char array; the Short property rebuilds a string from it on every call,
            /// and its first character is what SpaceG and the GEP methods report as the lattice
            /// letter.
            /// </summary>
            public char[] shortIntl;
            /// <summary>
            /// Full symbol; monoclinic entries have four blank-separated parts here, which
            /// GetCellConstraints reads to find the unique axis.
            /// </summary>
            public char[] fullIntl;
            /// <summary>
            /// Empty for the non-conventional settings; FindIndex relies on this to pick the
            /// conventional setting when it is given a bare group number.
            /// </summary>
            public char[] schoenflies;
            /// <summary>
            /// Set only by the constructor, from originChoice: "-1" for origin choice 2 and empty
            /// otherwise.
            /// </summary>
            public char[] originNote;
            /// <summary>
            /// Matched by FindIndex when a caller asks for origin 1 or 2; entries holding 0 never
            /// satisfy such a request.
            /// </summary>
            public int originChoice;
            /// <summary>
            /// IsRGroup tests only for 'H' and 'R', so the digit cell choices of monoclinic entries
            /// take no part in look-ups.
            /// </summary>
            public char cellChoice;
            /// <summary>
            /// Filled by the static constructor with the number of geps; it stays 0 for the closing
            /// 999 entry.
            /// </summary>
            public int numGEPs;
            /// <summary>
            /// Expanded by GroupFromHall the first time FullGroup needs this entry; a parenthesised
            /// part, where present, is an origin shift in twelfths.
            /// </summary>
            internal string hall;
            /// <summary>
            /// One operator per rotation with the centring removed, built once by the static
            /// constructor from the cached full group; null for the 999 entry.
            /// </summary>
            internal List<SymOp> geps;

            internal SpacegroupRec(int num, string shortIntl, string fullIntl, string schoenflies, int originChoice, char cellChoice, string hall)
            {
                this.num = num;
                // Each symbol string is copied into a new char array. FindIndex compares against
                // these arrays through Short and Full, so writing into them changes which symbols
                // are found.
                this.shortIntl = shortIntl.ToCharArray();
                this.fullIntl = fullIntl.ToCharArray();
                this.schoenflies = schoenflies.ToCharArray();
                // Origin choice 2 is always taken at a centre of symmetry.
                originNote = (originChoice == 2 ? "-1" : "").ToCharArray();
                this.originChoice = originChoice;
                this.cellChoice = cellChoice;
                this.hall = hall;
            }

            internal string Short => new string(shortIntl);
            internal string Full => new string(fullIntl);
        }

        /// <summary>
        /// For a group with two origin choices: OShift is where origin choice 1 lies, in the
        /// coordinates of origin choice 2.
        /// </summary>
        public class OffsetRec
        {
            /// <summary>
            /// Group number that IsDualOriginSpacegroup compares with the number of a looked-up
            /// symbol; 999 closes the table.
            /// </summary>
            public int Num;
            /// <summary>
            /// Three fractions of a cell, x, y and z; IsDualOriginSpacegroup hands out a clone, so
            /// this array is never passed to callers.
            /// </summary>
            public double[] OShift;

            internal OffsetRec(int num, double x, double y, double z)
            {
                Num = num;
                OShift = new[] { x, y, z };
            }
        }

        /// <summary>
        /// All settings in order of group number, ending with an entry numbered 999.
        /// </summary>
        public static readonly SpacegroupRec[] Spacegroups =
        {
            new SpacegroupRec(1, "P 1", "P 1", "C1^1", 0, '\0', "P 1"),
            new SpacegroupRec(2, "P -1", "P -1", "Ci^1", 0, '\0', "-P 1"),
            new SpacegroupRec(3, "P 2", "P 1 2 1", "C2^1", 0, '\0', "P 2y"),
            new SpacegroupRec(3, "P 1 1 2", "P 1 1 2", "", 0, '\0', "P 2"),
            new SpacegroupRec(3, "P 2 1 1", "P 2 1 1", "", 0, '\0', "P 2x"),
            new SpacegroupRec(4, "P 21", "P 1 21 1", "C2^2", 0, '\0', "P 2yb"),
            new SpacegroupRec(4, "P 1 1 21", "P 1 1 21", "", 0, '\0', "P 2c"),
            new SpacegroupRec(4, "P 21 1 1", "P 21 1 1", "", 0, '\0', "P 2xa"),
            new SpacegroupRec(5, "C 2", "C 1 2 1", "C2^3", 0, '1', "C 2y"),
            new SpacegroupRec(5, "A 2", "A 1 2 1", "", 0, '2', "A 2y"),
            new SpacegroupRec(5, "I 2", "I 1 2 1", "", 0, '3', "I 2y"),
            new SpacegroupRec(5, "A 1 1 2", "A 1 1 2", "", 0, '1', "A 2"),
            new SpacegroupRec(5, "B 1 1 2", "B 1 1 2", "", 0, '2', "B 2"),
            new SpacegroupRec(5, "I 1 1 2", "I 1 1 2", "", 0, '3', "I 2"),
            new SpacegroupRec(5, "B 2 1 1", "B 2 1 1", "", 0, '1', "B 2x"),
            new SpacegroupRec(5, "C 2 1 1", "C 2 1 1", "", 0, '2', "C 2x"),
            new SpacegroupRec(5, "I 2 1 1", "I 2 1 1", "", 0, '3', "I 2x"),
            new SpacegroupRec(6, "P m", "P 1 m 1", "Cs^1", 0, '\0', "P -2y"),
            new SpacegroupRec(6, "P 1 1 m", "P 1 1 m", "", 0, '\0', "P -2"),
            new SpacegroupRec(6, "P m 1 1", "P m 1 1", "", 0, '\0', "P -2x"),
            new SpacegroupRec(7, "P c", "P 1 c 1", "Cs^2", 0, '1', "P -2yc"),
            new SpacegroupRec(7, "P n", "P 1 n 1", "", 0, '2', "P -2yac"),
            new SpacegroupRec(7, "P a", "P 1 a 1", "", 0, '3', "P -2ya"),
            new SpacegroupRec(7, "P 1 1 a", "P 1 1 a", "", 0, '1', "P -2a"),
            new SpacegroupRec(7, "P 1 1 n", "P 1 1 n", "", 0, '2', "P -2ab"),
            new SpacegroupRec(7, "P 1 1 b", "P 1 1 b", "", 0, '3', "P -2b"),
            new SpacegroupRec(7, "P b 1 1", "P b 1 1", "", 0, '1', "P -2xb"),
            new SpacegroupRec(7, "P n 1 1", "P n 1 1", "", 0, '2', "P -2xbc"),
            new SpacegroupRec(7, "P c 1 1", "P c 1 1", "", 0, '3', "P -2xc"),
            new SpacegroupRec(8, "C m", "C 1 m 1", "Cs^3", 0, '1', "C -2y"),
            new SpacegroupRec(8, "A m", "A 1 m 1", "", 0, '2', "A -2y"),
            new SpacegroupRec(8, "I m", "I 1 m 1", "", 0, '3', "I -2y"),
            new SpacegroupRec(8, "A 1 1 m", "A 1 1 m", "", 0, '1', "A -2"),
            new SpacegroupRec(8, "B 1 1 m", "B 1 1 m", "", 0, '2', "B -2"),
            new SpacegroupRec(8, "I 1 1 m", "I 1 1 m", "", 0, '3', "I -2"),
            new SpacegroupRec(8, "B m 1 1", "B m 1 1", "", 0, '1', "B -2x"),
            new SpacegroupRec(8, "C m 1 1", "C m 1 1", "", 0, '2', "C -2x"),
            new SpacegroupRec(8, "I m 1 1", "I m 1 1", "", 0, '3', "I -2x"),
            new SpacegroupRec(9, "C c", "C 1 c 1", "Cs^4", 0, '1', "C -2yc"),
            new SpacegroupRec(9, "A n", "A 1 n 1", "", 0, '2', "A -2yac"),
            new SpacegroupRec(9, "I a", "I 1 a 1", "", 0, '3', "I -2ya"),
            new SpacegroupRec(9, "A a", "A 1 a 1", "", 0, '1', "A -2ya"),
            new SpacegroupRec(9, "C n", "C 1 n 1", "", 0, '2', "C -2ybc"),
            new SpacegroupRec(9, "I c", "I 1 c 1", "", 0, '3', "I -2yc"),
            new SpacegroupRec(9, "A 1 1 a", "A 1 1 a", "", 0, '1', "A -2a"),
            new SpacegroupRec(9, "B 1 1 n", "B 1 1 n", "", 0, '2', "B -2bc"),
            new SpacegroupRec(9, "I 1 1 b", "I 1 1 b", "", 0, '3', "I -2b"),
            new SpacegroupRec(9, "B 1 1 b", "B 1 1 b", "", 0, '1', "B -2b"),
            new SpacegroupRec(9, "A 1 1 n", "A 1 1 n", "", 0, '2', "A -2ac"),
            new SpacegroupRec(9, "I 1 1 a", "I 1 1 a", "", 0, '3', "I -2a"),
            new SpacegroupRec(9, "B b 1 1", "B b 1 1", "", 0, '1', "B -2xb"),
            new SpacegroupRec(9, "C n 1 1", "C n 1 1", "", 0, '2', "C -2xbc"),
            new SpacegroupRec(9, "I c 1 1", "I c 1 1", "", 0, '3', "I -2xc"),
            new SpacegroupRec(9, "C c 1 1", "C c 1 1", "", 0, '1', "C -2xc"),
            new SpacegroupRec(9, "B n 1 1", "B n 1 1", "", 0, '2', "B -2xbc"),
            new SpacegroupRec(9, "I b 1 1", "I b 1 1", "", 0, '3', "I -2xb"),
            new SpacegroupRec(10, "P 2/m", "P 1 2/m 1", "C2h^1", 0, '\0', "-P 2y"),
            new SpacegroupRec(10, "P 1 1 2/m", "P 1 1 2/m", "", 0, '\0', "-P 2"),
            new SpacegroupRec(10, "P 2/m 1 1", "P 2/m 1 1", "", 0, '\0', "-P 2x"),
            new SpacegroupRec(11, "P 21/m", "P 1 21/m 1", "C2h^2", 0, '\0', "-P 2yb"),
            new SpacegroupRec(11, "P 1 1 21/m", "P 1 1 21/m", "", 0, '\0', "-P 2c"),
            new SpacegroupRec(11, "P 21/m 1 1", "P 21/m 1 1", "", 0, '\0', "-P 2xa"),
            new SpacegroupRec(12, "C 2/m", "C 1 2/m 1", "C2h^3", 0, '1', "-C 2y"),
            new SpacegroupRec(12, "A 2/m", "A 1 2/m 1", "", 0, '2', "-A 2y"),
            new SpacegroupRec(12, "I 2/m", "I 1 2/m 1", "", 0, '3', "-I 2y"),
            new SpacegroupRec(12, "A 1 1 2/m", "A 1 1 2/m", "", 0, '1', "-A 2"),
            new SpacegroupRec(12, "B 1 1 2/m", "B 1 1 2/m", "", 0, '2', "-B 2"),
            new SpacegroupRec(12, "I 1 1 2/m", "I 1 1 2/m", "", 0, '3', "-I 2"),
            new SpacegroupRec(12, "B 2/m 1 1", "B 2/m 1 1", "", 0, '1', "-B 2x"),
            new SpacegroupRec(12, "C 2/m 1 1", "C 2/m 1 1", "", 0, '2', "-C 2x"),
            new SpacegroupRec(12, "I 2/m 1 1", "I 2/m 1 1", "", 0, '3', "-I 2x"),
            new SpacegroupRec(13, "P 2/c", "P 1 2/c 1", "C2h^4", 0, '1', "-P 2yc"),
            new SpacegroupRec(13, "P 2/n", "P 1 2/n 1", "", 0, '2', "-P 2yac"),
            new SpacegroupRec(13, "P 2/a", "P 1 2/a 1", "", 0, '3', "-P 2ya"),
            new SpacegroupRec(13, "P 1 1 2/a", "P 1 1 2/a", "", 0, '1', "-P 2a"),
            new SpacegroupRec(13, "P 1 1 2/n", "P 1 1 2/n", "", 0, '2', "-P 2ab"),
            new SpacegroupRec(13, "P 1 1 2/b", "P 1 1 2/b", "", 0, '3', "-P 2b"),
            new SpacegroupRec(13, "P 2/b 1 1", "P 2/b 1 1", "", 0, '1', "-P 2xb"),
            new SpacegroupRec(13, "P 2/n 1 1", "P 2/n 1 1", "", 0, '2', "-P 2xbc"),
            new SpacegroupRec(13, "P 2/c 1 1", "P 2/c 1 1", "", 0, '3', "-P 2xc"),
            new SpacegroupRec(14, "P 21/c", "P 1 21/c 1", "C2h^5", 0, '1', "-P 2ybc"),
            new SpacegroupRec(14, "P 21/n", "P 1 21/n 1", "", 0, '2', "-P 2yn"),
            new SpacegroupRec(14, "P 21/a", "P 1 21/a 1", "", 0, '3', "-P 2yab"),
            new SpacegroupRec(14, "P 1 1 21/a", "P 1 1 21/a", "", 0, '1', "-P 2ac"),
            new SpacegroupRec(14, "P 1 1 21/n", "P 1 1 21/n", "", 0, '2', "-P 2n"),
            new SpacegroupRec(14, "P 1 1 21/b", "P 1 1 21/b", "", 0, '3', "-P 2bc"),
            new SpacegroupRec(14, "P 21/b 1 1", "P 21/b 1 1", "", 0, '1', "-P 2xab"),
            new SpacegroupRec(14, "P 21/n 1 1", "P 21/n 1 1", "", 0, '2', "-P 2xn"),
            new SpacegroupRec(14, "P 21/c 1 1", "P 21/c 1 1", "", 0, '3', "-P 2xac"),
            new SpacegroupRec(15, "C 2/c", "C 1 2/c 1", "C2h^6", 0, '1', "-C 2yc"),
            new SpacegroupRec(15, "A 2/n", "A 1 2/n 1", "", 0, '2', "-A 2yac"),
            new SpacegroupRec(15, "I 2/a", "I 1 2/a 1", "", 0, '3', "-I 2ya"),
            new SpacegroupRec(15, "A 2/a", "A 1 2/a 1", "", 0, '1', "-A 2ya"),
            new SpacegroupRec(15, "C 2/n", "C 1 2/n 1", "", 0, '2', "-C 2ybc"),
            new SpacegroupRec(15, "I 2/c", "I 1 2/c 1", "", 0, '3', "-I 2yc"),
            new SpacegroupRec(15, "A 1 1 2/a", "A 1 1 2/a", "", 0, '1', "-A 2a"),
            new SpacegroupRec(15, "B 1 1 2/n", "B 1 1 2/n", "", 0, '2', "-B 2bc"),
            new SpacegroupRec(15, "I 1 1 2/b", "I 1 1 2/b", "", 0, '3', "-I 2b"),
            new SpacegroupRec(15, "B 1 1 2/b", "B 1 1 2/b", "", 0, '1', "-B 2b"),
            new SpacegroupRec(15, "A 1 1 2/n", "A 1 1 2/n", "", 0, '2', "-A 2ac"),
            new SpacegroupRec(15, "I 1 1 2/a", "I 1 1 2/a", "", 0, '3', "-I 2a"),
            new SpacegroupRec(15, "B 2/b 1 1", "B 2/b 1 1", "", 0, '1', "-B 2xb"),
            new SpacegroupRec(15, "C 2/n 1 1", "C 2/n 1 1", "", 0, '2', "-C 2xbc"),
            new SpacegroupRec(15, "I 2/c 1 1", "I 2/c 1 1", "", 0, '3', "-I 2xc"),
            new SpacegroupRec(15, "C 2/c 1 1", "C 2/c 1 1", "", 0, '1', "-C 2xc"),
            new SpacegroupRec(15, "B 2/n 1 1", "B 2/n 1 1", "", 0, '2', "-B 2xbc"),
            new SpacegroupRec(15, "I 2/b 1 1", "I 2/b 1 1", "", 0, '3', "-I 2xb"),
            new SpacegroupRec(16, "P 2 2 2", "P 2 2 2", "D2^1", 0, '\0', "P 2 2"),
            new SpacegroupRec(17, "P 2 2 21", "P 2 2 21", "D2^2", 0, '\0', "P 2c 2"),
            new SpacegroupRec(17, "P 21 2 2", "P 21 2 2", "", 0, '\0', "P 2a 2a"),
            new SpacegroupRec(17, "P 2 21 2", "P 2 21 2", "", 0, '\0', "P 2 2b"),
            new SpacegroupRec(18, "P 21 21 2", "P 21 21 2", "D2^3", 0, '\0', "P 2 2ab"),
            new SpacegroupRec(18, "P 2 21 21", "P 2 21 21", "", 0, '\0', "P 2bc 2"),
            new SpacegroupRec(18, "P 21 2 21", "P 21 2 21", "", 0, '\0', "P 2ac 2ac"),
            new SpacegroupRec(19, "P 21 21 21", "P 21 21 21", "D2^4", 0, '\0', "P 2ac 2ab"),
            new SpacegroupRec(20, "C 2 2 21", "C 2 2 21", "D2^5", 0, '\0', "C 2c 2"),
            new SpacegroupRec(20, "A 21 2 2", "A 21 2 2", "", 0, '\0', "A 2a 2a"),
            new SpacegroupRec(20, "B 2 21 2", "B 2 21 2", "", 0, '\0', "B 2 2b"),
            new SpacegroupRec(21, "C 2 2 2", "C 2 2 2", "D2^6", 0, '\0', "C 2 2"),
            new SpacegroupRec(21, "A 2 2 2", "A 2 2 2", "", 0, '\0', "A 2 2"),
            new SpacegroupRec(21, "B 2 2 2", "B 2 2 2", "", 0, '\0', "B 2 2"),
            new SpacegroupRec(22, "F 2 2 2", "F 2 2 2", "D2^7", 0, '\0', "F 2 2"),
            new SpacegroupRec(23, "I 2 2 2", "I 2 2 2", "D2^8", 0, '\0', "I 2 2"),
            new SpacegroupRec(24, "I 21 21 21", "I 21 21 21", "D2^9", 0, '\0', "I 2b 2c"),
            new SpacegroupRec(25, "P m m 2", "P m m 2", "C2v^1", 0, '\0', "P 2 -2"),
            new SpacegroupRec(25, "P 2 m m", "P 2 m m", "", 0, '\0', "P -2 2"),
            new SpacegroupRec(25, "P m 2 m", "P m 2 m", "", 0, '\0', "P -2 -2"),
            new SpacegroupRec(26, "P m c 21", "P m c 21", "C2v^2", 0, '\0', "P 2c -2"),
            new SpacegroupRec(26, "P c m 21", "P c m 21", "", 0, '\0', "P 2c -2c"),
            new SpacegroupRec(26, "P 21 m a", "P 21 m a", "", 0, '\0', "P -2a 2a"),
            new SpacegroupRec(26, "P 21 a m", "P 21 a m", "", 0, '\0', "P -2 2a"),
            new SpacegroupRec(26, "P b 21 m", "P b 21 m", "", 0, '\0', "P -2 -2b"),
            new SpacegroupRec(26, "P m 21 b", "P m 21 b", "", 0, '\0', "P -2b -2"),
            new SpacegroupRec(27, "P c c 2", "P c c 2", "C2v^3", 0, '\0', "P 2 -2c"),
            new SpacegroupRec(27, "P 2 a a", "P 2 a a", "", 0, '\0', "P -2a 2"),
            new SpacegroupRec(27, "P b 2 b", "P b 2 b", "", 0, '\0', "P -2b -2b"),
            new SpacegroupRec(28, "P m a 2", "P m a 2", "C2v^4", 0, '\0', "P 2 -2a"),
            new SpacegroupRec(28, "P b m 2", "P b m 2", "", 0, '\0', "P 2 -2b"),
            new SpacegroupRec(28, "P 2 m b", "P 2 m b", "", 0, '\0', "P -2b 2"),
            new SpacegroupRec(28, "P 2 c m", "P 2 c m", "", 0, '\0', "P -2c 2"),
            new SpacegroupRec(28, "P c 2 m", "P c 2 m", "", 0, '\0', "P -2c -2c"),
            new SpacegroupRec(28, "P m 2 a", "P m 2 a", "", 0, '\0', "P -2a -2a"),
            new SpacegroupRec(29, "P c a 21", "P c a 21", "C2v^5", 0, '\0', "P 2c -2ac"),
            new SpacegroupRec(29, "P b c 21", "P b c 21", "", 0, '\0', "P 2c -2b"),
            new SpacegroupRec(29, "P 21 a b", "P 21 a b", "", 0, '\0', "P -2b 2a"),
            new SpacegroupRec(29, "P 21 c a", "P 21 c a", "", 0, '\0', "P -2ac 2a"),
            new SpacegroupRec(29, "P c 21 b", "P c 21 b", "", 0, '\0', "P -2bc -2c"),
            new SpacegroupRec(29, "P b 21 a", "P b 21 a", "", 0, '\0', "P -2a -2ab"),
            new SpacegroupRec(30, "P n c 2", "P n c 2", "C2v^6", 0, '\0', "P 2 -2bc"),
            new SpacegroupRec(30, "P c n 2", "P c n 2", "", 0, '\0', "P 2 -2ac"),
            new SpacegroupRec(30, "P 2 n a", "P 2 n a", "", 0, '\0', "P -2ac 2"),
            new SpacegroupRec(30, "P 2 a n", "P 2 a n", "", 0, '\0', "P -2ab 2"),
            new SpacegroupRec(30, "P b 2 n", "P b 2 n", "", 0, '\0', "P -2ab -2ab"),
            new SpacegroupRec(30, "P n 2 b", "P n 2 b", "", 0, '\0', "P -2bc -2bc"),
            new SpacegroupRec(31, "P m n 21", "P m n 21", "C2v^7", 0, '\0', "P 2ac -2"),
            new SpacegroupRec(31, "P n m 21", "P n m 21", "", 0, '\0', "P 2bc -2bc"),
            new SpacegroupRec(31, "P 21 m n", "P 21 m n", "", 0, '\0', "P -2ab 2ab"),
            new SpacegroupRec(31, "P 21 n m", "P 21 n m", "", 0, '\0', "P -2 2ac"),
            new SpacegroupRec(31, "P n 21 m", "P n 21 m", "", 0, '\0', "P -2 -2bc"),
            new SpacegroupRec(31, "P m 21 n", "P m 21 n", "", 0, '\0', "P -2ab -2"),
            new SpacegroupRec(32, "P b a 2", "P b a 2", "C2v^8", 0, '\0', "P 2 -2ab"),
            new SpacegroupRec(32, "P 2 c b", "P 2 c b", "", 0, '\0', "P -2bc 2"),
            new SpacegroupRec(32, "P c 2 a", "P c 2 a", "", 0, '\0', "P -2ac -2ac"),
            new SpacegroupRec(33, "P n a 21", "P n a 21", "C2v^9", 0, '\0', "P 2c -2n"),
            new SpacegroupRec(33, "P b n 21", "P b n 21", "", 0, '\0', "P 2c -2ab"),
            new SpacegroupRec(33, "P 21 n b", "P 21 n b", "", 0, '\0', "P -2bc 2a"),
            new SpacegroupRec(33, "P 21 c n", "P 21 c n", "", 0, '\0', "P -2n 2a"),
            new SpacegroupRec(33, "P c 21 n", "P c 21 n", "", 0, '\0', "P -2n -2ac"),
            new SpacegroupRec(33, "P n 21 a", "P n 21 a", "", 0, '\0', "P -2ac -2n"),
            new SpacegroupRec(34, "P n n 2", "P n n 2", "C2v^10", 0, '\0', "P 2 -2n"),
            new SpacegroupRec(34, "P 2 n n", "P 2 n n", "", 0, '\0', "P -2n 2"),
            new SpacegroupRec(34, "P n 2 n", "P n 2 n", "", 0, '\0', "P -2n -2n"),
            new SpacegroupRec(35, "C m m 2", "C m m 2", "C2v^11", 0, '\0', "C 2 -2"),
            new SpacegroupRec(35, "A 2 m m", "A 2 m m", "", 0, '\0', "A -2 2"),
            new SpacegroupRec(35, "B m 2 m", "B m 2 m", "", 0, '\0', "B -2 -2"),
            new SpacegroupRec(36, "C m c 21", "C m c 21", "C2v^12", 0, '\0', "C 2c -2"),
            new SpacegroupRec(36, "C c m 21", "C c m 21", "", 0, '\0', "C 2c -2c"),
            new SpacegroupRec(36, "A 21 m a", "A 21 m a", "", 0, '\0', "A -2a 2a"),
            new SpacegroupRec(36, "A 21 a m", "A 21 a m", "", 0, '\0', "A -2 2a"),
            new SpacegroupRec(36, "B b 21 m", "B b 21 m", "", 0, '\0', "B -2 -2b"),
            new SpacegroupRec(36, "B m 21 b", "B m 21 b", "", 0, '\0', "B -2b -2"),
            new SpacegroupRec(37, "C c c 2", "C c c 2", "C2v^13", 0, '\0', "C 2 -2c"),
            new SpacegroupRec(37, "A 2 a a", "A 2 a a", "", 0, '\0', "A -2a 2"),
            new SpacegroupRec(37, "B b 2 b", "B b 2 b", "", 0, '\0', "B -2b -2b"),
            new SpacegroupRec(38, "A m m 2", "A m m 2", "C2v^14", 0, '\0', "A 2 -2"),
            new SpacegroupRec(38, "B m m 2", "B m m 2", "", 0, '\0', "B 2 -2"),
            new SpacegroupRec(38, "B 2 m m", "B 2 m m", "", 0, '\0', "B -2 2"),
            new SpacegroupRec(38, "C 2 m m", "C 2 m m", "", 0, '\0', "C -2 2"),
            new SpacegroupRec(38, "C m 2 m", "C m 2 m", "", 0, '\0', "C -2 -2"),
            new SpacegroupRec(38, "A m 2 m", "A m 2 m", "", 0, '\0', "A -2 -2"),
            new SpacegroupRec(39, "A e m 2", "A e m 2", "C2v^15", 0, '\0', "A 2 -2c"),
            new SpacegroupRec(39, "B m e 2", "B m e 2", "", 0, '\0', "B 2 -2c"),
            new SpacegroupRec(39, "B 2 e m", "B 2 e m", "", 0, '\0', "B -2c 2"),
            new SpacegroupRec(39, "C 2 m e", "C 2 m e", "", 0, '\0', "C -2b 2"),
            new SpacegroupRec(39, "C m 2 e", "C m 2 e", "", 0, '\0', "C -2b -2b"),
            new SpacegroupRec(39, "A e 2 m", "A e 2 m", "", 0, '\0', "A -2c -2c"),
            new SpacegroupRec(40, "A m a 2", "A m a 2", "C2v^16", 0, '\0', "A 2 -2a"),
            new SpacegroupRec(40, "B b m 2", "B b m 2", "", 0, '\0', "B 2 -2b"),
            new SpacegroupRec(40, "B 2 m b", "B 2 m b", "", 0, '\0', "B -2b 2"),
            new SpacegroupRec(40, "C 2 c m", "C 2 c m", "", 0, '\0', "C -2c 2"),
            new SpacegroupRec(40, "C c 2 m", "C c 2 m", "", 0, '\0', "C -2c -2c"),
            new SpacegroupRec(40, "A m 2 a", "A m 2 a", "", 0, '\0', "A -2a -2a"),
            new SpacegroupRec(41, "A e a 2", "A e a 2", "C2v^17", 0, '\0', "A 2 -2ac"),
            new SpacegroupRec(41, "B b e 2", "B b e 2", "", 0, '\0', "B 2 -2bc"),
            new SpacegroupRec(41, "B 2 e b", "B 2 e b", "", 0, '\0', "B -2bc 2"),
            new SpacegroupRec(41, "C 2 c e", "C 2 c e", "", 0, '\0', "C -2bc 2"),
            new SpacegroupRec(41, "C c 2 e", "C c 2 e", "", 0, '\0', "C -2bc -2bc"),
            new SpacegroupRec(41, "A e 2 a", "A e 2 a", "", 0, '\0', "A -2ac -2ac"),
            new SpacegroupRec(42, "F m m 2", "F m m 2", "C2v^18", 0, '\0', "F 2 -2"),
            new SpacegroupRec(42, "F 2 m m", "F 2 m m", "", 0, '\0', "F -2 2"),
            new SpacegroupRec(42, "F m 2 m", "F m 2 m", "", 0, '\0', "F -2 -2"),
            new SpacegroupRec(43, "F d d 2", "F d d 2", "C2v^19", 0, '\0', "F 2 -2d"),
            new SpacegroupRec(43, "F 2 d d", "F 2 d d", "", 0, '\0', "F -2d 2"),
            new SpacegroupRec(43, "F d 2 d", "F d 2 d", "", 0, '\0', "F -2d -2d"),
            new SpacegroupRec(44, "I m m 2", "I m m 2", "C2v^20", 0, '\0', "I 2 -2"),
            new SpacegroupRec(44, "I 2 m m", "I 2 m m", "", 0, '\0', "I -2 2"),
            new SpacegroupRec(44, "I m 2 m", "I m 2 m", "", 0, '\0', "I -2 -2"),
            new SpacegroupRec(45, "I b a 2", "I b a 2", "C2v^21", 0, '\0', "I 2 -2c"),
            new SpacegroupRec(45, "I 2 c b", "I 2 c b", "", 0, '\0', "I -2a 2"),
            new SpacegroupRec(45, "I c 2 a", "I c 2 a", "", 0, '\0', "I -2b -2b"),
            new SpacegroupRec(46, "I m a 2", "I m a 2", "C2v^22", 0, '\0', "I 2 -2a"),
            new SpacegroupRec(46, "I b m 2", "I b m 2", "", 0, '\0', "I 2 -2b"),
            new SpacegroupRec(46, "I 2 m b", "I 2 m b", "", 0, '\0', "I -2b 2"),
            new SpacegroupRec(46, "I 2 c m", "I 2 c m", "", 0, '\0', "I -2c 2"),
            new SpacegroupRec(46, "I c 2 m", "I c 2 m", "", 0, '\0', "I -2c -2c"),
            new SpacegroupRec(46, "I m 2 a", "I m 2 a", "", 0, '\0', "I -2a -2a"),
            new SpacegroupRec(47, "P m m m", "P 2/m 2/m 2/m", "D2h^1", 0, '\0', "-P 2 2"),
            new SpacegroupRec(48, "P n n n", "P 2/n 2/n 2/n", "D2h^2", 1, '\0', "P 2 2 -1n"),
            new SpacegroupRec(48, "P n n n", "P 2/n 2/n 2/n", "D2h^2", 2, '\0', "-P 2ab 2bc"),
            new SpacegroupRec(49, "P c c m", "P 2/c 2/c 2/m", "D2h^3", 0, '\0', "-P 2 2c"),
            new SpacegroupRec(49, "P m a a", "P 2/m 2/a 2/a", "", 0, '\0', "-P 2a 2"),
            new SpacegroupRec(49, "P b m b", "P 2/b 2/m 2/b", "", 0, '\0', "-P 2b 2b"),
            new SpacegroupRec(50, "P b a n", "P 2/b 2/a 2/n", "D2h^4", 1, '\0', "P 2 2 -1ab"),
            new SpacegroupRec(50, "P b a n", "P 2/b 2/a 2/n", "D2h^4", 2, '\0', "-P 2ab 2b"),
            new SpacegroupRec(50, "P n c b", "P 2/n 2/c 2/b", "", 1, '\0', "P 2 2 -1bc"),
            new SpacegroupRec(50, "P n c b", "P 2/n 2/c 2/b", "", 2, '\0', "-P 2b 2bc"),
            new SpacegroupRec(50, "P c n a", "P 2/c 2/n 2/a", "", 1, '\0', "P 2 2 -1ac"),
            new SpacegroupRec(50, "P c n a", "P 2/c 2/n 2/a", "", 2, '\0', "-P 2a 2c"),
            new SpacegroupRec(51, "P m m a", "P 21/m 2/m 2/a", "D2h^5", 0, '\0', "-P 2a 2a"),
            new SpacegroupRec(51, "P m m b", "P 2/m 21/m 2/b", "", 0, '\0', "-P 2b 2"),
            new SpacegroupRec(51, "P b m m", "P 2/b 21/m 2/m", "", 0, '\0', "-P 2 2b"),
            new SpacegroupRec(51, "P c m m", "P 2/c 2/m 21/m", "", 0, '\0', "-P 2c 2c"),
            new SpacegroupRec(51, "P m c m", "P 2/m 2/c 21/m", "", 0, '\0', "-P 2c 2"),
            new SpacegroupRec(51, "P m a m", "P 21/m 2/a 2/m", "", 0, '\0', "-P 2 2a"),
            new SpacegroupRec(52, "P n n a", "P 2/n 21/n 2/a", "D2h^6", 0, '\0', "-P 2a 2bc"),
            new SpacegroupRec(52, "P n n b", "P 21/n 2/n 2/b", "", 0, '\0', "-P 2b 2n"),
            new SpacegroupRec(52, "P b n n", "P 2/b 2/n 21/n", "", 0, '\0', "-P 2n 2b"),
            new SpacegroupRec(52, "P c n n", "P 2/c 21/n 2/n", "", 0, '\0', "-P 2ab 2c"),
            new SpacegroupRec(52, "P n c n", "P 21/n 2/c 2/n", "", 0, '\0', "-P 2ab 2n"),
            new SpacegroupRec(52, "P n a n", "P 2/n 2/a 21/n", "", 0, '\0', "-P 2n 2bc"),
            new SpacegroupRec(53, "P m n a", "P 2/m 2/n 21/a", "D2h^7", 0, '\0', "-P 2ac 2"),
            new SpacegroupRec(53, "P n m b", "P 2/n 2/m 21/b", "", 0, '\0', "-P 2bc 2bc"),
            new SpacegroupRec(53, "P b m n", "P 21/b 2/m 2/n", "", 0, '\0', "-P 2ab 2ab"),
            new SpacegroupRec(53, "P c n m", "P 21/c 2/n 2/m", "", 0, '\0', "-P 2 2ac"),
            new SpacegroupRec(53, "P n c m", "P 2/n 21/c 2/m", "", 0, '\0', "-P 2 2bc"),
            new SpacegroupRec(53, "P m a n", "P 2/m 21/a 2/n", "", 0, '\0', "-P 2ab 2"),
            new SpacegroupRec(54, "P c c a", "P 21/c 2/c 2/a", "D2h^8", 0, '\0', "-P 2a 2ac"),
            new SpacegroupRec(54, "P c c b", "P 2/c 21/c 2/b", "", 0, '\0', "-P 2b 2c"),
            new SpacegroupRec(54, "P b a a", "P 2/b 21/a 2/a", "", 0, '\0', "-P 2a 2b"),
            new SpacegroupRec(54, "P c a a", "P 2/c 2/a 21/a", "", 0, '\0', "-P 2ac 2c"),
            new SpacegroupRec(54, "P b c b", "P 2/b 2/c 21/b", "", 0, '\0', "-P 2bc 2b"),
            new SpacegroupRec(54, "P b a b", "P 21/b 2/a 2/b", "", 0, '\0', "-P 2b 2ab"),
            new SpacegroupRec(55, "P b a m", "P 21/b 21/a 2/m", "D2h^9", 0, '\0', "-P 2 2ab"),
            new SpacegroupRec(55, "P m c b", "P 2/m 21/c 21/b", "", 0, '\0', "-P 2bc 2"),
            new SpacegroupRec(55, "P c m a", "P 21/c 2/m 21/a", "", 0, '\0', "-P 2ac 2ac"),
            new SpacegroupRec(56, "P c c n", "P 21/c 21/c 2/n", "D2h^10", 0, '\0', "-P 2ab 2ac"),
            new SpacegroupRec(56, "P n a a", "P 2/n 21/a 21/a", "", 0, '\0', "-P 2ac 2bc"),
            new SpacegroupRec(56, "P b n b", "P 21/b 2/n 21/b", "", 0, '\0', "-P 2bc 2ab"),
            new SpacegroupRec(57, "P b c m", "P 2/b 21/c 21/m", "D2h^11", 0, '\0', "-P 2c 2b"),
            new SpacegroupRec(57, "P c a m", "P 21/c 2/a 21/m", "", 0, '\0', "-P 2c 2ac"),
            new SpacegroupRec(57, "P m c a", "P 21/m 2/c 21/a", "", 0, '\0', "-P 2ac 2a"),
            new SpacegroupRec(57, "P m a b", "P 21/m 21/a 2/b", "", 0, '\0', "-P 2b 2a"),
            new SpacegroupRec(57, "P b m a", "P 21/b 21/m 2/a", "", 0, '\0', "-P 2a 2ab"),
            new SpacegroupRec(57, "P c m b", "P 2/c 21/m 21/b", "", 0, '\0', "-P 2bc 2c"),
            new SpacegroupRec(58, "P n n m", "P 21/n 21/n 2/m", "D2h^12", 0, '\0', "-P 2 2n"),
            new SpacegroupRec(58, "P m n n", "P 2/m 21/n 21/n", "", 0, '\0', "-P 2n 2"),
            new SpacegroupRec(58, "P n m n", "P 21/n 2/m 21/n", "", 0, '\0', "-P 2n 2n"),
            new SpacegroupRec(59, "P m m n", "P 21/m 21/m 2/n", "D2h^13", 1, '\0', "P 2 2ab -1ab"),
            new SpacegroupRec(59, "P m m n", "P 21/m 21/m 2/n", "D2h^13", 2, '\0', "-P 2ab 2a"),
            new SpacegroupRec(59, "P n m m", "P 2/n 21/m 21/m", "", 1, '\0', "P 2bc 2 -1bc"),
            new SpacegroupRec(59, "P n m m", "P 2/n 21/m 21/m", "", 2, '\0', "-P 2c 2bc"),
            new SpacegroupRec(59, "P m n m", "P 21/m 2/n 21/m", "", 1, '\0', "P 2ac 2ac -1ac"),
            new SpacegroupRec(59, "P m n m", "P 21/m 2/n 21/m", "", 2, '\0', "-P 2c 2a"),
            new SpacegroupRec(60, "P b c n", "P 21/b 2/c 21/n", "D2h^14", 0, '\0', "-P 2n 2ab"),
            new SpacegroupRec(60, "P c a n", "P 2/c 21/a 21/n", "", 0, '\0', "-P 2n 2c"),
            new SpacegroupRec(60, "P n c a", "P 21/n 21/c 2/a", "", 0, '\0', "-P 2a 2n"),
            new SpacegroupRec(60, "P n a b", "P 21/n 2/a 21/b", "", 0, '\0', "-P 2bc 2n"),
            new SpacegroupRec(60, "P b n a", "P 2/b 21/n 21/a", "", 0, '\0', "-P 2ac 2b"),
            new SpacegroupRec(60, "P c n b", "P 21/c 21/n 2/b", "", 0, '\0', "-P 2b 2ac"),
            new SpacegroupRec(61, "P b c a", "P 21/b 21/c 21/a", "D2h^15", 0, '\0', "-P 2ac 2ab"),
            new SpacegroupRec(61, "P c a b", "P 21/c 21/a 21/b", "", 0, '\0', "-P 2bc 2ac"),
            new SpacegroupRec(62, "P n m a", "P 21/n 21/m 21/a", "D2h^16", 0, '\0', "-P 2ac 2n"),
            new SpacegroupRec(62, "P m n b", "P 21/m 21/n 21/b", "", 0, '\0', "-P 2bc 2a"),
            new SpacegroupRec(62, "P b n m", "P 21/b 21/n 21/m", "", 0, '\0', "-P 2c 2ab"),
            new SpacegroupRec(62, "P c m n", "P 21/c 21/m 21/n", "", 0, '\0', "-P 2n 2ac"),
            new SpacegroupRec(62, "P m c n", "P 21/m 21/c 21/n", "", 0, '\0', "-P 2n 2a"),
            new SpacegroupRec(62, "P n a m", "P 21/n 21/a 21/m", "", 0, '\0', "-P 2c 2n"),
            new SpacegroupRec(63, "C m c m", "C 2/m 2/c 21/m", "D2h^17", 0, '\0', "-C 2c 2"),
            new SpacegroupRec(63, "C c m m", "C 2/c 2/m 21/m", "", 0, '\0', "-C 2c 2c"),
            new SpacegroupRec(63, "A m m a", "A 21/m 2/m 2/a", "", 0, '\0', "-A 2a 2a"),
            new SpacegroupRec(63, "A m a m", "A 21/m 2/a 2/m", "", 0, '\0', "-A 2 2a"),
            new SpacegroupRec(63, "B b m m", "B 2/b 21/m 2/m", "", 0, '\0', "-B 2 2b"),
            new SpacegroupRec(63, "B m m b", "B 2/m 21/m 2/b", "", 0, '\0', "-B 2b 2"),
            new SpacegroupRec(64, "C m c e", "C 2/m 2/c 21/e", "D2h^18", 0, '\0', "-C 2bc 2"),
            new SpacegroupRec(64, "C c m e", "C 2/c 2/m 21/e", "", 0, '\0', "-C 2bc 2bc"),
            new SpacegroupRec(64, "A e m a", "A 21/e 2/m 2/a", "", 0, '\0', "-A 2ac 2ac"),
            new SpacegroupRec(64, "A e a m", "A 21/e 2/a 2/m", "", 0, '\0', "-A 2 2ac"),
            new SpacegroupRec(64, "B b e m", "B 2/b 21/e 2/m", "", 0, '\0', "-B 2 2bc"),
            new SpacegroupRec(64, "B m e b", "B 2/m 21/e 2/b", "", 0, '\0', "-B 2bc 2"),
            new SpacegroupRec(65, "C m m m", "C 2/m 2/m 2/m", "D2h^19", 0, '\0', "-C 2 2"),
            new SpacegroupRec(65, "A m m m", "A 2/m 2/m 2/m", "", 0, '\0', "-A 2 2"),
            new SpacegroupRec(65, "B m m m", "B 2/m 2/m 2/m", "", 0, '\0', "-B 2 2"),
            new SpacegroupRec(66, "C c c m", "C 2/c 2/c 2/m", "D2h^20", 0, '\0', "-C 2 2c"),
            new SpacegroupRec(66, "A m a a", "A 2/m 2/a 2/a", "", 0, '\0', "-A 2a 2"),
            new SpacegroupRec(66, "B b m b", "B 2/b 2/m 2/b", "", 0, '\0', "-B 2b 2b"),
            new SpacegroupRec(67, "C m m e", "C 2/m 2/m 2/e", "D2h^21", 0, '\0', "-C 2b 2"),
            new SpacegroupRec(67, "C m m e", "C 2/m 2/m 2/e", "", 0, '\0', "-C 2b 2b"),
            new SpacegroupRec(67, "A e m m", "A 2/e 2/m 2/m", "", 0, '\0', "-A 2c 2c"),
            new SpacegroupRec(67, "A e m m", "A 2/e 2/m 2/m", "", 0, '\0', "-A 2 2c"),
            new SpacegroupRec(67, "B m e m", "B 2/m 2/e 2/m", "", 0, '\0', "-B 2 2c"),
            new SpacegroupRec(67, "B m e m", "B 2/m 2/e 2/m", "", 0, '\0', "-B 2c 2"),
            new SpacegroupRec(68, "C c c e", "C 2/c 2/c 2/e", "D2h^22", 1, '\0', "C 2 2 -1bc"),
            new SpacegroupRec(68, "C c c e", "C 2/c 2/c 2/e", "D2h^22", 2, '\0', "-C 2b 2bc"),
            new SpacegroupRec(68, "C c c e", "C 2/c 2/c 2/e", "", 1, '\0', "C 2 2 -1bc"),
            new SpacegroupRec(68, "C c c e", "C 2/c 2/c 2/e", "", 2, '\0', "-C 2b 2c"),
            new SpacegroupRec(68, "A e a a", "A 2/e 2/a 2/a", "", 1, '\0', "A 2 2 -1ac"),
            new SpacegroupRec(68, "A e a a", "A 2/e 2/a 2/a", "", 2, '\0', "-A 2a 2c"),
            new SpacegroupRec(68, "A e a a", "A 2/e 2/a 2/a", "", 1, '\0', "A 2 2 -1ac"),
            new SpacegroupRec(68, "A e a a", "A 2/e 2/a 2/a", "", 2, '\0', "-A 2ac 2c"),
            new SpacegroupRec(68, "B b e b", "B 2/b 2/e 2/b", "", 1, '\0', "B 2 2 -1bc"),
            new SpacegroupRec(68, "B b c b", "B 2/b 2/e 2/b", "", 2, '\0', "-B 2bc 2b"),
            new SpacegroupRec(68, "B b e b", "B 2/b 2/e 2/b", "", 1, '\0', "B 2 2 -1bc"),
            new SpacegroupRec(68, "B b e b", "B 2/b 2/e 2/b", "", 2, '\0', "-B 2b 2bc"),
            new SpacegroupRec(69, "F m m m", "F 2/m 2/m 2/m", "D2h^23", 0, '\0', "-F 2 2"),
            new SpacegroupRec(70, "F d d d", "F 2/d 2/d 2/d", "D2h^24", 1, '\0', "F 2 2 -1d"),
            new SpacegroupRec(70, "F d d d", "F 2/d 2/d 2/d", "D2h^24", 2, '\0', "-F 2uv 2vw"),
            new SpacegroupRec(71, "I m m m", "I 2/m 2/m 2/m", "D2h^25", 0, '\0', "-I 2 2"),
            new SpacegroupRec(72, "I b a m", "I 2/b 2/a 2/m", "D2h^26", 0, '\0', "-I 2 2c"),
            new SpacegroupRec(72, "I m c b", "I 2/m 2/c 2/b", "", 0, '\0', "-I 2a 2"),
            new SpacegroupRec(72, "I c m a", "I 2/c 2/m 2/a", "", 0, '\0', "-I 2b 2b"),
            new SpacegroupRec(73, "I b c a", "I 2/b 2/c 2/a", "D2h^27", 0, '\0', "-I 2b 2c"),
            new SpacegroupRec(73, "I c a b", "I 2/c 2/a 2/b", "", 0, '\0', "-I 2a 2b"),
            new SpacegroupRec(74, "I m m a", "I 2/m 2/m 2/a", "D2h^28", 0, '\0', "-I 2b 2"),
            new SpacegroupRec(74, "I m m b", "I 2/m 2/m 2/b", "", 0, '\0', "-I 2a 2a"),
            new SpacegroupRec(74, "I b m m", "I 2/b 2/m 2/m", "", 0, '\0', "-I 2c 2c"),
            new SpacegroupRec(74, "I c m m", "I 2/c 2/m 2/m", "", 0, '\0', "-I 2 2b"),
            new SpacegroupRec(74, "I m c m", "I 2/m 2/c 2/m", "", 0, '\0', "-I 2 2a"),
            new SpacegroupRec(74, "I m a m", "I 2/m 2/a 2/m", "", 0, '\0', "-I 2c 2"),
            new SpacegroupRec(75, "P 4", "P 4", "C4^1", 0, '\0', "P 4"),
            new SpacegroupRec(76, "P 41", "P 41", "C4^2", 0, '\0', "P 4w"),
            new SpacegroupRec(77, "P 42", "P 42", "C4^3", 0, '\0', "P 4c"),
            new SpacegroupRec(78, "P 43", "P 43", "C4^4", 0, '\0', "P 4cw"),
            new SpacegroupRec(79, "I 4", "I 4", "C4^5", 0, '\0', "I 4"),
            new SpacegroupRec(80, "I 41", "I 41", "C4^6", 0, '\0', "I 4bw"),
            new SpacegroupRec(81, "P -4", "P -4", "S4^1", 0, '\0', "P -4"),
            new SpacegroupRec(82, "I -4", "I -4", "S4^2", 0, '\0', "I -4"),
            new SpacegroupRec(83, "P 4/m", "P 4/m", "C4h^1", 0, '\0', "-P 4"),
            new SpacegroupRec(84, "P 42/m", "P 42/m", "C4h^2", 0, '\0', "-P 4c"),
            new SpacegroupRec(85, "P 4/n", "P 4/n", "C4h^3", 1, '\0', "P 4ab -1ab"),
            new SpacegroupRec(85, "P 4/n", "P 4/n", "C4h^3", 2, '\0', "-P 4a"),
            new SpacegroupRec(86, "P 42/n", "P 42/n", "C4h^4", 1, '\0', "P 4n -1n"),
            new SpacegroupRec(86, "P 42/n", "P 42/n", "C4h^4", 2, '\0', "-P 4bc"),
            new SpacegroupRec(87, "I 4/m", "I 4/m", "C4h^5", 0, '\0', "-I 4"),
            new SpacegroupRec(88, "I 41/a", "I 41/a", "C4h^6", 1, '\0', "I 4bw -1bw"),
            new SpacegroupRec(88, "I 41/a", "I 41/a", "C4h^6", 2, '\0', "-I 4ad"),
            new SpacegroupRec(89, "P 4 2 2", "P 4 2 2", "D4^1", 0, '\0', "P 4 2"),
            new SpacegroupRec(90, "P 4 21 2", "P 4 21 2", "D4^2", 0, '\0', "P 4ab 2ab"),
            new SpacegroupRec(91, "P 41 2 2", "P 41 2 2", "D4^3", 0, '\0', "P 4w 2c"),
            new SpacegroupRec(92, "P 41 21 2", "P 41 21 2", "D4^4", 0, '\0', "P 4abw 2nw"),
            new SpacegroupRec(93, "P 42 2 2", "P 42 2 2", "D4^5", 0, '\0', "P 4c 2"),
            new SpacegroupRec(94, "P 42 21 2", "P 42 21 2", "D4^6", 0, '\0', "P 4n 2n"),
            new SpacegroupRec(95, "P 43 2 2", "P 43 2 2", "D4^7", 0, '\0', "P 4cw 2c"),
            new SpacegroupRec(96, "P 43 21 2", "P 43 21 2", "D4^8", 0, '\0', "P 4nw 2abw"),
            new SpacegroupRec(97, "I 4 2 2", "I 4 2 2", "D4^9", 0, '\0', "I 4 2"),
            new SpacegroupRec(98, "I 41 2 2", "I 41 2 2", "D4^10", 0, '\0', "I 4bw 2bw"),
            new SpacegroupRec(99, "P 4 m m", "P 4 m m", "C4v^1", 0, '\0', "P 4 -2"),
            new SpacegroupRec(100, "P 4 b m", "P 4 b m", "C4v^2", 0, '\0', "P 4 -2ab"),
            new SpacegroupRec(101, "P 42 c m", "P 42 c m", "C4v^3", 0, '\0', "P 4c -2c"),
            new SpacegroupRec(102, "P 42 n m", "P 42 n m", "C4v^4", 0, '\0', "P 4n -2n"),
            new SpacegroupRec(103, "P 4 c c", "P 4 c c", "C4v^5", 0, '\0', "P 4 -2c"),
            new SpacegroupRec(104, "P 4 n c", "P 4 n c", "C4v^6", 0, '\0', "P 4 -2n"),
            new SpacegroupRec(105, "P 42 m c", "P 42 m c", "C4v^7", 0, '\0', "P 4c -2"),
            new SpacegroupRec(106, "P 42 b c", "P 42 b c", "C4v^8", 0, '\0', "P 4c -2ab"),
            new SpacegroupRec(107, "I 4 m m", "I 4 m m", "C4v^9", 0, '\0', "I 4 -2"),
            new SpacegroupRec(108, "I 4 c m", "I 4 c m", "C4v^10", 0, '\0', "I 4 -2c"),
            new SpacegroupRec(109, "I 41 m d", "I 41 m d", "C4v^11", 0, '\0', "I 4bw -2"),
            new SpacegroupRec(110, "I 41 c d", "I 41 c d", "C4v^12", 0, '\0', "I 4bw -2c"),
            new SpacegroupRec(111, "P -4 2 m", "P -4 2 m", "D2d^1", 0, '\0', "P -4 2"),
            new SpacegroupRec(112, "P -4 2 c", "P -4 2 c", "D2d^2", 0, '\0', "P -4 2c"),
            new SpacegroupRec(113, "P -4 21 m", "P -4 21 m", "D2d^3", 0, '\0', "P -4 2ab"),
            new SpacegroupRec(114, "P -4 21 c", "P -4 21 c", "D2d^4", 0, '\0', "P -4 2n"),
            new SpacegroupRec(115, "P -4 m 2", "P -4 m 2", "D2d^5", 0, '\0', "P -4 -2"),
            new SpacegroupRec(116, "P -4 c 2", "P -4 c 2", "D2d^6", 0, '\0', "P -4 -2c"),
            new SpacegroupRec(117, "P -4 b 2", "P -4 b 2", "D2d^7", 0, '\0', "P -4 -2ab"),
            new SpacegroupRec(118, "P -4 n 2", "P -4 n 2", "D2d^8", 0, '\0', "P -4 -2n"),
            new SpacegroupRec(119, "I -4 m 2", "I -4 m 2", "D2d^9", 0, '\0', "I -4 -2"),
            new SpacegroupRec(120, "I -4 c 2", "I -4 c 2", "D2d^10", 0, '\0', "I -4 -2c"),
            new SpacegroupRec(121, "I -4 2 m", "I -4 2 m", "D2d^11", 0, '\0', "I -4 2"),
            new SpacegroupRec(122, "I -4 2 d", "I -4 2 d", "D2d^12", 0, '\0', "I -4 2bw"),
            new SpacegroupRec(123, "P 4/m m m", "P 4/m 2/m 2/m", "D4h^1", 0, '\0', "-P 4 2"),
            new SpacegroupRec(124, "P 4/m c c", "P 4/m 2/c 2/c", "D4h^2", 0, '\0', "-P 4 2c"),
            new SpacegroupRec(125, "P 4/n b m", "P 4/n 2/b 2/m", "D4h^3", 1, '\0', "P 4 2 -1ab"),
            new SpacegroupRec(125, "P 4/n b m", "P 4/n 2/b 2/m", "D4h^3", 2, '\0', "-P 4a 2b"),
            new SpacegroupRec(126, "P 4/n n c", "P 4/n 2/n 2/c", "D4h^4", 1, '\0', "P 4 2 -1n"),
            new SpacegroupRec(126, "P 4/n n c", "P 4/n 2/n 2/c", "D4h^4", 2, '\0', "-P 4a 2bc"),
            new SpacegroupRec(127, "P 4/m b m", "P 4/m 21/b m", "D4h^5", 0, '\0', "-P 4 2ab"),
            new SpacegroupRec(128, "P 4/m n c", "P 4/m 21/n c", "D4h^6", 0, '\0', "-P 4 2n"),
            new SpacegroupRec(129, "P 4/n m m", "P 4/n 21/m m", "D4h^7", 1, '\0', "P 4ab 2ab -1ab"),
            new SpacegroupRec(129, "P 4/n m m", "P 4/n 21/m m", "D4h^7", 2, '\0', "-P 4a 2a"),
            new SpacegroupRec(130, "P 4/n c c", "P 4/n 21/c c", "D4h^8", 1, '\0', "P 4ab 2n -1ab"),
            new SpacegroupRec(130, "P 4/n c c", "P 4/n 21/c c", "D4h^8", 2, '\0', "-P 4a 2ac"),
            new SpacegroupRec(131, "P 42/m m c", "P 42/m 2/m 2/c", "D4h^9", 0, '\0', "-P 4c 2"),
            new SpacegroupRec(132, "P 42/m c m", "P 42/m 2/c 2/m", "D4h^10", 0, '\0', "-P 4c 2c"),
            new SpacegroupRec(133, "P 42/n b c", "P 42/n 2/b 2/c", "D4h^11", 1, '\0', "P 4n 2c -1n"),
            new SpacegroupRec(133, "P 42/n b c", "P 42/n 2/b 2/c", "D4h^11", 2, '\0', "-P 4ac 2b"),
            new SpacegroupRec(134, "P 42/n n m", "P 42/n 2/n 2/m", "D4h^12", 1, '\0', "P 4n 2 -1n"),
            new SpacegroupRec(134, "P 42/n n m", "P 42/n 2/n 2/m", "D4h^12", 2, '\0', "-P 4ac 2bc"),
            new SpacegroupRec(135, "P 42/m b c", "P 42/m 21/b 2/c", "D4h^13", 0, '\0', "-P 4c 2ab"),
            new SpacegroupRec(136, "P 42/m n m", "P 42/m 21/n 2/m", "D4h^14", 0, '\0', "-P 4n 2n"),
            new SpacegroupRec(137, "P 42/n m c", "P 42/n 21/m 2/c", "D4h^15", 1, '\0', "P 4n 2n -1n"),
            new SpacegroupRec(137, "P 42/n m c", "P 42/n 21/m 2/c", "D4h^15", 2, '\0', "-P 4ac 2a"),
            new SpacegroupRec(138, "P 42/n c m", "P 42/n 21/c 2/m", "D4h^16", 1, '\0', "P 4n 2ab -1n"),
            new SpacegroupRec(138, "P 42/n c m", "P 42/n 21/c 2/m", "D4h^16", 2, '\0', "-P 4ac 2ac"),
            new SpacegroupRec(139, "I 4/m m m", "I 4/m 2/m 2/m", "D4h^17", 0, '\0', "-I 4 2"),
            new SpacegroupRec(140, "I 4/m c m", "I 4/m 2/c 2/m", "D4h^18", 0, '\0', "-I 4 2c"),
            new SpacegroupRec(141, "I 41/a m d", "I 41/a 2/m 2/d", "D4h^19", 1, '\0', "I 4bw 2bw -1bw"),
            new SpacegroupRec(141, "I 41/a m d", "I 41/a 2/m 2/d", "D4h^19", 2, '\0', "-I 4bd 2"),
            new SpacegroupRec(142, "I 41/a c d", "I 41/a 2/c 2/d", "D4h^20", 1, '\0', "I 4bw 2aw -1bw"),
            new SpacegroupRec(142, "I 41/a c d", "I 41/a 2/c 2/d", "D4h^20", 2, '\0', "-I 4bd 2c"),
            new SpacegroupRec(143, "P 3", "P 3", "C3^1", 0, '\0', "P 3"),
            new SpacegroupRec(144, "P 31", "P 31", "C3^2", 0, '\0', "P 31"),
            new SpacegroupRec(145, "P 32", "P 32", "C3^3", 0, '\0', "P 32"),
            new SpacegroupRec(146, "R 3", "R 3", "C3^4", 0, 'H', "R 3"),
            new SpacegroupRec(146, "R 3", "R 3", "C3^4", 0, 'R', "P 3*"),
            new SpacegroupRec(147, "P -3", "P -3", "C3i^1", 0, '\0', "-P 3"),
            new SpacegroupRec(148, "R -3", "R -3", "C3i^2", 0, 'H', "-R 3"),
            new SpacegroupRec(148, "R -3", "R -3", "C3i^2", 0, 'R', "-P 3*"),
            new SpacegroupRec(149, "P 3 1 2", "P 3 1 2", "D3^1", 0, '\0', "P 3 2"),
            new SpacegroupRec(150, "P 3 2 1", "P 3 2 1", "D3^2", 0, '\0', "P 3 2\""),
            new SpacegroupRec(151, "P 31 1 2", "P 31 1 2", "D3^3", 0, '\0', "P 31 2c (0 0 1)"),
            new SpacegroupRec(152, "P 31 2 1", "P 31 2 1", "D3^4", 0, '\0', "P 31 2\""),
            new SpacegroupRec(153, "P 32 1 2", "P 32 1 2", "D3^5", 0, '\0', "P 32 2c (0 0 -1)"),
            new SpacegroupRec(154, "P 32 2 1", "P 32 2 1", "D3^6", 0, '\0', "P 32 2\""),
            new SpacegroupRec(155, "R 3 2", "R 3 2", "D3^7", 0, 'H', "R 3 2\""),
            new SpacegroupRec(155, "R 3 2", "R 3 2", "D3^7", 0, 'R', "P 3* 2"),
            new SpacegroupRec(156, "P 3 m 1", "P 3 m 1", "C3v^1", 0, '\0', "P 3 -2\""),
            new SpacegroupRec(157, "P 3 1 m", "P 3 1 m", "C3v^2", 0, '\0', "P 3 -2"),
            new SpacegroupRec(158, "P 3 c 1", "P 3 c 1", "C3v^3", 0, '\0', "P 3 -2\"c"),
            new SpacegroupRec(159, "P 3 1 c", "P 3 1 c", "C3v^4", 0, '\0', "P 3 -2c"),
            new SpacegroupRec(160, "R 3 m", "R 3 m", "C3v^5", 0, 'H', "R 3 -2\""),
            new SpacegroupRec(160, "R 3 m", "R 3 m", "C3v^5", 0, 'R', "P 3* -2"),
            new SpacegroupRec(161, "R 3 c", "R 3 c", "C3v^6", 0, 'H', "R 3 -2\"c"),
            new SpacegroupRec(161, "R 3 c", "R 3 c", "C3v^6", 0, 'R', "P 3* -2n"),
            new SpacegroupRec(162, "P -3 1 m", "P -3 1 2/m", "D3d^1", 0, '\0', "-P 3 2"),
            new SpacegroupRec(163, "P -3 1 c", "P -3 1 2/c", "D3d^2", 0, '\0', "-P 3 2c"),
            new SpacegroupRec(164, "P -3 m 1", "P -3 2/m 1", "D3d^3", 0, '\0', "-P 3 2\""),
            new SpacegroupRec(165, "P -3 c 1", "P -3 2/c 1", "D3d^4", 0, '\0', "-P 3 2\"c"),
            new SpacegroupRec(166, "R -3 m", "R -3 2/m", "D3d^5", 0, 'H', "-R 3 2\""),
            new SpacegroupRec(166, "R -3 m", "R -3 2/m", "D3d^5", 0, 'R', "-P 3* 2"),
            new SpacegroupRec(167, "R -3 c", "R -3 2/c", "D3d^6", 0, 'H', "-R 3 2\"c"),
            new SpacegroupRec(167, "R -3 c", "R -3 2/c", "D3d^6", 0, 'R', "-P 3* 2n"),
            new SpacegroupRec(168, "P 6", "P 6", "C6^1", 0, '\0', "P 6"),
            new SpacegroupRec(169, "P 61", "P 61", "C6^2", 0, '\0', "P 61"),
            new SpacegroupRec(170, "P 65", "P 65", "C6^3", 0, '\0', "P 65"),
            new SpacegroupRec(171, "P 62", "P 62", "C6^4", 0, '\0', "P 62"),
            new SpacegroupRec(172, "P 64", "P 64", "C6^5", 0, '\0', "P 64"),
            new SpacegroupRec(173, "P 63", "P 63", "C6^6", 0, '\0', "P 6c"),
            new SpacegroupRec(174, "P -6", "P -6", "C3h^1", 0, '\0', "P -6"),
            new SpacegroupRec(175, "P 6/m", "P 6/m", "C6h^1", 0, '\0', "-P 6"),
            new SpacegroupRec(176, "P 63/m", "P 63/m", "C6h^2", 0, '\0', "-P 6c"),
            new SpacegroupRec(177, "P 6 2 2", "P 6 2 2", "D6^1", 0, '\0', "P 6 2"),
            new SpacegroupRec(178, "P 61 2 2", "P 61 2 2", "D6^2", 0, '\0', "P 61 2 (0 0 -1)"),
            new SpacegroupRec(179, "P 65 2 2", "P 65 2 2", "D6^3", 0, '\0', "P 65 2 (0 0 1)"),
            new SpacegroupRec(180, "P 62 2 2", "P 62 2 2", "D6^4", 0, '\0', "P 62 2c (0 0 1)"),
            new SpacegroupRec(181, "P 64 2 2", "P 64 2 2", "D6^5", 0, '\0', "P 64 2c (0 0 -1)"),
            new SpacegroupRec(182, "P 63 2 2", "P 63 2 2", "D6^6", 0, '\0', "P 6c 2c"),
            new SpacegroupRec(183, "P 6 m m", "P 6 m m", "C6v^1", 0, '\0', "P 6 -2"),
            new SpacegroupRec(184, "P 6 c c", "P 6 c c", "C6v^2", 0, '\0', "P 6 -2c"),
            new SpacegroupRec(185, "P 63 c m", "P 63 c m", "C6v^3", 0, '\0', "P 6c -2"),
            new SpacegroupRec(186, "P 63 m c", "P 63 m c", "C6v^4", 0, '\0', "P 6c -2c"),
            new SpacegroupRec(187, "P -6 m 2", "P -6 m 2", "D3h^1", 0, '\0', "P -6 2"),
            new SpacegroupRec(188, "P -6 c 2", "P -6 c 2", "D3h^2", 0, '\0', "P -6c 2"),
            new SpacegroupRec(189, "P -6 2 m", "P -6 2 m", "D3h^3", 0, '\0', "P -6 -2"),
            new SpacegroupRec(190, "P -6 2 c", "P -6 2 c", "D3h^4", 0, '\0', "P -6c -2c"),
            new SpacegroupRec(191, "P 6/m m m", "P 6/m 2/m 2/m", "D6h^1", 0, '\0', "-P 6 2"),
            new SpacegroupRec(192, "P 6/m c c", "P 6/m 2/c 2/c", "D6h^2", 0, '\0', "-P 6 2c"),
            new SpacegroupRec(193, "P 63/m c m", "P 63/m 2/c 2/m", "D6h^3", 0, '\0', "-P 6c 2"),
            new SpacegroupRec(194, "P 63/m m c", "P 63/m 2/m 2/c", "D6h^4", 0, '\0', "-P 6c 2c"),
            new SpacegroupRec(195, "P 2 3", "P 2 3", "T^1", 0, '\0', "P 2 2 3"),
            new SpacegroupRec(196, "F 2 3", "F 2 3", "T^2", 0, '\0', "F 2 2 3"),
            new SpacegroupRec(197, "I 2 3", "I 2 3", "T^3", 0, '\0', "I 2 2 3"),
            new SpacegroupRec(198, "P 21 3", "P 21 3", "T^4", 0, '\0', "P 2ac 2ab 3"),
            new SpacegroupRec(199, "I 21 3", "I 21 3", "T^5", 0, '\0', "I 2b 2c 3"),
            new SpacegroupRec(200, "P m -3", "P 2/m -3", "Th^1", 0, '\0', "-P 2 2 3"),
            new SpacegroupRec(201, "P n -3", "P 2/n -3", "Th^2", 1, '\0', "P 2 2 3 -1n"),
            new SpacegroupRec(201, "P n -3", "P 2/n -3", "Th^2", 2, '\0', "-P 2ab 2bc 3"),
            new SpacegroupRec(202, "F m -3", "F 2/m -3", "Th^3", 0, '\0', "-F 2 2 3"),
            new SpacegroupRec(203, "F d -3", "F 2/d -3", "Th^4", 1, '\0', "F 2 2 3 -1d"),
            new SpacegroupRec(203, "F d -3", "F 2/d -3", "Th^4", 2, '\0', "-F 2uv 2vw 3"),
            new SpacegroupRec(204, "I m -3", "I 2/m -3", "Th^5", 0, '\0', "-I 2 2 3"),
            new SpacegroupRec(205, "P a -3", "P 21/a -3", "Th^6", 0, '\0', "-P 2ac 2ab 3"),
            new SpacegroupRec(206, "I a -3", "I 21/a -3", "Th^7", 0, '\0', "-I 2b 2c 3"),
            new SpacegroupRec(207, "P 4 3 2", "P 4 3 2", "O^1", 0, '\0', "P 4 2 3"),
            new SpacegroupRec(208, "P 42 3 2", "P 42 3 2", "O^2", 0, '\0', "P 4n 2 3"),
            new SpacegroupRec(209, "F 4 3 2", "F 4 3 2", "O^3", 0, '\0', "F 4 2 3"),
            new SpacegroupRec(210, "F 41 3 2", "F 41 3 2", "O^4", 0, '\0', "F 4d 2 3"),
            new SpacegroupRec(211, "I 4 3 2", "I 4 3 2", "O^5", 0, '\0', "I 4 2 3"),
            new SpacegroupRec(212, "P 43 3 2", "P 43 3 2", "O^6", 0, '\0', "P 4acd 2ab 3"),
            new SpacegroupRec(213, "P 41 3 2", "P 41 3 2", "O^7", 0, '\0', "P 4bd 2ab 3"),
            new SpacegroupRec(214, "I 41 3 2", "I 41 3 2", "O^8", 0, '\0', "I 4bd 2c 3"),
            new SpacegroupRec(215, "P -4 3 m", "P -4 3 m", "Td^1", 0, '\0', "P -4 2 3"),
            new SpacegroupRec(216, "F -4 3 m", "F -4 3 m", "Td^2", 0, '\0', "F -4 2 3"),
            new SpacegroupRec(217, "I -4 3 m", "I -4 3 m", "Td^3", 0, '\0', "I -4 2 3"),
            new SpacegroupRec(218, "P -4 3 n", "P -4 3 n", "Td^4", 0, '\0', "P -4n 2 3"),
            new SpacegroupRec(219, "F -4 3 c", "F -4 3 c", "Td^5", 0, '\0', "F -4c 2 3"),
            new SpacegroupRec(220, "I -4 3 d", "I -4 3 d", "Td^6", 0, '\0', "I -4bd 2c 3"),
            new SpacegroupRec(221, "P m -3 m", "P 4/m -3 2/m", "Oh^1", 0, '\0', "-P 4 2 3"),
            new SpacegroupRec(222, "P n -3 n", "P 4/n -3 2/n", "Oh^2", 1, '\0', "P 4 2 3 -1n"),
            new SpacegroupRec(222, "P n -3 n", "P 4/n -3 2/n", "Oh^2", 2, '\0', "-P 4a 2bc 3"),
            new SpacegroupRec(223, "P m -3 n", "P 42/m -3 2/n", "Oh^3", 0, '\0', "-P 4n 2 3"),
            new SpacegroupRec(224, "P n -3 m", "P 42/n -3 2/m", "Oh^4", 1, '\0', "P 4n 2 3 -1n"),
            new SpacegroupRec(224, "P n -3 m", "P 42/n -3 2/m", "Oh^4", 2, '\0', "-P 4bc 2bc 3"),
            new SpacegroupRec(225, "F m -3 m", "F 4/m -3 2/m", "Oh^5", 0, '\0', "-F 4 2 3"),
            new SpacegroupRec(226, "F m -3 c", "F 4/m -3 2/c", "Oh^6", 0, '\0', "-F 4c 2 3"),
            new SpacegroupRec(227, "F d -3 m", "F 41/d -3 2/m", "Oh^7", 1, '\0', "F 4d 2 3 -1d"),
            new SpacegroupRec(227, "F d -3 m", "F 41/d -3 2/m", "Oh^7", 2, '\0', "-F 4vw 2vw 3"),
            new SpacegroupRec(228, "F d -3 c", "F 41/d -3 2/c", "Oh^8", 1, '\0', "F 4d 2 3 -1cd"),
            new SpacegroupRec(228, "F d -3 c", "F 41/d -3 2/c", "Oh^8", 2, '\0', "-F 4cvw 2vw 3"),
            new SpacegroupRec(229, "I m -3 m", "I 4/m -3 2/m", "Oh^9", 0, '\0', "-I 4 2 3"),
            new SpacegroupRec(230, "I a -3 d", "I 41/a -3 2/d", "Oh^10", 0, '\0', "-I 4bd 2c 3"),
            new SpacegroupRec(999, "", "", "", 0, '\0', "P 1"),
        };

        /// <summary>
        /// The origin shifts of the 24 groups with two origin choices, ending with an entry
        /// numbered 999.
        /// </summary>
        public static readonly OffsetRec[] gOffsetSpacegroups =
        {
            new OffsetRec(48, -1.0 / 4, -1.0 / 4, -1.0 / 4),
            new OffsetRec(50, -1.0 / 4, -1.0 / 4, 0.0),
            new OffsetRec(59, -1.0 / 4, -1.0 / 4, 0.0),
            new OffsetRec(68, 0.0, -1.0 / 4, -1.0 / 4),
            new OffsetRec(70, -1.0 / 8, -1.0 / 8, -1.0 / 8),
            new OffsetRec(85, -1.0 / 4, 1.0 / 4, 0.0),
            new OffsetRec(86, -1.0 / 4, -1.0 / 4, -1.0 / 4),
            new OffsetRec(88, 0.0, -1.0 / 4, -1.0 / 8),
            new OffsetRec(125, -1.0 / 4, -1.0 / 4, 0.0),
            new OffsetRec(126, -1.0 / 4, -1.0 / 4, -1.0 / 4),
            new OffsetRec(129, -1.0 / 4, 1.0 / 4, 0.0),
            new OffsetRec(130, -1.0 / 4, 1.0 / 4, 0.0),
            new OffsetRec(133, -1.0 / 4, 1.0 / 4, -1.0 / 4),
            new OffsetRec(134, -1.0 / 4, 1.0 / 4, -1.0 / 4),
            new OffsetRec(137, -1.0 / 4, 1.0 / 4, -1.0 / 4),
            new OffsetRec(138, -1.0 / 4, 1.0 / 4, -1.0 / 4),
            new OffsetRec(141, 0.0, 1.0 / 4, -1.0 / 8),
            new OffsetRec(142, 0.0, 1.0 / 4, -1.0 / 8),
            new OffsetRec(201, -1.0 / 4, -1.0 / 4, -1.0 / 4),
            new OffsetRec(203, -1.0 / 8, -1.0 / 8, -1.0 / 8),
            new OffsetRec(222, -1.0 / 4, -1.0 / 4, -1.0 / 4),
            new OffsetRec(224, -1.0 / 4, -1.0 / 4, -1.0 / 4),
            new OffsetRec(227, -1.0 / 8, -1.0 / 8, -1.0 / 8),
            new OffsetRec(228, 1.0 / 8, 1.0 / 8, 1.0 / 8),
            new OffsetRec(999, 0.0, 0.0, 0.0),
        };

        #region Operators

        /// <summary>
        /// A symmetry operator: rotation R (row by row) and translation T in 24ths of a cell,
        /// kept in 0..23.
        /// </summary>
        internal struct SymOp
        {
            /// <summary>
            /// Nine entries, row by row: new coordinate i is R[3i]x + R[3i+1]y + R[3i+2]z. The
            /// array is kept as passed, so every operator built from kIdentity shares that one
            /// array.
            /// </summary>
            public int[] R;
            /// <summary>
            /// Three integers in 24ths of a cell, each 0 to 23 after the constructor; this
            /// canonical form is what lets Key compare operators modulo whole cells.
            /// </summary>
            public int[] T;

            public SymOp(int[] r, int[] t)
            {
                // Not copied. No method in this class writes into an R array after an operator has
                // been built, which is what lets operators share kIdentity and each other's
                // rotations.
                R = r;
                // Mod24 folds any integer into 0 to 23, so -6 (minus a quarter) becomes 18 and 30
                // becomes 6; every SymOp therefore holds one canonical translation.
                T = new[] { Mod24(t[0]), Mod24(t[1]), Mod24(t[2]) };
            }

            /// <summary>
            /// Composes this operator after b: x goes to R(Rb x + tb) + T. With this = -x,-y,z and
            /// b = x+1/2,y,z, that is T = (12,0,0), the product translation is R times (12,0,0) =
            /// (-12,0,0), stored as 12, so the product is -x+1/2,-y,z.
            /// </summary>
            public SymOp Times(SymOp b)
            {
                var r = new int[9];
                var t = new int[3];
                for (int i = 0; i < 3; i++)
                {
                    // Entry (i, j) of the product matrix: row i of R against column j of b.R.
                    for (int j = 0; j < 3; j++)
                        r[i * 3 + j] = R[i * 3] * b.R[j] + R[i * 3 + 1] * b.R[3 + j] + R[i * 3 + 2] * b.R[6 + j];
                    // b's translation is rotated by this operator before this operator's own
                    // translation is added; the constructor folds the sum back into the cell.
                    t[i] = R[i * 3] * b.T[0] + R[i * 3 + 1] * b.T[1] + R[i * 3 + 2] * b.T[2] + T[i];
                }
                return new SymOp(r, t);
            }

            /// <summary>
            /// Unique per operator modulo whole cells because T is canonical, for example
            /// "1,0,0,0,1,0,0,0,1;0,0,0" for the identity. Closure, CentredKeys, the identification
            /// methods and ParseKey all depend on this exact format.
            /// </summary>
            public string Key => string.Join(",", R) + ";" + string.Join(",", T);
            /// <summary>
            /// Groups operators that differ only in translation; CosetRepresentatives and
            /// LatticeType are built on it.
            /// </summary>
            public string RotationKey => string.Join(",", R);
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so -6 % 24 is -6; adding 24 and taking % 24 again
        /// gives 18. The first remainder lies between -23 and 23, so adding 24 cannot overflow.
        /// </summary>
        private static int Mod24(int v) => ((v % 24) + 24) % 24;

        /// <summary>
        /// Shared identity rotation. HallRotation returns this array itself and several operators
        /// store it directly, so it must never be written to.
        /// </summary>
        private static readonly int[] kIdentity = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        /// <summary>
        /// The centring translations (in 24ths) of each lattice letter, the origin first.
        /// </summary>
        private static int[][] CentringVectors(char lattice)
        {
            // Case-insensitive; any letter other than A, B, C, I, F or R, P included, gives only
            // the origin. Every list starts with (0,0,0), which GroupFromHall and LatticeType skip
            // and Bravais counts.
            switch (char.ToUpperInvariant(lattice))
            {
                // A centring adds (0,1/2,1/2): 12 of 24 along y and along z.
                case 'A': return new[] { new[] { 0, 0, 0 }, new[] { 0, 12, 12 } };
                case 'B': return new[] { new[] { 0, 0, 0 }, new[] { 12, 0, 12 } };
                case 'C': return new[] { new[] { 0, 0, 0 }, new[] { 12, 12, 0 } };
                case 'I': return new[] { new[] { 0, 0, 0 }, new[] { 12, 12, 12 } };
                // F has three non-zero vectors, one per face, so an F group has four times as many
                // operators as GEPs, for example 48 times 4 = 192 for F m -3 m.
                case 'F': return new[] { new[] { 0, 0, 0 }, new[] { 0, 12, 12 }, new[] { 12, 0, 12 }, new[] { 12, 12, 0 } };
                // R centring on hexagonal axes: 16/24 = 2/3 and 8/24 = 1/3, giving (2/3,1/3,1/3)
                // and (1/3,2/3,2/3).
                case 'R': return new[] { new[] { 0, 0, 0 }, new[] { 16, 8, 8 }, new[] { 8, 16, 16 } };
                default: return new[] { new[] { 0, 0, 0 } };
            }
        }

        /// <summary>
        /// The rotation of order n about an axis of a Hall symbol: x, y, z, the face diagonals '
        /// and " (taken against the preceding axis) or the body diagonal *.
        /// </summary>
        private static int[] HallRotation(int n, char axis, char previousAxis)
        {
            // Order 1 gives the identity whatever the axis; an improper 1 in a Hall symbol, as in
            // "-1n", is this matrix negated by the caller, that is the inversion.
            if (n == 1)
                return kIdentity;
            // Matrices are written row by row, as in SymOp. For the z axis, which is the default
            // branch, order 3 gives rows (0,-1,0), (1,-1,0), (0,0,1), that is -y, x-y, z.
            switch (axis)
            {
                case 'x':
                    // Order 6 reaches the default branch of each inner switch, as does any order
                    // other than 2, 3 or 4.
                    switch (n)
                    {
                        case 2: return new[] { 1, 0, 0, 0, -1, 0, 0, 0, -1 };
                        // Threefold about x: rows (1,0,0), (0,0,-1), (0,1,-1), that is x, -z, y-z.
                        case 3: return new[] { 1, 0, 0, 0, 0, -1, 0, 1, -1 };
                        case 4: return new[] { 1, 0, 0, 0, 0, -1, 0, 1, 0 };
                        default: return new[] { 1, 0, 0, 0, 1, -1, 0, 1, 0 };
                    }
                case 'y':
                    switch (n)
                    {
                        case 2: return new[] { -1, 0, 0, 0, 1, 0, 0, 0, -1 };
                        case 3: return new[] { -1, 0, 1, 0, 1, 0, -1, 0, 0 };
                        case 4: return new[] { 0, 0, 1, 0, 1, 0, -1, 0, 0 };
                        default: return new[] { 0, 0, 1, 0, 1, 0, -1, 0, 1 };
                    }
                // The face-diagonal twofold depends on the last principal axis, and the order n is
                // not consulted. After z it gives -y,-x,-z; after x it gives -x,-z,-y.
                case '\'':
                    switch (previousAxis)
                    {
                        case 'x': return new[] { -1, 0, 0, 0, 0, -1, 0, -1, 0 };
                        case 'y': return new[] { 0, 0, -1, 0, -1, 0, -1, 0, 0 };
                        default: return new[] { 0, -1, 0, -1, 0, 0, 0, 0, -1 };
                    }
                // The other face diagonal: after z it gives y, x, -z. GroupFromHall reaches this
                // branch only when the Hall symbol writes a double quote after the order.
                case '"':
                    switch (previousAxis)
                    {
                        case 'x': return new[] { -1, 0, 0, 0, 0, 1, 0, 1, 0 };
                        case 'y': return new[] { 0, 0, 1, 0, -1, 0, 1, 0, 0 };
                        default: return new[] { 0, 1, 0, 1, 0, 0, 0, 0, -1 };
                    }
                // Threefold along the body diagonal: x, y, z become z, x, y. Returned for any
                // order above 1; the rhombohedral-axes entries and the cubic groups use it.
                case '*':
                    return new[] { 0, 0, 1, 1, 0, 0, 0, 1, 0 };
                // Any axis character not handled above, z included, falls here.
                default:
                    switch (n)
                    {
                        // Twofold about z: -x, -y, z, as in "P 2".
                        case 2: return new[] { -1, 0, 0, 0, -1, 0, 0, 0, 1 };
                        case 3: return new[] { 0, -1, 0, 1, -1, 0, 0, 0, 1 };
                        case 4: return new[] { 0, -1, 0, 1, 0, 0, 0, 0, 1 };
                        default: return new[] { 1, -1, 0, 1, 0, 0, 0, 0, 1 };
                    }
            }
        }

        /// <summary>
        /// All operators of the group a Hall symbol describes, centring included (e.g.
        /// "-P 2ybc" gives the four operators of P 21/c).
        /// </summary>
        internal static List<SymOp> GroupFromHall(string hall)
        {
            // Origin shift in 24ths; it stays zero for Hall symbols without a parenthesised part.
            int[] shift = { 0, 0, 0 };
            // Finds a change of origin such as "(0 0 1)" in "P 31 2c (0 0 1)"; it is cut out
            // before tokenising, so its digits are never read as rotations.
            Match v = Regex.Match(hall, @"\(([^)]*)\)");
            if (v.Success)
            {
                // The change of origin is given in twelfths.
                int[] twelfths = v.Groups[1].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                // Twelfths become 24ths, so (0 0 1) gives (0,0,2) and (0 0 -1) gives (0,0,-2).
                shift = twelfths.Select(x => 2 * x).ToArray();
                hall = hall.Remove(v.Index, v.Length);
            }
            // Tokens are separated by blanks: the lattice token first, then one token per
            // generator, so "-P 2ybc" yields "-P" and "2ybc".
            string[] tokens = hall.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var generators = new List<SymOp>();
            string latticeToken = tokens[0];
            // A leading minus on the lattice token adds the inversion -x,-y,-z as a generator.
            if (latticeToken[0] == '-')
                generators.Add(new SymOp(kIdentity.Select(x => -x).ToArray(), new[] { 0, 0, 0 }));
            // Each centring vector after the leading origin becomes a pure translation generator,
            // so Closure returns the centred group.
            foreach (int[] c in CentringVectors(latticeToken.TrimStart('-')[0]).Skip(1))
                generators.Add(new SymOp(kIdentity, c));

            // previousN and previousAxis carry the preceding generator's order and principal axis
            // into the default-axis rules and into HallRotation's choice of face diagonal.
            int previousN = 0;
            // Starts at z because the first rotation defaults to the c axis.
            char previousAxis = 'z';
            for (int i = 1; i < tokens.Length; i++)
            {
                string token = tokens[i];
                // A minus on a generator token makes the rotation improper: the matrix is negated
                // after HallRotation, so "-2" is the mirror x, y, -z.
                bool improper = token[0] == '-';
                if (improper)
                    token = token.Substring(1);
                // The first character is the order, 1, 2, 3, 4 or 6, read as a digit.
                int n = token[0] - '0';
                string rest = token.Substring(1);
                int screw = 0;
                // A digit right after the order is the screw part, as in "41" or "61"; what
                // follows it is axis and translation letters.
                if (rest.Length > 0 && char.IsDigit(rest[0]))
                {
                    screw = rest[0] - '0';
                    rest = rest.Substring(1);
                }
                // The first axis character in the rest of the token, or '\0' when the token names
                // no axis.
                char axis = rest.FirstOrDefault(ch => "xyz'\"*".IndexOf(ch) >= 0);
                // For example, "P 4 2" gives z and then x, "P 3 2" gives z and then the face
                // diagonal, and "P 2 2 3" gives z, x and the body diagonal.
                if (axis == '\0')
                {
                    // The axes left out: the first is c; a second twofold is a after a 2 or 4 and
                    // the face diagonal after a 3 or 6; a later threefold is the body diagonal.
                    if (i == 1)
                        axis = 'z';
                    else if (n == 2 && i == 2)
                        axis = (previousN == 2 || previousN == 4) ? 'x' : '\'';
                    else if (n == 3)
                        axis = '*';
                    else
                        axis = 'z';
                }
                // The face-diagonal matrices depend on previousAxis, which at this point still
                // holds the axis of an earlier generator.
                int[] r = HallRotation(n, axis, previousAxis);
                if (improper)
                    r = r.Select(x => -x).ToArray();
                // Translation letters add up in 24ths: a, b, c and n add halves, u, v, w and d add
                // quarters. Axis characters in the same string fall through the switch and add
                // nothing.
                var t = new int[3];
                foreach (char ch in rest)
                {
                    switch (ch)
                    {
                        case 'a': t[0] += 12; break;
                        case 'b': t[1] += 12; break;
                        case 'c': t[2] += 12; break;
                        case 'n': t[0] += 12; t[1] += 12; t[2] += 12; break;
                        case 'u': t[0] += 6; break;
                        case 'v': t[1] += 6; break;
                        case 'w': t[2] += 6; break;
                        case 'd': t[0] += 6; t[1] += 6; t[2] += 6; break;
                    }
                }
                // A screw adds screw/n of a cell along the rotation axis: "41" adds 24 times 1/4 =
                // 6, "61" adds 4, "31" adds 8 and "65" adds 20. Any axis other than x or y puts
                // the screw on z.
                if (screw > 0)
                {
                    int index = axis == 'x' ? 0 : axis == 'y' ? 1 : 2;
                    // The division is exact because each order used, 2, 3, 4 or 6, divides 24.
                    t[index] += 24 * screw / n;
                }
                generators.Add(new SymOp(r, t));
                // previousN changes with every token, previousAxis only for x, y or z, so a face
                // diagonal after a body diagonal still refers to the last principal axis.
                previousN = n;
                if (axis == 'x' || axis == 'y' || axis == 'z')
                    previousAxis = axis;
            }

            // The origin shift V turns each (R, t) into (R, t + (I - R) V).
            for (int g = 0; g < generators.Count; g++)
            {
                SymOp op = generators[g];
                var t = new int[3];
                // For "P 31 2c (0 0 1)", V = (0,0,2). The 31 axis leaves V fixed, while the
                // face-diagonal twofold sends it to (0,0,-2), so that generator's translation of
                // 12 from c becomes 12 + 2 + 2 = 16, giving -y,-x,-z+2/3.
                for (int i = 0; i < 3; i++)
                    t[i] = op.T[i] + shift[i] - (op.R[i * 3] * shift[0] + op.R[i * 3 + 1] * shift[1] + op.R[i * 3 + 2] * shift[2]);
                generators[g] = new SymOp(op.R, t);
            }
            // Only the generators are shifted. The change is a conjugation by a translation, which
            // preserves products, so every operator Closure forms carries the same origin.
            return Closure(generators);
        }

        /// <summary>
        /// The group generated by the operators, translations taken modulo whole cells.
        /// </summary>
        private static List<SymOp> Closure(List<SymOp> generators)
        {
            // The list starts with the identity and grows while it is walked, so each new element
            // is itself multiplied by every generator; the walk ends when no product is new.
            var group = new List<SymOp> { new SymOp(kIdentity, new[] { 0, 0, 0 }) };
            // Keys drop products that differ only by whole cells, which SymOp has already folded
            // away.
            var keys = new HashSet<string> { group[0].Key };
            for (int i = 0; i < group.Count; i++)
            {
                foreach (SymOp g in generators)
                {
                    // Right-multiplying by generators is enough: in a finite group every element
                    // is a product of generators, and each such product is reached as the list is
                    // walked.
                    SymOp product = group[i].Times(g);
                    if (keys.Add(product.Key))
                        group.Add(product);
                    // Puts a ceiling on the work: once the list holds more than MaxGEPs operators
                    // the walk stops and returns what it has.
                    if (group.Count > MaxGEPs)
                        return group;
                }
            }
            return group;
        }

        /// <summary>
        /// One operator per rotation, the one with the smallest translation: the GEPs without
        /// the centring translations.
        /// </summary>
        private static List<SymOp> CosetRepresentatives(List<SymOp> group)
        {
            // result keeps one operator per rotation, in order of first appearance; byRotation
            // maps a rotation key to its slot in result.
            var result = new List<SymOp>();
            var byRotation = new Dictionary<string, int>();
            foreach (SymOp op in group)
            {
                if (byRotation.TryGetValue(op.RotationKey, out int index))
                {
                    // Ties keep the operator met first. In C 2/m the identity, sum 0, beats its
                    // centred copy (12,12,0), sum 24, so centring translations drop out of the
                    // GEPs.
                    if (TranslationSize(op) < TranslationSize(result[index]))
                        result[index] = op;
                }
                else
                {
                    byRotation.Add(op.RotationKey, result.Count);
                    result.Add(op);
                }
            }
            return result;
        }

        /// <summary>
        /// Sum of the three translation components, each 0 to 23; for example (12,12,0) counts 24
        /// and (0,0,6) counts 6.
        /// </summary>
        private static int TranslationSize(SymOp op) => op.T[0] + op.T[1] + op.T[2];

        /// <summary>
        /// Cache from table index to full group, filled on demand and shared by all threads through
        /// the lock in FullGroup.
        /// </summary>
        private static readonly Dictionary<int, List<SymOp>> FullGroups = new Dictionary<int, List<SymOp>>();

        /// <summary>
        /// All operators of a setting, centring included.
        /// </summary>
        private static List<SymOp> FullGroup(int index)
        {
            // The lock also covers the build, so two threads asking for the same index never both
            // build it; Dictionary.Add would throw on the second insert.
            lock (FullGroups)
            {
                if (!FullGroups.TryGetValue(index, out List<SymOp> group))
                {
                    group = GroupFromHall(Spacegroups[index].hall);
                    FullGroups.Add(index, group);
                }
                // Callers receive the cached list itself; every caller in this class only reads
                // it.
                return group;
            }
        }

        /// <summary>
        /// Runs after all static field initializers, so the table, kIdentity and FullGroups already
        /// exist. Building the GEPs here fills FullGroups for every entry, so later FullGroup calls
        /// only read the cache.
        /// </summary>
        static CMSpaceGroups()
        {
            // Stops one short of the end to skip the 999 entry, which keeps null geps and a
            // numGEPs of 0.
            for (int i = 0; i < Spacegroups.Length - 1; i++)
            {
                Spacegroups[i].geps = CosetRepresentatives(FullGroup(i));
                Spacegroups[i].numGEPs = Spacegroups[i].geps.Count;
            }
        }

        /// <summary>
        /// Writes an operator as a symmetry card such as "-y,x-y,z+1/3".
        /// </summary>
        internal static string StringForOperator(SymOp op)
        {
            // Each row is written as signed terms: a coefficient of plus or minus 1 shows only its
            // sign, larger ones their size, as in 2x, and a leading plus is left out.
            var parts = new string[3];
            for (int i = 0; i < 3; i++)
            {
                var sb = new StringBuilder();
                for (int j = 0; j < 3; j++)
                {
                    int c = op.R[i * 3 + j];
                    if (c == 0)
                        continue;
                    if (c < 0)
                        sb.Append('-');
                    else if (sb.Length > 0)
                        sb.Append('+');
                    if (Math.Abs(c) > 1)
                        sb.Append(Math.Abs(c));
                    sb.Append("xyz"[j]);
                }
                // T is always 0 to 23, so the translation is appended with a plus: a stored 18
                // prints as "+3/4", never as "-1/4". A row with no terms and no translation prints
                // as empty.
                if (op.T[i] != 0)
                    sb.Append('+').Append(StringForFraction(op.T[i] / 24.0));
                parts[i] = sb.ToString();
            }
            // Rows (0,-1,0), (1,-1,0), (0,0,1) with T = (0,0,8) join as "-y,x-y,z+1/3".
            return string.Join(",", parts);
        }

        /// <summary>
        /// Reads a symmetry card: three parts separated by commas (or, without commas, by
        /// blanks), each a sum of signed terms such as "x", "-y", "1/2", "0.25" or "2z".
        /// </summary>
        internal static bool TryParseOperator(string card, out SymOp op)
        {
            // op stays the default value, with null arrays, whenever false is returned.
            op = default(SymOp);
            if (string.IsNullOrWhiteSpace(card))
                return false;
            // Commas take precedence when present; otherwise blanks and tabs separate the parts,
            // so "x y+1/2 z" reads the same as "x,y+1/2,z". Exactly three parts are required.
            string[] parts = card.Contains(",")
                ? card.Split(',')
                : card.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3)
                return false;
            var r = new int[9];
            var t = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // Blanks inside a part are removed and letters lower-cased, so "-X" and " - x"
                // read alike.
                string s = parts[i].Replace(" ", "").Replace("\t", "").ToLowerInvariant();
                int pos = 0;
                double constant = 0;
                bool any = false;
                // Each pass reads one term: an optional sign and an optional number, then either
                // x, y or z for a coefficient, or nothing for a constant.
                while (pos < s.Length)
                {
                    int sign = 1;
                    if (s[pos] == '+' || s[pos] == '-')
                    {
                        sign = s[pos] == '-' ? -1 : 1;
                        pos++;
                    }
                    int start = pos;
                    while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.' || s[pos] == '/'))
                        pos++;
                    string number = s.Substring(start, pos - start);
                    // A missing number means a coefficient of 1, as in "-y".
                    double value = 1.0;
                    if (number.Length > 0 && !TryParseNumber(number, out value))
                        return false;
                    // x, y and z map to columns 0, 1 and 2. Coefficients add up, so "x+x" gives 2,
                    // and are rounded to whole numbers.
                    if (pos < s.Length && s[pos] >= 'x' && s[pos] <= 'z')
                    {
                        r[i * 3 + (s[pos] - 'x')] += sign * (int)Math.Round(value);
                        pos++;
                    }
                    else if (number.Length > 0)
                    {
                        // Constants add up, so "1/2+x+1/4" gives 0.75 with coefficient 1 on x.
                        constant += sign * value;
                    }
                    else
                    {
                        // A sign with no number or letter after it, or any other character, makes
                        // the whole card unreadable.
                        return false;
                    }
                    any = true;
                }
                if (!any)
                    return false;
                // Converted to 24ths with rounding: 0.333 gives 7.992 and so 8, which is 1/3. The
                // SymOp constructor then folds negative or whole-cell values into 0 to 23.
                t[i] = (int)Math.Round(constant * 24.0);
            }
            op = new SymOp(r, t);
            return true;
        }

        private static bool TryParseNumber(string s, out double value)
        {
            // A slash splits numerator and denominator, each parsed with the invariant culture:
            // "1/2" gives 0.5, while "1/0" and "1/2/3" fail.
            int slash = s.IndexOf('/');
            if (slash < 0)
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            value = 0;
            if (!double.TryParse(s.Substring(0, slash), NumberStyles.Float, CultureInfo.InvariantCulture, out double numerator)
                || !double.TryParse(s.Substring(slash + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double denominator)
                || denominator == 0)
                return false;
            value = numerator / denominator;
            return true;
        }

        private static List<SymOp> ParseOperators(string[] geps, int count)
        {
            var ops = new List<SymOp>();
            // Reads at most count cards and never runs past the array; unreadable cards are
            // skipped, so the result can be shorter than count.
            for (int i = 0; i < count && i < geps.Length; i++)
            {
                if (TryParseOperator(geps[i], out SymOp op))
                    ops.Add(op);
            }
            return ops;
        }

        #endregion

        #region Look-up

        /// <summary>
        /// A symbol reduced for comparison: no blanks, underscores or brackets, upper case, so
        /// "P 1 21/c 1", "P121/c1" and "P 1 2(1)/c 1" agree.
        /// </summary>
        private static string Compact(string symbol)
        {
            // The characters dropped include '\0', so symbols held in NUL-padded char arrays
            // compare like the plain strings.
            var sb = new StringBuilder();
            foreach (char c in symbol)
            {
                if (c == ' ' || c == '_' || c == '(' || c == ')' || c == '\t' || c == '\0')
                    continue;
                // Upper-casing makes "p 21/c" and "P 21/C" agree; the table symbols pass through
                // the same function before comparison.
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Symbols written before the e glide was introduced, for the conventional settings.
        /// </summary>
        private static readonly Dictionary<string, string> kOldSymbols = new Dictionary<string, string>
        {
            { "ABM2", "AEM2" }, { "ABA2", "AEA2" }, { "CMCA", "CMCE" }, { "CMMA", "CMME" }, { "CCCA", "CCCE" },
        };

        /// <summary>
        /// Only 'H' and 'R' count here; monoclinic cell-choice digits do not mark R groups.
        /// </summary>
        private static bool IsRGroup(SpacegroupRec rec) => rec.cellChoice == CellChoiceHexagonal || rec.cellChoice == CellChoiceRhombohedral;

        /// <summary>
        /// Equal angles (to the nearest degree) mean rhombohedral axes.
        /// </summary>
        private static char CellChoiceForAngles(double alpha, double beta, double gamma)
        {
            // Each angle is rounded to a whole degree before comparing, so 60.3, 59.8 and 60.0
            // count as equal. Any three equal angles, 90, 90, 90 included, give rhombohedral, but
            // FindIndex only consults the choice for R groups.
            return Math.Round(alpha) == Math.Round(beta) && Math.Round(beta) == Math.Round(gamma) ? CellChoiceRhombohedral : CellChoiceHexagonal;
        }

        /// <summary>
        /// The table index of a symbol (or a group number) in the given origin choice (0 for the
        /// first) and, for an R group, cell choice (none for hexagonal axes); -1 if unknown.
        /// </summary>
        private static int FindIndex(string symbol, int originChoice, char cellChoice)
        {
            // A null, empty or blank symbol gives -1 without searching.
            if (string.IsNullOrWhiteSpace(symbol))
                return -1;
            string key = Compact(symbol);
            // Old conventional symbols map to their e-glide forms: "C m c a" compacts to CMCA and
            // is looked up as CMCE.
            if (kOldSymbols.TryGetValue(key, out string newKey))
                key = newKey;
            // Cubic symbols written without the bar, as GULP writes them: "F M 3 M" is F m -3 m.
            if (key.Length > 2 && key[2] == '3' && "MNAD".IndexOf(key[1]) >= 0)
                key = key.Insert(2, "-");
            List<int> candidates;
            // A key that parses as an integer is a group number; " 14 " works too, since Compact
            // has removed the blanks.
            if (int.TryParse(key, out int number))
            {
                // The range stops before the last entry, so 999 is never a candidate.
                candidates = Enumerable.Range(0, Spacegroups.Length - 1).Where(i => Spacegroups[i].num == number).ToList();
                // A bare number means the conventional setting.
                candidates = candidates.Where(i => Spacegroups[i].schoenflies.Length > 0).ToList();
            }
            else
            {
                // A symbol matches when it equals the compacted short or full symbol. Several
                // entries can match, such as both origin choices of "P n n n"; they stay in table
                // order.
                candidates = Enumerable.Range(0, Spacegroups.Length - 1)
                    .Where(i => Compact(Spacegroups[i].Short) == key || Compact(Spacegroups[i].Full) == key).ToList();
            }
            if (candidates.Count == 0)
                return -1;
            // Only when an R group is among the candidates does the cell choice narrow them, and
            // anything but 'R' asks for hexagonal axes. DefaultIfEmpty keeps the first candidate
            // when no entry has the wanted axes.
            if (candidates.Any(i => IsRGroup(Spacegroups[i])))
            {
                char wanted = cellChoice == CellChoiceRhombohedral ? CellChoiceRhombohedral : CellChoiceHexagonal;
                candidates = candidates.Where(i => Spacegroups[i].cellChoice == wanted).DefaultIfEmpty(candidates[0]).ToList();
            }
            // Origin 1 or 2 picks the first candidate with that origin. When none has it,
            // FirstOrDefault yields 0, the index of P 1 with originChoice 0, so the test below
            // fails and the first candidate is returned.
            if (originChoice == 1 || originChoice == 2)
            {
                int match = candidates.FirstOrDefault(i => Spacegroups[i].originChoice == originChoice);
                if (Spacegroups[match].originChoice == originChoice)
                    return match;
            }
            // Any other origin request, 0 included, takes the first candidate in table order,
            // which is origin choice 1 for the groups that have two origins.
            return candidates[0];
        }

        private static int CrystalSystemForNumber(int num)
        {
            // Numbers 1 to 2 are triclinic, 3 to 15 monoclinic, 16 to 74 orthorhombic, 75 to 142
            // tetragonal, 143 to 167 trigonal, 168 to 194 hexagonal and the rest cubic. This
            // method never returns 6; that value comes only from the rhombohedral cell choice in
            // GetCrystalSystem.
            if (num <= 2) return 1;
            if (num <= 15) return 2;
            if (num <= 74) return 3;
            if (num <= 142) return 4;
            if (num <= 167) return 5;
            if (num <= 194) return 7;
            return 8;
        }

        /// <summary>
        /// Finds the table index of a symbol in an origin choice and cell choice.
        /// </summary>
        public static bool GetSpacegroupIndex(string symbol, int originChoice, char cellChoice, ref int index)
        {
            // index is left untouched when the symbol is not found.
            int found = FindIndex(symbol, originChoice, cellChoice);
            if (found < 0)
                return false;
            index = found;
            return true;
        }

        /// <summary>
        /// The number (1 to 230) of a symbol, 0 if it is not a space group.
        /// </summary>
        public static int GetSpacegroupNumber(string symbol, int originChoice, char cellChoice)
        {
            int index = FindIndex(symbol, originChoice, cellChoice);
            // An unknown symbol gives 0, which no group has as its number.
            return index < 0 ? 0 : Spacegroups[index].num;
        }

        /// <summary>
        /// The symbol of the conventional setting of a group number.
        /// </summary>
        public static bool GetSpacegroupWithNumber(int number, ref string symbol)
        {
            // The number goes through FindIndex as text, so the conventional setting is taken: 14
            // gives "P 21/c", and 146 gives "R 3" from its hexagonal-axes entry.
            int index = FindIndex(number.ToString(CultureInfo.InvariantCulture), 0, CellChoiceNone);
            if (index < 0)
                return false;
            symbol = Spacegroups[index].Short;
            return true;
        }

        /// <summary>
        /// The table's short symbol for a symbol written without blanks (e.g. "P21/c" gives
        /// "P 21/c"), or null.
        /// </summary>
        public static string ShortIntlSymbolForCondensedSymbol(string symbol)
        {
            // Any form FindIndex accepts works here, a group number included; an R group resolves
            // to its hexagonal-axes entry, and both of its entries have the same short symbol.
            int index = FindIndex(symbol, 0, CellChoiceNone);
            return index < 0 ? null : Spacegroups[index].Short;
        }

        /// <summary>
        /// Reads a symbol as files write it: an origin suffix ":1" or ":2" sets originChoice, ":H"
        /// and ":R" (axes, told apart later by the cell angles) are dropped, and the symbol
        /// becomes the table's short symbol. False when it names no space group.
        /// </summary>
        public static bool ConvertSpacegroupSymbol(ref string symbol, ref int originChoice)
        {
            if (string.IsNullOrWhiteSpace(symbol))
                return false;
            string s = symbol.Trim();
            // The suffix may have blanks around the colon and may be lower case: "F d -3 m:2" sets
            // originChoice to 2 and leaves "F d -3 m".
            Match suffix = Regex.Match(s, @"\s*:\s*([12HRhr])\s*$");
            if (suffix.Success)
            {
                char c = suffix.Groups[1].Value[0];
                // ":H" and ":R" are cut off without changing anything; with no suffix at all, the
                // incoming originChoice is used as it stands.
                if (c == '1' || c == '2')
                    originChoice = c - '0';
                s = s.Substring(0, suffix.Index);
            }
            int index = FindIndex(s, originChoice, CellChoiceNone);
            if (index < 0)
                return false;
            symbol = Spacegroups[index].Short;
            return true;
        }

        /// <summary>
        /// Checks a symbol, or a group number, and writes back the table's symbol. crystalSystem
        /// becomes 1 (triclinic) to 8 (cubic); an R group is 6 on rhombohedral axes (equal cell
        /// angles) and 5 on hexagonal ones.
        /// </summary>
        public static bool CheckSymmetry(ref string symbol, int originChoice, double alpha, double beta, double gamma, ref int crystalSystem)
        {
            // The angles choose the axes: "R -3 m" with 90, 90, 120 finds the hexagonal entry and
            // crystal system 5, while 70, 70, 70 finds the rhombohedral entry and 6.
            int index = FindIndex(symbol, originChoice, CellChoiceForAngles(alpha, beta, gamma));
            if (index < 0)
                return false;
            symbol = Spacegroups[index].Short;
            crystalSystem = GetCrystalSystem(index);
            return true;
        }

        /// <summary>
        /// The crystal system (1 to 8) of a table entry; rhombohedral axes give 6.
        /// </summary>
        public static int GetCrystalSystem(int index)
        {
            // index must be a valid table index; it is not checked here.
            if (Spacegroups[index].cellChoice == CellChoiceRhombohedral)
                return 6;
            return CrystalSystemForNumber(Spacegroups[index].num);
        }

        public static string CrystalSystemNameWithIndex(int crystalSystem)
        {
            // 0, although it has a name in CrystalSystemStrings, and any value past the array give
            // "Unknown".
            return crystalSystem >= 1 && crystalSystem < CrystalSystemStrings.Length ? CrystalSystemStrings[crystalSystem] : "Unknown";
        }

        public static string CrystalSystemNameForSpacegroupID(int index)
        {
            return CrystalSystemNameWithIndex(GetCrystalSystem(index));
        }

        /// <summary>
        /// The number of general positions in the cell: GEPs times centring translations.
        /// </summary>
        public static int MultiplicityForSpacegroupIndex(int index)
        {
            // The cached full group includes the centring copies: C 2/m has 4 GEPs and 8
            // operators, and F m -3 m has 192.
            return FullGroup(index).Count;
        }

        public static bool GetCellChoiceDescription(char cellChoice, ref string description)
        {
            // description is left unchanged when false is returned, which happens for
            // CellChoiceNone and any other character.
            switch (cellChoice)
            {
                case CellChoiceHexagonal: description = "Hexagonal axes"; return true;
                case CellChoiceRhombohedral: description = "Rhombohedral axes"; return true;
                case '1':
                case '2':
                case '3': description = "Cell choice " + cellChoice; return true;
                default: return false;
            }
        }

        /// <summary>
        /// True for the 24 groups with two origin choices; shifts gets where origin choice 1 lies
        /// in the coordinates of origin choice 2.
        /// </summary>
        public static bool IsDualOriginSpacegroup(string symbol, ref double[] shifts)
        {
            // The symbol is looked up with origin 0 and hexagonal axes; only its number is used.
            int number = GetSpacegroupNumber(symbol, 0, CellChoiceNone);
            OffsetRec offset = gOffsetSpacegroups.FirstOrDefault(o => o.Num == number);
            // An unknown symbol gives number 0, and no offset entry has that number.
            if (number == 0 || offset == null)
                return false;
            // A clone, so a caller writing into shifts cannot change the table.
            shifts = (double[])offset.OShift.Clone();
            return true;
        }

        /// <summary>
        /// The origin choice of a saved group from the origin shift saved with it: for a group
        /// with two origins, no shift is choice 1 and the shift between the two origins is
        /// choice 2 (the shift is then cleared); any other shift means the origin was moved by
        /// hand and gives -1, keeping the shift. A group with one origin gives 0, or -1 with a
        /// shift.
        /// </summary>
        public static int GetSavedSGOriginChoice(string symbol, ref CMVector originShift)
        {
            // A shift within 1e-4 of zero in every component counts as no shift.
            bool none = CMVectorMath.AreWithinTolerance(originShift, CMVectorMath.ZeroVector(), 1e-4);
            double[] shifts = null;
            if (!IsDualOriginSpacegroup(symbol, ref shifts))
                return none ? 0 : -1;
            if (none)
                return 1;
            var between = new CMVector(shifts[0], shifts[1], shifts[2]);
            // The saved shift may have either sign of the tabulated one, so for F d -3 m both
            // (-1/8,-1/8,-1/8) and (1/8,1/8,1/8) give choice 2; the comparison is the
            // fractional-coordinate test of CMVectorMath.
            if (CMVectorMath.AreFractionalCoordinatesWithinTolerance(originShift, between, 1e-4)
                || CMVectorMath.AreFractionalCoordinatesWithinTolerance(originShift, CMVectorMath.CopyWithScale(between, -1.0), 1e-4))
            {
                // originShift is zeroed only in this case; every other result leaves it as saved.
                originShift = CMVectorMath.ZeroVector();
                return 2;
            }
            return -1;
        }

        /// <summary>
        /// Sets each cell parameter that the group's system fixes and clears its flag in
        /// unlocked (a, b, c, alpha, beta, gamma): equal edges, right angles and the 120 degree
        /// angle of hexagonal axes. An R symbol with three equal angles is taken on rhombohedral
        /// axes.
        /// </summary>
        public static void GetCellConstraints(string symbol, ref double a, ref double b, ref double c, ref double alpha, ref double beta, ref double gamma, bool[] unlocked)
        {
            // Origin choice 0 is used; the entry found only supplies the crystal system and, for
            // monoclinic groups, the full symbol. The incoming angles pick the axes of an R group,
            // so a rhombohedral cell stays rhombohedral.
            int index = FindIndex(symbol, 0, CellChoiceForAngles(alpha, beta, gamma));
            if (index < 0)
                return;
            // Indices 0 to 5 are a, b, c, alpha, beta and gamma, the same order as unlocked.
            var locked = new bool[6];
            switch (GetCrystalSystem(index))
            {
                case 2:
                    // The unique axis is the one whose part of the full symbol is not 1.
                    string[] parts = Spacegroups[index].Full.Split(' ');
                    // In "P 1 21/c 1" parts 1 and 3 are "1", so b is unique; "P 1 1 21/a" gives c
                    // (2) and "P 21/b 1 1" gives a (0). A full symbol of any other length keeps b.
                    int unique = 1;
                    if (parts.Length == 4)
                        unique = parts[1] != "1" ? 0 : parts[3] != "1" ? 2 : 1;
                    // The two angles not about the unique axis are set to 90 and locked; the
                    // unique angle, beta when b is unique, stays free.
                    for (int i = 0; i < 3; i++)
                    {
                        if (i != unique)
                            locked[3 + i] = true;
                    }
                    if (unique != 0) alpha = 90;
                    if (unique != 1) beta = 90;
                    if (unique != 2) gamma = 90;
                    break;
                case 3:
                    alpha = beta = gamma = 90;
                    locked[3] = locked[4] = locked[5] = true;
                    break;
                // Tetragonal: b follows a and is locked, while a and c stay free.
                case 4:
                    b = a;
                    alpha = beta = gamma = 90;
                    locked[1] = locked[3] = locked[4] = locked[5] = true;
                    break;
                // Trigonal groups on hexagonal axes and hexagonal groups share the 90, 90, 120
                // cell with b equal to a.
                case 5:
                case 7:
                    b = a;
                    alpha = beta = 90;
                    gamma = 120;
                    locked[1] = locked[3] = locked[4] = locked[5] = true;
                    break;
                // Rhombohedral axes: b and c follow a, and beta and gamma follow alpha, leaving a
                // and alpha as the two free parameters.
                case 6:
                    b = c = a;
                    beta = gamma = alpha;
                    locked[1] = locked[2] = locked[4] = locked[5] = true;
                    break;
                // Cubic: only a stays free.
                case 8:
                    b = c = a;
                    alpha = beta = gamma = 90;
                    locked[1] = locked[2] = locked[3] = locked[4] = locked[5] = true;
                    break;
            }
            // Flags are only cleared, never set, and only as far as unlocked reaches; a triclinic
            // group leaves every flag as it was.
            for (int i = 0; i < 6 && i < unlocked.Length; i++)
            {
                if (locked[i])
                    unlocked[i] = false;
            }
        }

        #endregion

        #region Operators of a group

        /// <summary>
        /// Fills ops with the GEPs of a symbol (without centring) as symmetry cards and lattice
        /// with its lattice letter; count is 0 when the symbol is unknown. An R group takes
        /// rhombohedral axes when the three angles are equal.
        /// </summary>
        public static void SpaceG(string symbol, int originChoice, double alpha, double beta, double gamma, ref char lattice, ref int count, ref char[][] ops)
        {
            // On an unknown symbol count becomes 0, while lattice and ops keep their old contents.
            int index = FindIndex(symbol, originChoice, CellChoiceForAngles(alpha, beta, gamma));
            if (index < 0)
            {
                count = 0;
                return;
            }
            // These GEPs were built by the static constructor, so no group generation happens
            // here.
            List<SymOp> geps = Spacegroups[index].geps;
            // ops is reused when it has room; slots past count keep whatever they held, so only
            // the first count entries belong to this group.
            if (ops == null || ops.Length < geps.Count)
                ops = new char[geps.Count][];
            for (int i = 0; i < geps.Count; i++)
                ops[i] = StringForOperator(geps[i]).ToCharArray();
            // The letter is the first character of the short symbol, so both axis settings of an R
            // group report 'R'.
            lattice = Spacegroups[index].shortIntl[0];
            count = geps.Count;
        }

        /// <summary>
        /// The GEPs (without centring) and lattice letter of a table entry.
        /// </summary>
        public static bool GetGepsForSpacegroupIndex(int index, ref char lattice, ref List<string> ops)
        {
            // The upper bound excludes the 999 entry, whose geps are null.
            if (index < 0 || index >= Spacegroups.Length - 1)
                return false;
            lattice = Spacegroups[index].shortIntl[0];
            // ops is replaced by a new list of cards, four for P 21/c.
            ops = Spacegroups[index].geps.Select(StringForOperator).ToList();
            return true;
        }

        /// <summary>
        /// The centring translations of a lattice letter, the origin first: one for P, two for
        /// A, B, C and I, three for R (hexagonal axes), four for F.
        /// </summary>
        public static void Bravais(char lattice, ref int count, double[,] translations)
        {
            // translations needs at least count rows of three columns; lower-case letters work,
            // and an unknown letter gives the origin alone.
            int[][] vectors = CentringVectors(lattice);
            count = vectors.Length;
            for (int i = 0; i < vectors.Length; i++)
                for (int j = 0; j < 3; j++)
                    translations[i, j] = vectors[i][j] / 24.0;
        }

        /// <summary>
        /// The lattice letter of a list of operators: the centring whose translations all
        /// appear between operators with the same rotation; P when none does.
        /// </summary>
        public static char LatticeTypeFromGEPs(string[] geps, int count)
        {
            return LatticeType(ParseOperators(geps, count));
        }

        private static char LatticeType(List<SymOp> ops)
        {
            // Collects every translation difference, modulo whole cells, between operators that
            // share a rotation. Each operator is also paired with itself, so (0,0,0) is present
            // whenever there is any operator.
            var differences = new HashSet<string>();
            foreach (var sameRotation in ops.GroupBy(o => o.RotationKey))
            {
                List<SymOp> list = sameRotation.ToList();
                foreach (SymOp p in list)
                    foreach (SymOp q in list)
                        differences.Add(string.Join(",", Enumerable.Range(0, 3).Select(i => Mod24(p.T[i] - q.T[i]))));
            }
            foreach (char lattice in "FIABCR")
            {
                if (CentringVectors(lattice).Skip(1).All(v => differences.Contains(string.Join(",", v))))
                    return lattice;
            }
            // GEPs listed without centring have one operator per rotation, so the only difference
            // is zero and the result is P.
            return 'P';
        }

        /// <summary>
        /// The full operator set (keys) of a list of operators with the centring of a lattice.
        /// </summary>
        private static HashSet<string> CentredKeys(List<SymOp> ops, char lattice)
        {
            var keys = new HashSet<string>();
            // Every operator is combined with every centring vector, origin included; duplicates
            // collapse in the set, so operators that already carry their centring copies give the
            // same keys.
            foreach (SymOp op in ops)
                foreach (int[] c in CentringVectors(lattice))
                    keys.Add(new SymOp(op.R, new[] { op.T[0] + c[0], op.T[1] + c[1], op.T[2] + c[2] }).Key);
            return keys;
        }

        /// <summary>
        /// Names the setting whose operators are exactly the given ones (centring added from the
        /// lattice they show): symbol, origin choice and lattice letter.
        /// </summary>
        public static bool GetSpacegroupFromGEPs(string[] geps, int count, ref char lattice, ref string symbol, ref int originChoice)
        {
            // Unreadable cards are dropped by ParseOperators; when none can be read, false is
            // returned and every output stays as it was.
            List<SymOp> ops = ParseOperators(geps, count);
            if (ops.Count == 0)
                return false;
            // Operators given without centring copies read as P, so they can only match a setting
            // that has no centring.
            HashSet<string> keys = CentredKeys(ops, LatticeType(ops));
            for (int i = 0; i < Spacegroups.Length - 1; i++)
            {
                List<SymOp> group = FullGroup(i);
                // Equal sizes plus containment mean equal sets. The first match in table order
                // wins, so an entry repeated in the table is reported as its first occurrence.
                if (group.Count == keys.Count && group.All(op => keys.Contains(op.Key)))
                {
                    symbol = Spacegroups[i].Short;
                    originChoice = Spacegroups[i].originChoice;
                    lattice = Spacegroups[i].shortIntl[0];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// As GetSpacegroupFromGEPs, for operators written about another origin: originShift
        /// gets the shift s (in 24ths of a cell) that turns each given (R, t) into a setting's
        /// (R, t + (I - R) s), so that a position x in the given coordinates is x + s in the
        /// setting's.
        /// </summary>
        public static bool GetSpacegroupAndOriginOffsetFromGEPs(string[] geps, int count, ref char lattice, ref string symbol, ref int originChoice, ref CMVector originShift)
        {
            List<SymOp> ops = ParseOperators(geps, count);
            if (ops.Count == 0)
                return false;
            // The given lattice only decides which centring copies are added; the letter reported
            // comes from the matching setting.
            char givenLattice = LatticeType(ops);
            // The centred keys go back through ParseKey to operators, because Shifted needs
            // rotations and translations rather than keys.
            List<SymOp> given = CentredKeys(ops, givenLattice).Select(k => ParseKey(k)).ToList();
            // A setting is only searched when it has as many operators as the given set and each
            // of its rotations occurs among the given ones.
            var rotations = new HashSet<string>(given.Select(o => o.RotationKey));
            for (int i = 0; i < Spacegroups.Length - 1; i++)
            {
                List<SymOp> group = FullGroup(i);
                if (group.Count != given.Count || !group.All(op => rotations.Contains(op.RotationKey)))
                    continue;
                var keys = new HashSet<string>(group.Select(op => op.Key));
                // Every shift in 24ths is tried, 13824 per candidate setting, starting from
                // (0,0,0), so a match with no shift is found first.
                for (int sx = 0; sx < 24; sx++)
                    for (int sy = 0; sy < 24; sy++)
                        for (int sz = 0; sz < 24; sz++)
                        {
                            int[] s = { sx, sy, sz };
                            // The given set has no duplicates and Shifted is one-to-one for a
                            // fixed s, so containment with equal counts means the shifted set
                            // equals the setting's group.
                            if (given.All(op => keys.Contains(Shifted(op, s).Key)))
                            {
                                symbol = Spacegroups[i].Short;
                                originChoice = Spacegroups[i].originChoice;
                                lattice = Spacegroups[i].shortIntl[0];
                                // Each component becomes a signed fraction through Signed: sx = 18
                                // gives -6/24 = -0.25, and sx = 12 gives 0.5.
                                originShift = new CMVector(Signed(sx) / 24.0, Signed(sy) / 24.0, Signed(sz) / 24.0);
                                return true;
                            }
                        }
            }
            return false;
        }

        /// <summary>
        /// Maps 13 to 23 onto -11 to -1 and leaves 0 to 12 unchanged, so a shift of half a cell
        /// stays positive.
        /// </summary>
        private static int Signed(int v) => v > 12 ? v - 24 : v;

        private static SymOp Shifted(SymOp op, int[] s)
        {
            var t = new int[3];
            for (int i = 0; i < 3; i++)
                t[i] = op.T[i] + s[i] - (op.R[i * 3] * s[0] + op.R[i * 3 + 1] * s[1] + op.R[i * 3 + 2] * s[2]);
            return new SymOp(op.R, t);
        }

        private static SymOp ParseKey(string key)
        {
            // Reverses SymOp.Key: the rotation before the semicolon and the translation after it,
            // both as comma-separated integers.
            string[] halves = key.Split(';');
            return new SymOp(halves[0].Split(',').Select(int.Parse).ToArray(), halves[1].Split(',').Select(int.Parse).ToArray());
        }

        /// <summary>
        /// Rewrites a symmetry card from a file ("-X,Y+1/2,-Z", "x, y+0.5, z", "1/2+x ...") as
        /// the card the operator reader takes, "-x,y+1/2,-z", with decimal translations turned
        /// into fractions. A card that cannot be read comes back in lower case.
        /// </summary>
        public static void UpdateSymmCard(string input, out string card)
        {
            // A card that can be read is rewritten in the writer's form, so "x-1/4" comes back as
            // "x+3/4" and "1/2+x" as "x+1/2"; null gives an empty card.
            card = TryParseOperator(input, out SymOp op) ? StringForOperator(op) : (input ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Unpacks a symmetry operator saved as one 32-bit number in the old binary crystal files
        /// into its card ("-y,x-y,z+1/3"), written into card and padded with '\0' (a longer card
        /// gets a new array).
        /// No encoder or description of this number is left in the program, so the layout is the
        /// plainest one that holds a GEP: ten bits per row of the operator, x in bits 0-9, y in
        /// 10-19 and z in 20-29; in each row, three signed two-bit coefficients of x, y and z (0,
        /// 1, or 3 for -1) and then four bits of translation in twelfths of a cell (every GEP
        /// translation is a whole number of twelfths).
        /// </summary>
        public static void DecodeSymmCard(uint code, ref char[] card)
        {
            var r = new int[9];
            var t = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // Row i occupies bits 10i to 10i+9, and the mask keeps those ten bits.
                uint row = (code >> (10 * i)) & 0x3FF;
                for (int j = 0; j < 3; j++)
                {
                    int c = (int)((row >> (2 * j)) & 0x3);
                    // The two-bit codes 0, 1, 2 and 3 become 0, 1, -2 and -1.
                    r[i * 3 + j] = c >= 2 ? c - 4 : c;
                }
                // Four bits of twelfths are doubled into 24ths. A row of 272 has z coefficient 1
                // (16) and translation 4 (256), so it reads z+1/3; values above 11 wrap, so 15
                // gives 30, stored as 6.
                t[i] = (int)((row >> 6) & 0xF) * 2;
            }
            string text = StringForOperator(new SymOp(r, t));
            // card is reused when it is long enough, and the rest of it is filled with '\0'.
            if (card == null || card.Length < text.Length)
                card = new char[text.Length];
            for (int i = 0; i < card.Length; i++)
                card[i] = i < text.Length ? text[i] : '\0';
        }

        #endregion

        #region Text

        /// <summary>
        /// A fraction as written in symmetry cards: 0.5 gives "1/2", -0.25 "-1/4", 2/3 "2/3" and 0
        /// "0"; a value that is no multiple of 1/24 is written with up to four decimals.
        /// </summary>
        public static string StringForFraction(double value)
        {
            // Works in 24ths: a value within 1e-3 of a multiple of 1/24 after scaling counts as
            // that multiple, so 0.33333 gives 1/3.
            double scaled = value * 24.0;
            int numerator = (int)Math.Round(scaled);
            if (Math.Abs(scaled - numerator) > 1e-3)
                return value.ToString("0.####", CultureInfo.InvariantCulture);
            if (numerator == 0)
                return "0";
            int denominator = 24;
            // Reduces by the gcd with 24, using the absolute value: 12/24 becomes 1/2, -6/24
            // becomes -1/4, and 24/24 becomes 1/1, which prints as "1".
            int gcd = Gcd(Math.Abs(numerator), denominator);
            numerator /= gcd;
            denominator /= gcd;
            return denominator == 1 ? numerator.ToString(CultureInfo.InvariantCulture) : string.Format(CultureInfo.InvariantCulture, "{0}/{1}", numerator, denominator);
        }

        /// <summary>
        /// Euclid's algorithm; here it is called with a positive numerator and 24, so the result is
        /// a divisor of 24.
        /// </summary>
        private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

        /// <summary>
        /// Marks up a Hermann-Mauguin symbol for display: letters italic, screw subscripts
        /// ("21" gives 2<sub>1</sub>) and bars over rotoinversions ("-3").
        /// </summary>
        public static string TaggedStringForSpacegroup(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < symbol.Length; i++)
            {
                char c = symbol[i];
                // Every letter is italic, the lattice letter included, so "P 21/c" gives an italic
                // P, a 2 with subscript 1, a slash and an italic c.
                if (char.IsLetter(c))
                {
                    sb.Append("<i>").Append(c).Append("</i>");
                }
                else if (c == '-' && i + 1 < symbol.Length && char.IsDigit(symbol[i + 1]))
                {
                    // The digit after a minus goes under a bar, and the loop index moves past it.
                    sb.Append("<bar>").Append(symbol[++i]).Append("</bar>");
                }
                else if (char.IsDigit(c) && i > 0 && char.IsDigit(symbol[i - 1]) && (i < 2 || symbol[i - 2] != '-'))
                {
                    // A digit after a digit is a screw subscript unless that earlier digit was
                    // barred, so "-43m" gives a barred 4, a plain 3 and an italic m.
                    sb.Append("<sub>").Append(c).Append("</sub>");
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Marks up a Schoenflies symbol: "C2h^5" gives C<sub>2h</sub><super>5</super>.
        /// </summary>
        public static string TaggedStringForSchoenfliesSymbol(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return string.Empty;
            string[] parts = symbol.Split('^');
            string main = parts[0];
            // The first character stays plain and the rest of the part before '^' becomes a
            // subscript; a one-letter part such as "T" gets no subscript, so "T^1" gives T with
            // superscript 1.
            string result = main.Length > 1 ? main.Substring(0, 1) + "<sub>" + main.Substring(1) + "</sub>" : main;
            if (parts.Length > 1)
                result += "<super>" + parts[1] + "</super>";
            return result;
        }

        /// <summary>
        /// Marks up a symmetry element or site symmetry such as "-1" or "-43m": bars over
        /// rotoinversions, letters italic.
        /// </summary>
        public static string TaggedStringForSymmetryOperator(string symbol)
        {
            // Uses the same markup as space-group symbols, so "-1" gives a barred 1.
            return TaggedStringForSpacegroup(symbol);
        }

        #endregion
    }
}
