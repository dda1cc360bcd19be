// Stand-in for the Pilot client SDK: the object model that the desktop client hands to plug-ins.
using System;
using System.Collections.Generic;

namespace Welletec.Pilot.SDK;

public enum DataState
{
    Loaded,
    NonExistent
}

public enum ObjectState
{
    Alive,
    InRecycleBin,
    DeletedPermanently
}

public enum ObjectRelationType
{
    TaskAttachments,
    TaskInitiatorAttachment
}

/// <summary>Объект Pilot: документ, процесс, этап, задание.</summary>
public interface IDataObject
{
    Guid Id { get; }
    string DisplayName { get; }
    IType Type { get; }
    DataState State { get; }
    IDictionary<string, object> Attributes { get; }
    IPerson Creator { get; }
    IEnumerable<Guid> Children { get; }
    IEnumerable<IRelation> Relations { get; }
    IObjectStateInfo ObjectStateInfo { get; }
    IFilesSnapshot ActualFileSnapshot { get; }
}

public interface IType
{
    string Name { get; }
}

public interface IRelation
{
    ObjectRelationType Type { get; }
    Guid TargetId { get; }
}

public interface IObjectStateInfo
{
    ObjectState State { get; }
}

public interface IFilesSnapshot
{
    IEnumerable<IFile> Files { get; }
}

public interface IFile
{
    Guid Id { get; }
    string Name { get; }
    long Size { get; }
    IEnumerable<ISignatureRequest> SignatureRequests { get; }
}

/// <summary>Запрос подписи файла от должности; Signs — id файлов подписей.</summary>
public interface ISignatureRequest
{
    Guid Id { get; }
    Guid ObjectId { get; }
    int PositionId { get; }
    IEnumerable<string> Signs { get; }
    string PublicKeyOid { get; }
    CadesType LastSignCadesType { get; }
}

public interface IPerson
{
    int Id { get; }
    string DisplayName { get; }
    IEnumerable<IPosition> Positions { get; }
}

public interface IPosition
{
    int Position { get; }
}

/// <summary>Должность; PersonId — кто её занимает, null для вакантной.</summary>
public interface IOrganisationUnit
{
    string Title { get; }
    int? PersonId { get; }
}

public interface IObjectsRepository
{
    /// <summary>Прокси команд серверного расширения с именем <paramref name="name"/>.</summary>
    T GetServerCommandProxy<T>(string name) where T : class;

    IObservable<IDataObject> SubscribeObjects(IEnumerable<Guid> ids);

    IPerson GetCurrentPerson();

    IPerson GetPerson(int id);

    IOrganisationUnit GetOrganisationUnit(int id);
}

public interface IFileProvider
{
    System.IO.Stream OpenRead(IFile file);
}
