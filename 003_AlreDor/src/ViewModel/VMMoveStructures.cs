/*
 * Holds an X, Y, Z displacement for moving structures and exposes its length as Displacement.
 * Displacement is computed on read, so each component setter raises a change for it before its
 * own.
 */
#region Using Directives

using System.Windows;

#endregion //Using Directives

namespace AlreDor.ViewModel
{
    public class VMMoveStructures : VMMenuBase
    {
        private double m_X;
        public double X
        {
            get
            {
                return m_X;
            }
            set
            {
                if (m_X == value)
                    return;
                m_X = value;
                OnPropertyChanged(nameof(Displacement));
                OnPropertyChanged(nameof(X));
            }
        }

        private double m_Y;
        public double Y
        {
            get
            {
                return m_Y;
            }
            set
            {
                if (m_Y == value)
                    return;
                m_Y = value;
                OnPropertyChanged(nameof(Displacement));
                OnPropertyChanged(nameof(Y));
            }
        }

        private double m_Z;
        public double Z
        {
            get
            {
                return m_Z;
            }
            set
            {
                if (m_Z == value)
                    return;
                m_Z = value;
                OnPropertyChanged(nameof(Displacement));
                OnPropertyChanged(nameof(Z));
            }
        }

        public double Displacement
        {
            get
            {
                // Example: (3, 4, 0) gives 25 and then 5. If the sum is NaN, the d > 0 test fails
                // and the result is 0.
                double d = X * X + Y * Y + Z * Z;
                if (d > 0)
                    d = System.Math.Sqrt(d);
                else
                    d = 0;
                return d;
            }
        }
        
        public VMMoveStructures()
            : base("Move Structures")
        {
            // The fields already default to 0, so these setters return at their equality check and
            // raise no notifications.
            X = Y = Z = 0;
        }
    }
}
