// Stand-in for the Pilot-Server SDK: data classes exchanged with the server (JSON on the wire).
using System.Text.Json.Serialization;

namespace Welletec.Pilot.DataClasses;

/// <summary>Состояние объекта.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ObjectState { Alive, InRecycleBin, Deleting, Deleted, DeletedPermanently }

/// <summary>Тип последней подписи по запросу.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CadesType { None, Cades4Time }

/// <summary>Объект Базы.</summary>
public interface INObject
{
    Guid Id { get; }
    int TypeId { get; }
    DStateInfo StateInfo { get; }
    DFilesSnapshot ActualFileSnapshot { get; }
    DObject Dto { get; }
}

/// <summary>Объект Базы: тип, значения атрибутов, состояние и текущая версия файлов.</summary>
public sealed class DObject : INObject
{
    public Guid Id { get; set; }
    public int TypeId { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = new();
    public DStateInfo StateInfo { get; set; } = new();
    public DFilesSnapshot ActualFileSnapshot { get; set; } = new();
    DObject INObject.Dto => this;
}

public sealed class DStateInfo
{
    public ObjectState State { get; set; }
}

/// <summary>Файлы одной версии объекта.</summary>
public sealed class DFilesSnapshot
{
    public List<DFile> Files { get; set; } = new();
}

/// <summary>Файл версии объекта.</summary>
public interface INFile
{
    Guid Id { get; }
    string Name { get; }
    long Size { get; }
    List<DSignatureRequest> SignatureRequests { get; }
    DFile Dto { get; }
}

public sealed class DFile : INFile
{
    public DFileBody Body { get; set; } = new();
    public string Name { get; set; } = "";
    public List<DSignatureRequest> SignatureRequests { get; set; } = new();
    [JsonIgnore] public Guid Id => Body.Id;
    [JsonIgnore] public long Size => Body.Size;
    DFile INFile.Dto => this;
}

/// <summary>Содержимое файла в архиве: идентификатор, размер и даты.</summary>
public sealed class DFileBody
{
    public Guid Id { get; set; }
    public long Size { get; set; }
    public DateTime Created { get; set; }
    public DateTime Accessed { get; set; }
    public DateTime Modified { get; set; }
}

/// <summary>Запрос на подпись файла от должности; ObjectId — задание, из которого он пришёл.</summary>
public sealed class DSignatureRequest
{
    public Guid Id { get; set; }
    public Guid ObjectId { get; set; }
    public int PositionId { get; set; }
    /// <summary>Идентификаторы файлов подписей.</summary>
    public List<string> Signs { get; set; } = new();
    public string? PublicKeyOid { get; set; }
    public CadesType LastSignCadesType { get; set; }

    public DSignatureRequest Clone() => new()
    {
        Id = Id, ObjectId = ObjectId, PositionId = PositionId, Signs = new List<string>(Signs),
        PublicKeyOid = PublicKeyOid, LastSignCadesType = LastSignCadesType
    };
}

/// <summary>Должность (или подразделение) оргструктуры.</summary>
public interface INOrganisationUnit
{
    int Id { get; }
    string Title { get; }
    /// <summary>Занимающий должность; 0 — вакансия.</summary>
    int Person { get; }
    List<int> VicePersons { get; }
    bool IsDeleted { get; }
}

public sealed class DOrganisationUnit : INOrganisationUnit
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public int Person { get; set; }
    public List<int> VicePersons { get; set; } = new();
    public bool IsDeleted { get; set; }
}

/// <summary>Сотрудник.</summary>
public interface INPerson
{
    int Id { get; }
    string DisplayName { get; }
    string Login { get; }
    List<int> Positions { get; }
    bool IsDeleted { get; }
    bool IsAdmin { get; }
}

public sealed class DPerson : INPerson
{
    public int Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string Login { get; set; } = "";
    public List<int> Positions { get; set; } = new();
    public bool IsDeleted { get; set; }
    public bool IsAdmin { get; set; }
}

/// <summary>Метаданные Базы.</summary>
public interface INMetadata
{
    long Version { get; }
}

public sealed class DMetadata : INMetadata
{
    public long Version { get; set; }
    public List<DType> Types { get; set; } = new();
}

/// <summary>Тип объекта.</summary>
public interface INType
{
    int Id { get; }
    string Name { get; }
    List<DAttribute> Attributes { get; }
}

public sealed class DType : INType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public List<DAttribute> Attributes { get; set; } = new();
}

/// <summary>Атрибут типа; значения атрибутов с IsTitle составляют заголовок объекта.</summary>
public sealed class DAttribute
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public bool IsTitle { get; set; }
}

/// <summary>Открытая База и сотрудник, под которым выполнен вход.</summary>
public sealed class DDatabaseInfo
{
    public Guid DatabaseId { get; set; }
    public string DatabaseName { get; set; } = "";
    public DPerson Person { get; set; } = new();
}

public enum ChangesetDataSource { Client }

/// <summary>Набор изменений, отправляемый ChangeAsync.</summary>
public sealed class DChangesetData
{
    public DChangesetData() { }

    public DChangesetData(Guid identity, DateTime date, int personId, string comment, IEnumerable<DChange> changes,
        ChangesetDataSource source)
    {
        Identity = identity; Date = date; PersonId = personId; Comment = comment; Changes = changes.ToList(); Source = source;
    }

    public Guid Identity { get; init; }
    public DateTime Date { get; init; }
    public int PersonId { get; init; }
    public string Comment { get; init; } = "";
    public List<DChange> Changes { get; init; } = new();
    public ChangesetDataSource Source { get; init; }
}

/// <summary>Изменение объекта: каким клиент его видел (Old) и каким он должен стать (New).</summary>
public sealed class DChange
{
    public Guid ObjectId { get; set; }
    public DObject Old { get; set; } = new();
    public DObject New { get; set; } = new();
}

// Notifications of IServerCallback; the stand-in server never sends them.
public sealed class DChangeset { }
public sealed class OrganisationUnitChangeset { }
public sealed class PersonChangeset { }
public sealed class DMetadataChangeset { }
public sealed class DSearchResult { }
public sealed class DGeometrySearchResult { }
public sealed class DNotificationChangeset { }
public sealed class ProtoExceptionInfo { }
