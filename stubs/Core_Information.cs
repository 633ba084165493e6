// Replacement for the Network Service Core class Core_Information, written from its callers in src/.
namespace Network_Service_Core
{
    /// <summary>
    /// Information about the core module.
    /// </summary>
    public class Core_Information
    {
        /// <summary>
        /// The verification code of the genuine core; this replacement is not that core and reports none.
        /// </summary>
        public string VerifyInfo
        {
            get { return ""; }
        }
    }
}
