// Replacement for the Network Service Core class Core_DataSecurity, written from its callers in src/.
namespace Network_Service_Core
{
    /// <summary>
    /// The data security object; src/ only creates it.
    /// </summary>
    public class Core_DataSecurity
    {
    }
}
