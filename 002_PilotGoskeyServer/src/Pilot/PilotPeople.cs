/*
 * Checks that a person may sign a set of document signature requests, and lists Pilot people with
 * their position titles. CheckSignerAsync loads the referenced objects and resolves each request
 * to a file and a signature request. It then checks the requested positions and the signer against
 * the organisation structure and returns the signer with an optional task title. Type metadata for
 * the title lookup is cached together with the connection it came from, under a lock.
 * LoadPeopleAsync maps people, except the connection's own account, to PilotPerson with the titles
 * of non-deleted units.
 */
using System.Linq;
using Welletec.Pilot.Common;
using Welletec.Pilot.DataClasses;
using Microsoft.Extensions.Logging;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Signers;

namespace PilotGoskeyServer.Pilot;

/// <summary>
/// Сотрудники и должности Pilot.
/// </summary>
internal sealed class PilotPeople : IPilotPeople
{
    private readonly IPilotConnectionProvider _connections;
    private readonly ILogger<PilotPeople> _logger;
    private readonly object _metadataLock = new();
    /// <summary>
    /// Metadata is paired with the connection instance that loaded it and is reused only while that
    /// same instance is current. The default tuple has a null connection, so the first lookup
    /// always loads.
    /// </summary>
    private (IPilotConnection Connection, DMetadata Metadata) _metadata;

    public PilotPeople(IPilotConnectionProvider connections, ILogger<PilotPeople> logger)
    {
        _connections = connections;
        _logger = logger;
    }

    public async Task<PilotSigner> CheckSignerAsync(
        IReadOnlyList<SigningJobDocumentRequest> documents,
        int signerPersonId,
        CancellationToken cancellationToken)
    {
        var connection = _connections.GetConnection();
        var objects = await connection.ServerApi.GetObjectsAsync(
            documents.Select(x => x.ObjectId).Distinct().ToArray())
            .WaitAsync(cancellationToken);
        // Objects in the recycle bin or permanently deleted are dropped here, so requests pointing
        // to them fail below with the not-found error.
        var documentsById = objects
            .Select<DObject, INObject>(x => x)
            .Where(x => x.StateInfo.State is not (ObjectState.InRecycleBin or ObjectState.DeletedPermanently))
            .ToDictionary(x => x.Id);

        var positionIds = new HashSet<int>();
        var taskIds = new List<Guid>();
        foreach (var document in documents)
        {
            if (!documentsById.TryGetValue(document.ObjectId, out var obj))
            {
                throw new ArgumentException("Документ не найден или удалён");
            }

            // Only files of the actual snapshot are searched, so a file from an earlier document
            // version is rejected.
            var file = obj.ActualFileSnapshot.Files
                .FirstOrDefault(x => x.Id == document.FileId)
                ?? throw new ArgumentException("Файла нет в текущей версии документа");
            var request = file.SignatureRequests
                .FirstOrDefault(x => x.Id == document.SignatureRequestId)
                ?? throw new ArgumentException("Запрос на подпись не найден в документе");
            positionIds.Add(request.PositionId);
            // A request whose ObjectId is non-empty and differs from the document is taken as a
            // task id. Ids are kept in first-seen order without repeats, so the earliest task with
            // a usable title wins.
            if (request.ObjectId != Guid.Empty && request.ObjectId != document.ObjectId
                && !taskIds.Contains(request.ObjectId))
            {
                taskIds.Add(request.ObjectId);
            }
        }

        var units = await connection.ServerApi.LoadOrganisationUnitsByIdsAsync(positionIds.ToArray())
            .WaitAsync(cancellationToken);
        // positionIds is deduplicated, so requests on positions 5, 5 and 7 expect two units. A
        // unit the server does not return lowers the count and is reported the same way as a
        // deleted one.
        if (units.Count != positionIds.Count || units.Any(x => x.IsDeleted))
        {
            throw new ArgumentException("Должность, для которой запрошена подпись, удалена из оргструктуры");
        }

        // The signer must be the holder or a deputy of every requested position. The first unit
        // that fails this names the position in the error.
        var wrongUnit = units.FirstOrDefault(
            x => x.Person != signerPersonId && !x.VicePersons.Contains(signerPersonId));
        if (wrongUnit != null)
        {
            throw new ArgumentException(
                $"Подписать запрос для должности «{wrongUnit.Title}» может только тот, кто её занимает или замещает");
        }

        var people = await connection.ServerApi.LoadPeopleByIdsAsync(new[] { signerPersonId })
            .WaitAsync(cancellationToken);
        var person = people.FirstOrDefault();
        if (person == null || person.IsDeleted)
        {
            throw new ArgumentException("Подписант не найден в Pilot");
        }

        var displayName = person.DisplayName;
        // The title is null when there are no task ids or when the lookup fails.
        var taskTitle = await FindTaskTitleAsync(connection, taskIds, cancellationToken);
        return new PilotSigner(person.Id, displayName, taskTitle);
    }

