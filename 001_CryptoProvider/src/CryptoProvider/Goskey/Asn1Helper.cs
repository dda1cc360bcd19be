/*
 * Reads CMS signer attributes through two parallel sets of overloads, one for BouncyCastle
 * SignerInformation and one for .NET SignerInfo, and builds the matching comment attribute for
 * signing. Signing time and signer-role text come back null when absent or unparseable, while the
 * timestamp-token getters let parse errors reach the caller. GetTimeStampCertificate takes a token
 * from either getter and finds its signing certificate, and GetCadesType parses raw signature
 * bytes and grades the first signer's attributes into a CAdES level.
 */
using Welletec.Pilot.SDK;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using SignerInfo = System.Security.Cryptography.Pkcs.SignerInfo;

namespace CryptoProvider.Goskey
{
    internal class Asn1Helper
    {
        public static DateTime? GetSignDate(SignerInformation signerInfo)
        {
            // The indexer yields null for a missing attribute, and the null-conditional covers a
            // signer with no signed attributes at all, so both cases end in the null return below.
            var signingTimeAttribute = signerInfo.SignedAttributes?[PkcsObjectIdentifiers.Pkcs9AtSigningTime];
            if (signingTimeAttribute is null || signingTimeAttribute.AttrValues.Count == 0)
                return default;

            try
            {
                // Time accepts UTCTime or GeneralizedTime encodings; any other value type throws
                // here and is turned into null.
                return Org.BouncyCastle.Asn1.Cms.Time.GetInstance(signingTimeAttribute.AttrValues[0]).ToDateTime();
            }
            catch (Exception)
            {
                return default;
            }
        }

