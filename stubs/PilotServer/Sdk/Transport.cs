// Stand-in for the Pilot-Server SDK: the HTTP connection to the stand-in server (JSON requests plus a
// long-poll loop that brings server commands and notices a lost connection).
using System.Net;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api;
using Welletec.Pilot.Server.Api.Contracts;

namespace Welletec.Pilot.Transport
{
    public interface IConnectionLostListener
    {
        void ConnectionLost(Exception ex);
    }

    public enum ChangeObjectErrorKind { OtherException, DocumentAlreadyChangedException }

    /// <summary>Сервер отклонил набор изменений.</summary>
    public sealed class ChangeObjectException(ChangeObjectErrorKind errorKind, string message) : Exception(message)
    {
        public ChangeObjectErrorKind ErrorKind => errorKind;
    }

    /// <summary>Сервер отклонил запрос (кроме отказа во входе и отклонённых изменений).</summary>
    public sealed class PilotServerException(string message) : Exception(message);

    /// <summary>
    /// Подключение к серверу. Ошибки сервера приходят исключениями: неверный вход —
    /// <see cref="AuthenticationException"/>, отклонённые изменения — <see cref="ChangeObjectException"/>,
    /// прочее — <see cref="PilotServerException"/>.
    /// </summary>
    public sealed class HttpPilotClient : IDisposable
    {
        private readonly Uri _server;
        private readonly IWebProxy? _proxy;
        private readonly bool _acceptAnyServerCertificate;
        private readonly CancellationTokenSource _stop = new();
        private IConnectionLostListener? _listener;
        private IServerCommandCallback? _commands;
        private HttpClient? _http;
        private string? _session;
        private int _lost;

        /// <param name="connectionString">Адрес сервера, <see cref="ConnectionCredentials.GetConnectionString"/>.</param>
        public HttpPilotClient(string connectionString, IWebProxy? proxy, bool acceptAnyServerCertificate)
        {
            _server = new Uri(connectionString.TrimEnd('/') + "/");
            _proxy = proxy;
            _acceptAnyServerCertificate = acceptAnyServerCertificate;
        }

        public void SetConnectionLostListener(IConnectionLostListener listener) => _listener = listener;

        /// <summary>Открывает сеанс на сервере и запускает приём команд сервера.</summary>
        public void Connect(bool compressResponses)
        {
            var handler = new SocketsHttpHandler
            {
                Proxy = _proxy, UseProxy = _proxy != null,
                AutomaticDecompression = compressResponses ? DecompressionMethods.All : DecompressionMethods.None
            };
            if (_acceptAnyServerCertificate)
                handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            _http = new HttpClient(handler) { BaseAddress = _server };
            // Synchronous calls run on the pool, so a caller with a synchronization context does not deadlock.
            _session = Task.Run(() => CallAsync<WireSession>(HttpMethod.Post, "api/connect", null)).GetAwaiter().GetResult().SessionId.ToString();
            _ = Task.Run(PollAsync);
        }

        public IAuthenticationAsyncApi GetAuthenticationAsyncApi() => new ServerApi(this);

        /// <summary>Сервер заглушки уведомлений не рассылает: callback не вызывается.</summary>
        public IServerAsyncApi GetServerAsyncApi(IServerCallback callback) => new ServerApi(this);

        public IFileArchiveAsyncApi GetFileArchiveAsyncApi() => new ServerApi(this);

        /// <summary>
        /// Регистрирует подключение обработчиком команд под именем клиента из
        /// <see cref="SelfIdentity.Id"/>, переданным при входе; команды на это имя приходят в callback.
        /// </summary>
        public IServerCommandApi GetServerCommandApi(IServerCommandCallback callback)
        {
            _commands = callback;
            Task.Run(() => SendAsync(HttpMethod.Post, "api/commands/register", null)).GetAwaiter().GetResult().Dispose();
            return new ServerApi(this);
        }

        public void Dispose()
        {
            if (_http == null)
                return;
            Interlocked.Exchange(ref _lost, 1);
            _stop.Cancel();
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                Task.Run(() => SendAsync(HttpMethod.Post, "api/disconnect", null, cts.Token)).GetAwaiter().GetResult().Dispose();
            }
            catch
            {
                // The server may already be gone.
            }

            _http.Dispose();
            _http = null;
        }

        private async Task PollAsync()
        {
            try
            {
                while (true)
                {
                    // The server holds the request until a command comes or about 20 s pass.
                    var commands = await CallAsync<WireCommand[]>(HttpMethod.Get, "api/poll", null, _stop.Token);
                    foreach (var command in commands)
                        _ = Task.Run(() => Dispatch(command));
                }
            }
            catch (Exception ex) when (!_stop.IsCancellationRequested)
            {
                if (Interlocked.Exchange(ref _lost, 1) == 0)
                    _listener?.ConnectionLost(ex);
            }
            catch
            {
                // Disposed.
            }
        }

        private void Dispatch(WireCommand command)
        {
            try
            {
                _commands!.NotifyCommandRequested(command.CommandName, command.RequestId, command.Data);
            }
            catch (Exception ex)
            {
                // A handler that throws answers with its message instead of leaving the sender waiting.
                try { new ServerApi(this).PublishCommandResult(command.RequestId, System.Text.Encoding.UTF8.GetBytes(ex.Message), ServerCommandResult.Error); }
                catch { }
            }
        }

