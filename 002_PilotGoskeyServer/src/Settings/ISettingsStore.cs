namespace PilotGoskeyServer.Settings;

/// <summary>Настройки службы в БД; действующие — в <see cref="Current"/>.</summary>
public interface ISettingsStore
{
    ServerSettings Current { get; }

    /// <summary>Сработало после сохранения настроек.</summary>
    event Action<ServerSettings>? Changed;

    /// <summary>Читает настройки из БД; при первом запуске однократно переносит их из конфигурации.</summary>
    Task InitializeAsync(IConfiguration initialSettings, CancellationToken cancellationToken = default);

    Task SaveAsync(ServerSettings settings, CancellationToken cancellationToken = default);
}

/// <summary>Контур Госключа. По умолчанию — продуктивный.</summary>
public enum GoskeyContour
{
    Production,
    Test,
}
