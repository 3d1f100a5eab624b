/*
 * A dispersion curve with no state of its own, so cloning simply returns a new, empty instance.
 */
using CMUtils;
using System.Drawing.Text;

namespace AlreDor.Model.Crystal_Objects
{
    public class CMDispersionCurve : CMIClone<CMDispersionCurve>
    {
        #region - Interface Methods

        public CMDispersionCurve Clone()
        {
            CMDispersionCurve newObj = new CMDispersionCurve();

            return newObj;
        }
        #endregion
    }
}
