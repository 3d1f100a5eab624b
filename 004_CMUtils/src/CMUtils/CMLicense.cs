using System;
using System.Collections.Generic;

namespace CMUtils
{
    /// <summary>
    /// The products a licence can be issued for.
    /// </summary>
    public enum ProductCode
    {
        ZalsaTor
    }

    /// <summary>
    /// The platforms a licence can be issued for.
    /// </summary>
    public enum PlatformType
    {
        Windows,
        WIN64,
        MacWindows
    }

    /// <summary>
    /// What the preferences keep of a licence.
    /// </summary>
    public interface CMILicense
    {
        /// <summary>
        /// The licence code in the encrypted form it is stored in.
        /// </summary>
        string EncryptLicence { get; set; }
    }

    /// <summary>
    /// The outcome of checking a licence: whether it is valid and, when it is not, why.
    /// </summary>
    public class AuthenticateResult
    {
        public bool Valid { get; set; }
        /// <summary>
        /// True when the licence's serial number is on the blacklist.
        /// </summary>
        public bool IsBlacklisted { get; set; }
        /// <summary>
        /// A short title of the error, empty when the licence is valid.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// The explanation shown under the title.
        /// </summary>
        public string DetailError { get; set; }
    }

    /// <summary>
    /// The product's licence check. No licence key exists for this build, so Authenticate accepts
    /// no code: every licence is refused, and the program runs in its demo mode.
    /// </summary>
    public class CMLicense : CMILicense
    {
        /// <summary>
        /// The licence code in the encrypted form it is stored in.
        /// </summary>
        public string EncryptLicence { get; set; }
        /// <summary>
        /// The serial number of a valid licence; 0 when there is none.
        /// </summary>
        public int SerialNumber { get; private set; }
        /// <summary>
        /// The last day of a time-limited licence; null when there is none.
        /// </summary>
        public DateTime? ExpiryDate { get; private set; }
        public bool IsEducationVersion { get; private set; }
        public bool IsStudentVersion { get; private set; }
        /// <summary>
        /// True for a licence that covers a bundle of products.
        /// </summary>
        public bool IsLicenceBundle { get; private set; }

        private readonly string Code;

        /// <summary>
        /// Creates a licence from the code the user entered; an empty code stands for no licence.
        /// </summary>
        /// <param name="code"></param>
        public CMLicense(string code)
        {
            Code = code ?? string.Empty;
            EncryptLicence = string.Empty;
        }

        /// <summary>
        /// Checks the licence for a product, platform and major version, refusing serial numbers on
        /// the blacklist. No code is accepted, so the result is always invalid.
        /// </summary>
        /// <param name="product"></param>
        /// <param name="platform"></param>
        /// <param name="majorVersion"></param>
        /// <param name="blackList"></param>
        /// <returns></returns>
        public AuthenticateResult Authenticate(ProductCode product, PlatformType platform, int majorVersion, IEnumerable<int> blackList = null)
        {
            // The result says which case it is: no code at all, or a code that was refused.
            bool noCode = Code.Length == 0 && string.IsNullOrEmpty(EncryptLicence);
            return new AuthenticateResult()
            {
                Valid = false,
                IsBlacklisted = false,
                Error = noCode ? "No licence" : "Invalid licence",
                DetailError = noCode
                    ? "No licence code is stored. The program runs in demo mode."
                    : "This licence code is not valid for this program. The program runs in demo mode."
            };
        }

        /// <summary>
        /// Describes what the licence allows.
        /// </summary>
        /// <returns></returns>
        public string LicenceLimitString()
        {
            return "Demo version";
        }

        /// <summary>
        /// Describes what the user should know about the licence.
        /// </summary>
        /// <returns></returns>
        public string LicenceWarningString()
        {
            return "No valid licence is installed. Some features are limited.";
        }
    }
}
