/*
 * Reads documents from a Pilot server and writes signatures into them. A download looks the object
 * up and streams one file from its current version. Writing signatures attaches each signature as
 * a Base64 .sig file and records that file on the matching signature request, all through one
 * ModifierBase edit. PilotModifierBackend gives that edit the database and person identity, and
 * MemoryFileStorageProvider holds the bytes of each new file. Those bytes are uploaded in chunks
 * to the file archive, and then every change is sent in one ChangeAsync call.
 */
using Welletec.Pilot.Common;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using Welletec.Pilot.Transport;
using PilotGoskeyServer.Queue;

namespace PilotGoskeyServer.Pilot;

/// <summary>
/// Реализация IPilotDocuments: чтение — GetObjectsAsync + DownloadFileAsync, запись —
/// ModifierBase.EditObject → AddFile → SetSignatureRequests → ChangeAsync.
/// Подпись кладётся отдельным файлом «имя файла + идентификатор запроса + .sig» в кодировке Base64.
/// </summary>
internal sealed class PilotDocuments : IPilotDocuments
{
    /// <summary>OID алгоритма подписи ГОСТ Р 34.10-2012 с ключом 256 бит.</summary>
    private const string Gost2012_256KeyOid = "1.2.643.7.1.1.1.1";

    /// <summary>Размер фрагмента при загрузке файла в архив (512 КБ).</summary>
    private const int UploadChunkSize = 512 * 1024;

    /// <summary>
    /// Gives the connection used for each call, and is asked to reconnect after certain rejected
    /// changes.
    /// </summary>
    private readonly IPilotConnectionProvider _connections;
    /// <summary>
    /// Supplies the UTC time stamped on new signature files and on the changeset.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>Сервер не поддерживает PutFileChunkAsync с признаком последнего фрагмента.</summary>
    private volatile bool _uploadWithoutIsLast;

    public PilotDocuments(IPilotConnectionProvider connections, TimeProvider time)
    {
        _connections = connections;
        _time = time;
    }

