/*
 * Sets the global ServicePointManager options that FIConnector relies on: a server certificate
 * check, very high connection limits, and TLS 1.0, 1.1 and 1.2 as the allowed protocols.
 */
using System.Net;
using Zenlanix.DataAccess;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Zenlanix.Data.Connector.Client
{
    internal class HttpServicePoint
    {
        public static void Init()
        {
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            ServicePointManager.DefaultConnectionLimit = 100000;
            ServicePointManager.MaxServicePoints = 100000;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        private static bool ValidateServerCertificate(object sender,
        X509Certificate cert, X509Chain chain,
        SslPolicyErrors err)
        {
            // A certificate is accepted only when the platform reported no policy errors, such as
            // a name mismatch or an untrusted chain.
            return err == SslPolicyErrors.None;
        }
    }
}
