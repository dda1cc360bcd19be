using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace CryptoProvider.Goskey.Certificates
{
    /// <summary>
    /// Проверка цепочки сертификатов до доверенного корня машины.
    /// </summary>
    internal static class CertificatesChainValidator
    {
        /// <summary>
        /// Builds the chain of the first certificate, the others serving as intermediates, up to a
        /// root trusted by the machine, and throws when it cannot. Dates follow the chain model:
        /// each issuer must have been valid when it issued the certificate below it, so a
        /// certificate that expired after it was used is judged by the caller at the time of use.
        /// </summary>
        public static void ValidateCertificateChain(IList<BcCertificate> certificates)
        {
            if (certificates == null || certificates.Count == 0)
                throw new ArgumentException("Нет сертификатов для проверки цепочки.");

            var all = certificates.Select(c => new X509Certificate2(c.GetEncoded())).ToList();
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.IgnoreNotTimeNested;
                chain.ChainPolicy.ExtraStore.AddRange(all.Skip(1).ToArray());
                if (!chain.Build(all[0]))
                {
                    var status = chain.ChainStatus.Select(s => s.StatusInformation.Trim());
                    throw new InvalidOperationException("Цепочка сертификатов не построена: " + string.Join("; ", status));
                }

                for (var i = 1; i < chain.ChainElements.Count; i++)
                {
                    var issuer = chain.ChainElements[i].Certificate;
                    var issued = chain.ChainElements[i - 1].Certificate.NotBefore;
                    if (issued < issuer.NotBefore || issued > issuer.NotAfter)
                        throw new InvalidOperationException("Сертификат вне срока действия: " + issuer.Subject);
                }
            }
        }
    }
}
