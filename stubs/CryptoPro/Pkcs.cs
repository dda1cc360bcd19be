// Stand-in for the CryptoPro .NET SDK (CMS signing): the members the service calls, done over
// .NET's SignedCms and CmsSigner.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using CryptoPro.Security.Cryptography.X509Certificates;

namespace CryptoPro.Security.Cryptography.Pkcs;

/// <summary>
/// Подписант CMS с сертификатом, содержащим закрытый ключ.
/// </summary>
public sealed class CpCmsSigner
{
    public CpCmsSigner(CpX509Certificate2 certificate)
    {
        Signer = new CmsSigner(certificate);
    }

    internal CmsSigner Signer { get; }

    public CryptographicAttributeObjectCollection SignedAttributes => Signer.SignedAttributes;
}

/// <summary>
/// Подписанное сообщение CMS.
/// </summary>
public sealed class CpSignedCms
{
    private readonly SignedCms _cms;

    public CpSignedCms(ContentInfo contentInfo, bool detached)
    {
        _cms = new SignedCms(contentInfo, detached);
    }

    public void ComputeSignature(CpCmsSigner signer, bool silent) => _cms.ComputeSignature(signer.Signer, silent);

    public byte[] Encode() => _cms.Encode();
}
