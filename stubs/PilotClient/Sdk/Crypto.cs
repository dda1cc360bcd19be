// Stand-in for the Pilot client SDK: the contract of a crypto provider plug-in.
using System;
using System.Collections.Generic;
using System.IO;

namespace Welletec.Pilot.SDK;

/// <summary>Уровень CAdES; AdesBes и AdesT — другие имена BES и T.</summary>
public enum CadesType
{
    CAdES_BES,
    CAdES_EPES,
    CAdES_T,
    CAdES_C,
    CAdES_X_L,
    CAdES_X_2L,
    CAdES_A,
    AdesBes = CAdES_BES,
    AdesT = CAdES_T
}

public interface ICertificate
{
    string Thumbprint { get; }
    DateTime ValidFromDate { get; }
    DateTime ValidToDate { get; }
    string Issuer { get; }
    string Subject { get; }
    string PublicKeyOid { get; }
}

/// <summary>Провайдер подписи, которого клиент находит через MEF.</summary>
public interface ICryptoProvider
{
    IEnumerable<ICertificate> GetCertificates();

    bool IsAlgorithmSupported(string algorithmOid);

    void Sign(Guid documentId, IFile file, Stream stream, ICertificate cert, IEnumerable<ISignatureRequest> signatureRequests);

    void ReadSignature(IDataObject document, Stream stream, IFilesSnapshot snapshot, ISignatureRequest signatureRequest, IReadSignatureListener listener);
}

/// <summary>Проверка подписи, импортированной вместе с файлом.</summary>
public interface ISignatureValidator
{
    bool IsAlgorithmSupported(byte[] sigBase64);

    void ReadImportedSignature(Stream file, byte[] sigBase64, IImportedSignatureListener listener);
}

public interface IReadSignatureListener
{
    void SetSignerName(string name);
    void SetSignerRole(string role);
    void SetSignDate(string date);
    void SignatureIsValid();
    void SignatureIsInvalid(string error);
    void CertificateIsValid();
    void ReadCompleted();
}

public interface IImportedSignatureListener : IReadSignatureListener
{
    void SetCadesType(CadesType cadesType);
    void SetPublicKeyOid(string oid);
}
