using System.Net;

namespace GALVANOR.Classlib.Helper
{
    public static class GlobalHelper
    {
        /// <summary>
        /// Turns on every SSL and TLS protocol version for the connections of ServicePointManager.
        /// </summary>
        public static void EnableAllSslTypes()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }
    }
}
