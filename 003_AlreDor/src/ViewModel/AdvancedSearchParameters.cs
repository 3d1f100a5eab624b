/*
 * Defines the option sets for an advanced search: which kind of item to find, where to look, which
 * field to match, and how a formula is matched.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace AlreDor.ViewModel
{
    public enum AdvancedSearchKind { Any, Crystal, Molecule }
    public enum AdvancedSearchLocation { All, Favourites, Reference, Selected }
    public enum AdvancedSearchMode { Filename, Notes, FormulaE }
    /// <summary>
    /// Only these formula-mode values carry Description attributes, which supply readable labels
    /// such as "Matches Elements".
    /// </summary>
    public enum AdvancedSearchFormulaMode {[Description("Elements")] Elements, [Description("Matches Elements")]MatchElements, [Description("Formula")]Formula}
}
