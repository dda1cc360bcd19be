/*
 * Builds a throwaway RSA certificate hierarchy and makes detached CMS signatures with it. The
 * constructor issues five certificates and adds the root to the current user's Root store. Dispose
 * removes the root again, so the store is restored only if the fixture is disposed. Every
 * certificate except the root carries the public half of _key, so Sign can always use
 * _key.Private, whichever signer or authority is passed. Sign can add a policy attribute and a
 * time-stamp token over the signature value.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace CryptoProvider.Tests
{
    /// <summary>
    /// A test root, a signer and a time-stamping authority issued by it, and an untrusted signer.
    /// The root is trusted for the test run through the current user's Root store (the one the
    /// machine's chain building reads under Mono) and removed afterwards.
    /// </summary>
    public sealed class Pki : IDisposable
    {
        /// <summary>
        /// Static, so it is fixed once per run and shared by every instance, and tests can compare
        /// the reported date against it. Five minutes back stays inside every certificate's
        /// validity, which starts twelve hours before issue.
        /// </summary>
        public static readonly DateTime StampTime = DateTime.UtcNow.AddMinutes(-5);
        /// <summary>
        /// _rootKey signs Root and everything Root issues. _key is the subject key of every other
        /// certificate; it also signs self-signed non-CA certificates and all CMS content and
        /// tokens.
        /// </summary>
        private readonly AsymmetricCipherKeyPair _rootKey = NewKey(), _key = NewKey();
        private readonly X509Certificate2 _trusted;
        /// <summary>
        /// Incremented before each issue, so serials run 1 to 5 in the order the constructor issues
        /// them.
        /// </summary>
        private long _serial;

        public Pki()
        {
            Root = Issue("CN=Test Root", _rootKey.Public, null, ca: true);
            Signer = Issue("CN=Иванов Иван Иванович, O=Test", _key.Public, Root);
            Tsa = Issue("CN=Test TSA", _key.Public, Root, timeStamping: true);
            // Stranger and UntrustedTsa are self-signed with _key and chain to nothing in the
            // store.
            Stranger = Issue("CN=Stranger", _key.Public, null);
            UntrustedTsa = Issue("CN=Untrusted TSA", _key.Public, null, timeStamping: true);
            // A separate X509Certificate2 is kept, so that Dispose removes exactly the certificate
            // added here.
            _trusted = new X509Certificate2(Root.GetEncoded());
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(_trusted);
        }

        public BcCertificate Root { get; }
        public BcCertificate Signer { get; }
        public BcCertificate Tsa { get; }
        public BcCertificate Stranger { get; }
        public BcCertificate UntrustedTsa { get; }

        /// <summary>
        /// Detached CMS of the data; with a time-stamp token over its signature it is CAdES-T, with
        /// a signed (implied) signature policy it is CAdES-EPES.
        /// </summary>
        public byte[] Sign(byte[] data, bool timeStamp, BcCertificate signer = null, BcCertificate tsa = null, bool policy = false)
        {
            var generator = new CmsSignedDataGenerator();
            // With policy set, the signed attributes carry a signature-policy-identifier built by
            // the parameterless constructor. Otherwise the table is empty, and the default
            // generator adds only content type, signing time and message digest.
            var signed = new Org.BouncyCastle.Asn1.Cms.AttributeTable(policy
                ? new Asn1EncodableVector(new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAAEtsSigPolicyID, new DerSet(new SignaturePolicyIdentifier())))
                : new Asn1EncodableVector());
            // The private key is always _key's, so signer must be one of the certificates carrying
            // _key's public key, which means any here but Root.
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(signed)).Build(new Asn1SignatureFactory("SHA256WITHRSA", _key.Private), signer ?? Signer));
            generator.AddCertificates(CollectionUtilities.CreateStore(new[] { signer ?? Signer }));
            // false makes the signature detached: the data is hashed but not embedded, so a
            // verifier needs the document separately.
            var cms = generator.Generate(new CmsProcessableByteArray(data), false);
            if (!timeStamp)
                return cms.GetEncoded();

            // Only one signer was added, so First is that signer.
            var info = cms.GetSignerInfos().GetSigners().First();
            // The authority signs with _key as well, which matches both Tsa and UntrustedTsa; the
            // string is the policy id the token names.
            var authority = new TimeStampTokenGenerator(_key.Private, tsa ?? Tsa, TspAlgorithms.Sha256, "1.2.3.4.1");
            authority.SetCertificates(CollectionUtilities.CreateStore(new[] { tsa ?? Tsa }));
            var requests = new TimeStampRequestGenerator();
            requests.SetCertReq(true);
            // The token's imprint is the SHA-256 of the signature value, which is what a signature
            // time-stamp covers.
            var request = requests.Generate(TspAlgorithms.Sha256, DigestUtilities.CalculateDigest("SHA256", info.GetSignature()));
            // Serial 1 and the fixed StampTime make the token's time predictable for the tests.
            var token = authority.Generate(request, BigInteger.One, StampTime);
            var attribute = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token.GetEncoded())));
            // The token goes into the unsigned attributes, so the signature itself is unchanged.
            // Both Replace calls return new objects rather than altering cms.
            info = SignerInformation.ReplaceUnsignedAttributes(info, new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector(attribute)));
            return CmsSignedData.ReplaceSigners(cms, new SignerInformationStore(info)).GetEncoded();
        }

        public void Dispose()
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Removes the root that the constructor added; without Dispose it would stay trusted
            // for the user.
            store.Remove(_trusted);
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            // Only two key pairs are generated per instance, although five certificates are
            // issued.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>Issues a certificate valid for a day around now; without an issuer it is self-signed.</summary>
        private BcCertificate Issue(string subject, AsymmetricKeyParameter publicKey, BcCertificate issuer, bool ca = false, bool timeStamping = false)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(++_serial));
            generator.SetSubjectDN(new X509Name(subject));
            // With no issuer, the issuer name equals the subject, which makes the certificate
            // self-signed by name.
            generator.SetIssuerDN(issuer?.SubjectDN ?? new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddHours(-12));
            generator.SetNotAfter(DateTime.UtcNow.AddHours(12));
            generator.SetPublicKey(publicKey);
            // Basic constraints are marked critical; only the root is a CA.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            if (timeStamping)
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            // Root (no issuer, CA) gets _rootKey. Signer and Tsa, issued by Root, get _rootKey.
            // Stranger and UntrustedTsa (no issuer, not CA) get _key, their own key.
            var signingKey = issuer == null && !ca ? _key.Private : _rootKey.Private;
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signingKey));
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// An empty type of this name is enough for records and init accessors to build on frameworks
    /// that lack it.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}
