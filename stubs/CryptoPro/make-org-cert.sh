#!/usr/bin/env bash
# Stand-in helper for the CryptoPro .NET SDK: makes an organisation certificate with a private key
# (ECDSA P-256, since .NET has no GOST) and puts it into the current user's My store, where .NET on
# Linux keeps it (~/.dotnet/corefx/cryptography/x509stores/my/<thumbprint>.pfx). Prints the thumbprint.
# Usage: make-org-cert.sh [organisation] [inn] [common name]
set -euo pipefail
ORG="${1:-ООО Тестовая организация}"
INN="${2:-7700000001}"
CN="${3:-$ORG}"
dir="$(mktemp -d)"
trap 'rm -rf "$dir"' EXIT
cat > "$dir/make-org-cert.cs" <<'CS'
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var name = new X500DistinguishedNameBuilder();
name.AddCommonName(args[2]);
name.AddOrganizationName(args[0]);
name.Add("1.2.643.100.4", args[1], UniversalTagNumber.NumericString); // ИНН ЮЛ
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var req = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256);
req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
// Re-imported as persistable so the store can keep the private key.
using var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
store.Open(OpenFlags.ReadWrite);
store.Add(cert);
Console.WriteLine(cert.Thumbprint);
CS
cd "$dir"
dotnet run make-org-cert.cs -- "$ORG" "$INN" "$CN"