    public async Task DownloadFileAsync(Guid objectId, Guid fileId, Stream destination, CancellationToken cancellationToken)
    {
        var connection = _connections.GetConnection();
        var obj = await LoadObjectAsync(connection, objectId, cancellationToken);
        // Only files in the actual snapshot count, so a file id from an older version raises
        // PilotDocumentException.
        var file = obj.ActualFileSnapshot.Files.FirstOrDefault(x => x.Id == fileId)
                   ?? throw new PilotDocumentException("Файла нет в текущей версии документа");
        // When the token is cancelled, WaitAsync only stops the wait; the download call itself
        // gets no token.
        await connection.DownloadFileAsync(file, destination).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns one result per input signature, in input order. An entry that is skipped does not
    /// stop the rest.
    /// </summary>
    public async Task<IReadOnlyList<SignatureWriteResult>> WriteSignaturesAsync(Guid objectId,
        IReadOnlyList<SignatureToWrite> signatures, CancellationToken cancellationToken)
    {
        var connection = _connections.GetConnection();
        var obj = await LoadObjectAsync(connection, objectId, cancellationToken);

        var modifier = new ModifierBase(new PilotModifierBackend(connection.DatabaseInfo), true);
        var storage = new MemoryFileStorageProvider();

        var newFiles = new List<INFile>();
        // Each file's requests are cloned once and then reused, so several signatures for one file
        // build on one list. A second signature for the same request in one call sees the first
        // one and reports AlreadySigned.
        var requestsByFile = new Dictionary<Guid, List<DSignatureRequest>>();
        IObjectChangeBuilder? edit = null;
        var results = new List<SignatureWriteResult>();

        // One timestamp is shared by all new files and the changeset.
        var now = _time.GetUtcNow().UtcDateTime;

        foreach (var signature in signatures)
        {
            var file = obj.ActualFileSnapshot.Files.FirstOrDefault(x => x.Id == signature.FileId);
            if (file is null)
            {
                results.Add(SignatureWriteResult.DocumentChanged);
                continue;
            }

            if (!requestsByFile.TryGetValue(file.Id, out var requests))
            {
                requests = file.SignatureRequests.Select(x => x.Clone()).ToList();
                requestsByFile[file.Id] = requests;
            }

            var request = requests.FirstOrDefault(x => x.Id == signature.SignatureRequestId);
            if (request is null)
            {
                results.Add(SignatureWriteResult.RequestNotFound);
                continue;
            }

            if (request.Signs.Count > 0)
            {
                results.Add(SignatureWriteResult.AlreadySigned);
                continue;
            }

            // The edit is created only at the first signature that will be written. A batch with
            // nothing to write therefore returns below without touching the server again.
            edit ??= modifier.EditObject(obj);

            var signatureText = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(signature.Signature));
            // The name joins the file name and request Guid with no separator, e.g. "act.pdf" plus
            // the Guid plus ".sig". AddFile writes the ASCII bytes of the Base64 text into
            // storage.
            var signatureFile = edit.AddFile(
                new DocumentInfo($"{file.Name}{request.Id}.sig", () => new MemoryStream(signatureText), now, now, now),
                storage);
            newFiles.Add(signatureFile);

            // The new file's id, as text, makes Signs non-empty, which is what the AlreadySigned
            // check tests.
            request.Signs.Add(signatureFile.Id.ToString());
            request.PublicKeyOid = Gost2012_256KeyOid;
            request.LastSignCadesType = CadesType.Cades4Time;
            results.Add(SignatureWriteResult.Written);
        }

        if (edit is null)
        {
            // менять нечего
            return results;
        }

        foreach (var (fileId, updatedRequests) in requestsByFile)
        {
            // Each file's request list is replaced as a whole, including the untouched requests
            // cloned from the snapshot.
            edit.SetSignatureRequests(f => f.Id == fileId, updatedRequests);
        }

        foreach (var file in newFiles)
        {
            // File contents are uploaded before ChangeAsync sends the changeset.
            await UploadAsync(connection, storage, file, cancellationToken);
        }

        // The author is the connected database person, and GetChanges collects everything done
        // through this modifier.
        var changeset = new DChangesetData(
            Guid.NewGuid(), now, connection.DatabaseInfo.Person.Id, string.Empty,
            modifier.GetChanges().Select(x => x.Dto), default(ChangesetDataSource));

        try
        {
            await connection.ServerApi.ChangeAsync(changeset).WaitAsync(cancellationToken);
        }
        catch (ChangeObjectException ex) when (ex.ErrorKind is ChangeObjectErrorKind.DocumentAlreadyChangedException
                                                  or ChangeObjectErrorKind.OtherException)
        {
            // The provider reconnects and the exception is rethrown, so no results are returned,
            // not even for entries marked Written.
            _connections.Reconnect();
            throw;
        }

        return results;
    }

    private static async Task<INObject> LoadObjectAsync(IPilotConnection connection, Guid objectId,
        CancellationToken cancellationToken)
    {
        var objects = await connection.ServerApi.GetObjectsAsync(new[] { objectId }).WaitAsync(cancellationToken);
        var obj = objects.FirstOrDefault();
        // A missing object and one that is being deleted or already deleted are both reported as
        // deleted.
        if (obj is null || obj.StateInfo.State is ObjectState.Deleted or ObjectState.Deleting)
        {
            throw new PilotDocumentException("Документ удалён");
        }

        return obj;
    }

    private async Task UploadAsync(IPilotConnection connection, MemoryFileStorageProvider storage, INFile file,
        CancellationToken cancellationToken)
    {
        var content = storage.GetContent(file.Id);

        // Once the flag is set, every later upload on this instance goes straight to the
        // three-argument path. The field is volatile because concurrent calls may read and set it.
        if (!_uploadWithoutIsLast)
        {
            try
            {
                await UploadChunksAsync(content, (chunk, position, isLast) =>
                    connection.FileArchiveApi.PutFileChunkAsync(file.Id, chunk, position, isLast), cancellationToken);
                return;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("PutFileChunkAsync"))
            {
                // This catches only InvalidOperationException whose message names
                // PutFileChunkAsync. Any other failure propagates.
                _uploadWithoutIsLast = true;
            }
        }

        // The fallback uploads again from position 0 without the last-chunk flag.
        // PutFileInArchiveAsync then completes the file using its body.
        await UploadChunksAsync(content, (chunk, position, _) =>
            connection.FileArchiveApi.PutFileChunkAsync(file.Id, chunk, position), cancellationToken);

        await connection.FileArchiveApi.PutFileInArchiveAsync(file.Dto.Body).WaitAsync(cancellationToken);
    }

