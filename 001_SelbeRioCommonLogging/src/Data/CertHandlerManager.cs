using System;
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
        /// Accepts a certificate that parses and is within its validity dates.
        /// </summary>
        private class ValidCertificateHandler : CertificateHandler
        {
            protected override bool ValidateCertificate(byte[] certificateData)
            {
                try
                {
                    var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateData);
                    return certificate.NotBefore <= DateTime.Now && DateTime.Now <= certificate.NotAfter;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
