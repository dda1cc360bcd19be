/*
 * Adapts certificates to the SDK's ICertificate: Certificate copies the needed fields from a .NET
 * X509Certificate2 once at construction, while DummyCertificate is a single shared placeholder
 * with fixed values.
 */
using System;
using Welletec.Pilot.SDK;
using SysX509 = System.Security.Cryptography.X509Certificates;

namespace CryptoProvider.Goskey
{
    internal class Certificate : ICertificate
    {
        public Certificate(SysX509.X509Certificate2 certificate)
        {
            Thumbprint = certificate.Thumbprint;
            ValidFromDate = certificate.NotBefore;
            ValidToDate = certificate.NotAfter;
            Issuer = certificate.Issuer;
            Subject = certificate.Subject;
            // Stores the dotted OID of the public-key algorithm, not the key itself.
            PublicKeyOid = certificate.PublicKey.Oid.Value;
        }

        public string Thumbprint { get; }

        public DateTime ValidToDate { get; }

        public DateTime ValidFromDate { get; }

        public string Issuer { get; }

        public string Subject { get; }

        public string PublicKeyOid { get; }
    }

    internal class DummyCertificate : ICertificate
    {
        private DummyCertificate() { }

        /// <summary>
        /// The private constructor makes this field the only instance; its dates are
        /// DateTime.MinValue and MaxValue, so no date lies outside its validity window.
        /// </summary>
        public static readonly DummyCertificate Instance = new DummyCertificate();

        public string Thumbprint => string.Empty;

        public DateTime ValidToDate => DateTime.MaxValue;

        public DateTime ValidFromDate => DateTime.MinValue;

        public string Issuer => "ПРИМЕР";

        public string Subject => "Интеграция с сервисом Госключ";

        public string PublicKeyOid => "GoskeyCryptoProvider";
    }
}
