using System.Security.Cryptography.X509Certificates;
using UnityEngine.Networking;

namespace SelbeRio.Data.CertHandler
{
    /// <summary>
    /// Gives every web request of ours the same check of the server's certificate.
    /// </summary>
    public static class CertHandlerManager
    {
        public static void ApplyCertHandler(UnityWebRequest request)
        {
            request.certificateHandler = new ValidCertificateHandler();
        }

        /// <summary>
        /// Accepts a certificate whose chain the system trusts.
        /// </summary>
        private class ValidCertificateHandler : CertificateHandler
        {
            protected override bool ValidateCertificate(byte[] certificateData)
            {
                try
                {
                    return new X509Chain().Build(new X509Certificate2(certificateData));
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
