// Stand-in for the Pilot-Server SDK: the server APIs a connection offers and the callbacks it calls.
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.Server.Api
{
    /// <summary>Адрес сервера, имя Базы и учётная запись для входа.</summary>
    public sealed class ConnectionCredentials
    {
        private readonly string _server;

        /// <param name="url">Адрес вида http://host:5545/database: последний сегмент пути — имя Базы.</param>
        public static ConnectionCredentials GetConnectionCredentials(string url, string username, string password) =>
            new(url, username, password);

        private ConnectionCredentials(string url, string username, string password)
        {
            var uri = new Uri(url, UriKind.Absolute);
            var path = uri.AbsolutePath.TrimEnd('/');
            var slash = path.LastIndexOf('/');
            DatabaseName = Uri.UnescapeDataString(path[(slash + 1)..]);
            if (DatabaseName.Length == 0)
                throw new ArgumentException("The address names no database: expected http://host:port/database", nameof(url));
            _server = uri.GetLeftPart(UriPartial.Authority) + path[..slash];
            Username = username;
            // The stand-in applies no protection: the password travels as given.
            ProtectedPassword = password;
        }

        public string DatabaseName { get; }
        public string Username { get; }
        public string ProtectedPassword { get; }

        /// <summary>Адрес сервера без имени Базы.</summary>
        public string GetConnectionString() => _server;
    }

    /// <summary>Как клиент называет себя серверу; под этим именем он принимает команды сервера.</summary>
    public sealed class SelfIdentity
    {
        public string Id { get; set; } = "";
    }

    public interface IAuthenticationAsyncApi
    {
        Task LoginWithIdentityAsync(string databaseName, string login, string protectedPassword, SelfIdentity identity);
    }

    public interface IServerAsyncApi
    {
        Task<DDatabaseInfo> OpenDatabaseAsync();
        Task<IReadOnlyList<DObject>> GetObjectsAsync(Guid[] ids);
        Task<IReadOnlyList<DOrganisationUnit>> LoadOrganisationUnitsByIdsAsync(int[] ids);
        Task<IReadOnlyList<DOrganisationUnit>> LoadOrganisationUnitsAsync();
        Task<IReadOnlyList<DPerson>> LoadPeopleByIdsAsync(int[] ids);
        Task<IReadOnlyList<DPerson>> LoadPeopleAsync();
        /// <summary>Метаданные, если на сервере они новее <paramref name="localVersion"/>; 0 — всегда.</summary>
        Task<DMetadata> GetMetadataAsync(long localVersion);
        Task ChangeAsync(DChangesetData changeset);
    }

    public interface IFileArchiveAsyncApi
    {
        Task<byte[]> GetFileChunkAsync(Guid fileId, long position, int count);
        /// <summary>Записывает фрагмент; с isLast файл помещается в архив.</summary>
        Task PutFileChunkAsync(Guid fileId, byte[] chunk, long position, bool isLast);
        Task PutFileChunkAsync(Guid fileId, byte[] chunk, long position);
        /// <summary>Помещает в архив файл, загруженный фрагментами без isLast.</summary>
        Task PutFileInArchiveAsync(DFileBody body);
    }
}

namespace Welletec.Pilot.Server.Api.Contracts
{
    public enum ServerCommandResult { Success, Error }

    /// <summary>Уведомления сервера об изменениях в Базе.</summary>
    public interface IServerCallback
    {
        void NotifyChangeset(DChangeset changeset);
        void NotifyOrganisationUnitChangeset(OrganisationUnitChangeset changeset);
        void NotifyPersonChangeset(PersonChangeset changeset);
        void NotifyDMetadataChangeset(DMetadataChangeset changeset);
        void NotifySearchResult(DSearchResult searchResult);
        void NotifyGeometrySearchResult(DGeometrySearchResult searchResult);
        void NotifyDNotificationChangeset(DNotificationChangeset changeset);
        void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
        void NotifyChangeAsyncCompleted(DChangeset changeset);
        void NotifyChangeAsyncError(Guid identity, ProtoExceptionInfo exception);
        void NotifyCustomNotification(string name, byte[] data);
        void NotifyAccessChangeset(Guid objectId);
        void NotifySettingsChangeset(string settingKey);
    }

    /// <summary>Получатель команд, адресованных этому клиенту.</summary>
    public interface IServerCommandCallback
    {
        void NotifyCommandRequested(string commandName, Guid requestId, byte[] data);
    }

    /// <summary>Возвращает результат команды тому, кто её отправил.</summary>
    public interface IServerCommandApi
    {
        void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
    }
}
