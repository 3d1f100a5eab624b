/*
 * Collects how many interpolated structures to insert between each consecutive pair of source
 * structures and shows the resulting total. Changing either count raises NumStructuresToAdd and
 * rebuilds the text through OnNumInterpolationsChanged before raising the count's own
 * notification.
 */
#region Using Directives

using System;
using System.Globalization;

#endregion //Using Directives

namespace AlreDor.ViewModel
{
    public class VMInterpolateStructures : VMMenuBase
    {
        private int m_NumInterpolations;
        public int NumInterpolations
        {
            get
            {
                return m_NumInterpolations;
            }
            set
            {
                if (m_NumInterpolations == value)
                    return;
                m_NumInterpolations = value;
                OnPropertyChanged(nameof(NumStructuresToAdd));
                OnNumInterpolationsChanged();
                OnPropertyChanged(nameof(NumInterpolations));
            }
        }

        private int m_NumSourceStructures;
        public int NumSourceStructures
        {
            get
            {
                return m_NumSourceStructures;
            }
            set
            {
                if (m_NumSourceStructures == value)
                    return;
                m_NumSourceStructures = value;
                OnPropertyChanged(nameof(NumStructuresToAdd));
                OnNumInterpolationsChanged();
                OnPropertyChanged(nameof(NumSourceStructures));
            }
        }

        private string m_NumStructuresToAddText;
        public string NumStructuresToAddText
        {
            get
            {
                return m_NumStructuresToAddText;
            }
            private set
            {
                if (string.Equals(m_NumStructuresToAddText, value, StringComparison.Ordinal))
                    return;
                m_NumStructuresToAddText = value;
                OnPropertyChanged(nameof(NumStructuresToAddText));
            }
        }

        public int NumStructuresToAdd
        {
            get
            {
                // Counts one gap per consecutive pair. Example: 4 sources with 3 interpolations
                // give 3 × 3 = 9; a single source gives 0.
                return (NumSourceStructures - 1) * NumInterpolations;
            }
        }

        public VMInterpolateStructures() : base("Interpolate")
        {
            // While NumSourceStructures is still 0, this setter builds the text from (0 - 1) × 1 =
            // -1; the next line corrects it.
            NumInterpolations = 1;
            NumSourceStructures = 2;
            // The text is rebuilt here after both values are set, giving "1 structures to add".
            OnNumInterpolationsChanged();
        }

        private void OnNumInterpolationsChanged()
        {
            NumStructuresToAddText = string.Format(CultureInfo.InvariantCulture, "{0} structures to add", NumStructuresToAdd);
        }
    }
}
