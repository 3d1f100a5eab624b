using CMUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AlreDor.Model
{
    /// <summary>
    /// A named element table (symbol, radius, colour per element), such as one of the presets
    /// loaded from the Element_Tables resources.
    /// </summary>
    public class CMElementsCollection
    {
        public IEnumerable<CMElement> Elements { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// The periodic table: fixed data for the 118 elements (symbol, name, mass, covalent and van
    /// der Waals radii, Jmol and CPK colours), and the element tables in use. The radius and colour
    /// an atom is drawn with come from CurrentElements, which the user edits; kDefaultElements is
    /// the factory table and PresetCollections the tables to choose from.
    /// </summary>
    public static class CMElements
    {
        /// <summary>
        /// One element's fixed data. Radii are in ångströms.
        /// </summary>
        private class ElementRec
        {
            public string Symbol;
            public string Name;
            public double Mass;
            public double CovalentRadius;
            public double VanDerWaalsRadius;
            public CMColor JmolColor;
            public CMColor CPKColor;

            public ElementRec(string symbol, string name, double mass, double covalentRadius, double vanDerWaalsRadius, CMColor jmolColor, CMColor cpkColor)
            {
                Symbol = symbol;
                Name = name;
                Mass = mass;
                CovalentRadius = covalentRadius;
                VanDerWaalsRadius = vanDerWaalsRadius;
                JmolColor = jmolColor;
                CPKColor = cpkColor;
            }
        }

        /// <summary>
        /// Elements 1 to 118 in order of atomic number. Masses are standard atomic weights (mass
        /// number of the longest-lived isotope for elements without one); covalent radii are
        /// Cordero et al. (2008), with curium's value carried past Z = 96 where none is measured;
        /// van der Waals radii are Bondi's, then Alvarez's (2013), else 2.0. Colours are Jmol's and
        /// the classic CPK ones; elements past meitnerium take meitnerium's.
        /// </summary>
        private static readonly ElementRec[] kElements =
        {
            new ElementRec("H", "Hydrogen", 1.0080, 0.31, 1.20, new CMColor(1.000, 1.000, 1.000), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("He", "Helium", 4.0026, 0.28, 1.40, new CMColor(0.851, 1.000, 1.000), new CMColor(1.000, 0.753, 0.796)),
            new ElementRec("Li", "Lithium", 6.9400, 1.28, 1.82, new CMColor(0.800, 0.502, 1.000), new CMColor(0.698, 0.133, 0.133)),
            new ElementRec("Be", "Beryllium", 9.0122, 0.96, 1.53, new CMColor(0.761, 1.000, 0.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("B", "Boron", 10.8100, 0.84, 1.92, new CMColor(1.000, 0.710, 0.710), new CMColor(0.000, 1.000, 0.000)),
            new ElementRec("C", "Carbon", 12.0110, 0.76, 1.70, new CMColor(0.565, 0.565, 0.565), new CMColor(0.784, 0.784, 0.784)),
            new ElementRec("N", "Nitrogen", 14.0070, 0.71, 1.55, new CMColor(0.188, 0.314, 0.973), new CMColor(0.561, 0.561, 1.000)),
            new ElementRec("O", "Oxygen", 15.9990, 0.66, 1.52, new CMColor(1.000, 0.051, 0.051), new CMColor(0.941, 0.000, 0.000)),
            new ElementRec("F", "Fluorine", 18.9984, 0.57, 1.47, new CMColor(0.565, 0.878, 0.314), new CMColor(0.855, 0.647, 0.125)),
            new ElementRec("Ne", "Neon", 20.1797, 0.58, 1.54, new CMColor(0.702, 0.890, 0.961), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Na", "Sodium", 22.9898, 1.66, 2.27, new CMColor(0.671, 0.361, 0.949), new CMColor(0.000, 0.000, 1.000)),
            new ElementRec("Mg", "Magnesium", 24.3050, 1.41, 1.73, new CMColor(0.541, 1.000, 0.000), new CMColor(0.133, 0.545, 0.133)),
            new ElementRec("Al", "Aluminium", 26.9815, 1.21, 1.84, new CMColor(0.749, 0.651, 0.651), new CMColor(0.502, 0.502, 0.565)),
            new ElementRec("Si", "Silicon", 28.0850, 1.11, 2.10, new CMColor(0.941, 0.784, 0.627), new CMColor(0.855, 0.647, 0.125)),
            new ElementRec("P", "Phosphorus", 30.9738, 1.07, 1.80, new CMColor(1.000, 0.502, 0.000), new CMColor(1.000, 0.647, 0.000)),
            new ElementRec("S", "Sulfur", 32.0600, 1.05, 1.80, new CMColor(1.000, 1.000, 0.188), new CMColor(1.000, 0.784, 0.196)),
            new ElementRec("Cl", "Chlorine", 35.4500, 1.02, 1.75, new CMColor(0.122, 0.941, 0.122), new CMColor(0.000, 1.000, 0.000)),
            new ElementRec("Ar", "Argon", 39.9480, 1.06, 1.88, new CMColor(0.502, 0.820, 0.890), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("K", "Potassium", 39.0983, 2.03, 2.75, new CMColor(0.561, 0.251, 0.831), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ca", "Calcium", 40.0780, 1.76, 2.31, new CMColor(0.239, 1.000, 0.000), new CMColor(0.502, 0.502, 0.565)),
            new ElementRec("Sc", "Scandium", 44.9559, 1.70, 2.58, new CMColor(0.902, 0.902, 0.902), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ti", "Titanium", 47.8670, 1.60, 2.46, new CMColor(0.749, 0.761, 0.780), new CMColor(0.502, 0.502, 0.565)),
            new ElementRec("V", "Vanadium", 50.9415, 1.53, 2.42, new CMColor(0.651, 0.651, 0.671), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Cr", "Chromium", 51.9961, 1.39, 2.45, new CMColor(0.541, 0.600, 0.780), new CMColor(0.502, 0.502, 0.565)),
            new ElementRec("Mn", "Manganese", 54.9380, 1.39, 2.45, new CMColor(0.612, 0.478, 0.780), new CMColor(0.502, 0.502, 0.565)),
            new ElementRec("Fe", "Iron", 55.8450, 1.32, 2.44, new CMColor(0.878, 0.400, 0.200), new CMColor(1.000, 0.647, 0.000)),
            new ElementRec("Co", "Cobalt", 58.9332, 1.26, 2.40, new CMColor(0.941, 0.565, 0.627), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ni", "Nickel", 58.6934, 1.24, 1.63, new CMColor(0.314, 0.816, 0.314), new CMColor(0.647, 0.165, 0.165)),
            new ElementRec("Cu", "Copper", 63.5460, 1.32, 1.40, new CMColor(0.784, 0.502, 0.200), new CMColor(0.647, 0.165, 0.165)),
            new ElementRec("Zn", "Zinc", 65.3800, 1.22, 1.39, new CMColor(0.490, 0.502, 0.690), new CMColor(0.647, 0.165, 0.165)),
            new ElementRec("Ga", "Gallium", 69.7230, 1.22, 1.87, new CMColor(0.761, 0.561, 0.561), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ge", "Germanium", 72.6300, 1.20, 2.11, new CMColor(0.400, 0.561, 0.561), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("As", "Arsenic", 74.9216, 1.19, 1.85, new CMColor(0.741, 0.502, 0.890), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Se", "Selenium", 78.9710, 1.20, 1.90, new CMColor(1.000, 0.631, 0.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Br", "Bromine", 79.9040, 1.20, 1.85, new CMColor(0.651, 0.161, 0.161), new CMColor(0.647, 0.165, 0.165)),
            new ElementRec("Kr", "Krypton", 83.7980, 1.16, 2.02, new CMColor(0.361, 0.722, 0.820), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Rb", "Rubidium", 85.4678, 2.20, 3.03, new CMColor(0.439, 0.180, 0.690), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Sr", "Strontium", 87.6200, 1.95, 2.49, new CMColor(0.000, 1.000, 0.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Y", "Yttrium", 88.9058, 1.90, 2.75, new CMColor(0.580, 1.000, 1.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Zr", "Zirconium", 91.2240, 1.75, 2.52, new CMColor(0.580, 0.878, 0.878), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Nb", "Niobium", 92.9064, 1.64, 2.56, new CMColor(0.451, 0.761, 0.788), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Mo", "Molybdenum", 95.9500, 1.54, 2.45, new CMColor(0.329, 0.710, 0.710), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Tc", "Technetium", 97.9072, 1.47, 2.44, new CMColor(0.231, 0.620, 0.620), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ru", "Ruthenium", 101.0700, 1.46, 2.46, new CMColor(0.141, 0.561, 0.561), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Rh", "Rhodium", 102.9055, 1.42, 2.44, new CMColor(0.039, 0.490, 0.549), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Pd", "Palladium", 106.4200, 1.39, 1.63, new CMColor(0.000, 0.412, 0.522), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ag", "Silver", 107.8682, 1.45, 1.72, new CMColor(0.753, 0.753, 0.753), new CMColor(0.502, 0.502, 0.565)),
            new ElementRec("Cd", "Cadmium", 112.4140, 1.44, 1.58, new CMColor(1.000, 0.851, 0.561), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("In", "Indium", 114.8180, 1.42, 1.93, new CMColor(0.651, 0.459, 0.451), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Sn", "Tin", 118.7100, 1.39, 2.17, new CMColor(0.400, 0.502, 0.502), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Sb", "Antimony", 121.7600, 1.39, 2.06, new CMColor(0.620, 0.388, 0.710), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Te", "Tellurium", 127.6000, 1.38, 2.06, new CMColor(0.831, 0.478, 0.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("I", "Iodine", 126.9045, 1.39, 1.98, new CMColor(0.580, 0.000, 0.580), new CMColor(0.627, 0.125, 0.941)),
            new ElementRec("Xe", "Xenon", 131.2930, 1.40, 2.16, new CMColor(0.259, 0.620, 0.690), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Cs", "Caesium", 132.9055, 2.44, 3.43, new CMColor(0.341, 0.090, 0.561), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ba", "Barium", 137.3270, 2.15, 2.49, new CMColor(0.000, 0.788, 0.000), new CMColor(1.000, 0.647, 0.000)),
            new ElementRec("La", "Lanthanum", 138.9055, 2.07, 2.98, new CMColor(0.439, 0.831, 1.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ce", "Cerium", 140.1160, 2.04, 2.88, new CMColor(1.000, 1.000, 0.780), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Pr", "Praseodymium", 140.9077, 2.03, 2.92, new CMColor(0.851, 1.000, 0.780), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Nd", "Neodymium", 144.2420, 2.01, 2.95, new CMColor(0.780, 1.000, 0.780), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Pm", "Promethium", 144.9128, 1.99, 2.00, new CMColor(0.639, 1.000, 0.780), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Sm", "Samarium", 150.3600, 1.98, 2.90, new CMColor(0.561, 1.000, 0.780), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Eu", "Europium", 151.9640, 1.98, 2.87, new CMColor(0.380, 1.000, 0.780), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Gd", "Gadolinium", 157.2500, 1.96, 2.83, new CMColor(0.271, 1.000, 0.780), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Tb", "Terbium", 158.9254, 1.94, 2.79, new CMColor(0.188, 1.000, 0.780), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Dy", "Dysprosium", 162.5000, 1.92, 2.87, new CMColor(0.122, 1.000, 0.780), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ho", "Holmium", 164.9303, 1.92, 2.81, new CMColor(0.000, 1.000, 0.612), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Er", "Erbium", 167.2590, 1.89, 2.83, new CMColor(0.000, 0.902, 0.459), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Tm", "Thulium", 168.9342, 1.90, 2.79, new CMColor(0.000, 0.831, 0.322), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Yb", "Ytterbium", 173.0540, 1.87, 2.80, new CMColor(0.000, 0.749, 0.220), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Lu", "Lutetium", 174.9668, 1.87, 2.74, new CMColor(0.000, 0.671, 0.141), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Hf", "Hafnium", 178.4900, 1.75, 2.63, new CMColor(0.302, 0.761, 1.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ta", "Tantalum", 180.9479, 1.70, 2.53, new CMColor(0.302, 0.651, 1.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("W", "Tungsten", 183.8400, 1.62, 2.57, new CMColor(0.129, 0.580, 0.839), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Re", "Rhenium", 186.2070, 1.51, 2.49, new CMColor(0.149, 0.490, 0.671), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Os", "Osmium", 190.2300, 1.44, 2.48, new CMColor(0.149, 0.400, 0.588), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Ir", "Iridium", 192.2170, 1.41, 2.41, new CMColor(0.090, 0.329, 0.529), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Pt", "Platinum", 195.0840, 1.36, 1.75, new CMColor(0.816, 0.816, 0.878), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Au", "Gold", 196.9666, 1.36, 1.66, new CMColor(1.000, 0.820, 0.137), new CMColor(0.855, 0.647, 0.125)),
            new ElementRec("Hg", "Mercury", 200.5920, 1.32, 1.55, new CMColor(0.722, 0.722, 0.816), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Tl", "Thallium", 204.3800, 1.45, 1.96, new CMColor(0.651, 0.329, 0.302), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Pb", "Lead", 207.2000, 1.46, 2.02, new CMColor(0.341, 0.349, 0.380), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Bi", "Bismuth", 208.9804, 1.48, 2.07, new CMColor(0.620, 0.310, 0.710), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Po", "Polonium", 208.9824, 1.40, 1.97, new CMColor(0.671, 0.361, 0.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("At", "Astatine", 209.9872, 1.50, 2.02, new CMColor(0.459, 0.310, 0.271), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Rn", "Radon", 222.0176, 1.50, 2.20, new CMColor(0.259, 0.510, 0.588), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Fr", "Francium", 223.0197, 2.60, 3.48, new CMColor(0.259, 0.000, 0.400), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Ra", "Radium", 226.0254, 2.21, 2.83, new CMColor(0.000, 0.490, 0.000), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Ac", "Actinium", 227.0277, 2.15, 2.80, new CMColor(0.439, 0.671, 0.980), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Th", "Thorium", 232.0377, 2.06, 2.93, new CMColor(0.000, 0.729, 1.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Pa", "Protactinium", 231.0359, 2.00, 2.88, new CMColor(0.000, 0.631, 1.000), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("U", "Uranium", 238.0289, 1.96, 1.86, new CMColor(0.000, 0.561, 1.000), new CMColor(1.000, 0.078, 0.576)),
            new ElementRec("Np", "Neptunium", 237.0482, 1.90, 2.82, new CMColor(0.000, 0.502, 1.000), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Pu", "Plutonium", 244.0642, 1.87, 2.81, new CMColor(0.000, 0.420, 1.000), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Am", "Americium", 243.0614, 1.80, 2.83, new CMColor(0.329, 0.361, 0.949), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Cm", "Curium", 247.0703, 1.69, 3.05, new CMColor(0.471, 0.361, 0.890), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Bk", "Berkelium", 247.0703, 1.69, 3.40, new CMColor(0.541, 0.310, 0.890), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Cf", "Californium", 251.0796, 1.69, 3.05, new CMColor(0.631, 0.212, 0.831), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Es", "Einsteinium", 252.0830, 1.69, 2.70, new CMColor(0.702, 0.122, 0.831), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Fm", "Fermium", 257.0951, 1.69, 2.00, new CMColor(0.702, 0.122, 0.729), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Md", "Mendelevium", 258.0984, 1.69, 2.00, new CMColor(0.702, 0.051, 0.651), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("No", "Nobelium", 259.1010, 1.69, 2.00, new CMColor(0.741, 0.051, 0.529), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Lr", "Lawrencium", 262.1100, 1.69, 2.00, new CMColor(0.780, 0.000, 0.400), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Rf", "Rutherfordium", 267.1220, 1.69, 2.00, new CMColor(0.800, 0.000, 0.349), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Db", "Dubnium", 268.1260, 1.69, 2.00, new CMColor(0.820, 0.000, 0.310), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Sg", "Seaborgium", 271.1340, 1.69, 2.00, new CMColor(0.851, 0.000, 0.271), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Bh", "Bohrium", 270.1330, 1.69, 2.00, new CMColor(0.878, 0.000, 0.220), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Hs", "Hassium", 269.1338, 1.69, 2.00, new CMColor(0.902, 0.000, 0.180), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Mt", "Meitnerium", 278.1560, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Ds", "Darmastadtium", 281.1650, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Rg", "Roentgenium", 281.1660, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Cn", "Copernicium", 285.1770, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Nh", "Nihonium", 286.1820, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Fl", "Flerovium", 289.1900, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Mc", "Moscovium", 289.1940, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Lv", "Livermorium", 293.2040, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Ts", "Tennessine", 293.2080, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
            new ElementRec("Og", "Oganesson", 294.2140, 1.69, 2.00, new CMColor(0.922, 0.000, 0.149), new CMColor(1.000, 1.000, 1.000)),
        };

        /// <summary>
        /// Elements that usually form anions. Bonding can leave out anion-anion and cation-cation
        /// pairs; every other element counts as a cation.
        /// </summary>
        private static readonly HashSet<string> kAnions = new HashSet<string>
        {
            "N", "P", "As", "O", "S", "Se", "Te", "F", "Cl", "Br", "I", "At"
        };

        /// <summary>
        /// Radius and colour for a symbol found in no table.
        /// </summary>
        private const double kUnknownRadius = 1.0;

        private static readonly Dictionary<string, ElementRec> ElementsBySymbol =
            kElements.ToDictionary(e => e.Symbol, e => e);

        private static Dictionary<string, CMElement> CurrentElementsBySymbol = new Dictionary<string, CMElement>();
        private static Dictionary<string, CMElement> DefaultElementsBySymbol = new Dictionary<string, CMElement>();
        private static readonly List<CMElementsCollection> Presets = new List<CMElementsCollection>();

        /// <summary>
        /// The note that came with the factory table.
        /// </summary>
        public static string kDefaultNote;

        /// <summary>
        /// The factory element table, read from the default resource when the class is first used,
        /// so the preferences' factory values, made before AppData.Init, hold it.
        /// </summary>
        public static IEnumerable<CMElement> kDefaultElements = LoadFactorsFromFile(new StreamReader(
            typeof(CMElements).Assembly.GetManifestResourceStream("AlreDor.Element_Tables.S&P Ionic Crystal Radii.txt")),
            "S&P Ionic Crystal Radii.txt", out kDefaultNote);

        /// <summary>
        /// The element table in use. Call RebuildElementMapTables after replacing it.
        /// </summary>
        public static List<CMElement> CurrentElements { get; set; } = new List<CMElement>();

        /// <summary>
        /// The preset tables, in the order they were added.
        /// </summary>
        public static IEnumerable<CMElementsCollection> PresetCollections => Presets;

        /// <summary>
        /// Adds a preset table; one with the same name replaces the earlier one.
        /// </summary>
        public static void AddPreset(CMElementsCollection preset)
        {
            Presets.RemoveAll(p => p.Name == preset.Name);
            Presets.Add(preset);
        }

        /// <summary>
        /// Rebuilds the symbol look-ups from CurrentElements and kDefaultElements. With a symbol
        /// listed twice, the first entry wins.
        /// </summary>
        public static void RebuildElementMapTables()
        {
            CurrentElementsBySymbol = MapBySymbol(CurrentElements);
            DefaultElementsBySymbol = MapBySymbol(kDefaultElements);
        }

        private static Dictionary<string, CMElement> MapBySymbol(IEnumerable<CMElement> elements)
        {
            var map = new Dictionary<string, CMElement>();
            if (elements == null)
                return map;
            foreach (CMElement e in elements)
            {
                if (e.Symbol != null && !map.ContainsKey(e.Symbol))
                    map.Add(e.Symbol, e);
            }
            return map;
        }

        /// <summary>
        /// The element entry for a symbol: the current table, then the factory table, else null.
        /// </summary>
        private static CMElement TableElement(string symbol)
        {
            if (symbol == null)
                return null;
            if (CurrentElementsBySymbol.TryGetValue(symbol, out CMElement e))
                return e;
            if (DefaultElementsBySymbol.TryGetValue(symbol, out e))
                return e;
            return null;
        }

        /// <summary>
        /// Reads an element table: lines starting with '!' are comments, the lines after a NOTE
        /// card form the note, and each line after an ELMT card holds a symbol, a radius and the
        /// red, green and blue values (0..1), as the element export writes them. Returns null
        /// when the file holds no element.
        /// </summary>
        public static List<CMElement> LoadFactorsFromFile(StreamReader reader, string path, out string note)
        {
            var elements = new List<CMElement>();
            var noteLines = new List<string>();
            string card = null;
            using (reader)
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("!"))
                        continue;
                    if (trimmed == "NOTE" || trimmed == "ELMT")
                    {
                        card = trimmed;
                        continue;
                    }
                    if (card == "NOTE")
                    {
                        noteLines.Add(line.TrimEnd());
                    }
                    else if (card == "ELMT" && trimmed.Length > 0)
                    {
                        string[] words = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (words.Length < 5)
                            continue;
                        if (!double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double radius)
                            || !double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double red)
                            || !double.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double green)
                            || !double.TryParse(words[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double blue))
                            continue;
                        elements.Add(new CMElement { Symbol = words[0], Radius = radius, Color = new CMColor(red, green, blue) });
                    }
                }
            }
            note = string.Join(Environment.NewLine, noteLines).Trim();
            return elements.Count > 0 ? elements : null;
        }

        /// <summary>
        /// The atomic number of a symbol (case as written, e.g. "Fe"), or 0 if it is no element.
        /// </summary>
        public static int AtomicNumber(string symbol)
        {
            if (symbol == null)
                return 0;
            return Array.FindIndex(kElements, e => e.Symbol == symbol) + 1;
        }

        /// <summary>
        /// The symbol of an atomic number from 1 to 118, or null.
        /// </summary>
        public static string SymbolForAtomicNumber(int atomicNumber)
        {
            if (atomicNumber < 1 || atomicNumber > kElements.Length)
                return null;
            return kElements[atomicNumber - 1].Symbol;
        }

        /// <summary>
        /// The 118 element symbols.
        /// </summary>
        public static IList<string> AllowedElementSymbols()
        {
            return kElements.Select(e => e.Symbol).ToList();
        }

        /// <summary>
        /// The element symbol a site label starts with, e.g. "Fe2" gives "Fe", "O1A" gives "O" and
        /// "Cl3" gives "Cl". A capital second letter is read as part of the symbol only when the
        /// first letter alone is no element (so "CA1" gives "C"). Returns "?" when the label
        /// starts with no element.
        /// </summary>
        public static string ElementSymbolWithSiteLabel(string label)
        {
            if (string.IsNullOrEmpty(label))
                return "?";
            string letters = new string(label.Trim().TakeWhile(char.IsLetter).ToArray());
            if (letters.Length == 0)
                return "?";
            string one = char.ToUpperInvariant(letters[0]).ToString();
            string two = letters.Length > 1 ? one + char.ToLowerInvariant(letters[1]) : null;
            if (two != null && char.IsLower(letters[1]) && ElementsBySymbol.ContainsKey(two))
                return two;
            if (ElementsBySymbol.ContainsKey(one))
                return one;
            if (two != null && ElementsBySymbol.ContainsKey(two))
                return two;
            return "?";
        }

        /// <summary>
        /// The element symbol in a symbol as files write it, e.g. "FE" or "Fe3+" give "Fe".
        /// </summary>
        public static string ValidateElementSymbol(string symbol)
        {
            return ElementSymbolWithSiteLabel(symbol);
        }

        /// <summary>
        /// True when the element usually forms anions (N, P, As, O, S, Se, Te and the halogens).
        /// </summary>
        public static bool IsAnion(string symbol)
        {
            return symbol != null && kAnions.Contains(symbol);
        }

        /// <summary>
        /// The colour of an element in the current table (a copy), mid grey when it has none.
        /// </summary>
        public static CMColor ColorForElement(string symbol)
        {
            CMElement e = TableElement(symbol);
            return e != null ? e.Color.Clone() : new CMColor(0.5, 0.5, 0.5);
        }

        /// <summary>
        /// The radius of an element in the current table, 1.0 when it has none.
        /// </summary>
        public static double RadiusForElement(string symbol)
        {
            CMElement e = TableElement(symbol);
            return e != null ? e.Radius : kUnknownRadius;
        }

        /// <summary>
        /// The van der Waals radius of an element, 2.0 for a symbol that is no element.
        /// </summary>
        public static double VanDerWaalsRadiusForElement(string symbol)
        {
            return symbol != null && ElementsBySymbol.TryGetValue(symbol, out ElementRec e) ? e.VanDerWaalsRadius : 2.0;
        }

        /// <summary>
        /// The atomic mass of an element, 0 for a symbol that is no element.
        /// </summary>
        public static double MassForElementSymbol(string symbol)
        {
            return symbol != null && ElementsBySymbol.TryGetValue(symbol, out ElementRec e) ? e.Mass : 0.0;
        }

        /// <summary>
        /// The radius of each symbol in the preset table with the given name (the current radius
        /// for a symbol the table lacks), or null when no preset has that name.
        /// </summary>
        public static List<double> RadiiForSymbols(IList<string> symbols, string tableName)
        {
            CMElementsCollection table = Presets.FirstOrDefault(p => p.Name == tableName);
            if (table == null)
                return null;
            Dictionary<string, CMElement> map = MapBySymbol(table.Elements);
            return symbols.Select(s => s != null && map.TryGetValue(s, out CMElement e) ? e.Radius : RadiusForElement(s)).ToList();
        }

        /// <summary>
        /// The classic CPK colour of each symbol; a symbol that is no element gets mid grey.
        /// </summary>
        public static Dictionary<string, CMColor> DictionaryOfCPKColors(IList<string> symbols)
        {
            var dict = new Dictionary<string, CMColor>();
            foreach (string s in symbols.Where(s => s != null).Distinct())
                dict[s] = ElementsBySymbol.TryGetValue(s, out ElementRec e) ? e.CPKColor.Clone() : new CMColor(0.5, 0.5, 0.5);
            return dict;
        }

        /// <summary>
        /// The program's own colour of each symbol: the factory table's, else Jmol's, else grey.
        /// </summary>
        public static Dictionary<string, CMColor> DictionaryOfCMColors(IList<string> symbols)
        {
            var dict = new Dictionary<string, CMColor>();
            foreach (string s in symbols.Where(s => s != null).Distinct())
            {
                if (DefaultElementsBySymbol.TryGetValue(s, out CMElement d))
                    dict[s] = d.Color.Clone();
                else
                    dict[s] = ElementsBySymbol.TryGetValue(s, out ElementRec e) ? e.JmolColor.Clone() : new CMColor(0.5, 0.5, 0.5);
            }
            return dict;
        }
    }
}
