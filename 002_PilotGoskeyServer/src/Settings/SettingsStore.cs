/*
 * Keeps server settings in a single database row with Id 1, stored as JSON. Three secrets are
 * encrypted with ASP.NET Core data protection before writing and decrypted on load.
 * InitializeAsync must run first: it either loads the stored row or imports configuration once
 * through SaveAsync. Current is swapped atomically so readers never lock. SaveAsync serializes
 * writers with a semaphore and raises Changed only after the new settings are stored and
 * published.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using PilotGoskeyServer.Data;

namespace PilotGoskeyServer.Settings;

internal sealed class SettingsStore : ISettingsStore
{
    private readonly IDbContextFactory<GoskeyDbContext> _dbFactory;
    private readonly IDataProtector _protector;
    private readonly ILogger<SettingsStore> _logger;
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    /// <summary>
    /// Readers see these empty defaults until InitializeAsync or SaveAsync replaces them.
    /// </summary>
    private ServerSettings _current = new();   // начинаем с пустых, пока не прочитали БД

    public SettingsStore(
        IDbContextFactory<GoskeyDbContext> dbFactory,
        IDataProtectionProvider dataProtection,
        ILogger<SettingsStore> logger)
    {
        _dbFactory = dbFactory;
        // Protectors with a different purpose string cannot read each other's output. Changing
        // this string would therefore make every stored secret fail to decrypt.
        _protector = dataProtection.CreateProtector("PilotGoskeyServer.Settings.v1");
        _logger = logger;
    }

    /// <summary>
    /// The volatile read pairs with the volatile writes, so readers get a fully built instance
    /// without taking the lock.
    /// </summary>
    public ServerSettings Current => Volatile.Read(ref _current);

    public event Action<ServerSettings>? Changed;

    public async Task InitializeAsync(
        Microsoft.Extensions.Configuration.IConfiguration initialSettings,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Settings always live in the row with key 1.
        var stored = await db.Settings.FindAsync([1], cancellationToken);
        if (stored is not null)
        {
            var loaded = JsonSerializer.Deserialize<ServerSettings>(stored.Json);
            // The stored JSON holds ciphertext, so it is decrypted before being published. Changed
            // is not raised on this path.
            Volatile.Write(ref _current, Unprotect(loaded!));
            return;
        }

        // Первый запуск: однократно переносим то, что пришло из appsettings/environment,
        // чтобы управляющий сервер мог стартовать без отдельного шага заполнения БД.
        var imported = initialSettings.Get<ServerSettings>();
        // If configuration binds to nothing, nothing is stored and Current stays empty.
        if (imported is not null)
        {
            // Going through SaveAsync encrypts the imported secrets, publishes them and raises
            // Changed.
            await SaveAsync(imported, cancellationToken);
            _logger.LogInformation(
                "Settings imported from configuration section {Section}",
                (initialSettings as Microsoft.Extensions.Configuration.IConfigurationSection)?.Path ?? string.Empty);
        }
    }

    public async Task SaveAsync(ServerSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Without the lock, two first-time saves could both find no row and both try to insert Id
        // 1.
        await _saveLock.WaitAsync(cancellationToken);
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            var stored = await db.Settings.FindAsync([1], cancellationToken);
            if (stored is null)
            {
                stored = new SettingsRecord { Id = 1 };
                db.Settings.Add(stored);
            }

            // Protect returns a copy, so the caller's instance, and later Current, keep the
            // plaintext secrets.
            stored.Json = JsonSerializer.Serialize(Protect(settings));
            stored.UpdatedUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(cancellationToken);

            // Publishing happens only after SaveChangesAsync succeeds. If the save throws, Current
            // keeps the previous settings.
            Volatile.Write(ref _current, settings);
        }
        finally
        {
            _saveLock.Release();
        }

        // The handler runs outside the lock. A handler that calls SaveAsync therefore does not
        // block on the non-reentrant semaphore.
        Changed?.Invoke(settings);
    }

    /// <summary>
    /// Nested with-expressions copy only the branches that contain the three secrets and leave
    /// everything else shared.
    /// </summary>
    private ServerSettings Protect(ServerSettings settings) => settings with
    {
        Pilot = settings.Pilot with { Password = ProtectValue(settings.Pilot.Password) },
        Goskey = settings.Goskey with { ApiKey = ProtectValue(settings.Goskey.ApiKey) },
        Security = settings.Security with
        {
            Oidc = settings.Security.Oidc with
            {
                ClientSecret = ProtectValue(settings.Security.Oidc.ClientSecret)
            }
        }
    };

    private ServerSettings Unprotect(ServerSettings settings) => settings with
    {
        Pilot = settings.Pilot with { Password = UnprotectValue(settings.Pilot.Password, "Pilot password") },
        Goskey = settings.Goskey with { ApiKey = UnprotectValue(settings.Goskey.ApiKey, "Goskey API key") },
        Security = settings.Security with
        {
            Oidc = settings.Security.Oidc with
            {
                ClientSecret = UnprotectValue(settings.Security.Oidc.ClientSecret, "OIDC client secret")
            }
        }
    };

    /// <summary>
    /// Null or empty values are stored unchanged, and UnprotectValue passes them straight back.
    /// </summary>
    private string? ProtectValue(string value)
        => string.IsNullOrEmpty(value) ? value : _protector.Protect(value);

    private string? UnprotectValue(string? value, string name)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        try
        {
            return _protector.Unprotect(value);
        }
        catch (CryptographicException exception)
        {
            // An operator may restore the database on another machine/user profile. A broken
            // encrypted field should not prevent the side-by-side service from starting.
            _logger.LogError(exception, "Cannot decrypt {Name}; it must be entered again", name);
            // The secret is dropped rather than failing startup. For the API key, a null value
            // makes GoskeySettings.IsComplete false until the key is entered again.
            return null;
        }
    }
}
