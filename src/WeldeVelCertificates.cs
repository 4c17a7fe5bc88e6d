using CommonDotNET;
using System;

namespace ZANG_Common
{
    /// <summary>
    /// Holds the publisher names that helper executables must be signed with before they are run.
    /// </summary>
    public class WeldeVelCertificates
    {
        /// <summary>
        /// Valid WeldeVel certificate names
        /// </summary>
        public static readonly String[] WELDEVEL_COMMON_NAMES = new String[]
        {
            "WeldeVel Software Technologies Ltd.",
            "WeldeVel Software Technologies Inc."
        };

        /// <summary>
        /// <paramref name="FQFilePath"/> will be checked to be signed by a valid WeldeVel certificate.
        /// </summary>
        /// <param name="FQFilePath">file to check</param>
        /// <returns>false = not a WeldeVel signed file</returns>
        public static bool IsCPSigned(String FQFilePath)
        {
            // True only when the file's signer matches one of WELDEVEL_COMMON_NAMES.
            return Certificates.IsSignerWhitelisted(FQFilePath, WELDEVEL_COMMON_NAMES);
        }
    }
}
