/*
 * Stores an anisotropic displacement tensor as a 3×3 beta matrix and converts it to and from U
 * form using the reciprocal lengths aStar, bStar and cStar. Instances come only from the Create
 * factories, and the two tensor-based ones return null when the input fails IsTensorValid. The
 * U-based factory also derives UIso from the converted tensor. B1 to B6 read and write the six
 * independent entries of BAni, and the off-diagonal setters write both mirror cells so the matrix
 * stays symmetric.
 */
using System;
using CMUtils;

namespace AlreDor.Model
{
    public class CMAnisotropicThermalEllipsoid : CMThermalEllipsoid
    {
        /// <summary>
        /// Beta tensor; it must be set before any B1 to B6 accessor, Uij or UIsoEquivalent is used.
        /// </summary>
        public CMMatrix BAni { get; set; }

        public double B1
        {
            get { return BAni[0, 0]; }
            set { BAni[0, 0] = value; }
        }
        public double B2
        {
            get { return BAni[1, 1]; }
            set { BAni[1, 1] = value; }
        }
        public double B3
        {
            get { return BAni[2, 2]; }
            set { BAni[2, 2] = value; }
        }
        public double B4
        {
            get { return BAni[1, 2]; }
            set { BAni[1, 2] = BAni[2, 1] = value; }
        }
        public double B5
        {
            get { return BAni[0, 2]; }
            set { BAni[0, 2] = BAni[2, 0] = value; }
        }
        public double B6
        {
            get { return BAni[0, 1]; }
            set { BAni[0, 1] = BAni[1, 0] = value; }
        }

        /// <summary>
        /// The tensor is stored as given, without conversion, and UIso is left at whatever the base
        /// type holds.
        /// </summary>
        public static CMAnisotropicThermalEllipsoid Create(CMMatrix betaij)
        {
            CMAnisotropicThermalEllipsoid ellipsoid = new CMAnisotropicThermalEllipsoid();

            if(IsTensorValid(betaij))
            {
                ellipsoid.BAni = betaij;
                return ellipsoid;
            }
            return null;
        }

        public static CMAnisotropicThermalEllipsoid Create(CMMatrix uij, double aStar, double bStar, double cStar)
        {
            CMAnisotropicThermalEllipsoid ellipsoid = new CMAnisotropicThermalEllipsoid();

            if (IsTensorValid(uij))
            {
                // BAni must be set before UIsoEquivalent runs, because that method rebuilds U from
                // BAni; swapping these two lines would make it work from an unset tensor.
                ellipsoid.BAni = Betaij(uij, aStar, bStar, cStar);
                ellipsoid.UIso = ellipsoid.UIsoEquivalent(aStar, bStar, cStar);
                return ellipsoid;
            }
            return null;
        }

        /// <summary>
        /// Blends two ellipsoids linearly, with weight xA for A and 1 − xA for B; for xA = 0.25, B1
        /// = 0.25·A.B1 + 0.75·B.B1. Returns null if either input is null.
        /// </summary>
        public static CMAnisotropicThermalEllipsoid Create(CMAnisotropicThermalEllipsoid ellipsoidA, CMAnisotropicThermalEllipsoid ellipsoidB, double xA)
        {
            if(ellipsoidA != null && ellipsoidB != null)
            {
                CMAnisotropicThermalEllipsoid aniEllipsoid = new CMAnisotropicThermalEllipsoid();
                double xB = 1.0 - xA;
                aniEllipsoid.UIso = xA * ellipsoidA.UIso + xB * ellipsoidB.UIso;

                // A fresh matrix is needed first because the B setters below write into BAni.
                aniEllipsoid.BAni = new CMMatrix();
                aniEllipsoid.B1 = xA * ellipsoidA.B1 + xB * ellipsoidB.B1;
                aniEllipsoid.B2 = xA * ellipsoidA.B2 + xB * ellipsoidB.B2;
                aniEllipsoid.B3 = xA * ellipsoidA.B3 + xB * ellipsoidB.B3;
                aniEllipsoid.B4 = xA * ellipsoidA.B4 + xB * ellipsoidB.B4;
                aniEllipsoid.B5 = xA * ellipsoidA.B5 + xB * ellipsoidB.B5;
                aniEllipsoid.B6 = xA * ellipsoidA.B6 + xB * ellipsoidB.B6;
                return aniEllipsoid;
            }
            return null;
        }

