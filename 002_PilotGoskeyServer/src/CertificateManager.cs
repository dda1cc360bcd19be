/*
 * Finds signing certificates in the personal ("My") certificate stores through the CryptoPro store
 * wrappers, and reads the organisation name and INN from a certificate's subject. A lookup by
 * thumbprint tries the current-user store first and the local-machine store second. A found
 * certificate must carry a private key. ListCertificates reads both stores, keeps one entry per
 * thumbprint and sorts the entries by expiry date. Organisation.FromSubject turns the subject's
 * relative distinguished names into a map from OID to value, and both GetOrganisation and
 * CertificateInfo use that map.
 */
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Security.Cryptography.X509Certificates;

namespace PilotGoskeyServer;

internal class CertificateManager
{
    /// <summary>
    /// The local-machine store is searched only when the current-user search returns null. If the
    /// current-user match has no private key, the exception stops the lookup and the local-machine
    /// store is not tried.
    /// </summary>
    public static CpX509Certificate2? GetCertificate(string thumbprint)
        => GetCertificateFromCurrentUserStore(thumbprint) ??
           GetCertificateFromLocalMachineStore(thumbprint);
    
    public static CpX509Certificate2? GetCertificateFromCurrentUserStore(string thumbprint)
        => GetCertificateFromStore(StoreName.My, StoreLocation.CurrentUser, thumbprint);

    public static CpX509Certificate2? GetCertificateFromLocalMachineStore(string thumbprint)
        => GetCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, thumbprint);

    public static CpX509Certificate2? GetCertificateFromStore(
        StoreName storeName, StoreLocation storeLocation, string thumbprint)
    {
        // A blank thumbprint throws an exception here instead of returning null. As a result,
        // GetCertificate never falls through to the second store when the thumbprint is blank.
        if (string.IsNullOrWhiteSpace(thumbprint))
            throw new ArgumentException("thumbprint is empty.", nameof(thumbprint));

        // Copied thumbprints can hold spaces or hidden direction marks, so these are removed
        // before the search. For example, " ab cd" becomes "ABCD".
        var normalized = NormalizeThumbprint(thumbprint);
        var store = new CpX509Store(storeName, storeLocation);
        try
        {
            store.Open(OpenFlags.ReadOnly);

            var certs = store.Certificates.Find(
                X509FindType.FindByThumbprint, normalized, validOnly: false);

            if (certs.Count == 0)
                return null;

            if (!certs[0].HasPrivateKey)
                throw new GoskeyEpguException(
                    $"Certificate has no private key. Thumbprint={normalized}");

            return certs[0];
        }
        finally
        {
            // The store is closed on every path, including the exception for a missing private
            // key.
            store.Close();
        }
    }

    public static Organisation GetOrganisation(CpX509Certificate2 certificate)
    {
        var org = Organisation.FromSubject(new X500DistinguishedName(certificate.SubjectName.RawData));

        // FromSubject turns an empty name into null, so this check catches both a missing and an
        // empty organisation name.
        if (string.IsNullOrEmpty(org.Name))
            throw new GoskeyNotConfiguredException(
                "В сертификате не указано наименование организации");

        return org;
    }

    public static IReadOnlyList<CertificateInfo> ListCertificates()
    {
        var all = new List<CertificateInfo>();

        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            var store = new CpX509Store(StoreName.My, location);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                
                foreach (var cert in store.Certificates)
                    all.Add(CertificateInfo.From(cert, location));

            }
            finally
            {
                store.Close();
            }
        }
        
        // CurrentUser is read first, so when both stores hold the same thumbprint, First keeps the
        // current-user entry. The list is then sorted so that the latest expiry date comes first.
        return all
            .GroupBy(x => x.Thumbprint)
            .Select(g => g.First())
            .OrderByDescending(x => x.NotAfter)
            .ToList();
    }

    /// <summary>
    /// The order of steps is Replace, then Trim, then uppercase. U+200E and U+200F are the Unicode
    /// left-to-right and right-to-left marks.
    /// </summary>
    private static string NormalizeThumbprint(string value)
        => value
            .Replace(" ", string.Empty)
            .Replace("\u200E", string.Empty)
            .Replace("\u200F", string.Empty)
            .Trim()
            .ToUpperInvariant();
}

public sealed record CertificateInfo(
    string Thumbprint,
    string Subject,
    string Issuer,
    DateTime NotBefore,
    DateTime NotAfter,
    bool HasPrivateKey,
    StoreLocation Location,
    Organisation Organisation)
{
    public static CertificateInfo From(CpX509Certificate2 certificate, StoreLocation location) => new(
        Thumbprint: certificate.Thumbprint,
        Subject: certificate.GetNameInfo(X509NameType.SimpleName, false),
        Issuer: certificate.GetNameInfo(X509NameType.SimpleName, true),
        NotBefore: certificate.NotBefore.ToUniversalTime(),
        NotAfter: certificate.NotAfter.ToUniversalTime(),
        HasPrivateKey: certificate.HasPrivateKey,
        Location: location,
        Organisation: Organisation.FromSubject(new X500DistinguishedName(certificate.SubjectName.RawData)));
}

public sealed record Organisation(string Name, string? Inn)
{
    private const string OrganisationNameOid = "2.5.4.10";
    private const string LegalEntityInnOid   = "1.2.643.100.4";
    private const string InnOid              = "1.2.643.3.131.1.1";

    public static Organisation FromSubject(X500DistinguishedName subject)
    {
        var fields = new Dictionary<string, string?>();
        // Multi-valued RDNs are skipped. When an OID appears more than once, only its first value
        // in this reversed order is kept.
        foreach (var rdn in subject.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            if (rdn.HasMultipleElements)
                continue;

            var oid = rdn.GetSingleElementType().Value;
            if (oid is not null && !fields.ContainsKey(oid))
                fields[oid] = rdn.GetSingleElementValue()?.Trim();
        }

        fields.TryGetValue(OrganisationNameOid, out var name);

        // The INN under InnOid is used only when the LegalEntityInnOid value is missing or empty.
        // If that value is 12 characters long and starts with "00", the prefix is removed, so "00"
        // followed by ten digits yields the ten digits.
        if (!fields.TryGetValue(LegalEntityInnOid, out var inn) || string.IsNullOrEmpty(inn))
        {
            fields.TryGetValue(InnOid, out inn);
            if (inn is { Length: 12 } && inn.StartsWith("00", StringComparison.Ordinal))
                inn = inn.Substring(2);
        }

        // An empty value, including one that was only whitespace before trimming, is stored as
        // null.
        return new Organisation(NullIfEmpty(name), NullIfEmpty(inn));
    }

    private static string? NullIfEmpty(string? value)
        => string.IsNullOrEmpty(value) ? null : value;
}