        internal async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content,
            CancellationToken cancellationToken = default)
        {
            var http = _http ?? throw new InvalidOperationException("The client is not connected: call Connect first");
            using var request = new HttpRequestMessage(method, path) { Content = content };
            if (_session != null)
                request.Headers.Add(WireSession.Header, _session);
            var response = await http.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
                return response;

            using (response)
            {
                WireError? error = null;
                try { error = await response.Content.ReadFromJsonAsync<WireError>(Json.Options, cancellationToken); }
                catch (JsonException) { }
                var message = error?.Error ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
                if (error?.ChangeErrorKind is { } kind)
                    throw new ChangeObjectException(kind, message);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new AuthenticationException(message);
                throw new PilotServerException(message);
            }
        }

        internal async Task<T> CallAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken = default)
        {
            using var response = await SendAsync(method, path, body == null ? null : JsonContent.Create(body, options: Json.Options), cancellationToken);
            return (await response.Content.ReadFromJsonAsync<T>(Json.Options, cancellationToken))!;
        }

        internal async Task CallAsync(HttpMethod method, string path, HttpContent? content) =>
            (await SendAsync(method, path, content)).Dispose();
    }

    internal sealed class ServerApi(HttpPilotClient client) : IAuthenticationAsyncApi, IServerAsyncApi, IFileArchiveAsyncApi, IServerCommandApi
    {
        private Task Post(string path, object body) => client.CallAsync(HttpMethod.Post, path, JsonContent.Create(body, options: Json.Options));

        public Task LoginWithIdentityAsync(string databaseName, string login, string protectedPassword, SelfIdentity identity) =>
            Post("api/login", new WireLogin(databaseName, login, protectedPassword, identity.Id));

        public Task<DDatabaseInfo> OpenDatabaseAsync() => client.CallAsync<DDatabaseInfo>(HttpMethod.Post, "api/database", null);

        public async Task<IReadOnlyList<DObject>> GetObjectsAsync(Guid[] ids) =>
            await client.CallAsync<List<DObject>>(HttpMethod.Post, "api/objects", ids);

        public async Task<IReadOnlyList<DOrganisationUnit>> LoadOrganisationUnitsByIdsAsync(int[] ids) =>
            await client.CallAsync<List<DOrganisationUnit>>(HttpMethod.Post, "api/units", ids);

        public async Task<IReadOnlyList<DOrganisationUnit>> LoadOrganisationUnitsAsync() =>
            await client.CallAsync<List<DOrganisationUnit>>(HttpMethod.Get, "api/units", null);

        public async Task<IReadOnlyList<DPerson>> LoadPeopleByIdsAsync(int[] ids) =>
            await client.CallAsync<List<DPerson>>(HttpMethod.Post, "api/people", ids);

        public async Task<IReadOnlyList<DPerson>> LoadPeopleAsync() =>
            await client.CallAsync<List<DPerson>>(HttpMethod.Get, "api/people", null);

        public Task<DMetadata> GetMetadataAsync(long localVersion) =>
            client.CallAsync<DMetadata>(HttpMethod.Get, $"api/metadata?version={localVersion}", null);

        public Task ChangeAsync(DChangesetData changeset) => Post("api/change", changeset);

        public async Task<byte[]> GetFileChunkAsync(Guid fileId, long position, int count)
        {
            using var response = await client.SendAsync(HttpMethod.Get, $"api/files/{fileId}?position={position}&count={count}", null);
            return await response.Content.ReadAsByteArrayAsync();
        }

        public Task PutFileChunkAsync(Guid fileId, byte[] chunk, long position, bool isLast) =>
            client.CallAsync(HttpMethod.Put, $"api/files/{fileId}?position={position}&isLast={isLast}", new ByteArrayContent(chunk));

        public Task PutFileChunkAsync(Guid fileId, byte[] chunk, long position) => PutFileChunkAsync(fileId, chunk, position, false);

        public Task PutFileInArchiveAsync(DFileBody body) => Post("api/files/archive", body);

        public void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result) =>
            Task.Run(() => Post("api/commands/result", new WireCommandResult(requestId, data, result))).GetAwaiter().GetResult();
    }
}

namespace Welletec.Pilot
{
    // Wire messages shared with the stand-in server (it sees them through InternalsVisibleTo).
    internal sealed record WireSession(Guid SessionId)
    {
        public const string Header = "X-Pilot-Session";
    }

    internal sealed record WireLogin(string Database, string Login, string Password, string Identity);

    internal sealed record WireCommand(string CommandName, Guid RequestId, byte[] Data);

    internal sealed record WireCommandResult(Guid RequestId, byte[] Data, Server.Api.Contracts.ServerCommandResult Result);

    internal sealed record WireError(string Error, Transport.ChangeObjectErrorKind? ChangeErrorKind = null);

    internal static class Json
    {
        public static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip
        };

        public static T Clone<T>(T value) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;
    }
}
