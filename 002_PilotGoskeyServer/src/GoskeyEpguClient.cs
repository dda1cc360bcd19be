/*
 * Sends documents to EPGU for UKEP signing, reads the status of the resulting order and downloads
 * the detached signature, authenticating each call with an ESIA access token.
 * SendDocumentsForSigningAsync builds a signed req.xml, copies and signs each document in a
 * temporary folder, zips everything and posts the zip together with a meta JSON part.
 * GetOrderStatusAsync and DownloadDetachedSignatureAsync then use the returned order id and the
 * status history id. Every EPGU call goes through SendAuthorizedRawAsync: it attaches the cached
 * token and, on a 401, fetches a new token once and resends a freshly built request. The token
 * comes from signing the API key with the configured certificate, and all callers share it behind
 * a one-permit semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml;
using CryptoPro.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CryptoPro.Security.Cryptography.Pkcs;
using System.Threading;
using System.Threading.Tasks;

namespace PilotGoskeyServer
{
    public sealed class GoskeyEpguClient : IDisposable
    {
        /// <summary>
        /// The client keeps this options object by reference and reads it on every call, so its
        /// URLs, limits and certificate are taken at call time.
        /// </summary>
        private readonly GoskeyEpguClientOptions _options;
        /// <summary>
        /// One HttpClient serves both the ESIA token requests and the EPGU requests, and its
        /// timeout applies to each of them.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Has one permit, so at most one token request runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _tokenLock;

        /// <summary>
        /// Empty until the first fetch. It has no time-based expiry and is replaced only when a
        /// refresh is forced, either after a 401 or by CheckAccessAsync.
        /// </summary>
        private string _accessToken;
        /// <summary>
        /// Set by Dispose and checked by EnsureNotDisposed.
        /// </summary>
        private bool _disposed;

        public GoskeyEpguClient(GoskeyEpguClientOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // Validate runs first, so bad options throw ArgumentException here instead of at the
            // first request.
            options.Validate();

            _options = options;

            HttpClientHandler handler = new HttpClientHandler();
            // Redirects are not followed. A 3xx reply from ESIA or EPGU therefore comes back as a
            // non-success response, and CreateHttpException reports its Location header.
            handler.AllowAutoRedirect = false;

            _httpClient = new HttpClient(handler);
            _httpClient.Timeout = options.HttpTimeout;

            _tokenLock = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Отправляет документы на подписание УКЭП.
        /// Возвращает orderId заявки для последующего опроса статуса.
        /// </summary>
        public async Task<string> SendDocumentsForSigningAsync(
            IList<string> documentPaths,
            string snils,
            string requestDescription,
            DateTimeOffset expiration)
        {
            // This check and the two below run before any temporary folder is created, so rejected
            // input leaves nothing on disk.
            EnsureNotDisposed();

            if (documentPaths == null || documentPaths.Count == 0)
            {
                throw new ArgumentException("Document list is empty.", "documentPaths");
            }
            if (documentPaths.Count > _options.MaxDocumentCount)
            {
                throw new ArgumentException(
                    "Too many documents. Max allowed: " + _options.MaxDocumentCount,
                    "documentPaths");
            }

            // Each call gets its own folder, so concurrent sends never share files. The "N" format
            // gives 32 hex digits with no dashes.
            string workDir = Path.Combine(
                Path.GetTempPath(),
                "goskey_" + Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(workDir);

            try
            {
                // The XML is built first, so an empty SNILS, description or organisation name
                // fails before any document is read.
                string reqXml = BuildReqXmlForUkep(
                    snils,
                    requestDescription,
                    _options.OrganisationName,
                    _options.OrganisationInn,
                    expiration,
                    _options.Backlink);

                // All signing and zipping finishes before the network call. The bytes are kept in
                // memory so the delegate can reuse them if the request is resent.
                byte[] zipBytes = BuildZipRequestBytes(reqXml, documentPaths, workDir);
                // The token is fetched here, outside the try below, so a failure on the first ESIA
                // token request keeps its own exception type instead of becoming
                // GoskeyOutcomeUnknownException. SendAuthorizedAsync then reuses the cached token.
                await GetCachedAccessTokenAsync(false);

                string rawResponse;
                try
                {
                    // The delegate builds a new multipart body each time it is called, because
                    // SendAuthorizedRawAsync may call it a second time after a 401.
                    rawResponse = await SendAuthorizedAsync(
                        delegate
                        {
                            MultipartFormDataContent content = new MultipartFormDataContent();

                            string meta = BuildMetaJson();
                            content.Add(
                                new StringContent(meta, Encoding.UTF8, "application/json"),
                                "meta");

                            ByteArrayContent fileContent = new ByteArrayContent(zipBytes);
                            fileContent.Headers.ContentType = new MediaTypeHeaderValue(
                                _options.ZipContentType);

                            // The zip goes out as the "file" part, under ZipFileName.
                            content.Add(fileContent, "file", _options.ZipFileName);

                            HttpRequestMessage request = new HttpRequestMessage(
                                HttpMethod.Post,
                                TrimTrailingSlash(_options.EpguBaseUrl) + _options.PushPath);

                            request.Content = content;
                            return request;
                        });
                }
                catch (Exception e)
                    when (e is HttpRequestException || e is TaskCanceledException)
                {
                    // Таймаут/разрыв при чтении — заявка могла создаться на ЕПГУ.
                    if (IsConnectFailure(e))
                    {
                        throw; // не дошёл — гарантированно не создано
                    }
                    // Any other transport failure, including an HttpClient timeout that surfaces
                    // as TaskCanceledException, is reported as an unknown outcome. An error status
                    // from EPGU raises GoskeyEpguException instead, which this filter does not
                    // catch.
                    throw new GoskeyOutcomeUnknownException(
                        "отправка в ЕПГУ не завершилась, заявка могла быть создана", e);
                }

                string orderId;

                try
                {
                    // Invalid JSON, or JSON that is not an object, throws here. A missing orderId
                    // gives null through the ?. operator.
                    orderId = JObject.Parse(rawResponse)["orderId"]?.ToString();
                }
                catch (Exception e)
                {
                    throw new GoskeyOutcomeUnknownException(
                        "ЕПГУ вернул ответ не в формате JSON: " + Truncate(rawResponse), e);
                }

                // A success status without an order id is also treated as an unknown outcome. The
                // body is cut to 300 characters for the message.
                if (string.IsNullOrEmpty(orderId))
                {
                    throw new GoskeyOutcomeUnknownException(
                        "в ответе ЕПГУ нет номера заявки: " + Truncate(rawResponse));
                }

                return orderId;
            }
            finally
            {
                // Runs on success and on failure, and any error while deleting is swallowed.
                TryDeleteDirectory(workDir);
            }
        }

        /// <summary>
        /// Получает статус заявки по orderId.
        /// </summary>
        public async Task<GoskeyOrderStatus> GetOrderStatusAsync(string orderId)
        {
            EnsureNotDisposed();

            if (string.IsNullOrWhiteSpace(orderId))
            {
                throw new ArgumentException("orderId is empty.", "orderId");
            }

            // A trailing slash on the path is trimmed before "/" and the escaped id are added. For
            // example, an id "a/b" becomes "a%2Fb" and stays a single path segment.
            string url = TrimTrailingSlash(_options.EpguBaseUrl)
                         + _options.OrderDetailsPath.TrimEnd('/')
                         + "/" + Uri.EscapeDataString(orderId);

            string raw = await SendAuthorizedAsync(
                delegate
                {
                    HttpRequestMessage request = new HttpRequestMessage(
                        HttpMethod.Post,
                        url);

                    // The status is read with a POST that carries an empty JSON body.
                    request.Content = new StringContent(
                        string.Empty,
                        Encoding.UTF8,
                        "application/json");

                    return request;
                });

            // ParseOrderStatus throws on malformed JSON or on an order that has no
            // currentStatusHistory.
            return ParseOrderStatus(raw);
        }

        /// <summary>
        /// Скачивает УКЭП.
        /// </summary>
        public async Task<byte[]> DownloadDetachedSignatureAsync(
            long currentStatusHistoryId,
            string originalDocumentFileName)
        {
            EnsureNotDisposed();

            // Zero and negative ids are rejected, and ParseOrderStatus yields 0 when the id is
            // missing.
            if (currentStatusHistoryId <= 0)
            {
                throw new ArgumentException(
                    "currentStatusHistoryId must be positive.",
                    "currentStatusHistoryId");
            }
            if (string.IsNullOrWhiteSpace(originalDocumentFileName))
            {
                throw new ArgumentException(
                    "File name is empty.",
                    "originalDocumentFileName");
            }

            // Returns the raw bytes of the response body.
            return await SendAuthorizedBytesAsync(
                delegate
                {
                    // Gives prefix/<id>/3/download?mnemonic=<name>. For example, id 42 and name
                    // "doc 1.pdf" end in "/42/3/download?mnemonic=doc%201.pdf". The URL is built
                    // inside the delegate, so each attempt gets its own request.
                    string url = TrimTrailingSlash(_options.EpguBaseUrl)
                                 + _options.DownloadSignaturePathPrefix.TrimEnd('/')
                                 + "/"
                                 + Uri.EscapeDataString(
                                     currentStatusHistoryId.ToString())
                                 + "/3/download?mnemonic="
                                 + Uri.EscapeDataString(originalDocumentFileName);

                    return new HttpRequestMessage(HttpMethod.Get, url);
                });
        }

        /// <summary>
        /// Проверяет доступность и валидность ключа ЕСИА.
        /// </summary>
        public Task CheckAccessAsync()
        {
            EnsureNotDisposed();
            // forceRefresh is true, so a new token is always requested. This exercises the API
            // key, the certificate and the ESIA endpoint, and on success it also replaces the
            // cached token.
            return GetCachedAccessTokenAsync(true);
        }

        private async Task<string> SendAuthorizedAsync(
            Func<HttpRequestMessage> requestFactory)
        {
            HttpResponseMessage response = await SendAuthorizedRawAsync(requestFactory);

            // The body is read before the status check so that a failure message can include it.
            string body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                throw CreateHttpException(
                    "EPGU request failed",
                    response,
                    body);
            }

            return body;
        }

        private async Task<byte[]> SendAuthorizedBytesAsync(
            Func<HttpRequestMessage> requestFactory)
        {
            HttpResponseMessage response = await SendAuthorizedRawAsync(requestFactory);

            byte[] body = await response.Content.ReadAsByteArrayAsync();

            if (!response.IsSuccessStatusCode)
            {
                // On failure the bytes are decoded as UTF-8 so the error body can go into the
                // exception text.
                string text = Encoding.UTF8.GetString(body);

                throw CreateHttpException(
                    "EPGU request failed",
                    response,
                    text);
            }

            return body;
        }

        private async Task<HttpResponseMessage> SendAuthorizedRawAsync(
            Func<HttpRequestMessage> requestFactory)
        {
            // The first attempt uses the cached token, which is fetched only if none is stored
            // yet.
            string accessToken = await GetCachedAccessTokenAsync(false);

            HttpResponseMessage response = await SendWithTokenAsync(
                requestFactory,
                accessToken);

            // Any status other than 401 is returned to the caller, including other errors, and the
            // caller checks for success.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            // The first response is released before the retry.
            response.Dispose();

            // A forced refresh replaces a token the server may have stopped accepting. Only one
            // retry is made.
            accessToken = await GetCachedAccessTokenAsync(true);

            // requestFactory is called again because HttpClient will not send the same
            // HttpRequestMessage twice.
            response = await SendWithTokenAsync(
                requestFactory,
                accessToken);

            // A second 401 ends the attempt with an exception that carries the body.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                string body = await response.Content.ReadAsStringAsync();  
                throw CreateHttpException(
                    "EPGU request failed after token refresh",
                    response,
                    body);
            }

            return response;
        }

        private async Task<HttpResponseMessage> SendWithTokenAsync(
            Func<HttpRequestMessage> requestFactory,
            string accessToken)
        {
            HttpRequestMessage request = requestFactory();

            // Each attempt puts its token in a Bearer Authorization header.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                accessToken);

            return await _httpClient.SendAsync(request);
        }

        private async Task<string> GetCachedAccessTokenAsync(bool forceRefresh)
        {
            // Fast path without the lock when a token is already cached and no refresh is asked
            // for.
            if (!forceRefresh && !string.IsNullOrEmpty(_accessToken))
            {
                return _accessToken;
            }

            await _tokenLock.WaitAsync();

            try
            {
                // Checked again under the lock, so callers queued behind a fetch reuse the token
                // it stored. Forced refreshes skip this check and always request a new token.
                if (!forceRefresh && !string.IsNullOrEmpty(_accessToken))
                {
                    return _accessToken;
                }

                _accessToken = await RequestAccessTokenAsync();
                return _accessToken;
            }
            finally
            {
                _tokenLock.Release();
            }
        }

        private async Task<string> RequestAccessTokenAsync()
        {
            // The UTF-8 bytes of the API key get a detached signature from the same certificate
            // that signs the documents.
            string signatureBase64 = CreateDetachedCmsSignatureBase64(
                Encoding.UTF8.GetBytes(_options.ApiKey),
                _options.SigningCertificate);

            // The base64 signature travels in the query string, not in a header.
            string url = BuildTokenUrl(
                _options.EsiaHost,
                _options.ApiKey,
                signatureBase64);

            HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Get,
                url);

            request.Headers.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Sent straight through the HttpClient with no Authorization header and no 401 retry.
            HttpResponseMessage response = await _httpClient.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                throw CreateHttpException(
                    "ESIA token request failed",
                    response,
                    body);
            }

            // A body that is not JSON throws here, and that error is not wrapped.
            JObject json = JObject.Parse(body);
            string accessToken = json["accessTkn"]?.ToString();

            if (string.IsNullOrEmpty(accessToken))
            {
                throw new GoskeyEpguException(
                    "ESIA token response does not contain accessTkn. Body=" + body);
            }

            return accessToken;
        }

        private string BuildMetaJson()
        {
            // Serialised without whitespace, with the keys region, serviceCode and targetCode
            // taken from the options.
            JObject meta = new JObject();

            meta["region"] = _options.Region;
            meta["serviceCode"] = _options.ServiceCode;
            meta["targetCode"] = _options.TargetCode;

            return meta.ToString(Newtonsoft.Json.Formatting.None);
        }

        private byte[] BuildZipRequestBytes(
        string reqXml,
        IList<string> documentPaths,
        string workDir)
        {
            string zipPath = BuildZipRequest(reqXml, documentPaths, workDir);
            // The zip is read back whole, so its size must fit in memory. MaxZipBytes has already
            // bounded it.
            return File.ReadAllBytes(zipPath);
        }

        private string BuildZipRequest(
            string reqXml,
            IList<string> documentPaths,
            string workDir)
        {
            // Recreates the folder if it is missing, so this method also works when called on its
            // own.
            if (!Directory.Exists(workDir))
            {
                Directory.CreateDirectory(workDir);
            }

            // No BOM, so the bytes signed are exactly the bytes written to req.xml and packed into
            // the zip.
            byte[] reqBytes = new UTF8Encoding(false).GetBytes(reqXml);

            string reqXmlPath = Path.Combine(workDir, "req.xml");
            string reqXmlSigPath = Path.Combine(workDir, "req.xml.sig");

            File.WriteAllBytes(reqXmlPath, reqBytes);
            // The signature file holds base64 text, written as ASCII.
            File.WriteAllText(
                reqXmlSigPath,
                CreateDetachedCmsSignatureBase64(
                    reqBytes,
                    _options.SigningCertificate),
                Encoding.ASCII);

            // Names are compared case-insensitively. "Scan.pdf" and "scan.PDF" from different
            // folders would collide in the work folder and in the zip, so both are not allowed.
            HashSet<string> usedFileNames =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < documentPaths.Count; i++)
            {
                string docPath = documentPaths[i];

                if (string.IsNullOrWhiteSpace(docPath))
                {
                    throw new ArgumentException(
                        "Document path is empty at index " + i + ".",
                        "documentPaths");
                }
                // A missing document throws partway through. The files already written stay until
                // the caller's finally block removes the folder.
                if (!File.Exists(docPath))
                {
                    throw new FileNotFoundException(
                        "Document not found.",
                        docPath);
                }

                string fileName = Path.GetFileName(docPath);
                ValidateGoskeyFileName(fileName);

                if (!usedFileNames.Add(fileName))
                {
                    throw new ArgumentException(
                        "Duplicate file name in package: " + fileName,
                        "documentPaths");
                }

                byte[] docBytes = File.ReadAllBytes(docPath);

                // Each document is copied under its bare file name, and its .sig is computed over
                // the same bytes that were copied.
                string packageDocPath = Path.Combine(workDir, fileName);
                string packageSigPath = Path.Combine(workDir, fileName + ".sig");

                File.WriteAllBytes(packageDocPath, docBytes);
                File.WriteAllText(
                    packageSigPath,
                    CreateDetachedCmsSignatureBase64(
                        docBytes,
                        _options.SigningCertificate),
                    Encoding.ASCII);
            }

            string zipPath = Path.Combine(workDir, _options.ZipFileName);

            // ZipFile.Open in Create mode fails when the file already exists, so any old copy is
            // removed first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // Entries go in this order: req.xml, req.xml.sig, then each document followed by its
            // own .sig.
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(
                    reqXmlPath,
                    "req.xml",
                    CompressionLevel.Optimal);

                archive.CreateEntryFromFile(
                    reqXmlSigPath,
                    "req.xml.sig",
                    CompressionLevel.Optimal);

                for (int i = 0; i < documentPaths.Count; i++)
                {
                    // Names are rebuilt from documentPaths, which relies on the loop above having
                    // written every file under that same name.
                    string fileName = Path.GetFileName(documentPaths[i]);

                    archive.CreateEntryFromFile(
                        Path.Combine(workDir, fileName),
                        fileName,
                        CompressionLevel.Optimal);

                    archive.CreateEntryFromFile(
                        Path.Combine(workDir, fileName + ".sig"),
                        fileName + ".sig",
                        CompressionLevel.Optimal);
                }
            }

            FileInfo zipInfo = new FileInfo(zipPath);

            // The limit is checked against the compressed archive after it has been written, and
            // the exception names no parameter.
            if (zipInfo.Length > _options.MaxZipBytes)
            {
                throw new ArgumentException(
                    "ZIP package is too large. Bytes=" + zipInfo.Length +
                    ", max=" + _options.MaxZipBytes);
            }

            return zipPath;
        }

        private string BuildReqXmlForUkep(
            string snils,
            string description,
            string orgName,
            string orgInn,
            DateTimeOffset signExpiration,
            string backlink)
        {
            if (string.IsNullOrWhiteSpace(snils))
            {
                throw new ArgumentException("snils is empty.", "snils");
            }
            if (string.IsNullOrWhiteSpace(description))
            {
                throw new ArgumentException(
                    "Description is empty.");
            }
            if (string.IsNullOrWhiteSpace(orgName))
            {
                throw new ArgumentException("organizationName is empty.", "orgName");
            }

            // The elements come out in this order: Snils, an optional Backlink, SignExpiration,
            // Description, then one Attribute block for orgName and one for orgINN.
            XmlDocument doc = new XmlDocument();

            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            doc.AppendChild(decl);

            // The root and every child use the prefix "ns" and the configured namespace.
            XmlElement root = doc.CreateElement(
                "ns",
                "SignRequest",
                _options.SignRequestNamespace);

            doc.AppendChild(root);

            AppendElement(doc, root, _options.SignRequestNamespace, "Snils", snils);

            // A null or empty backlink leaves the element out entirely.
            if (!string.IsNullOrEmpty(backlink))
            {
                AppendElement(doc, root, _options.SignRequestNamespace, "Backlink", backlink);
            }
            
            // Writes milliseconds plus an offset with a colon, so a time ends like
            // "15:30:00.000+03:00".
            AppendElement(
                doc,
                root,
                _options.SignRequestNamespace,
                "SignExpiration",
                signExpiration.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz"));

            AppendElement(
                doc,
                root,
                _options.SignRequestNamespace,
                "Description",
                description);

            AppendAttribute(
                doc,
                root,
                _options.SignRequestNamespace,
                "orgName",
                orgName);

            // OrganisationInn is not required by Validate, so null becomes an empty value.
            AppendAttribute(
                doc,
                root,
                _options.SignRequestNamespace,
                "orgINN",
                orgInn ?? string.Empty);

            return ToUtf8XmlString(doc);
        }

        /// <summary>
        /// Static, so it can also parse a status body that was stored earlier.
        /// </summary>
        public static GoskeyOrderStatus ParseOrderStatus(string rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                throw new ArgumentException("rawJson is empty.", "rawJson");
            }

            JObject root = JObject.Parse(rawJson);

            GoskeyOrderStatus result = new GoskeyOrderStatus();
            result.TopLevelCode = root["code"]?.ToString();

            // Reading "order" as text and parsing it again accepts both a nested object and an
            // object encoded as a JSON string.
            string orderJson = root["order"]?.ToString();
            if (string.IsNullOrWhiteSpace(orderJson))
            {
                // With no order, only TopLevelCode is set and the other fields keep their
                // defaults.
                return result;
            }
            
            JObject order = JObject.Parse(orderJson);

            JToken current = order["currentStatusHistory"];

            if (current == null)
            {
                throw new GoskeyEpguException(
                    "currentStatusHistory not found in EPGU order response. Body="
                    + rawJson);
            }

            result.OrderId = order["id"]?.ToString();

            // Missing numeric fields become 0. A value that cannot convert to int throws.
            result.StatusId = current["statusId"]?.Value<int>() ?? 0;
            result.StatusName = current["title"]?.ToString();
            // A missing finalStatus counts as not final.
            result.IsFinal = current["finalStatus"] != null
                && current["finalStatus"].Value<bool>();
            // This is the id that DownloadDetachedSignatureAsync takes, and 0 means it was absent.
            result.StatusHistoryId = current["id"]?.Value<long>() ?? 0;
            result.StatusDate = current["date"]?.ToString();
            result.OrderStatusId = order["orderStatusId"]?.Value<int>() ?? 0;
            result.OrderStatusName = order["orderStatusName"]?.ToString();

            return result;
        }

        public static string CreateDetachedCmsSignatureBase64(
            byte[] data,
            CpX509Certificate2 signingCertificate)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (signingCertificate == null)
            {
                throw new ArgumentNullException("signingCertificate");
            }

            ContentInfo contentInfo = new ContentInfo(data);
            // The second argument marks the CMS as detached, so the encoded result carries the
            // signature without the signed data.
            CpSignedCms signedCms = new CpSignedCms(contentInfo, true);

            CpCmsSigner signer = new CpCmsSigner(signingCertificate);

                  // Adds the signing time as a signed attribute, so two signatures over the same
                  // bytes differ.
                  signer.SignedAttributes.Add(
                new Pkcs9SigningTime());

            signedCms.ComputeSignature(signer, false);

            // The result is the encoded CMS as base64. The same form is written to the .sig files
            // and sent in the token URL.
            return Convert.ToBase64String(signedCms.Encode());
        }

        private static string BuildTokenUrl(
            string esiaHost,
            string apiKey,
            string signatureBase64)
        {
            string host = TrimTrailingSlash(esiaHost);

            // Base64 holds '+', '/' and '=', which must be escaped in a query. For example, "a+b="
            // becomes "a%2Bb%3D".
            string escapedApiKey = Uri.EscapeDataString(apiKey);
            string escapedSignature = Uri.EscapeDataString(signatureBase64);
            return host
                 + "/esia-rs/api/public/v1/orgs/ext-app/"
                 + escapedApiKey
                 + "/tkn?signature="
                 + escapedSignature;
        }

        private static void AppendElement(
            XmlDocument doc,
            XmlElement parent,
            string ns,
            string name,
            string value)
        {
            XmlElement element = doc.CreateElement("ns", name, ns);
            // A null value becomes an empty element, not a missing one.
            element.InnerText = value ?? string.Empty;

            parent.AppendChild(element);
        }

        private static void AppendAttribute(
            XmlDocument doc,
            XmlElement root,
            string ns,
            string name,
            string value)
        {
            // A name and value pair becomes an Attribute element holding AttributeName and
            // AttributeValue children, for example AttributeName "orgName" with its value beside
            // it.
            XmlElement attribute = doc.CreateElement(
                "ns",
                "Attribute",
                ns);

            AppendElement(doc, attribute, ns, "AttributeName", name);
            AppendElement(doc, attribute, ns, "AttributeValue", value);

            root.AppendChild(attribute);
        }

        private static string ToUtf8XmlString(XmlDocument doc)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // UTF-8 without a BOM, to match the "utf-8" declaration the document already holds.
            settings.Encoding = new UTF8Encoding(false);
            settings.Indent = true;
            settings.OmitXmlDeclaration = false;
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ms, settings))
                {
                    // The writer is closed before ToArray so its buffered output reaches the
                    // stream.
                    doc.Save(writer);
                }
                return new UTF8Encoding(false).GetString(ms.ToArray());
            }
        }

        private void ValidateGoskeyFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("File name is empty.");
            }
            // The limit covers the whole file name including its extension.
            if (fileName.Length > _options.MaxFileNameLength)
            {
                throw new ArgumentException(
                    "Goskey document file name must be <= "
                    + _options.MaxFileNameLength
                    + " chars: "
                    + fileName);
            }

            // The extension keeps its dot and is lowercased. "Report.PDF" gives ".pdf", which is
            // allowed, while a name with no extension gives "" and is rejected.
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            bool allowed = false;
            for (int i = 0; i < _options.AllowedDocumentExtensions.Length; i++)
            {
                if (string.Equals(ext,_options.AllowedDocumentExtensions[i], StringComparison.OrdinalIgnoreCase))
                {
                    allowed = true;
                    break;
                }
            }

            if (!allowed)
            {
                throw new ArgumentException(
                    "Unsupported Goskey document extension: " + ext);
            }
        }

        private static string TrimTrailingSlash(string value)
        {
            // Null becomes empty, and every trailing slash goes, so "host//" becomes "host".
            return (value ?? string.Empty).TrimEnd('/');
        }

        private static GoskeyEpguException CreateHttpException(
            string message,
            HttpResponseMessage response,
            string body)
        {
            string location = response.Headers.Location == null
                ? string.Empty
                : " Location=" + response.Headers.Location;

            // The message reads like "EPGU request failed: HTTP 302 Found Location=... Body=...",
            // and the status code is kept on the exception.
            return new GoskeyEpguException(
                message + ": HTTP " + (int)response.StatusCode + " "
                + response.ReasonPhrase + location
                + " Body=" + body,
                response.StatusCode);
        }

        private static string Truncate(string text)
        {
            // A 500-character body becomes its first 300 characters plus "…". Null passes through
            // unchanged.
            if (text != null && text.Length > 300)
            {
                return text.Substring(0, 300) + "…";}
            return text;
        }
        
        private static bool IsConnectFailure(Exception e)
        {
            // Only these socket errors on a direct inner SocketException count as "request never
            // sent". Everything else, timeouts included, may have reached the server.
            if (e is HttpRequestException)
            {
                SocketException se = e.InnerException as SocketException;
                if (se != null)
                {
                    switch (se.SocketErrorCode)
                    {
                        case SocketError.NetworkUnreachable:
                        case SocketError.ConnectionRefused:
                        case SocketError.HostUnreachable:
                        case SocketError.HostNotFound:
                        case SocketError.NoData:
                            return true;
                    }
                }
            }

            return false;
        }

        private static void TryDeleteDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                if (Directory.Exists(path))
                {
                    // Removes the folder with all its files.
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }

        private void EnsureNotDisposed()
        {
            if (_disposed)
            {
                // The four request methods call this first.
                throw new ObjectDisposedException("GoskeyEpguClient");
            }
        }

        public void Dispose()
        {
            // A second call returns early, so Dispose can be called more than once.
            if (_disposed)
            {
                return;
            }

            _httpClient.Dispose();
            _tokenLock.Dispose();
            _disposed = true;
        }
    }
}
