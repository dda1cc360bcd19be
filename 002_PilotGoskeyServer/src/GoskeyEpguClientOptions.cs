/*
 * Holds every setting GoskeyEpguClient needs: service hosts and paths, the API key and signing
 * certificate, request codes, req.xml namespace and backlink, package limits, timeout and
 * organisation details. The constructor fills defaults for everything except the API key, the
 * certificate and the organisation details. Validate, which the client constructor calls, checks
 * the required values and rejects non-positive limits and an empty extension list.
 */
using System;
using CryptoPro.Security.Cryptography.X509Certificates;
using System.Net.Http;
using PilotGoskey.Core;

namespace PilotGoskeyServer
{
    public sealed class GoskeyEpguClientOptions
    {
        /// <summary>
        /// Base for the push, order and download paths, which are appended to it after its trailing
        /// slashes are trimmed.
        /// </summary>
        public string EpguBaseUrl { get; set; }
        public string EsiaHost { get; set; }
        public string ApiKey { get; set; }
        /// <summary>
        /// Signs req.xml, every document and the API key sent for a token, so Validate requires it
        /// to hold a private key.
        /// </summary>
        public CpX509Certificate2 SigningCertificate { get; set; }

        /// <summary>
        /// Region, ServiceCode and TargetCode are sent as the meta JSON part of each push.
        /// </summary>
        public string Region { get; set; }
        public string ServiceCode { get; set; }
        public string TargetCode { get; set; }

        public string PushPath { get; set; }
        public string OrderDetailsPath { get; set; }
        public string DownloadSignaturePathPrefix { get; set; }

        public string SignRequestNamespace { get; set; }
        /// <summary>
        /// When null or empty, req.xml has no Backlink element.
        /// </summary>
        public string Backlink { get; set; }

        /// <summary>
        /// Used both as the zip name in the work folder and as the file name of the multipart part.
        /// </summary>
        public string ZipFileName { get; set; }
        public string ZipContentType { get; set; }

        public int MaxDocumentCount { get; set; }
        /// <summary>
        /// Compared against the full document file name, extension included.
        /// </summary>
        public int MaxFileNameLength { get; set; }
        public long MaxZipBytes { get; set; }
        /// <summary>
        /// Entries need a leading dot, and matching ignores case.
        /// </summary>
        public string[] AllowedDocumentExtensions { get; set; }

        /// <summary>
        /// Applies to every ESIA and EPGU request made through the client.
        /// </summary>
        public TimeSpan HttpTimeout { get; set; }
        public string OrganisationName { get; set; }
        /// <summary>
        /// Not checked by Validate, and null is sent as an empty value.
        /// </summary>
        public string OrganisationInn { get; set; }

        public GoskeyEpguClientOptions()
        {
            Region = "45000000000";
            ServiceCode = "10000000374";
            TargetCode = "-10000000374";

            EpguBaseUrl = "https://www.gosuslugi.ru";
            EsiaHost = "https://esia.gosuslugi.ru";

            PushPath = "/api/gusmev/push";
            OrderDetailsPath = "/api/gusmev/order";
            DownloadSignaturePathPrefix = "/api/storage/v2/files";

            SignRequestNamespace = "urn://mpkey.gosuslugi.ru/sign_document_ukep/1.0.0";
            Backlink = null;

            ZipFileName = "request.zip";
            ZipContentType = "application/zip";

            MaxDocumentCount = GoskeyLimits.MaxDocumentsPerRequest;
            MaxFileNameLength = 50;
            // Counts the compressed zip.
            MaxZipBytes = GoskeyLimits.MaxRequestBytes;

            AllowedDocumentExtensions = new string[]
            {
                ".pdf",
                ".tif",
                ".tiff",
                ".jpg",
                ".jpeg",
                ".xml",
                ".txt"
            };

            HttpTimeout = TimeSpan.FromMinutes(5);
        }

        /// <summary>
        /// Backlink and OrganisationInn are optional and are not checked here.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(EpguBaseUrl))
            {
                throw new ArgumentException("EpguBaseUrl is required.");
            }
            if (string.IsNullOrWhiteSpace(EsiaHost))
            {
                throw new ArgumentException("EsiaHost is required.");
            }
            if (string.IsNullOrWhiteSpace(ApiKey))
            {
                throw new ArgumentException("ApiKey is required.");
            }
            if (SigningCertificate == null)
            {
                throw new ArgumentException("SigningCertificate is required.");
            }
            // The certificate must carry a private key for signing to work at all.
            if (!SigningCertificate.HasPrivateKey)
            {
                throw new ArgumentException("SigningCertificate must contain private key.");
            }

            if (string.IsNullOrWhiteSpace(Region))
            {
                throw new ArgumentException("Region is required.");
            }
            if (string.IsNullOrWhiteSpace(ServiceCode))
            {
                throw new ArgumentException("ServiceCode is required.");
            }
            if (string.IsNullOrWhiteSpace(TargetCode))
            {
                throw new ArgumentException("TargetCode is required.");
            }
            if (string.IsNullOrWhiteSpace(PushPath))
            {
                throw new ArgumentException("PushPath is required.");
            }
            if (string.IsNullOrWhiteSpace(OrderDetailsPath))
            {
                throw new ArgumentException("OrderDetailsPath is required.");
            }
            if (string.IsNullOrWhiteSpace(DownloadSignaturePathPrefix))
            {
                throw new ArgumentException("DownloadSignaturePathPrefix is required.");
            }
            if (string.IsNullOrWhiteSpace(SignRequestNamespace))
            {
                throw new ArgumentException("SignRequestNamespace is required.");
            }
            if (string.IsNullOrWhiteSpace(ZipFileName))
            {
                throw new ArgumentException("ZipFileName is required.");
            }
            if (string.IsNullOrWhiteSpace(ZipContentType))
            {
                throw new ArgumentException("ZipContentType is required.");
            }
            if (string.IsNullOrWhiteSpace(OrganisationName))
            {
                throw new ArgumentException("OrganisationName is required.");
            }
            if (MaxDocumentCount <= 0)
            {
                throw new ArgumentException("MaxDocumentCount must be positive.");
            }
            if (MaxFileNameLength <= 0)
            {
                throw new ArgumentException("MaxFileNameLength must be positive.");
            }
            if (MaxZipBytes <= 0)
            {
                throw new ArgumentException("MaxZipBytes must be positive.");
            }
            if (HttpTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentException("HttpTimeout must be positive.");
            }
            if (AllowedDocumentExtensions == null || AllowedDocumentExtensions.Length == 0)
            {
                throw new ArgumentException("AllowedDocumentExtensions is required.");
            }
        }
    }
}
