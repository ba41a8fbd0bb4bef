/*
 * Runs once per process, the first time any ApiInit member is used. It sets TLS 1.2 and turns off
 * Expect: 100-continue for every later request.
 */
using System.Net;

namespace ZALVETIA
{
    public static class ApiInit
    {
        static ApiInit()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
        }

        public static void Init()
        {
        }
    }
}
