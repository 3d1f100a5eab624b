using System;

namespace CMUtils
{
    /// <summary>
    /// A class that represents reflectivity in terms of ambient, diffuse, specular labels and a focus value.
    /// </summary>
    [Serializable()]
    public class CMReflectivity : CMIClone<CMReflectivity>
    {
        /// <summary>
        /// Ambient color reflectivity
        /// </summary>
        public double Ambient { get; set; }
        /// <summary>
        /// Diffuse color reflectivity
        /// </summary>
        public double Diffuse { get; set; }
        /// <summary>
        /// Specular color reflectivity
        /// </summary>
        public double Specular { get; set; }
        /// <summary>
        /// Focus value.
        /// </summary>
        public int Focus { get; set; }

        /// <summary>
        /// Creates a default reflectivity object with default data.
        /// </summary>
        public CMReflectivity() {
            // These are the defaults: ambient 0.75, diffuse 0.5, specular 1.0 and focus 30.
            this.Ambient = 0.75;
            this.Diffuse = 0.5;
            this.Specular = 1.0;
            this.Focus = 30;
        }
        /// <summary>
        /// Creates a reflectivity object with specified data.
        /// </summary>
        /// <param name="ambient"></param>
        /// <param name="diffuse"></param>
        /// <param name="specular"></param>
        /// <param name="focus"></param>
        public CMReflectivity(double ambient, double diffuse, double specular, int focus) {
            this.Ambient = ambient;
            this.Diffuse = diffuse;
            this.Specular = specular;
            this.Focus = focus;
        }

        /// <summary>
        /// Compares this object to another object and returns true if the objects are identical.
        /// </summary>
        /// <param name="rec2"></param>
        /// <returns></returns>
        public bool AreEqual(CMReflectivity rec2)
        {
            // Focus must match exactly, while the doubles use a 0.001 tolerance; rec2 must not be
            // null.
            if (this.Focus == rec2.Focus && Math.Abs(this.Ambient - rec2.Ambient) < .001 && Math.Abs(this.Diffuse - rec2.Diffuse) < .001 && Math.Abs(this.Specular - rec2.Specular) < 0.001)
            { return true; }
            return false;
        }

        /// <summary>
        /// Returns a shallow copy.
        /// </summary>
        /// <returns></returns>
        public virtual CMReflectivity Clone() {
            return (CMReflectivity)MemberwiseClone();
        }
        /// <summary>
        /// Compares this object to another object and returns true if the objects are identical.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            CMReflectivity other = obj as CMReflectivity;
            if (other == null)
                return false;
            return AreEqual(other);
        }
        /// <summary>
        /// Returns the hashcode of this object.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // The hash is by reference, so objects equal by tolerance can hash differently and
            // should not be relied on as keys.
            return base.GetHashCode();
        }
    }
}
