// Stand-in for Pilot-Server: the in-memory database, the file archive, connected sessions and the
// server commands waiting for an answer.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Welletec.Pilot;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Transport;

namespace PilotServerStandIn;

/// <summary>Содержимое seed.json.</summary>
internal sealed class Seed
{
    public Guid DatabaseId { get; set; }
    public string DatabaseName { get; set; } = "";
    /// <summary>Пароли по логину; сотрудник без пароля войти не может.</summary>
    public Dictionary<string, string> Passwords { get; set; } = new();
    public List<DPerson> People { get; set; } = new();
    public List<DOrganisationUnit> Units { get; set; } = new();
    public DMetadata Metadata { get; set; } = new();
    public List<DObject> Objects { get; set; } = new();
    /// <summary>Текст файлов (UTF-8) по идентификатору файла.</summary>
    public Dictionary<Guid, string> Contents { get; set; } = new();
}

/// <summary>Подключение клиента: кто вошёл, под каким именем, и очередь адресованных ему команд.</summary>
internal sealed class Session
{
    public Guid Id { get; } = Guid.NewGuid();
    public int? PersonId { get; set; }
    public string Identity { get; set; } = "";
    public DateTime? ProcessorSince { get; set; }
    public DateTime LastSeen { get; set; } = DateTime.UtcNow;
    public Channel<WireCommand> Commands { get; } = Channel.CreateUnbounded<WireCommand>();
}

internal sealed class PilotDb
{
    /// <summary>Клиент, не опрашивавший сервер дольше этого, команд не получает.</summary>
    private static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(60);

    private readonly object _lock = new();
    private readonly Seed _seed;
    private readonly Dictionary<Guid, DObject> _objects;
    private readonly Dictionary<Guid, byte[]> _archive;
    private readonly Dictionary<Guid, MemoryStream> _uploads = new();

    public ConcurrentDictionary<Guid, Session> Sessions { get; } = new();
    public ConcurrentDictionary<Guid, (Session Target, TaskCompletionSource<WireCommandResult> Result)> Pending { get; } = new();

    public PilotDb(string seedPath)
    {
        _seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), Json.Options)!;
        _archive = _seed.Contents.ToDictionary(x => x.Key, x => System.Text.Encoding.UTF8.GetBytes(x.Value));
        foreach (var file in _seed.Objects.SelectMany(x => x.ActualFileSnapshot.Files))
            file.Body.Size = _archive.TryGetValue(file.Id, out var content) ? content.Length
                : throw new InvalidDataException($"seed.json has no contents for file {file.Id}");
        _objects = _seed.Objects.ToDictionary(x => x.Id);
    }

    public string DatabaseName => _seed.DatabaseName;
    public IReadOnlyList<DPerson> People => _seed.People;
    public IReadOnlyList<DOrganisationUnit> Units => _seed.Units;

    public DPerson? CheckPassword(string login, string password) =>
        _seed.Passwords.TryGetValue(login, out var expected) && expected == password
            ? _seed.People.FirstOrDefault(x => x.Login == login && !x.IsDeleted) : null;

    public DDatabaseInfo Open(int personId) => new()
    {
        DatabaseId = _seed.DatabaseId, DatabaseName = _seed.DatabaseName, Person = _seed.People.First(x => x.Id == personId)
    };

    /// <summary>Метаданные целиком, если клиентская версия старше; иначе только номер версии.</summary>
    public DMetadata Metadata(long localVersion) =>
        localVersion < _seed.Metadata.Version ? _seed.Metadata : new DMetadata { Version = _seed.Metadata.Version };

    // Stored objects are never changed in place (a change replaces them), so they can be serialized
    // outside the lock.
    public List<DObject> GetObjects(Guid[] ids)
    {
        lock (_lock)
            return ids.Distinct().Where(_objects.ContainsKey).Select(x => _objects[x]).ToList();
    }

    public byte[] ReadChunk(Guid fileId, long position, int count)
    {
        lock (_lock)
        {
            var content = _archive.GetValueOrDefault(fileId) ?? throw new KeyNotFoundException($"Файла {fileId} нет в архиве");
            var start = (int)Math.Clamp(position, 0, content.Length);
            return content.AsSpan(start, Math.Clamp(count, 0, content.Length - start)).ToArray();
        }
    }

    public void PutChunk(Guid fileId, byte[] chunk, long position, bool isLast)
    {
        lock (_lock)
        {
            if (_archive.ContainsKey(fileId))
                throw new InvalidOperationException($"Файл {fileId} уже в архиве");
            if (!_uploads.TryGetValue(fileId, out var upload))
                _uploads[fileId] = upload = new MemoryStream();
            upload.Position = position;
            upload.Write(chunk);
            if (isLast)
                MoveToArchive(fileId, upload.Length);
        }
    }

    public void PutInArchive(DFileBody body)
    {
        lock (_lock)
            MoveToArchive(body.Id, body.Size);
    }

    private void MoveToArchive(Guid fileId, long size)
    {
        if (!_uploads.Remove(fileId, out var upload))
            throw new InvalidOperationException($"Файл {fileId} не загружался");
        if (upload.Length != size)
            throw new InvalidOperationException($"Загружено {upload.Length} байт файла {fileId} вместо {size}");
        _archive[fileId] = upload.ToArray();
    }

    /// <summary>
    /// Применяет изменения целиком или никакие: объект должен быть тем, что клиент видел (Old), а
    /// содержимое новых файлов — уже в архиве.
    /// </summary>
    public void Apply(DChangesetData changeset)
    {
        lock (_lock)
        {
            foreach (var change in changeset.Changes)
            {
                if (!_objects.TryGetValue(change.ObjectId, out var current) || change.New.Id != change.ObjectId)
                    throw new ChangeObjectException(ChangeObjectErrorKind.OtherException, $"Объект {change.ObjectId} не найден");
                if (JsonSerializer.Serialize(current, Json.Options) != JsonSerializer.Serialize(change.Old, Json.Options))
                    throw new ChangeObjectException(ChangeObjectErrorKind.DocumentAlreadyChangedException,
                        $"Объект {change.ObjectId} уже изменён другим клиентом");
                var known = current.ActualFileSnapshot.Files.Select(x => x.Id).ToHashSet();
                foreach (var file in change.New.ActualFileSnapshot.Files.Where(x => !known.Contains(x.Id)))
                {
                    if (!_archive.TryGetValue(file.Id, out var content) || content.Length != file.Size)
                        throw new ChangeObjectException(ChangeObjectErrorKind.OtherException,
                            $"Содержимое файла «{file.Name}» ({file.Id}) не загружено в архив");
                }
            }

            foreach (var change in changeset.Changes)
                _objects[change.ObjectId] = change.New;
        }
    }

    /// <summary>Последнее из живых подключений, зарегистрированных обработчиком команд под этим именем.</summary>
    public Session? FindProcessor(string name) => Sessions.Values
        .Where(x => x.ProcessorSince != null && x.Identity == name && DateTime.UtcNow - x.LastSeen < SessionTimeout)
        .MaxBy(x => x.ProcessorSince);
}
