/*
 * Turns an X509 certificate into PEM text by wrapping the base64 of its DER encoding in BEGIN and
 * END CERTIFICATE lines.
 */
using System;
using System.Text;

namespace Evritra.Server.Honolulu.Common.Utility
{
    [Serializable]
    public class CertUtil
    {
        /// <summary>
        /// Serialize a cert to a PEM string
        /// </summary>
        /// <param name="cert">X509Certificate2</param>
        /// <returns>PEM string</returns>
        public static string serialize(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            // A null certificate yields null rather than an empty PEM block.
            if (cert == null) return null;

            var builder = new StringBuilder();
            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            // InsertLineBreaks splits the base64 text into 76-character lines.
            builder.AppendLine(Convert.ToBase64String(cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert),
                Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END CERTIFICATE-----");
            return builder.ToString();
        }
    }
}
