/*
 * Finds signature requests on process attachments that have no signatures yet. Starting from the
 * selected object, FindAsync walks child ids level by level for up to four levels, keeping only
 * workflow, stage and task objects. It then loads documents linked to those objects as task
 * attachments and reports each unsigned request whose owning object is in the collected set.
 * IsInitiator separately decides whether a person initiated a process, using the positions in the
 * initiator attribute or, failing that, the creator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welletec.Pilot.SDK;

namespace CryptoProvider.Goskey.Requests;

/// <summary>
/// Запрос подписи к файлу документа, еще не получивший ни одной подписи.
/// </summary>
public sealed class PendingSignatureRequest
{
    /// <summary>
    /// Captures only ids, names, size and position from the three SDK objects.
    /// </summary>
    public PendingSignatureRequest(IDataObject document, IFile file, ISignatureRequest request)
    {
        DocumentId = document.Id;
        DocumentName = document.DisplayName;
        FileId = file.Id;
        FileName = file.Name;
        FileSize = file.Size;
        RequestId = request.Id;
        PositionId = request.PositionId;
    }

    public Guid DocumentId { get; }

    public string DocumentName { get; }

    public Guid FileId { get; }

    public string FileName { get; }

    public long FileSize { get; }

    public Guid RequestId { get; }

    public int PositionId { get; }
}

public static class PendingSignatureRequests
{
    private const string WorkflowPrefix = "workflow_";
    private const string StagePrefix = "stage_";
    private const string TaskPrefix = "task_";
    private const string InitiatorAttribute = "initiator";

    /// <summary>
    /// Объект процесса, этапа или задания.
    /// </summary>
    public static bool IsProcessOrTask(IDataObject obj)
    {
        // A null object or type gives an empty name, which matches no prefix, so the result is
        // false.
        var typeName = obj?.Type?.Name ?? string.Empty;
        return typeName.StartsWith(WorkflowPrefix, StringComparison.Ordinal) ||
               typeName.StartsWith(StagePrefix, StringComparison.Ordinal) ||
               typeName.StartsWith(TaskPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Атрибут initiator задает должность или должности инициаторов процесса; при его
    /// отсутствии им считается создатель процесса.
    /// </summary>
    public static bool IsInitiator(IDataObject obj, IPerson person)
    {
        if (person is null)
            return false;
        if (obj.Attributes is not null && obj.Attributes.TryGetValue(InitiatorAttribute, out var value))
        {
            // For example "12, 15", or a list holding 12 and 15, gives positions 12 and 15, and a
            // person holding position 15 counts as initiator. An attribute that yields no integers
            // falls through to the creator check.
            var positions = ToIntegers(value).ToList();
            if (positions.Count > 0)
                return person.Positions.Any(p => positions.Contains(p.Position));
        }

        return obj.Creator?.Id == person.Id;
    }

    private static IEnumerable<int> ToIntegers(object value)
    {
        switch (value)
        {
            case null:
                yield break;
            case int i:
                yield return i;
                yield break;
            case long l:
                yield return (int)l;
                yield break;
            case string s:
                // Splits on comma, semicolon and space and drops parts that don't parse, so
                // "3;x;5" yields 3 and 5.
                foreach (var part in s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(part, out var v))
                        yield return v;
                yield break;
            // This case comes after the string case because a string is also IEnumerable. Nested
            // collections are flattened recursively, and values of any type not matched here yield
            // nothing.
            case IEnumerable enumerable:
                foreach (var item in enumerable)
                    foreach (var v in ToIntegers(item))
                        yield return v;
                yield break;
        }
    }

    public static Task<IReadOnlyList<PendingSignatureRequest>> FindAsync(
        IObjectsRepository repository,
        IDataObject selected)
    {
        // Passes the repository in as a load delegate, so the traversal itself only sees a
        // function from ids to objects.
        return FindAsync(selected, ids => ObjectLoader.LoadAsync(repository, ids));
    }

    private static async Task<IReadOnlyList<PendingSignatureRequest>> FindAsync(
        IDataObject selected,
        Func<IReadOnlyCollection<Guid>, Task<IReadOnlyList<IDataObject>>> load)
    {
        // Keyed by id, this is also the visited set; the selected object is included even if its
        // type is not a process type.
        var processObjects = new Dictionary<Guid, IDataObject> { [selected.Id] = selected };
        var frontier = new List<IDataObject> { selected };
        // At most four rounds: children of the selected object, then their children, and so on.
        // The loop stops early once a round finds no process objects, and children of other types
        // are dropped and never expanded.
        for (var depth = 0; depth < 4 && frontier.Count > 0; depth++)
        {
            // Ids already collected are skipped, so shared or cyclic children are not loaded
            // twice.
            var ids = frontier.SelectMany(x => x.Children)
                .Where(id => !processObjects.ContainsKey(id))
                .Distinct()
                .ToList();
            frontier = (await load(ids)).Where(IsProcessOrTask).ToList();
            foreach (var obj in frontier)
                processObjects[obj.Id] = obj;
        }

        // Документы, связанные с объектами процесса как вложения.
        var attachmentIds = processObjects.Values.SelectMany(x => x.Relations)
            .Where(r => r.Type == ObjectRelationType.TaskAttachments || r.Type == ObjectRelationType.TaskInitiatorAttachment)
            .Select(r => r.TargetId)
            .Distinct()
            .ToList();
        var attachments = await load(attachmentIds);

        var result = new List<PendingSignatureRequest>();
        // Documents in the recycle bin or deleted permanently are skipped; a null state info
        // passes the filter.
        foreach (var attachment in attachments.Where(d =>
                     d.ObjectStateInfo?.State is not (ObjectState.InRecycleBin or ObjectState.DeletedPermanently)))
        {
            foreach (var file in attachment.ActualFileSnapshot?.Files ?? Enumerable.Empty<IFile>())
            {
                foreach (var request in file.SignatureRequests ?? Enumerable.Empty<ISignatureRequest>())
                {
                    // Only requests owned by one of the collected process objects and having no
                    // signs at all are reported.
                    if (!processObjects.ContainsKey(request.ObjectId) || request.Signs.Any())
                        continue;
                    result.Add(new PendingSignatureRequest(attachment, file, request));
                }
            }
        }

        return result;
    }
}
