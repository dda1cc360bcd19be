/*
 * Supplies a GoskeyEpguClient built from the current Goskey settings and passes the queue's
 * gateway calls through it. GetClient reads the settings from the store and, under a lock, reuses
 * the cached client while those settings compare equal with == to the ones it was built from;
 * otherwise it builds a new client with CreateClient. CreateClient requires complete settings,
 * finds the signing certificate by thumbprint, takes the organisation name and INN from it, and
 * lets configuration keys override the EPGU and ESIA addresses. Each gateway method fetches the
 * client first, so a settings change takes effect on the next call; WaitAsync only stops the wait
 * on cancellation, and the client call itself gets no token.
 */
using System.Collections.Generic;
using CryptoPro.Security.Cryptography.X509Certificates;

namespace PilotGoskeyServer
{
    /// <summary>
    /// Создаёт клиент к роутам Госключа и пересоздаёт его, когда в настройках меняются параметры Госключа.
    /// </summary>
    internal sealed class GoskeyEpguClientProvider : Queue.IGoskeyGateway
    {
        private readonly Settings.ISettingsStore _settings;
        /// <summary>
        /// Guards _client and _clientSettings so the pair is read and replaced together by
        /// concurrent callers.
        /// </summary>
        private readonly object _lock = new object();
        private GoskeyEpguClient _client;
        private Settings.GoskeySettings _clientSettings;

        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        public GoskeyEpguClientProvider(Settings.ISettingsStore settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _settings = settings;
            _configuration = configuration;
        }

        /// <summary>
        /// Возвращает клиент, соответствующий текущим настройкам.
        /// </summary>
        /// <returns>Клиент роутов Госключа.</returns>
        public GoskeyEpguClient GetClient()
        {
            // Read outside the lock; the snapshot taken here is the one compared and, if a rebuild
            // is needed, the one the new client is built from.
            Settings.GoskeySettings settings = _settings.Current.Goskey;
            lock (_lock)
            {
                // A client is reused only when one exists and the settings match; on the first
                // call _client is null, so a client is always built.
                if (_client != null && settings == _clientSettings)
                    return _client;

                // If CreateClient throws, neither field changes, so the previous client stays
                // cached and the next call tries to build again.
                _client = CreateClient(settings, _configuration);
                _clientSettings = settings;
                return _client;
            }
        }

        /// <summary>
        /// Клиент по настройкам Госключа. Адреса ЕПГУ и ЕСИА берутся из контура, если в конфигурации
        /// не заданы Goskey:EpguBaseUrl и Goskey:EsiaHost.
        /// </summary>
        public static GoskeyEpguClient CreateClient(Settings.GoskeySettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // Incomplete settings and a certificate that cannot be found both end in
            // GoskeyNotConfiguredException, before any client is created.
            if (!settings.IsComplete)
                throw new GoskeyNotConfiguredException("Не заданы настройки Госключа");

            CpX509Certificate2 certificate = CertificateManager.GetCertificate(settings.CertificateThumbprint) ??
                throw new GoskeyNotConfiguredException("Сертификат " + settings.CertificateThumbprint + " не найден");

            Organisation organisation = CertificateManager.GetOrganisation(certificate);

            // A configuration value wins only when it is present: with Goskey:EpguBaseUrl unset,
            // the `??` falls back to settings.EpguBaseUrl, and the same holds for EsiaHost.
            return new GoskeyEpguClient(new GoskeyEpguClientOptions
            {
                ApiKey = settings.ApiKey,
                SigningCertificate = certificate,
                OrganisationName = organisation.Name,
                OrganisationInn = organisation.Inn,
                EpguBaseUrl = configuration["Goskey:EpguBaseUrl"] ?? settings.EpguBaseUrl,
                EsiaHost = configuration["Goskey:EsiaHost"] ?? settings.EsiaHost
            });
        }

        /// <summary>
        /// <see cref="GoskeyEpguClient.SendDocumentsForSigningAsync"/>.
        /// </summary>
        public System.Threading.Tasks.Task<string> SendDocumentsForSigningAsync(IList<string> documentPaths, string snils, string description, System.DateTimeOffset expiration, System.Threading.CancellationToken cancellationToken)
            => GetClient().SendDocumentsForSigningAsync(documentPaths, snils, description, expiration).WaitAsync(cancellationToken);

        /// <summary>
        /// <see cref="GoskeyEpguClient.GetOrderStatusAsync"/>.
        /// </summary>
        public System.Threading.Tasks.Task<GoskeyOrderStatus> GetOrderStatusAsync(string orderId, System.Threading.CancellationToken cancellationToken)
            => GetClient().GetOrderStatusAsync(orderId).WaitAsync(cancellationToken);

        /// <summary>
        /// <see cref="GoskeyEpguClient.DownloadDetachedSignatureAsync"/>.
        /// </summary>
        public System.Threading.Tasks.Task<byte[]> DownloadDetachedSignatureAsync(long statusHistoryId, string documentFileName, System.Threading.CancellationToken cancellationToken)
            => GetClient().DownloadDetachedSignatureAsync(statusHistoryId, documentFileName).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// В настройках службы не задано то, что нужно для обращения к Госключу.
    /// </summary>
    public sealed class GoskeyNotConfiguredException : System.Exception
    {
        public GoskeyNotConfiguredException(string message) : base(message)
        {
        }
    }
}