        public static string GetSignerRole(SignerInformation signerInfo)
        {
            // The type pattern also rejects a null lookup result, so a missing attribute and an
            // attribute with an empty value set both give null.
            if (signerInfo.SignedAttributes?[new DerObjectIdentifier(COMMENT_OID)] is not Org.BouncyCastle.Asn1.Cms.Attribute commentAttribute || commentAttribute.AttrValues.Count == 0)
                return null;

            try
            {
                // Only a BMPString value is accepted, matching what EncodeCommentAttribute writes;
                // other string types give null rather than text.
                if(commentAttribute.AttrValues[0] is DerBmpString value)
                    return value.GetString();
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static TimeStampToken GetTimestampToken(SignerInformation signerInfo)
        {
            var timestampTokenAttribute = signerInfo.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            if (timestampTokenAttribute is null || timestampTokenAttribute.AttrValues.Count == 0)
                return null;

            // The attribute value is itself a complete CMS SignedData, so it is re-encoded and
            // parsed as one; malformed content throws to the caller.
            return new TimeStampToken(new CmsSignedData(timestampTokenAttribute.AttrValues[0].GetEncoded()));
        }

        public static DateTime? GetSignDate(SignerInfo signerInfo)
        {
            // Matching is by dotted OID string, because SignerInfo attributes carry .NET Oid
            // values rather than BouncyCastle identifiers.
            var signingTimeAttribute = GetSignedAttribute(signerInfo, PkcsObjectIdentifiers.Pkcs9AtSigningTime.ToString());
            if (signingTimeAttribute is null)
                return default;

            try
            {
                // Only the first value is decoded; an attribute with no values throws inside the
                // try and yields null like any other decode failure.
                return new Pkcs9SigningTime(signingTimeAttribute.Values[0].RawData).SigningTime;
            }
            catch (Exception)
            {
                return default;
            }
        }

        public static string GetSignerRole(SignerInfo signerInfo)
        {
            var commentAttribute = GetSignedAttribute(signerInfo, COMMENT_OID);
            if (commentAttribute is null)
                return null;

            try
            {
                // DecodeCommentAttribute returns null itself for an empty or non-BMPString
                // attribute; this catch adds null for bytes that are not valid ASN.1.
                return DecodeCommentAttribute(commentAttribute);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static CryptographicAttributeObject EncodeCommentAttribute(string value)
        {
            Oid oidObject = new Oid(Asn1Helper.COMMENT_OID);

            DerBmpString derString = new DerBmpString(value);
            // DER encoding of a BMPString stores the text as UTF-16 big-endian code units, the
            // exact form DecodeCommentAttribute reads back.
            byte[] encodedValues = derString.GetDerEncoded();

            AsnEncodedData asnEncodedData = new AsnEncodedData(new Oid(Asn1Helper.COMMENT_OID), encodedValues);
            AsnEncodedDataCollection asnEncodedDataCollection = new AsnEncodedDataCollection(asnEncodedData);

            // The resulting attribute holds exactly one value under COMMENT_OID.
            return new CryptographicAttributeObject(oidObject, asnEncodedDataCollection);
        }

        public static string DecodeCommentAttribute(CryptographicAttributeObject attribute)
        {
            if (attribute.Values.Count == 0)  
                return null;

            // Asn1Object.FromByteArray throws on malformed bytes and this method has no catch of
            // its own, so callers such as GetSignerRole must supply one.
            if (Asn1Object.FromByteArray(attribute.Values[0].RawData) is DerBmpString value)
                return value.ToString();
            else
                return null;
        }

        public static TimeStampToken GetTimestampToken(SignerInfo signerInfo)
        {
            // Scans in order and builds a token from the first matching attribute only; later
            // duplicates are ignored and parse failures propagate.
            foreach (CryptographicAttributeObject attribute in signerInfo.UnsignedAttributes)
            {
                if (attribute.Oid.Value == PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id)
                {
                    return new TimeStampToken(new CmsSignedData(attribute.Values[0].RawData));
                }
            }

            return null;
        }


        public static Org.BouncyCastle.X509.X509Certificate GetTimeStampCertificate(TimeStampToken token, out IList<Org.BouncyCastle.X509.X509Certificate> certChain)
        {
            certChain = GetCertificatesChainFromUnsignedAttributes(token);
            // A certificate-values attribute on the token takes precedence, and its first entry is
            // treated as the signing certificate.
            if (certChain.Any())
                return certChain.First();

            // Fallback when the token carries no such attribute: search the token's embedded
            // certificates by its signer ID; certChain stays empty, and the result is null if
            // nothing matches.
            return token.GetCertificates().EnumerateMatches(token.SignerID).FirstOrDefault();
        }

        public static CadesType GetCadesType(byte[] signature, bool isSelfSigned)
        {
            // Only the first signer is graded; First throws when the data holds no signers.
            return GetCadesType(new CmsSignedData(signature).GetSignerInfos().GetSigners().First(), isSelfSigned);
        }

        /// <summary>
        /// Key under which the signer-role comment is stored, shared by the read and encode methods
        /// so both sides agree on it.
        /// </summary>
        const string COMMENT_OID = "1.2.643.2.45.1.1.1";

        private static CryptographicAttributeObject GetSignedAttribute(SignerInfo signerInfo, string oid)
        {
            if (signerInfo.SignedAttributes is null)
                return null;

            // Returns the first attribute whose dotted OID matches, or null; duplicates beyond the
            // first are never seen.
            foreach (var attribute in signerInfo.SignedAttributes)
                if (attribute.Oid.Value == oid)
                    return attribute;

            return null;
        }

        private static List<Org.BouncyCastle.X509.X509Certificate> GetCertificatesChainFromUnsignedAttributes(TimeStampToken token)
        {
            var result = new List<Org.BouncyCastle.X509.X509Certificate>();
            if (token.UnsignedAttributes is not null)
            {
                // Only the first certificate-values attribute and its first value are read; a
                // value that is not a sequence leaves the list empty.
                var certValAttribute = token.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertValues).FirstOrDefault() as Org.BouncyCastle.Asn1.Cms.Attribute;
                var certificateValues = certValAttribute?.AttrValues.FirstOrDefault() as Org.BouncyCastle.Asn1.Asn1Sequence;

                if (certificateValues is not null && certificateValues.Any())
                    foreach (var item in certificateValues)
                        result.Add(new Org.BouncyCastle.X509.X509Certificate(item.GetEncoded()));
            }

            return result;
        }

        /// <summary>
        /// Each level builds on the one before: EPES needs a signed policy attribute, T needs a signature
        /// timestamp and replaces EPES, and C needs T plus both certificate and revocation refs.
        /// Example: a timestamp plus both refs but no values gives CAdES_C.
        /// </summary>
        private static CadesType GetCadesType(SignerInformation signerInfo, bool isSelfSignedCertificate)
        {
            var result = CadesType.CAdES_BES;
            var hasSignaturePolicy = signerInfo.SignedAttributes?.GetAll(PkcsObjectIdentifiers.IdAAEtsSigPolicyID)?.Count > 0;
            result = hasSignaturePolicy ? CadesType.CAdES_EPES : result;
            // Without unsigned attributes only BES or EPES is possible, so grading stops here.
            if (signerInfo.UnsignedAttributes is null)
                return result;

            var tsp = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAASignatureTimeStampToken);
            var isTimestamped = tsp is not null && tsp.Count > 0;
            result = isTimestamped ? CadesType.CAdES_T : result;

            var certificateRefs = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertificateRefs);
            var revocationRefs = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsRevocationRefs);
            // Refs without a signature timestamp do not count, so such a signer stays at BES or
            // EPES.
            var isCompleteRevocationRefs = isTimestamped && revocationRefs?.Count > 0 && certificateRefs?.Count > 0;
            result = isCompleteRevocationRefs ? CadesType.CAdES_C : result;

            var certificatesValues = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertValues)?.Count > 0;
            var revocationValues = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsRevocationValues)?.Count > 0;
            var isReferencesWithRevocationValues = isCompleteRevocationRefs && revocationValues && certificatesValues;
            // Every higher level needs C plus both certificate and revocation values; missing
            // either returns the level reached so far, such as C.
            if (!isReferencesWithRevocationValues)
                return result;

            var escTimestamp = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsEscTimeStamp)?.Count > 0;
            var isTimestampWithReferencesValues = isReferencesWithRevocationValues && escTimestamp;
            // With values present but no ESC timestamp, the result stays C unless a later check
            // raises it.
            result = isTimestampWithReferencesValues ? CadesType.CAdES_X_L : result;


            var certTimestamp = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertCrlTimestamp)?.Count > 0;
            var isTimestampValidationData = isReferencesWithRevocationValues && certTimestamp;
            // When both an ESC timestamp and a certificate/CRL timestamp exist, this later
            // assignment overwrites X_L with X_2L.
            result = isTimestampValidationData ? CadesType.CAdES_X_2L : result;

            var archiveTimestamp = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsArchiveTimestamp)?.Count > 0;
            // An archive timestamp alone is not enough: A is assigned only on top of X_L or X_2L,
            // otherwise the level from those steps is kept.
            result = (isTimestampWithReferencesValues || isTimestampValidationData) && archiveTimestamp ? CadesType.CAdES_A : result;

            return result;
        }
    }
}
