/*
 * In-memory fakes of the client SDK's interfaces for the tests. Obj acts at once as a data object,
 * its own type, its state info and its file snapshot. Repository answers lookups from public
 * dictionaries that each test fills. Service answers only SNILS checks, and Listener turns every
 * callback into a string, so a test can compare the whole sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using PilotGoskey.Core;
using Welletec.Pilot.SDK;

namespace CryptoProvider.Tests;

// The desktop client's side of the contract, as the tests need it.

internal sealed class Obj : IDataObject, IType, IObjectStateInfo, IFilesSnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; }
    public string TypeName { get; set; } = "document";
    public DataState State { get; set; } = DataState.Loaded;
    /// <summary>
    /// Deleted is the state that IObjectStateInfo.State reports; State is the loading state, and
    /// the two are kept apart.
    /// </summary>
    public ObjectState Deleted { get; set; }
    public IDictionary<string, object> Attributes { get; set; } = new Dictionary<string, object>();
    public IPerson Creator { get; set; }
    public List<Guid> Children { get; set; } = new();
    public List<IRelation> Relations { get; set; } = new();
    public List<IFile> Files { get; set; } = new();
    /// <summary>
    /// Because Obj is its own type, state info and files snapshot, setting TypeName, Deleted or
    /// Files is all a test needs to shape those views.
    /// </summary>
    IType IDataObject.Type => this;
    string IType.Name => TypeName;
    IEnumerable<Guid> IDataObject.Children => Children;
    IEnumerable<IRelation> IDataObject.Relations => Relations;
    IObjectStateInfo IDataObject.ObjectStateInfo => this;
    ObjectState IObjectStateInfo.State => Deleted;
    IFilesSnapshot IDataObject.ActualFileSnapshot => this;
    IEnumerable<IFile> IFilesSnapshot.Files => Files;
}

internal sealed record Rel(ObjectRelationType Type, Guid TargetId) : IRelation;

internal sealed record Person(int Id, string DisplayName) : IPerson
{
    public IEnumerable<IPosition> Positions => Enumerable.Empty<IPosition>();
}

/// <summary>
/// A null PersonId is how the tests model a position that nobody holds.
/// </summary>
internal sealed record Unit(string Title, int? PersonId) : IOrganisationUnit;

internal sealed class FileItem : IFile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "file.pdf";
    public long Size { get; set; } = 1000;
    public List<ISignatureRequest> SignatureRequests { get; set; } = new();
    IEnumerable<ISignatureRequest> IFile.SignatureRequests => SignatureRequests;
}

internal sealed class Request : ISignatureRequest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ObjectId { get; set; }
    public int PositionId { get; set; }
    public List<string> Signs { get; set; } = new();
    public string PublicKeyOid { get; set; }
    public CadesType LastSignCadesType { get; set; }
    IEnumerable<string> ISignatureRequest.Signs => Signs;
}

internal sealed class Repository : IObjectsRepository, IFileProvider
{
    public Dictionary<Guid, IDataObject> Objects { get; } = new();
    public Dictionary<int, IOrganisationUnit> Units { get; } = new();
    public Dictionary<int, IPerson> People { get; } = new();
    public Dictionary<Guid, byte[]> Contents { get; } = new();

    /// <summary>
    /// Always null: nothing in the tests asks for a server command proxy.
    /// </summary>
    public T GetServerCommandProxy<T>(string name) where T : class => null;

    /// <summary>
    /// An id missing from Objects yields a fresh Obj with that id and State NonExistent instead of
    /// being skipped, so the sequence has one item per id, in the order given.
    /// </summary>
    public IObservable<IDataObject> SubscribeObjects(IEnumerable<Guid> ids) =>
        ids.Select(id => Objects.TryGetValue(id, out var o) ? o : new Obj { Id = id, State = DataState.NonExistent }).ToObservable();

    /// <summary>
    /// The current person is whoever has id 1. Without People[1] this throws KeyNotFoundException,
    /// as GetPerson does for any missing id, whereas GetOrganisationUnit gives null.
    /// </summary>
    public IPerson GetCurrentPerson() => People[1];

    public IPerson GetPerson(int id) => People[id];

    public IOrganisationUnit GetOrganisationUnit(int id) => Units.TryGetValue(id, out var u) ? u : null;

    /// <summary>
    /// The content must first be stored in Contents under the file's Id; each call wraps the same
    /// array in a new stream.
    /// </summary>
    public Stream OpenRead(IFile file) => new MemoryStream(Contents[file.Id]);
}

internal sealed class Service : IGoskeyService
{
    /// <summary>
    /// Person ids treated as having a SNILS; any id not listed counts as lacking one.
    /// </summary>
    public List<int> WithSnils { get; } = new();

    /// <summary>
    /// Submitting and status polling lie outside these tests and throw.
    /// </summary>
    public Task<Guid> SubmitAsync(SigningRequest request) => throw new NotSupportedException();

    public Task<SigningStatus> GetStatusAsync(Guid jobId) => throw new NotSupportedException();

    /// <summary>
    /// Keeps the requested ids found in WithSnils, in request order; for example, ids [10, 11] with
    /// WithSnils [10] give [10].
    /// </summary>
    public Task<SnilsCheckResult> CheckSnilsAsync(SnilsCheckRequest request) =>
        Task.FromResult(new SnilsCheckResult { PersonIdsWithSnils = request.PersonIds.Where(WithSnils.Contains).ToList() });
}

internal sealed class Listener : IImportedSignatureListener
{
    /// <summary>
    /// Each callback appends one entry, prefixed by its kind and a colon when it carries a value;
    /// SetCadesType, for example, adds "cades:" followed by the enum name.
    /// </summary>
    public List<string> Calls { get; } = new();
    public void SetSignerName(string name) => Calls.Add("name:" + name);
    public void SetSignerRole(string role) => Calls.Add("role:" + role);
    public void SetSignDate(string date) => Calls.Add("date:" + date);
    public void SignatureIsValid() => Calls.Add("valid");
    public void SignatureIsInvalid(string error) => Calls.Add("invalid:" + error);
    public void CertificateIsValid() => Calls.Add("certificate");
    public void ReadCompleted() => Calls.Add("completed");
    public void SetCadesType(CadesType cadesType) => Calls.Add("cades:" + cadesType);
    public void SetPublicKeyOid(string oid) => Calls.Add("oid:" + oid);
}
