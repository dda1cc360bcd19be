/*
 * Loads objects by id by subscribing to the repository and waiting until every distinct requested
 * id reports either Loaded or NonExistent, then returns only the loaded ones. The subscription
 * callback and the final read share one dictionary under a lock. Completion or a stream error
 * reaches the caller through a task source, and the wait is capped at 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Welletec.Pilot.SDK;

namespace CryptoProvider.Goskey.Requests;

/// <summary>
/// Loads objects by id from Pilot-Server; objects that do not exist are skipped.
/// </summary>
internal static class ObjectLoader
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static async Task<IReadOnlyList<IDataObject>> LoadAsync(
        IObjectsRepository repository,
        IReadOnlyCollection<Guid> ids)
    {
        if (ids.Count == 0)
            return Array.Empty<IDataObject>();

        var wanted = new HashSet<Guid>(ids);
        var loaded = new Dictionary<Guid, IDataObject>();
        // RunContinuationsAsynchronously stops the awaiting code from resuming inline inside the
        // callback while the lock is held.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (repository.SubscribeObjects(wanted).Subscribe(
                   obj =>
                   {
                       if (obj.State != DataState.Loaded && obj.State != DataState.NonExistent)
                           return;
                       lock (loaded)
                       {
                           // Non-existent ids are stored as null so they still count toward
                           // completion; a repeated notification for the same id overwrites its
                           // entry and does not add to the count.
                           loaded[obj.Id] = obj.State == DataState.Loaded ? obj : null;
                           if (loaded.Count == wanted.Count)
                               done.TrySetResult(true);
                       }
                   },
                   e => done.TrySetException(e)))
        {
            if (await Task.WhenAny(done.Task, Task.Delay(Timeout)) != done.Task)
                throw new TimeoutException("Pilot-Server не вернул объекты процесса за 30 секунд");
            // Awaiting again rethrows an error passed on by the subscription.
            await done.Task;
        }

        lock (loaded)
            return loaded.Values.Where(x => x is not null).ToList();
    }
}
