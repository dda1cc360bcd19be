/*
 * Provides four health checks for /health. Each check maps one part of the server to Healthy,
 * Degraded or Unhealthy. The checks cover database reachability, the state of the Pilot
 * connection, the Goskey settings and certificate expiry, and signing jobs stuck while saving to
 * Pilot. Only the certificate check keeps state: a ten-minute lookup cache guarded by a lock.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using PilotGoskeyServer.Data;
using PilotGoskeyServer.Settings;

namespace PilotGoskeyServer.Web;

/// <summary>
/// Проверки для мониторинга в эксплуатации: внешний сервис проверки здоровья
/// читает Healthy/Unhealthy из ответа /health.
/// </summary>
internal sealed class DatabaseHealthCheck(IDbContextFactory<GoskeyDbContext> dbFactory) : IHealthCheck
{
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
            // Проверяем именно доступность базы, не данные.
            await db.Jobs.AnyAsync(cancellationToken);
            return HealthCheckResult.Healthy("База очереди доступна");
        }
        catch (Exception exception)
        {
            return HealthCheckResult.Unhealthy("База очереди недоступна", exception);
        }
    }
}

internal sealed class PilotHealthCheck(IPilotConnectionProvider pilot) : IHealthCheck
{
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // The status is read once, so State and Error come from the same snapshot.
        var status = pilot.Status;
        // Any state besides the three named ones is reported as Unhealthy together with the
        // connection error text.
        var result = status.State switch
        {
            PilotConnectionState.Connected => HealthCheckResult.Healthy("Подключено к Pilot-Server"),
            PilotConnectionState.NotConfigured => HealthCheckResult.Unhealthy("Подключение к Pilot-Server не настроено"),
            PilotConnectionState.Connecting => HealthCheckResult.Unhealthy("Выполняется подключение к Pilot-Server"),
            _ => HealthCheckResult.Unhealthy($"Нет подключения к Pilot-Server: {status.Error}"),
        };
        return Task.FromResult(result);
    }
}

/// <summary>
/// Госключ без сертификата подпись не выдаст: ошибка на это и есть главный симптом поломки.
/// </summary>
internal sealed class GoskeyHealthCheck(ISettingsStore settings, ServerDiagnostics diagnostics,
    TimeProvider time) : IHealthCheck
{
    private static readonly TimeSpan CertificateCacheTime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ExpiryWarning = TimeSpan.FromDays(30);

    private readonly object _lock = new();
    /// <summary>
    /// Starts as the default tuple, so the first lookup always misses the cache.
    /// </summary>
    private (string Thumbprint, DateTime At, CertificateInfo? Info) _cache;

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        var goskey = settings.Current.Goskey;
        // Incomplete settings are reported before the thumbprint is used for a lookup.
        if (!goskey.IsComplete)
            return Task.FromResult(HealthCheckResult.Unhealthy("Настройки Госключа не заполнены"));

        var certificate = GetCertificate(goskey.CertificateThumbprint);
        if (certificate is null)
            return Task.FromResult(HealthCheckResult.Unhealthy(
                $"Сертификат {goskey.CertificateThumbprint} не найден"));

        // For example, with NotAfter 20 days away the result is Degraded. At zero or below it is
        // Unhealthy, and beyond 30 days it is Healthy.
        var remaining = certificate.NotAfter - time.GetUtcNow().UtcDateTime;
        if (remaining <= TimeSpan.Zero)
            return Task.FromResult(HealthCheckResult.Unhealthy(
                $"Срок действия сертификата истёк {certificate.NotAfter.ToLocalTime():dd.MM.yyyy}"));
        if (remaining <= ExpiryWarning)
            return Task.FromResult(HealthCheckResult.Degraded(
                $"Сертификат истекает {certificate.NotAfter.ToLocalTime():dd.MM.yyyy}"));

        return Task.FromResult(HealthCheckResult.Healthy(
            $"Сертификат действует до {certificate.NotAfter.ToLocalTime():dd.MM.yyyy}"));
    }

    /// <summary>Поиск идёт по хранилищу — кэш, чтобы не делать это на каждый опрос мониторинга.</summary>
    private CertificateInfo? GetCertificate(string thumbprint)
    {
        var now = time.GetUtcNow().UtcDateTime;
        // The lock covers only the cache read and write, not the store search. Two concurrent
        // polls can both search, and the last write wins.
        lock (_lock)
        {
            // The thumbprint is compared case-sensitively. A changed thumbprint misses at once,
            // while the same one is reused for up to ten minutes.
            if (_cache.Thumbprint == thumbprint && now - _cache.At < CertificateCacheTime)
                return _cache.Info;
        }

        var info = diagnostics.FindCertificate(thumbprint);
        // A null result is cached as well, so a newly installed certificate can still show as not
        // found for up to ten minutes.
        lock (_lock)
            _cache = (thumbprint, now, info);
        return info;
    }
}

/// <summary>
/// Заявки, которые не удаётся сохранить в Pilot дольше часа.
/// </summary>
internal sealed class QueueHealthCheck(PilotGoskeyServer.Queue.SigningQueue queue, TimeProvider time) : IHealthCheck
{
    private static readonly TimeSpan StuckSavingTime = TimeSpan.FromHours(1);

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // The cutoff passed in is one hour before the current UTC time.
        var stuck = await queue.CountStuckSavingAsync(time.GetUtcNow().UtcDateTime - StuckSavingTime, cancellationToken);
        var data = new Dictionary<string, object> { ["stuckSaving"] = stuck };

        // Stuck jobs only degrade the result and never make it Unhealthy. The count is attached as
        // data in both outcomes.
        return stuck > 0
            ? HealthCheckResult.Degraded($"Подписи не удаётся сохранить в Pilot дольше часа, заявок: {stuck}", data: data)
            : HealthCheckResult.Healthy("Подписи сохраняются в Pilot без задержек", data);
    }
}
