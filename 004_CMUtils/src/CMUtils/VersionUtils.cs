using System;

namespace CMUtils
{
    /// <summary>
    /// Version strings as the program shows and stores them.
    /// </summary>
    public static class VersionUtils
    {
        /// <summary>
        /// Returns major, minor and build, for example "11.0.2" for 11.0.2.345; the revision is
        /// left out.
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string GetStringCMVersion(Version version)
        {
            return string.Format("{0}.{1}.{2}", version.Major, version.Minor, Math.Max(version.Build, 0));
        }
    }
}
