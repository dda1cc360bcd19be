using System.Security.Cryptography.X509Certificates;
using PilotGoskeyServer.Settings;

namespace PilotGoskeyServer.Web;

/// <summary>Проверки подключений и сертификатов для страниц консоли и мониторинга.</summary>
public sealed class ServerDiagnostics(IConfiguration configuration, IHttpClientFactory httpClients,
    ILogger<ServerDiagnostics> logger)
{
    /// <summary>
    /// Each check gives up after 30 s. A timeout is reported as a failed check.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Учётная запись, под которой работает служба: её хранилище сертификатов служба видит.</summary>
    public static string ServiceAccount => OperatingSystem.IsWindows()
        ? $@"{Environment.UserDomainName}\{Environment.UserName}"
        : Environment.UserName;

    /// <summary>Сертификат с закрытым ключом по отпечатку; null, если не задан, не найден или не читается.</summary>
    public CertificateInfo? FindCertificate(string? thumbprint)
    {
        // A blank thumbprint returns null without opening any store.
        if (string.IsNullOrWhiteSpace(thumbprint))
            return null;
        try
        {
            // The current user's store is searched first. A certificate present in both stores is
            // reported as CurrentUser.
            var certificate = CertificateManager.GetCertificateFromCurrentUserStore(thumbprint);
            if (certificate != null)
                return CertificateInfo.From(certificate, StoreLocation.CurrentUser);
            certificate = CertificateManager.GetCertificateFromLocalMachineStore(thumbprint);
            return certificate == null ? null : CertificateInfo.From(certificate, StoreLocation.LocalMachine);
        }
        catch (Exception e)
        {
            // Store errors are logged and reported as "not found" instead of being thrown to the
            // page.
            logger.LogWarning(e, "Cannot read certificate {Thumbprint}", thumbprint);
            return null;
        }
    }

    public CertificateList ListCertificates()
    {
        try
        {
            return new CertificateList(CertificateManager.ListCertificates(), null);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Cannot list certificates");
            // On failure, the page gets an empty list together with the error text.
            return new CertificateList([], "Не удалось прочитать хранилища сертификатов: " + e.Message);
        }
    }

    /// <summary>Получает маркер ЕСИА с этими настройками, не сохраняя их.</summary>
    public async Task<CheckResult> CheckGoskeyAsync(GoskeySettings settings)
    {
        try
        {
            // The client is built from the unsaved settings and disposed after the check.
            using var client = GoskeyEpguClientProvider.CreateClient(settings, configuration);
            await client.CheckAccessAsync().WaitAsync(CheckTimeout);
            return new CheckResult(true, "Доступ к ЕСИА есть: маркер получен");
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "ESIA access check failed");
            return new CheckResult(false, "Нет доступа к ЕСИА: " + e.Message);
        }
    }

    /// <summary>Подключается к Pilot-Server с этими настройками, не сохраняя их.</summary>
    public async Task<CheckResult> CheckPilotAsync(PilotSettings settings)
    {
        // Incomplete settings are rejected without connecting.
        if (!settings.IsComplete)
            return new CheckResult(false, "Укажите адрес, логин и пароль");
        try
        {
            using var connection = new PilotConnection();
            // Uses the same Credentials as the service, so the check matches the real connection.
            await connection.ConnectAsync(PilotConnectionProvider.Credentials(settings)).WaitAsync(CheckTimeout);
            return new CheckResult(true, $"Подключение установлено: {settings.Login} — администратор базы");
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Pilot-Server check failed");
            return new CheckResult(false, "Не удалось подключиться: " + e.Message);
        }
    }

    /// <summary>Читает документ обнаружения OIDC-провайдера.</summary>
    public async Task<CheckResult> CheckOidcAsync(string? authority)
    {
        // Trimmed before both the check and the URL, so surrounding spaces do not fail the check.
        authority = authority?.Trim();
        if (!AdminOidc.IsAllowedAuthority(authority))
            return new CheckResult(false, "Укажите адрес провайдера с https://");
        try
        {
            using var http = httpClients.CreateClient();
            http.Timeout = CheckTimeout;
            var url = authority!.TrimEnd('/') + "/.well-known/openid-configuration";
            using var document = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(url));
            // A JSON reply without "issuer" counts as a failure.
            return document.RootElement.TryGetProperty("issuer", out var issuer)
                ? new CheckResult(true, $"Провайдер доступен: {issuer.GetString()}")
                : new CheckResult(false, "Ответ провайдера не похож на документ OpenID Connect");
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "OIDC provider check failed for {Authority}", authority);
            return new CheckResult(false, "Провайдер недоступен: " + e.Message);
        }
    }
}
