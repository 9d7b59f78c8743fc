using System.Net;

namespace Ixdalin.Ddm.Framework
{
    /// <summary>
    /// The session with the DDM server, shared by every call to it.
    /// </summary>
    public class BaseCore
    {
        /// <summary>
        /// The session cookies of the last login.
        /// </summary>
        public static CookieContainer Cookies { get; set; }

        /// <summary>
        /// Whether the products and contracts of this session were fetched.
        /// </summary>
        public static bool IsContractFetched { get; set; }
    }
}
