using AlreDor.Utils;
using CMUtils;

namespace AlreDor.Model
{
    public partial class CMCrystal : CMStructure, CMIRedBlueStereo
    {

    }
}
