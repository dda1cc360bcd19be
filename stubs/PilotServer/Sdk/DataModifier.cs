// Stand-in for the Pilot-Server SDK: building object changes on the client side.
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.DataModifier;

/// <summary>Что ModifierBase берёт из окружения.</summary>
public interface IModifierBackend
{
    Guid GetDatabaseId();
    INPerson CurrentPerson();
    IFileStorageHandler? GetFileStorageHandler();
    IReadOnlyDictionary<int, INType> GetTypes();
    IReadOnlyDictionary<int, INPerson> GetPeople();
    IReadOnlyDictionary<int, INOrganisationUnit> GetOrganisationUnits();
    INMetadata GetMetadata();
    INObject? GetObject(Guid id);
    Task<INObject?> GetObjectAsync(Guid id);
    IObjectSecurity GetObjectSecurity();
    IReadOnlyCollection<int> GetSubscribers(INObject obj);
    Task<IReadOnlyCollection<int>> GetSubscribersAsync(INObject obj);
}

/// <summary>Обработчик файлового хранилища клиента (в заглушке не используется).</summary>
public interface IFileStorageHandler { }

/// <summary>Права на объекты.</summary>
public interface IObjectSecurity
{
    bool CanEdit(INObject obj, int personId);
}

/// <summary>Локальное хранилище содержимого новых файлов.</summary>
public interface IFileStorageProvider
{
    Stream Create(Guid fileId);
    Stream Open(Guid id);
    void OnDeleted(Guid objId, IEnumerable<Guid> fileIds);
}

/// <summary>Описание добавляемого файла.</summary>
public sealed class DocumentInfo(string name, Func<Stream> open, DateTime created, DateTime accessed, DateTime modified)
{
    public string Name => name;
    public Func<Stream> Open => open;
    public DateTime Created => created;
    public DateTime Accessed => accessed;
    public DateTime Modified => modified;
}

public interface IObjectChangeBuilder
{
    /// <summary>Добавляет файл в текущую версию; содержимое пишется в storage.Create(id нового файла).</summary>
    INFile AddFile(DocumentInfo document, IFileStorageProvider storage);
    /// <summary>Заменяет запросы на подпись у файлов текущей версии, выбранных filter.</summary>
    void SetSignatureRequests(Func<INFile, bool> filter, IEnumerable<DSignatureRequest> requests);
}

/// <summary>Одно изменение из ModifierBase.GetChanges.</summary>
public sealed record ObjectChange(DChange Dto);

/// <summary>Собирает изменения объектов для DChangesetData.</summary>
public class ModifierBase(IModifierBackend backend, bool skipSecurityCheck)
{
    private readonly List<ChangeBuilder> _changes = new();

    public IObjectChangeBuilder EditObject(INObject obj)
    {
        var existing = _changes.FirstOrDefault(x => x.Dto.ObjectId == obj.Id);
        if (existing != null)
            return existing;
        if (!skipSecurityCheck && !backend.GetObjectSecurity().CanEdit(obj, backend.CurrentPerson().Id))
            throw new UnauthorizedAccessException($"No right to edit object {obj.Id}");
        var change = new ChangeBuilder(new DChange { ObjectId = obj.Id, Old = obj.Dto, New = Json.Clone(obj.Dto) });
        _changes.Add(change);
        return change;
    }

    public IReadOnlyList<ObjectChange> GetChanges() => _changes.Select(x => new ObjectChange(x.Dto)).ToList();

    private sealed class ChangeBuilder(DChange dto) : IObjectChangeBuilder
    {
        public DChange Dto => dto;

        public INFile AddFile(DocumentInfo document, IFileStorageProvider storage)
        {
            var id = Guid.NewGuid();
            long size;
            using (var source = document.Open())
            using (var target = storage.Create(id))
            {
                source.CopyTo(target);
                size = target.Length;
            }

            var file = new DFile
            {
                Name = document.Name,
                Body = new DFileBody
                {
                    Id = id, Size = size, Created = document.Created, Accessed = document.Accessed, Modified = document.Modified
                }
            };
            dto.New.ActualFileSnapshot.Files.Add(file);
            return file;
        }

        public void SetSignatureRequests(Func<INFile, bool> filter, IEnumerable<DSignatureRequest> requests)
        {
            var list = requests.ToList();
            foreach (var file in dto.New.ActualFileSnapshot.Files.Where(f => filter(f)))
                file.SignatureRequests = list.Select(x => x.Clone()).ToList();
        }
    }
}