    private static async Task UploadChunksAsync(byte[] content, Func<byte[], long, bool, Task> put,
        CancellationToken cancellationToken)
    {
        // Empty content still sends one empty chunk at position 0 marked last, so the file is
        // created.
        if (content.Length == 0)
        {
            await put(Array.Empty<byte>(), 0, true).WaitAsync(cancellationToken);
            return;
        }

        for (var position = 0; position < content.Length; position += UploadChunkSize)
        {
            // Example with 1,200,000 bytes: chunks start at 0, 524,288 and 1,048,576. The last
            // chunk is 151,424 bytes long and is the only one where isLast is true.
            var length = Math.Min(UploadChunkSize, content.Length - position);
            await put(content.AsSpan(position, length).ToArray(), position, position + length == content.Length)
                .WaitAsync(cancellationToken);
        }
    }
}

/// <summary>
/// Минимальный IModifierBackend для ModifierBase: отдаёт только идентификатор базы и текущего пользователя.
/// </summary>
internal sealed class PilotModifierBackend : IModifierBackend
{
    private readonly DDatabaseInfo _databaseInfo;

    public PilotModifierBackend(DDatabaseInfo databaseInfo)
    {
        _databaseInfo = databaseInfo;
    }

    /// <summary>
    /// This and CurrentPerson come from the DDatabaseInfo of the connection the edit was created
    /// for.
    /// </summary>
    public Guid GetDatabaseId() => _databaseInfo.DatabaseId;

    public INPerson CurrentPerson() => _databaseInfo.Person;

    /// <summary>
    /// Returns null, so the modifier gets no storage handler from this backend.
    /// </summary>
    public IFileStorageHandler? GetFileStorageHandler() => null;

    /// <summary>
    /// This and every member below throw NotSupportedException when called.
    /// </summary>
    public IReadOnlyDictionary<int, INType> GetTypes() => throw new NotSupportedException();

    public IReadOnlyDictionary<int, INPerson> GetPeople() => throw new NotSupportedException();

    public IReadOnlyDictionary<int, INOrganisationUnit> GetOrganisationUnits() => throw new NotSupportedException();

    public INMetadata GetMetadata() => throw new NotSupportedException();

    public INObject? GetObject(Guid id) => throw new NotSupportedException();

    public Task<INObject?> GetObjectAsync(Guid id) => throw new NotSupportedException();

    public IObjectSecurity GetObjectSecurity() => throw new NotSupportedException();

    public IReadOnlyCollection<int> GetSubscribers(INObject obj) => throw new NotSupportedException();

    public Task<IReadOnlyCollection<int>> GetSubscribersAsync(INObject obj) => throw new NotSupportedException();
}

/// <summary>
/// Хранилище файлов в памяти: ModifierBase.AddFile записывает содержимое файла в поток, созданный Create.
/// </summary>
internal sealed class MemoryFileStorageProvider : IFileStorageProvider
{
    /// <summary>
    /// Keyed by file id. A new instance is made for each WriteSignaturesAsync call.
    /// </summary>
    private readonly Dictionary<Guid, MemoryStream> _files = new();

    public Stream Create(Guid fileId)
    {
        var stream = new MemoryStream();
        // Calling Create again with the same id replaces the earlier stream.
        _files[fileId] = stream;
        return stream;
    }

    /// <summary>
    /// Returns a read-only stream over a copy of the stored bytes.
    /// </summary>
    public Stream Open(Guid id) => new MemoryStream(GetContent(id), writable: false);

    /// <summary>
    /// ToArray copies the whole stream regardless of its position. An unknown id makes the
    /// dictionary indexer throw KeyNotFoundException.
    /// </summary>
    public byte[] GetContent(Guid id) => _files[id].ToArray();

    public void OnDeleted(Guid objId, IEnumerable<Guid> fileIds)
    {
    }
}
