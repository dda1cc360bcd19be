/*
 * Connects the service to Pilot-Server and turns server commands into method calls on registered
 * handlers. ConnectAsync has to finish first: it connects over HttpPilotClient, logs in with the
 * client identity and opens the database. Only for an admin account does it create the file
 * archive API and the RemoteCommandsApi that RegisterCommandHandler and incoming commands rely on.
 * RemoteCommandsApi keeps one listener per handler type and passes every command to all of them.
 * Each listener finds a public method named after the command, reads its protobuf argument, awaits
 * the result and publishes it as protobuf, or publishes the error message as UTF-8. Lost completes
 * with the exception from the first reported connection loss.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using PilotGoskey.Core;
using ProtoBuf;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api;
using Welletec.Pilot.Server.Api.Contracts;
using Welletec.Pilot.Transport;

namespace PilotGoskeyServer
{
    /// <summary>
    /// Пустая реализация <see cref="IServerCallback"/>: служба не следит за обновлениями Базы.
    /// </summary>
    internal class NullServerCallback : IServerCallback
    {
        /// <summary>
        /// Passed to GetServerAsyncApi only so the server API has a callback; every change and
        /// search notification is dropped.
        /// </summary>
        public void NotifyChangeset(DChangeset changeset) { }
        public void NotifyOrganisationUnitChangeset(OrganisationUnitChangeset changeset) { }
        public void NotifyPersonChangeset(PersonChangeset changeset) { }
        public void NotifyDMetadataChangeset(DMetadataChangeset changeset) { }
        public void NotifySearchResult(DSearchResult searchResult) { }
        public void NotifyGeometrySearchResult(DGeometrySearchResult searchResult) { }
        public void NotifyDNotificationChangeset(DNotificationChangeset changeset) { }
        public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result) { }
        public void NotifyChangeAsyncCompleted(DChangeset changeset) { }
        public void NotifyChangeAsyncError(Guid identity, ProtoExceptionInfo exception) { }
        public void NotifyCustomNotification(string name, byte[] data) { }
        public void NotifyAccessChangeset(System.Guid objectId) { }
        public void NotifySettingsChangeset(string settingKey) { }
    }

    /// <summary>Обработчик команды сервера.</summary>
    internal delegate void CommandRequestedDelegate(string commandName, Guid requestId, byte[] data);

    /// <summary>
    /// Передаёт команды сервера зарегистрированным обработчикам и публикует результаты их выполнения.
    /// </summary>
    internal class RemoteCommandsApi : IServerCommandCallback
    {
        private IServerCommandApi _serverCommandApi;
        private string _commandProcessorName;
        /// <summary>
        /// Keyed by handler type, so registering a second handler of the same type replaces the
        /// first.
        /// </summary>
        private readonly ConcurrentDictionary<Type, CommandRequestedDelegate> _commandListeners;

        public RemoteCommandsApi(IServerCommandApi serverCommandApi, string commandProcessorName)
        {
            _serverCommandApi = serverCommandApi;
            _commandProcessorName = commandProcessorName;
            _commandListeners = new ConcurrentDictionary<Type, CommandRequestedDelegate>();
        }

        /// <summary>
        /// Each listener only starts its handling task, so this returns before any handler finishes
        /// and handler errors never reach the caller.
        /// </summary>
        public void NotifyCommandRequested(string commandName, Guid requestId, byte[] data)
        {
            foreach (var listener in _commandListeners.Values)
                listener.Invoke(commandName, requestId, data);
        }

        /// <summary>
        /// Команда называет метод <typeparamref name="T"/>, её данные — protobuf аргумента метода. Результат
        /// уходит как protobuf, исключение — текстом сообщения.
        /// </summary>
        public void RegisterCommandHandler<T>(T handler)
        {
            // The handler is captured in the closure, and the `_ =` discard starts HandleAsync
            // without awaiting it.
            _commandListeners[typeof(T)] = (commandName, requestId, data) => _ = HandleAsync(handler, commandName, requestId, data);
        }

        private async Task HandleAsync<T>(T handler, string commandName, Guid requestId, byte[] data)
        {
            // The command name has to match a public method name of T exactly.
            var method = typeof(T).GetMethod(commandName);
            // Команды чужих обработчиков пропускаем.
            if (method == null)
                return;
            try
            {
                object argument;
                // Null data is read as empty input, and only the first parameter's type is used to
                // deserialize the argument.
                using (var input = new MemoryStream(data ?? Array.Empty<byte>()))
                    argument = Serializer.NonGeneric.Deserialize(method.GetParameters()[0].ParameterType, input);
                // The invoked method must return a Task, because the result is cast and awaited.
                var task = (Task)method.Invoke(handler, new[] { argument });
                await task;
                using (var output = new MemoryStream())
                {
                    // Result is read by reflection from the task's runtime type, so what is
                    // serialized is the value the handler's task produced.
                    Serializer.NonGeneric.Serialize(output, task.GetType().GetProperty("Result").GetValue(task));
                    PublishSuccess<T>(requestId, output.ToArray());
                }
            }
            catch (Exception e)
            {
                // Method.Invoke wraps exceptions thrown synchronously by the handler in
                // TargetInvocationException; unwrapping sends the handler's own message.
                // Exceptions from awaiting the task arrive unwrapped.
                var error = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
                PublishError<T>(requestId, Encoding.UTF8.GetBytes(error.Message));
            }
        }

        private void PublishSuccess<T>(Guid id, byte[] data)
        {
            _serverCommandApi.PublishCommandResult(id, data, ServerCommandResult.Success);
        }

        private void PublishError<T>(Guid id, byte[] data)
        {
            _serverCommandApi.PublishCommandResult(id, data, ServerCommandResult.Error);
        }
    }

    /// <summary>
    /// Подключение Службы к Pilot-Server: вход в Базу, файловый архив и обработчик команд на одном подключении.
    /// </summary>
    internal sealed class PilotConnection : IPilotConnection, IServerCommandCallback, IConnectionLostListener, IDisposable
    {
        public IServerAsyncApi ServerApi { get; private set; }

        public IFileArchiveAsyncApi FileArchiveApi { get; private set; }

        public DDatabaseInfo DatabaseInfo { get; private set; }

        private HttpPilotClient _client;
        private RemoteCommandsApi _commandsApi;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Lost from running inside the
        /// transport's ConnectionLost callback.
        /// </summary>
        private readonly TaskCompletionSource<Exception> _lost = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<Exception> Lost => _lost.Task;

        public async Task ConnectAsync(ConnectionCredentials creds, string clientIdentity = Const.ProductName)
        {
            _client = new HttpPilotClient(creds.GetConnectionString(), null, false);
            // Set before Connect so that a loss of the connection from the start is reported
            // through Lost.
            _client.SetConnectionLostListener(this);
            _client.Connect(false);

            IAuthenticationAsyncApi authApi = _client.GetAuthenticationAsyncApi();
            // The stored password is passed in protected form, and clientIdentity, by default the
            // product name, identifies the service to the server.
            await authApi.LoginWithIdentityAsync(creds.DatabaseName, creds.Username, creds.ProtectedPassword,
                new SelfIdentity { Id = clientIdentity });

            // ServerApi and DatabaseInfo are set before the admin check, so a non-admin account
            // leaves them filled while FileArchiveApi and the commands API stay null.
            ServerApi = _client.GetServerAsyncApi(new NullServerCallback());
            DatabaseInfo = await ServerApi.OpenDatabaseAsync();
            if (DatabaseInfo.Person.IsAdmin)
            {
                FileArchiveApi = _client.GetFileArchiveAsyncApi();
                // This object is passed as the command callback and forwards every command to
                // _commandsApi.
                _commandsApi = new RemoteCommandsApi(_client.GetServerCommandApi(this), Const.ProductName);
            }
            else
                throw new PilotAccountNotAdminException(creds.Username);
        }

        public void RegisterCommandHandler<T>(T handler)
        {
            // Relies on _commandsApi, which exists only after ConnectAsync succeeded for an admin
            // account.
            _commandsApi.RegisterCommandHandler(handler);
        }

        // Команды сервера передаются обработчикам, зарегистрированным через RegisterCommandHandler<T>.
        void IServerCommandCallback.NotifyCommandRequested(string commandName, Guid requestId, byte[] data)
        {
            _commandsApi.NotifyCommandRequested(commandName, requestId, data);
        }

        // При разрыве соединения завершает Lost с причиной разрыва.
        void IConnectionLostListener.ConnectionLost(Exception ex)
        {
            // TrySetResult records only the first loss; later notifications are ignored and Lost
            // keeps its first reason.
            _lost.TrySetResult(ex);
        }

        public void Dispose()
        {
            // The null-conditional call means Dispose before ConnectAsync does nothing.
            _client?.Dispose();
        }
    }

    /// <summary>
    /// Учётная запись, под которой служба входит в Базу Pilot, не является администратором Базы.
    /// </summary>
    public sealed class PilotAccountNotAdminException : Exception
    {
        /// <summary>
        /// The message names the login so the administrator can see which account lacks admin
        /// rights.
        /// </summary>
        public PilotAccountNotAdminException(string login) : base($"Учётная запись «{login}» не администратор базы Pilot. Служба работает только под учётной записью администратора базы")
        {
        }
    }
}
