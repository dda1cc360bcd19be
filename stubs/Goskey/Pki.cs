// Stand-in for the Госключ signing service: its certificates (root CA, time-stamp authority and the
// signers' personal certificates) and CMS work. ECDSA P-256 instead of GOST, which .NET cannot do.
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace GoskeyStandIn;

/// <summary>
/// Корневой сертификат, служба штампов времени и сертификаты подписантов; создание и проверка подписей CMS.
/// </summary>
public sealed class Pki
{
    private const string SnilsOid = "1.2.643.100.3";
    private const string SignatureTimeStampOid = "1.2.840.113549.1.9.16.2.14";
    private const string SigningCertificateV2Oid = "1.2.840.113549.1.9.16.2.47";

    private readonly X509Certificate2 _root;
    private readonly X509Certificate2 _tsa;
    private readonly TimeStampTokenGenerator _tsaGenerator;
    private readonly string _signerName;
    private readonly ConcurrentDictionary<string, X509Certificate2> _signers = new();

    public Pki(string dataDir, string signerName)
    {
        Directory.CreateDirectory(dataDir);
        _signerName = signerName;
        RootPath = Path.Combine(dataDir, "root.cer");
        TsaPath = Path.Combine(dataDir, "tsa.cer");
        _root = LoadOrCreate(Path.Combine(dataDir, "root.pfx"), RootPath, () =>
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=Тестовый УЦ Госключа (заменитель), O=Заменитель Госключа", key, HashAlgorithmName.SHA256);
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        });
        _tsa = LoadOrCreate(Path.Combine(dataDir, "tsa.pfx"), TsaPath, () =>
            Issue(new X500DistinguishedName("CN=Служба штампов времени (заменитель), O=Заменитель Госключа"), 10, req =>
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true))));

        var tsaKey = PrivateKeyFactory.CreateKey(_tsa.GetECDsaPrivateKey()!.ExportPkcs8PrivateKey());
        var tsaCert = new BcCertificate(_tsa.RawData);
        // anyPolicy stands in for a TSA policy.
        _tsaGenerator = new TimeStampTokenGenerator(tsaKey, tsaCert, "2.16.840.1.101.3.4.2.1", "2.5.29.32.0");
        _tsaGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { tsaCert, new BcCertificate(_root.RawData) }));
    }

    /// <summary>Путь к корневому сертификату (DER), которому должна доверять проверка подписей.</summary>
    public string RootPath { get; }

    public string TsaPath { get; }

    /// <summary>
    /// Проверяет отделённую подпись CMS (Base64) над данными и возвращает сертификат подписанта.
    /// </summary>
    public static X509Certificate2 VerifyDetached(byte[] data, string base64)
    {
        var cms = new SignedCms(new ContentInfo(data), true);
        cms.Decode(Convert.FromBase64String(base64.Trim()));
        if (cms.SignerInfos.Count != 1)
            throw new CryptographicException("Ожидается ровно одна подпись, а их " + cms.SignerInfos.Count);
        cms.CheckSignature(true);
        var cert = cms.SignerInfos[0].Certificate ?? throw new CryptographicException("В подписи нет сертификата");
        if (cert.NotBefore > DateTime.Now || cert.NotAfter < DateTime.Now)
            throw new CryptographicException("Сертификат подписи недействителен по сроку: " + cert.Subject);
        return cert;
    }

    /// <summary>
    /// CAdES-T: отделённая CMS с сертификатом подписанта, signing-time и signing-certificate-v2,
    /// и штампом времени над значением подписи в неподписанном атрибуте.
    /// </summary>
    public byte[] SignCadesT(byte[] data, string snils)
    {
        // Each SNILS gets its certificate and key on first use, and they are kept only in memory,
        // so after a restart the same SNILS signs under a new certificate, unlike Госключ, where
        // the holder's certificate outlives the service.
        var cert = _signers.GetOrAdd(snils, PersonCertificate);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = X509IncludeOption.EndCertOnly,
        };
        signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
        var essCert = new AsnWriter(AsnEncodingRules.DER);
        using (essCert.PushSequence())
        using (essCert.PushSequence())
        using (essCert.PushSequence())
            essCert.WriteOctetString(SHA256.HashData(cert.RawData));
        signer.SignedAttributes.Add(new AsnEncodedData(SigningCertificateV2Oid, essCert.Encode()));

        var cms = new SignedCms(new ContentInfo(data), true);
        cms.ComputeSignature(signer, true);

        var imprint = SHA256.HashData(cms.SignerInfos[0].GetSignature());
        var request = new TimeStampRequestGenerator();
        request.SetCertReq(true);
        var tsq = request.Generate(TspAlgorithms.Sha256, imprint, BigInteger.ValueOf(Random.Shared.NextInt64(1, long.MaxValue)));
        TimeStampToken token;
        lock (_tsaGenerator)
            token = _tsaGenerator.Generate(tsq, BigInteger.ValueOf(DateTime.UtcNow.Ticks), DateTime.UtcNow);
        cms.SignerInfos[0].AddUnsignedAttribute(new AsnEncodedData(SignatureTimeStampOid, token.GetEncoded()));
        return cms.Encode();
    }

    private X509Certificate2 PersonCertificate(string snils)
    {
        var name = new X500DistinguishedNameBuilder();
        // Every personal certificate carries the one configured SignerName whatever the SNILS,
        // whereas a Госключ certificate names the person it was issued to.
        name.AddCommonName(_signerName);
        name.Add(SnilsOid, snils, UniversalTagNumber.NumericString);
        return Issue(name.Build(), 1, req => req.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true)));
    }

    private X509Certificate2 Issue(X500DistinguishedName subject, int years, Action<CertificateRequest> extend)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_root, true, false));
        extend(req);
        var serial = RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7F;
        using var issued = req.Create(_root, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(years), serial);
        return issued.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// Сертификат с ключом хранится в .pfx без пароля, открытая часть — в .cer рядом.
    /// </summary>
    private static X509Certificate2 LoadOrCreate(string pfxPath, string cerPath, Func<X509Certificate2> create)
    {
        if (!File.Exists(pfxPath))
        {
            using var made = create();
            File.WriteAllBytes(pfxPath, made.Export(X509ContentType.Pfx));
            File.WriteAllBytes(cerPath, made.RawData);
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null, X509KeyStorageFlags.Exportable);
    }
}
