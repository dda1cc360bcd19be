using PilotGoskey.Core;
using PilotGoskeyServer.Settings;
using Welletec.Pilot.Server.Api;

namespace PilotGoskeyServer;

/// <summary>Текущее подключение службы к Pilot-Server.</summary>
public interface IPilotConnectionProvider
{
    /// <summary>Подключение; бросает <see cref="PilotNotConnectedException"/>, пока его нет.</summary>
    IPilotConnection GetConnection();

    /// <summary>Разрывает подключение и подключается заново.</summary>
    void Reconnect();

    PilotConnectionStatus Status { get; }
}

public enum PilotConnectionState
{
    NotConfigured,
    Connecting,
    Connected,

    /// <summary>Подключиться не удалось или подключение разорвано.</summary>
    Disconnected,
}

/// <summary>
/// Держит подключение к Pilot-Server: подключается по настройкам, после разрыва и после сохранения
/// настроек Pilot переподключается, на каждом подключении регистрирует обработчик команд
/// <see cref="IGoskeyService"/>.
/// </summary>
internal sealed class PilotConnectionProvider : BackgroundService, IPilotConnectionProvider
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    private readonly ISettingsStore _settings;
    private readonly IServiceProvider _services;
    private readonly TimeProvider _time;
    private readonly ILogger<PilotConnectionProvider> _logger;
    /// <summary>
    /// Written by the loop and read from other threads through GetConnection and Status.
    /// </summary>
    private volatile PilotConnection? _connection;
    private volatile PilotConnectionStatus _status;
    /// <summary>
    /// Replaced on every Reconnect. The loop keeps the task it read before its pass, so a request
    /// during the pass still ends the wait.
    /// </summary>
    private TaskCompletionSource _reconnect = NewSignal();
    private PilotSettings? _connectedWith;

    public PilotConnectionProvider(ISettingsStore settings, IServiceProvider services, TimeProvider time,
        ILogger<PilotConnectionProvider> logger)
    {
        _settings = settings;
        _services = services;
        _time = time;
        _logger = logger;
        _status = new PilotConnectionStatus(PilotConnectionState.NotConfigured, null, time.GetUtcNow().UtcDateTime);
        // Only a change of the Pilot section reconnects. Saving other sections leaves the
        // connection alone.
        _settings.Changed += settings =>
        {
            if (settings.Pilot != _connectedWith)
                Reconnect();
        };
    }

    public PilotConnectionStatus Status => _status;

    public IPilotConnection GetConnection() => _connection ?? throw new PilotNotConnectedException();

    /// <summary>
    /// The fresh signal is installed before the old one completes, so the loop's next pass waits on
    /// the fresh one and each call wakes it once.
    /// </summary>
    public void Reconnect() => Interlocked.Exchange(ref _reconnect, NewSignal()).TrySetResult();

    /// <summary>Параметры подключения из настроек Pilot: адрес вида http://host:5545/database.</summary>
    internal static ConnectionCredentials Credentials(PilotSettings settings) =>
        ConnectionCredentials.GetConnectionCredentials(settings.Url!, settings.Login!, settings.Password!);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Read before the settings, so a save that lands after the settings are read still
            // wakes this pass.
            var reconnect = Volatile.Read(ref _reconnect).Task;
            // Recorded before connecting, so the Changed handler compares against what this pass
            // uses.
            var pilot = _connectedWith = _settings.Current.Pilot;
            if (!pilot.IsComplete)
            {
                SetStatus(PilotConnectionState.NotConfigured, null);
                await reconnect.WaitAsync(stoppingToken);
                continue;
            }

            SetStatus(PilotConnectionState.Connecting, null);
            var connection = new PilotConnection();
            try
            {
                await connection.ConnectAsync(Credentials(pilot)).WaitAsync(stoppingToken);
                // Each pass creates a new connection, so the handler is registered on every one.
                connection.RegisterCommandHandler(_services.GetRequiredService<IGoskeyService>());
                _connection = connection;
                SetStatus(PilotConnectionState.Connected, null);
                _logger.LogInformation("Connected to Pilot-Server {Url} as {Login}", pilot.Url, pilot.Login);

                var ended = await Task.WhenAny(connection.Lost, reconnect).WaitAsync(stoppingToken);
                // Cleared before the status changes, so callers get PilotNotConnectedException
                // rather than a lost connection.
                _connection = null;
                if (ended == reconnect)
                {
                    _logger.LogInformation("Reconnecting to Pilot-Server");
                    continue;
                }

                // Lost may complete with a null exception; a generic reason is used then.
                var reason = connection.Lost.Result?.Message ?? "Подключение разорвано";
                _logger.LogError(connection.Lost.Result, "Connection to Pilot-Server lost");
                SetStatus(PilotConnectionState.Disconnected, "Подключение разорвано: " + reason);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                _connection = null;
                _logger.LogError(e, "Cannot connect to Pilot-Server {Url}", pilot.Url);
                SetStatus(PilotConnectionState.Disconnected, e.Message);
            }
            finally
            {
                // Disposed on every path, including a requested reconnect.
                connection.Dispose();
            }

            // После ошибки ждём паузу, но сохранённые настройки применяем сразу.
            await Task.WhenAny(Task.Delay(RetryDelay, _time, stoppingToken), reconnect);
        }
    }

    public override void Dispose()
    {
        _connection?.Dispose();
        base.Dispose();
    }

    private void SetStatus(PilotConnectionState state, string? error) =>
        _status = new PilotConnectionStatus(state, error, _time.GetUtcNow().UtcDateTime);

    /// <summary>
    /// RunContinuationsAsynchronously keeps TrySetResult from running the loop inline on the thread
    /// that saved the settings.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