    private async Task<string?> FindTaskTitleAsync(
        IPilotConnection connection,
        IReadOnlyList<Guid> taskIds,
        CancellationToken cancellationToken)
    {
        if (taskIds.Count == 0)
        {
            return null;
        }

        // Any failure except cancellation is logged and gives null, so a missing title never
        // blocks the signer check.
        try
        {
            var tasksObjects = await connection.ServerApi.GetObjectsAsync(taskIds.ToArray())
                .WaitAsync(cancellationToken);
            var tasks = tasksObjects
                .Select<DObject, INObject>(x => x)
                .Where(x => x.StateInfo.State is not (ObjectState.InRecycleBin or ObjectState.DeletedPermanently))
                .ToDictionary(x => x.Id);
            foreach (var taskId in taskIds)
            {
                if (tasks.TryGetValue(taskId, out var task))
                {
                    var type = await FindTypeAsync(connection, task.TypeId, cancellationToken);
                    var title = type == null ? null : task.GetTitle(type);
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        return title;
                    }
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Cannot read the title of task {TaskIds}; the client's description is used",
                string.Join(", ", taskIds));
        }

        return null;
    }

    private async Task<INType?> FindTypeAsync(IPilotConnection connection, int typeId,
        CancellationToken cancellationToken)
    {
        DMetadata? metadata;
        lock (_metadataLock)
        {
            // The lock only guards reading and writing the pair, and the fetch below runs outside
            // it. Two concurrent misses may both fetch, and the last write stays.
            metadata = ReferenceEquals(_metadata.Connection, connection) ? _metadata.Metadata : null;
        }

        // A type id missing from the cache also forces a full reload, so types added on the server
        // after caching are still found.
        var cachedType = metadata?.Types.FirstOrDefault(x => x.Id == typeId);
        if (cachedType != null)
        {
            return cachedType;
        }

        //версия 0 — полная выгрузка метаданных с сервера.
        metadata = await connection.ServerApi.GetMetadataAsync(0).WaitAsync(cancellationToken);
        lock (_metadataLock)
        {
            _metadata = (connection, metadata);
        }

        return metadata.Types.FirstOrDefault(x => x.Id == typeId);
    }

    public async Task<IReadOnlyList<PilotPerson>> LoadPeopleAsync(CancellationToken cancellationToken)
    {
        var connection = _connections.GetConnection();
        var people = await connection.ServerApi.LoadPeopleAsync().WaitAsync(cancellationToken);
        var units = await connection.ServerApi.LoadOrganisationUnitsAsync().WaitAsync(cancellationToken);
        var unitTitles = units.Where(x => !x.IsDeleted).ToDictionary(x => x.Id, x => x.Title);

        // The account this connection is logged in as is left out of the list.
        var goskeyPersonId = connection.DatabaseInfo.Person.Id;
        return people
            .Where(x => x.Id != goskeyPersonId)
            .Select(x => new PilotPerson(
                x.Id,
                x.DisplayName,
                x.Login,
                x.Positions.Where(unitTitles.ContainsKey)
                    .Select(id => unitTitles[id])
                    .ToList(),
                x.IsDeleted))
            .ToList();
    }
}
