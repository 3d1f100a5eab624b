/*
 * Holds a vibration's frequency, intensity, list of complex eigenvectors and list of initial
 * phases. CMCrystalVibration adds a wave vector that starts at the zero vector, and a text form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMUtils;

namespace AlreDor.Model
{
    public class CMVibration : CMIClone<CMVibration>
    {
        public double Frequency { get; set; }
        public double InfraredIntensity { get; set; }

        public List<CMComplexVector> Eigenvectors { get; set; }
        public List<double> InitialPhases { get; set; }

        public CMVibration()
        {
            Frequency = 0;
            InfraredIntensity = 0;
            Eigenvectors = null;
            InitialPhases = null;
        }

        /// <summary>
        /// Eigenvectors is not assigned here, so it stays null unless the three-argument
        /// constructor sets it.
        /// </summary>
        public CMVibration(double frequency, double intensity)
        {
            this.Frequency = frequency;
            this.InfraredIntensity = intensity;
            this.InitialPhases = null;
        }

        public CMVibration(double frequency, double intensity, List<CMComplexVector> eigenvectors) : this(frequency, intensity)
        {
            this.Eigenvectors = eigenvectors;
        }

        public CMVibration Clone()
        {
            // Going through this constructor leaves InitialPhases null in the copy; only
            // frequency, intensity and eigenvectors carry over.
            CMVibration vibration = new CMVibration(Frequency, InfraredIntensity);

            // Eigenvectors stays null in the copy when it is null here, which is what the
            // parameterless constructor and the two-argument constructor leave behind.
            vibration.Eigenvectors = Eigenvectors == null ? null : Eigenvectors.CMClone().ToList();

            return vibration;
        }
    }

    public class CMCrystalVibration : CMVibration
    {
        public CMVector WaveVector { get; set; }

        public CMCrystalVibration() : base()
        {
            WaveVector = CMVectorMath.ZeroVector();
        }

        public override string ToString()
        {
            // No culture is passed, so decimals follow the current culture. Eigenvectors is
            // formatted through the list's own ToString rather than entry by entry.
            String str = String.Format("CMCrystalVibration Frequency: {0:F3}; intensity: {1:F3}; waveVector: {{{2:F3}, {3:F3}, {4:F3}}}\neigenvectors: {5}",
                Frequency, InfraredIntensity, WaveVector.X, WaveVector.Y, WaveVector.Z, Eigenvectors);
            return str;
        }
    }
}