        /// <summary>
        /// Inverse of Betaij: each beta entry is divided by 2π² times the two reciprocal lengths of
        /// its row and column.
        /// </summary>
        public CMMatrix Uij(double aStar, double bStar, double cStar)
        {
            CMMatrix uaij = new CMMatrix();
            double pi2 = 2.0 * Math.PI * Math.PI;
            uaij.Matrix[0, 0] = BAni.Matrix[0, 0] / (pi2 * aStar * aStar);
            uaij.Matrix[1, 1] = BAni.Matrix[1, 1] / (pi2 * bStar * bStar);
            uaij.Matrix[2, 2] = BAni.Matrix[2, 2] / (pi2 * cStar * cStar);
            uaij.Matrix[1, 0] = uaij.Matrix[0, 1] = BAni.Matrix[0, 1] / (pi2 * aStar * bStar);
            uaij.Matrix[2, 0] = uaij.Matrix[0, 2] = BAni.Matrix[0, 2] / (pi2 * aStar * cStar);
            uaij.Matrix[2, 1] = uaij.Matrix[1, 2] = BAni.Matrix[1, 2] / (pi2 * bStar * cStar);
            return uaij;
        }

        public bool IsValid()
        {
            return IsTensorValid(BAni);
        }

        private CMAnisotropicThermalEllipsoid()
        {
        }

        /// <summary>
        /// A tensor passes only when its determinant and all three diagonal entries are strictly
        /// positive; the diagonal loop is skipped once the determinant check fails.
        /// </summary>
        public static bool IsTensorValid(CMMatrix tensor)
        {
            bool valid = true;
            
            if(CMVectorMath.Determinant(tensor) <= 0.0)
            {
                valid = false;
            }
            else
            {
                for (int i = 0; i < 3; ++i)
                {
                    if (tensor.Matrix[i,i] <= 0.0)
                    {
                        valid = false;
                        break;
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// Scales U to beta by 2π² times the matching reciprocal lengths; for aStar = 0.1 and U11 =
        /// 0.01, beta11 = 19.739 × 0.01 × 0.01 ≈ 0.00197.
        /// </summary>
        private static CMMatrix Betaij(CMMatrix uij, double aStar, double bStar, double cStar)
        {
            CMMatrix baij = new CMMatrix();
            double pi2 = 2.0 * Math.PI * Math.PI;
            baij.Matrix[0, 0] = pi2 * aStar * aStar * uij.Matrix[0, 0];
            baij.Matrix[1, 1] = pi2 * bStar * bStar * uij.Matrix[1, 1];
            baij.Matrix[2, 2] = pi2 * cStar * cStar * uij.Matrix[2, 2];
            baij.Matrix[1, 0] = baij.Matrix[0, 1] = pi2 * aStar * bStar * uij.Matrix[0, 1];
            baij.Matrix[2, 0] = baij.Matrix[0, 2] = pi2 * aStar * cStar * uij.Matrix[0, 2];
            baij.Matrix[2, 1] = baij.Matrix[1, 2] = pi2 * bStar * cStar * uij.Matrix[1, 2];
            return baij;
        }

        /// <summary>
        /// Rebuilds U from BAni and copies it into a plain array for DiagonalizeTensor, then
        /// returns the mean of the three values written to eigenValues; the eigenvector output is
        /// not used.
        /// </summary>
        private double UIsoEquivalent(double aStar, double bStar, double cStar)
        {
            CMMatrix mUij = Uij(aStar, bStar, cStar);
            double[,] eigenVectors = new double[3, 3];
            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 3; ++j)
                {
                    eigenVectors[i, j] = mUij.Matrix[i,j];
                }
            }
            double[] eigenValues = new double[3];
            double[,] eigenVecDummy = new double[3, 3];
            CMVectorMath.DiagonalizeTensor(eigenVectors, eigenValues, eigenVecDummy);

            return (eigenValues[0] + eigenValues[1] + eigenValues[2]) / 3.0;
        }

        public override object Clone()
        {
            // MemberwiseClone shares BAni, so it is replaced with its own Clone; otherwise Scale
            // on the copy would change the original's tensor.
            CMAnisotropicThermalEllipsoid result = (CMAnisotropicThermalEllipsoid) this.MemberwiseClone();
            result.BAni = BAni.Clone();
            return result;
        }

        public override void Scale(double factor)
        {
            base.Scale(factor);
            BAni = CMMatrixMath.MultiplyScalar(BAni, factor);
        }
    }
}
