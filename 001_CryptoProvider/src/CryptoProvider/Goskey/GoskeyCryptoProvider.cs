/*
 * Verifies and signs documents through a remote signing service rather than with a local key, and
 * is exported to the host as a crypto provider. Reading decodes a Base64 detached CMS signature
 * and checks it against the document bytes in VerifyDetachedSignature. The listener then gets the
 * signer's name, role, date and validity. From CAdES-T upwards the certificate is judged through
 * the timestamp; below that it is judged at the current time. Signing opens a modal window on the
 * UI dispatcher whose view model submits a SigningRequest and polls it. The static algorithm cache
 * is the only state shared between instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Welletec.Pilot.Theme.Tools;
using CryptoProvider.Goskey.Certificates;
using CryptoProvider.Goskey.View;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Welletec.Pilot.SDK;
using CryptoProvider.Goskey.Requests;
using PilotGoskey.Core;
using IDataObject = Welletec.Pilot.SDK.IDataObject;

namespace CryptoProvider.Goskey
{
    /// <summary>
    /// MEF builds this class through the ImportingConstructor below; it also serves as an
    /// ISignatureValidator.
    /// </summary>
    [Export(typeof(ICryptoProvider))]
    public class GoskeyCryptoProvider : ICryptoProvider, ISignatureValidator
    {
        /// <summary>
        /// Caches one answer per OID string for the process lifetime; under concurrent first calls
        /// GetOrAdd may run the check more than once before a single result is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> SupportedAlgorithms = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// SignCore sets a request's ExpirationUtc to now plus this span, so a request made at
        /// 10:00 UTC lapses at 10:00 UTC a day later.
        /// </summary>
        internal static readonly TimeSpan SigningLifetime = TimeSpan.FromHours(24);
        private readonly IFileProvider _fileProvider;
        private readonly IObjectsRepository _repository;
        /// <summary>
        /// Captures the text after the first CN= or cn= up to a comma or newline; for "CN=Test
        /// User, O=Example" the group is "Test User".
        /// </summary>
        private readonly Regex _cnRegex = new Regex(@"(?:CN|cn)=([^\n,]+)");

        private readonly IGoskeyService _goskeyService;

        [ImportingConstructor]
        public GoskeyCryptoProvider(IFileProvider fileProvider, IObjectsRepository repository)
        {
            _fileProvider = fileProvider;
            _repository = repository;
            _goskeyService = repository.GetServerCommandProxy<IGoskeyService>(Const.ProductName);
        }

        public IEnumerable<ICertificate> GetCertificates()
        {
            yield return DummyCertificate.Instance;
        }

        /// <summary>
        /// Checks in order: the provider's own class name, the fixed OID prefix, a digest or signer
        /// OID equal to the input, and finally whether a cipher can be built. Null or empty input
        /// returns false and is never cached.
        /// </summary>
        public bool IsAlgorithmSupported(string algorithmOid)
        {
            if (string.IsNullOrEmpty(algorithmOid))
            {
                return false;
            }

            return SupportedAlgorithms.GetOrAdd(algorithmOid, alg =>
            {
                if (alg == nameof(GoskeyCryptoProvider))
                    return true;

                if (alg.StartsWith("1.2.643.7.1.1.1."))
                    return true;

                // The returned OID must equal the input exactly, so a name like "SHA256", which
                // maps to a dotted OID string, fails this step.
                var derObjectIdentifier = DigestUtilities.GetObjectIdentifier(alg) ?? SignerUtilities.GetObjectIdentifier(algorithmOid);
                if (derObjectIdentifier != null && derObjectIdentifier.Id == alg)
                    return true;

                // GetCipher throws for unknown names, and the throw counts as unsupported instead
                // of escaping the cache factory.
                try
                {
                    if (CipherUtilities.GetCipher(alg) != null)
                        return true;
                }
                catch
                {
                    // ignored
                }

                return false;
            });
        }

        /// <summary>
        /// Takes the first signer's certificate from the CMS without verifying anything and checks
        /// its public-key algorithm OID; any failure, including a missing certificate, gives false.
        /// </summary>
        public bool IsAlgorithmSupported(byte[] sigBase64)
        {
            try
            {
                var cms      = new CmsSignedData(Base64.Decode(sigBase64));
                var cert     = GetSignerCertificate(cms)!;
                var certOid  = cert.CertificateStructure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id;
                return IsAlgorithmSupported(certOid);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike ReadSignature, this method takes the CAdES level from the signature itself and
        /// also reports that level and the public-key OID. The finally block calls ReadCompleted
        /// last, after success or after SignatureIsInvalid.
        /// </summary>
        public void ReadImportedSignature(Stream file, byte[] sigBase64, IImportedSignatureListener listener)
        {
            try
            {
                var detachedSignature = Base64.Decode(sigBase64);
                var verification = VerifyDetachedSignature(StreamToArray(file), detachedSignature);
                var signer = verification.Signer;
                var signerCertificate = verification.Certificate;
                var isSelfSigned = IsCertificateSelfSigned(signerCertificate);
                var cadesType = Asn1Helper.GetCadesType(detachedSignature, isSelfSigned);

                listener.SetSignerName(GetSignerName(signerCertificate));
                var role = Asn1Helper.GetSignerRole(signer);
                if (role != null)
                    listener.SetSignerRole(role);
                listener.SetSignDate(GetSignDate(signer, cadesType));
                // A missing timestamp or one that covers another signature throws here, so
                // SignatureIsValid is never reached and the catch reports the message.
                if (cadesType >= CadesType.AdesT)
                    CheckTimeStampSignature(signer);
                listener.SignatureIsValid();
                // A failed certificate check only leaves out CertificateIsValid; the signature
                // itself is still reported valid.
                if (cadesType >= CadesType.AdesT)
                {
                    if (CheckTimeStampCertificate(signer) && CheckSignerCertificateAtTimeStamp(signer, signerCertificate))
                        listener.CertificateIsValid();
                }
                else
                {
                    if (CheckCertificate(signerCertificate))
                        listener.CertificateIsValid();
                }
                listener.SetCadesType(cadesType);
                listener.SetPublicKeyOid(signerCertificate.CertificateStructure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id);
            }
            catch (Exception e)
            {
                listener.SignatureIsInvalid(e.Message);
            }
            finally
            {
                listener.ReadCompleted();
            }
        }

        /// <summary>
        /// The last entry of Signs must be a GUID naming a file in the snapshot; otherwise the
        /// method returns without calling the listener, not even ReadCompleted. The CAdES level
        /// comes from the request, not from the signature.
        /// </summary>
        public void ReadSignature(IDataObject document, Stream stream, IFilesSnapshot snapshot, ISignatureRequest signatureRequest, IReadSignatureListener listener)
        {
            if (!signatureRequest.Signs.Any() || !Guid.TryParse(signatureRequest.Signs.Last(), out var signId))
            {
                return;
            }

            var signFile = snapshot.Files.FirstOrDefault(x => x.Id == signId);
            if (signFile == null)
            {
                return;
            }

            try
            {
                using (var signatureStream = _fileProvider.OpenRead(signFile))
                {
                    var bytes = ConvertFromBase64(signatureStream, signatureRequest.PublicKeyOid)!;
                    var orgUnit = _repository.GetOrganisationUnit(signatureRequest.PositionId);
                    var verification = VerifyDetachedSignature(StreamToArray(stream), bytes);
                    var signer = verification.Signer;
                    var signerCertificate = verification.Certificate;
                    // With an organisation unit titled "Sales" the name becomes "<CN value>
                    // (Sales)".
                    listener.SetSignerName(GetSignerName(signerCertificate, orgUnit));
                    var role = Asn1Helper.GetSignerRole(signer);
                    if (role != null)
                        listener.SetSignerRole(role);
                    listener.SetSignDate(GetSignDate(signer, signatureRequest.LastSignCadesType));
                    if (signatureRequest.LastSignCadesType >= CadesType.AdesT)
                        CheckTimeStampSignature(signer);
                    listener.SignatureIsValid();
                    if (signatureRequest.LastSignCadesType >= CadesType.AdesT)
                    {
                        if (CheckTimeStampCertificate(signer) && CheckSignerCertificateAtTimeStamp(signer, signerCertificate))
                            listener.CertificateIsValid();
                    }
                    else
                    {
                        if (CheckCertificate(signerCertificate))
                            listener.CertificateIsValid();
                    }
                }
            }
            catch (Exception e)
            {
                listener.SignatureIsInvalid(e.Message);
            }
            finally
            {
                listener.ReadCompleted();
            }
        }

        /// <summary>
        /// Uses only the first signer and looks for its certificate among those carried inside the
        /// CMS. Each failure throws InvalidOperationException, whose message the read methods pass
        /// to SignatureIsInvalid.
        /// </summary>
        private static SignatureVerificationResult VerifyDetachedSignature(byte[] documentData, byte[] signatureData)
        {
            var cms = new CmsSignedData(new CmsProcessableByteArray(documentData), signatureData);
            var signer = cms.GetSignerInfos().GetSigners().FirstOrDefault();
            if (signer == null)
            {
                throw new InvalidOperationException("CMS signer was not found.");
            }

            var signerCertificate = GetSignerCertificate(cms, signer);
            if (signerCertificate == null)
            {
                throw new InvalidOperationException("Signer certificate was not found in CMS.");
            }

            if (!signer.Verify(signerCertificate))
            {
                throw new InvalidOperationException("CMS signature is invalid.");
            }

            return new SignatureVerificationResult(cms, signer, signerCertificate);
        }

        /// <summary>
        /// Falls back to the first signer when none is given; returns null when there is no signer
        /// or no embedded certificate matches its ID.
        /// </summary>
        private static X509Certificate GetSignerCertificate(CmsSignedData cms, SignerInformation signer = null)
        {
            signer = signer ?? cms.GetSignerInfos().GetSigners().FirstOrDefault();
            if (signer == null)
            {
                return null;
            }

            return cms
                .GetCertificates()
                .EnumerateMatches(signer.SignerID)
                .FirstOrDefault();
        }

        /// <summary>
        /// Validates the token against the certificate that Asn1Helper extracts, checks that
        /// certificate at the token's generation time, then checks the returned chain or, when the
        /// chain is empty, runs a current-time check. Any exception gives false.
        /// </summary>
        private bool CheckTimeStampCertificate(SignerInformation signer)
        {
            try
            {
                var timestampToken = Asn1Helper.GetTimestampToken(signer);
                var timeStampCert = Asn1Helper.GetTimeStampCertificate(timestampToken, out var chain);

                timestampToken.Validate(timeStampCert);

                var genTime = timestampToken.TimeStampInfo.GenTime;
                timeStampCert.CheckValidity(genTime);

                if (chain.Any())
                {
                    CertificatesChainValidator.ValidateCertificateChain(chain);
                }
                else if (!CheckCertificate(timeStampCert))
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The date check uses the timestamp's generation time, so a certificate that expired after
        /// signing still passes it; the chain check then runs on this certificate alone.
        /// </summary>
        private bool CheckSignerCertificateAtTimeStamp(SignerInformation signer, X509Certificate certificate)
        {
            try
            {
                var genTime = Asn1Helper.GetTimestampToken(signer).TimeStampInfo.GenTime;
                certificate.CheckValidity(genTime);
                CertificatesChainValidator.ValidateCertificateChain(new List<X509Certificate> { certificate });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The title in parentheses is added only when it is non-empty; a subject without CN yields
        /// an empty name.
        /// </summary>
        private string GetSignerName(X509Certificate signerCertificate, IOrganisationUnit orgUnit = null)
        {
            var cn = GetCnPart(signerCertificate.SubjectDN.ToString());
            return !string.IsNullOrEmpty(orgUnit?.Title) ? cn + " (" + orgUnit.Title + ")" : cn;
        }

        /// <summary>
        /// BES and EPES signatures use the signing-time attribute, and every type from T on uses the
        /// timestamp's generation time. Both are shown in local short "g" format, and a missing date becomes
        /// "[unknown]".
        /// </summary>
        public string GetSignDate(SignerInformation signer, CadesType cadesType)
        {
            var signDate = cadesType < CadesType.AdesT ? GetSignDate(signer) : GetSignDateFromTimeStamp(signer);

            return string.IsNullOrEmpty(signDate) ? "[unknown]" : signDate;
        }

        /// <summary>
        /// Only the first request's ID is used, and an empty list makes First throw. Invoke waits
        /// for SignCore, which runs ShowDialog, so this call returns only after the window closes.
        /// </summary>
        public void Sign(Guid documentId, IFile file, Stream stream, ICertificate cert, IEnumerable<ISignatureRequest> signatureRequests)
        {
            Application.Current.Dispatcher.Invoke(
                () => SignCore(documentId, file, signatureRequests.First().Id),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Заявка на подпись файлов: каждый уходит в Госключ под новым именем с прежним расширением.
        /// </summary>
        internal static SigningRequest NewSigningRequest(IPerson initiator, int signerPersonId, DateTime expirationUtc,
            IEnumerable<(Guid ObjectId, Guid FileId, Guid SignatureRequestId, string FileName)> files)
        {
            // SignCore passes the current person as both initiator and signer; a file "Plan.pdf"
            // is sent under a GUID name ending in ".pdf".
            return new SigningRequest
            {
                Documents = files.Select(file => new SigningDocument
                {
                    ObjectId = file.ObjectId,
                    FileId = file.FileId,
                    SignatureRequestId = file.SignatureRequestId,
                    DocumentFileName = Path.ChangeExtension(Guid.NewGuid().ToString(), Path.GetExtension(file.FileName))
                }).ToList(),
                Description = "Подписание документов в Pilot",
                ExpirationUtc = expirationUtc,
                InitiatorPersonId = initiator.Id,
                InitiatorName = initiator.DisplayName,
                SignerPersonId = signerPersonId
            };
        }

        /// <summary>
        /// InvokeAsync queues the view model's loop before ShowDialog blocks, so the loop runs
        /// inside the dialog's message loop. CloseRequested closes the view, and any close cancels
        /// the polling token.
        /// </summary>
        private void SignCore(Guid documentId, IFile file, Guid signatureRequestId)
        {
            var person = _repository.GetCurrentPerson();
            var request = NewSigningRequest(person, person.Id, DateTime.UtcNow.Add(SigningLifetime),
                new[] { (documentId, file.Id, signatureRequestId, file.Name) });

            var vm = new GoskeySigningViewModel(request, _goskeyService);
            var view = new GoskeySigningView { DataContext = vm, Owner = LayoutHelper.GetOwnerWindow() };
            var polling = new CancellationTokenSource();
            vm.CloseRequested += (s, e) => view.Close();
            view.Closed += (s, e) => polling.Cancel();

            Application.Current.Dispatcher.InvokeAsync(() => vm.RunAsync(polling.Token));
            view.ShowDialog();
        }

        /// <summary>
        /// Copies from the stream's current position to its end; the stream itself stays open.
        /// </summary>
        private static byte[] StreamToArray(Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// For "CN=Test User" this returns "Test User"; null, empty or CN-less names give an empty
        /// string.
        /// </summary>
        private string GetCnPart(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName))
                return string.Empty;

            var matches = _cnRegex.Matches(distinguishedName);
            if (matches.Count == 0)
                return string.Empty;

            return matches[0].Value.Split('=')[1];
        }

        /// <summary>
        /// Compares names only, without checking any signature; a null certificate or subject gives
        /// false.
        /// </summary>
        private static bool IsCertificateSelfSigned(X509Certificate certificate)
        {
            return certificate?.SubjectDN?.Equivalent(certificate.IssuerDN) == true;
        }

        /// <summary>
        /// Hashes this signer's signature value with the timestamp's algorithm and compares the
        /// result with the message imprint, which ties the token to this signature. It throws on a
        /// missing token or a mismatch.
        /// </summary>
        private void CheckTimeStampSignature(SignerInformation signer)
        {
            var timestampToken = Asn1Helper.GetTimestampToken(signer);
            if (timestampToken == null)
            {
                throw new Exception("time stamp token was not found");
            }

            var imprintDigest = timestampToken.TimeStampInfo.GetMessageImprintDigest();
            var signature = signer.GetSignature();
            var actualDigest = DigestUtilities.CalculateDigest(timestampToken.TimeStampInfo.HashAlgorithm.Algorithm, signature);
            if (!imprintDigest.SequenceEqual(actualDigest))
            {
                throw new Exception("time stamp hash is different");
            }
        }

        /// <summary>
        /// Reads all the remaining text as one Base64 string, so invalid content throws
        /// FormatException; disposing the reader also disposes the stream.
        /// </summary>
        public static byte[] ConvertFromBase64(Stream stream, string publicKeyOid)
        {
            using (var reader = new StreamReader(stream))
            {
                var base64Content = reader.ReadToEnd();
                return Convert.FromBase64String(base64Content);
            }
        }

        /// <summary>
        /// The signing-time attribute is shown in local time with the culture's short date and time
        /// ("g"); an absent attribute gives an empty string.
        /// </summary>
        private string GetSignDate(SignerInformation signerInfo)
        {
            var signingTime = Asn1Helper.GetSignDate(signerInfo);
            if (signingTime.HasValue)
            {
                return signingTime.Value.ToLocalTime().ToString("g");
            }
            return string.Empty;
        }

        /// <summary>
        /// Formats the same way from the timestamp's generation time; with no token the result is
        /// empty.
        /// </summary>
        private string GetSignDateFromTimeStamp(SignerInformation signerInfo)
        {
            return Asn1Helper.GetTimestampToken(signerInfo)?.TimeStampInfo.GenTime.ToLocalTime().ToString("g") ?? string.Empty;
        }

        /// <summary>
        /// The certificate must be valid now and pass chain validation on its own; any exception
        /// means false.
        /// </summary>
        private bool CheckCertificate(X509Certificate certificate) 
        {
            try
            {
                certificate.CheckValidity(DateTime.UtcNow);
                CertificatesChainValidator.ValidateCertificateChain(new List<X509Certificate> { certificate });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private sealed class SignatureVerificationResult
        {
            public SignatureVerificationResult(CmsSignedData cms, SignerInformation signer, X509Certificate certificate)
            {
                Cms = cms;
                Signer = signer;
                Certificate = certificate;
            }

            public CmsSignedData Cms { get; }
            public SignerInformation Signer { get; }
            public X509Certificate Certificate { get; }
        }

    }
}
