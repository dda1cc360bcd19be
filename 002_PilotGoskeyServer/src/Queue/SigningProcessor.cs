using Microsoft.EntityFrameworkCore;
using PilotGoskeyServer.Data;
using PilotGoskeyServer.Settings;

namespace PilotGoskeyServer.Queue;

/// <summary>
/// Ведёт заявки очереди: отправляет документы в Госключ, опрашивает заявку, забирает подписи и
/// записывает их в Pilot. Проход — раз в <see cref="QueueSettings.PollIntervalSeconds"/>, не больше
/// <see cref="QueueSettings.MaxParallelJobs"/> заявок одновременно.
/// </summary>
internal sealed class SigningProcessor(IDbContextFactory<GoskeyDbContext> dbFactory, SigningQueue queue,
    IPilotDocuments pilot, IGoskeyGateway goskey, ISettingsStore settings, TimeProvider time,
    ILogger<SigningProcessor> logger) : BackgroundService
{
    /// <summary>
    /// Upper bound for the retry pause in RetryDelay.
    /// </summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Настройки читаются на каждом проходе: сохранённые на странице действуют сразу.
            var queueSettings = settings.Current.Queue;
            try
            {
                await RunPassAsync(queueSettings, stoppingToken);
            }
            catch (Exception e) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(e, "Signing queue pass failed");
            }
            // Max(1, …) keeps a zero or negative interval from turning the loop into a busy spin.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, queueSettings.PollIntervalSeconds)), time, stoppingToken);
        }
    }

    /// <summary>Один проход: срок хранения СНИЛС и все заявки, которым пора.</summary>
    internal async Task RunPassAsync(QueueSettings queueSettings, CancellationToken cancellationToken)
    {
        var now = Now;
        List<Guid> due;
        await using (var db = await dbFactory.CreateDbContextAsync(cancellationToken))
        {
            var finished = Enum.GetValues<SigningJobState>().Where(s => s.IsFinal()).ToArray();
            // For example, with RetentionDays 30, the SNILS of a finished job is cleared 30 days
            // after its last update. ExecuteUpdateAsync runs as one bulk update without loading
            // jobs.
            var keepUntil = now.AddDays(-queueSettings.RetentionDays);
            await db.Jobs.Where(x => x.Snils != null && finished.Contains(x.State) && x.UpdatedUtc < keepUntil)
                .ExecuteUpdateAsync(x => x.SetProperty(j => j.Snils, (string?)null), cancellationToken);

            // Only ids are loaded. Each job is reloaded in its own context, oldest first, once its
            // retry time has come.
            due = await db.Jobs
                .Where(x => SigningJobStates.Processable.Contains(x.State) && (x.NextAttemptUtc == null || x.NextAttemptUtc <= now))
                .OrderBy(x => x.CreatedUtc).Select(x => x.Id).ToListAsync(cancellationToken);
        }

        // At most MaxParallelJobs jobs at once, and at least one.
        await Parallel.ForEachAsync(due, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, queueSettings.MaxParallelJobs),
            CancellationToken = cancellationToken,
        }, async (id, token) => await ProcessAsync(id, queueSettings, token));
    }

    private async Task ProcessAsync(Guid jobId, QueueSettings queueSettings, CancellationToken cancellationToken)
    {
        try
        {
            await ProcessJobAsync(jobId, queueSettings, cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Заявку отменили, пока её обрабатывали: отмена остаётся в силе.
            logger.LogInformation("Job {JobId} was changed while it was processed; the cancellation stands", jobId);
        }
    }

    private async Task ProcessJobAsync(Guid jobId, QueueSettings queueSettings, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Documents are ordered by Position, so downloaded files and written signatures follow
        // that order.
        var job = await db.Jobs.Include(x => x.Documents.OrderBy(d => d.Position))
            .FirstOrDefaultAsync(x => x.Id == jobId, cancellationToken);
        // Заявку могли отменить, пока шёл проход.
        if (job is null || !SigningJobStates.Processable.Contains(job.State))
            return;

        // The state before the step runs. A retry restores it, so a failed Sending returns to
        // Queued.
        var taken = job.State;
        try
        {
            // A job expired before sending is finished without contacting Госключ.
            if (taken == SigningJobState.Queued && IsExpired(job))
                job.Finish(Now, SigningJobState.Expired, "Срок подписания истёк до отправки в Госключ");
            else if (taken == SigningJobState.Queued)
                await SendAsync(db, job, cancellationToken);
            else if (taken == SigningJobState.WaitingForSignature)
                await PollAsync(job, cancellationToken);
            else
                await SaveSignaturesAsync(db, job, cancellationToken);
        }
        catch (Exception e) when (!cancellationToken.IsCancellationRequested && e is not DbUpdateConcurrencyException)
        {
            var now = Now;
            // Once Signed, the signatures exist, so the deadline no longer ends the job.
            if (IsRetryable(e) && taken != SigningJobState.Signed && IsExpired(job))
            {
                job.Finish(now, SigningJobState.Expired, "Срок подписания истёк");
            }
            else if (IsRetryable(e))
            {
                logger.LogWarning(e, "Job {JobId} will be retried", job.Id);
                // Заявка остаётся в том состоянии, в котором её взяли, и следующий проход возьмёт её снова.
                job.State = taken;
                job.ScheduleRetry(now, RetryDelay(job.Attempt, queueSettings), e.Message);
            }
            else
            {
                logger.LogError(e, "Job {JobId} failed", job.Id);
                job.Finish(now, SigningJobState.Failed, e.Message);
            }
        }
        // Saves the outcome of the step or of the error handling above.
        await SaveAsync(db, cancellationToken);
    }

    /// <summary>Queued → Sending → WaitingForSignature.</summary>
    private async Task SendAsync(GoskeyDbContext db, SigningJob job, CancellationToken cancellationToken)
    {
        job.Transition(Now, SigningJobState.Sending, "Документы отправляются в Госключ");
        // Saved before the download starts, so pages show Sending while files are fetched.
        await SaveAsync(db, cancellationToken);

        // One folder per job id, so parallel jobs never share files. It is deleted in finally,
        // whether the send succeeds or not.
        var folder = Path.Combine(Path.GetTempPath(), "pilot-goskey-" + job.Id.ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var paths = new List<string>();
            foreach (var document in job.Documents)
            {
                var path = Path.Combine(folder, document.DocumentFileName!);
                await using (var file = File.Create(path))
                    await pilot.DownloadFileAsync(document.ObjectId, document.FileId, file, cancellationToken);
                paths.Add(path);
            }
            var expiration = new DateTimeOffset(DateTime.SpecifyKind(job.ExpirationUtc, DateTimeKind.Utc));
            job.OrderId = await goskey.SendDocumentsForSigningAsync(paths, job.Snils!, job.Description!, expiration,
                cancellationToken);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
        // A successful send resets the retry counter, so later poll retries start from the
        // shortest pause.
        job.Attempt = 0;
        job.NextAttemptUtc = null;
        job.Transition(Now, SigningJobState.WaitingForSignature, $"Заявка {job.OrderId} создана в Госключе, ждём подпись");
    }

    /// <summary>WaitingForSignature → Signed, Rejected, Failed или Expired.</summary>
    private async Task PollAsync(SigningJob job, CancellationToken cancellationToken)
    {
        var status = await goskey.GetOrderStatusAsync(job.OrderId!, cancellationToken);
        // Compared before the stored ids are overwritten. Only a change adds an event, so repeated
        // polls do not flood the history.
        var changed = status.StatusId != job.GoskeyStatusId || status.StatusHistoryId != job.StatusHistoryId;
        job.GoskeyStatusId = status.StatusId;
        job.GoskeyStatusName = status.StatusName;
        job.StatusHistoryId = status.StatusHistoryId;
        job.Attempt = 0;
        job.NextAttemptUtc = null;

        var now = Now;
        // SUCCESS and rejection are checked before the deadline, so a signature reported after
        // expiry still counts.
        if (status.StatusId == GoskeyOrderStatus.SUCCESS)
            job.Transition(now, SigningJobState.Signed, "Документы подписаны в Госключе");
        else if (status.StatusId == GoskeyOrderStatus.SIGNING_REJECTED)
            job.Finish(now, SigningJobState.Rejected, "Подписант отказался подписать документы");
        else if (IsExpired(job))
            job.Finish(now, SigningJobState.Expired, "Срок подписания истёк, документы не подписаны");
        else if (status.StatusId == GoskeyOrderStatus.ERROR || status.IsFinal)
            job.Finish(now, SigningJobState.Failed, $"Госключ: {status.StatusName}");
        else if (changed)
            job.AddEvent(now, $"Статус в Госключе: {status.StatusName}");
    }

    /// <summary>Signed → SigningSaving → Completed или Failed.</summary>
    private async Task SaveSignaturesAsync(GoskeyDbContext db, SigningJob job, CancellationToken cancellationToken)
    {
        // Only documents not yet in Pilot. On a retry, saved documents are skipped and signatures
        // already downloaded are reused.
        var pending = job.Documents.Where(d => d.SavedToPilotUtc == null).ToList();
        foreach (var document in pending.Where(d => d.Signature == null))
            document.Signature = await goskey.DownloadDetachedSignatureAsync(job.StatusHistoryId!.Value,
                document.DocumentFileName!, cancellationToken);
        job.Transition(Now, SigningJobState.SigningSaving, "Подписи получены, записываются в Pilot");
        // Downloaded signatures are saved before writing to Pilot, so a retry does not fetch them
        // again.
        await SaveAsync(db, cancellationToken);

        var failures = new List<string>();
        foreach (var group in pending.GroupBy(d => d.ObjectId))
        {
            var documents = group.ToList();
            var results = await pilot.WriteSignaturesAsync(group.Key,
                documents.Select(d => new SignatureToWrite(d.FileId, d.SignatureRequestId, d.Signature!)).ToList(),
                cancellationToken);
            // Results are matched to documents by index, one per SignatureToWrite in the order
            // sent.
            for (var i = 0; i < documents.Count; i++)
            {
                if (results[i] == SignatureWriteResult.Written)
                    documents[i].SavedToPilotUtc = Now;
                else
                    failures.Add($"{documents[i].DocumentFileName} — {ResultText(results[i])}");
            }
            // Saved after each object, so written documents stay marked even if a later object
            // throws.
            await db.SaveChangesAsync(cancellationToken);
        }

        if (failures.Count > 0)
            job.Finish(Now, SigningJobState.Failed, "Подпись не записана в Pilot: " + string.Join("; ", failures));
        else
            job.Finish(Now, SigningJobState.Completed, "Подписи записаны в Pilot");
    }

    /// <summary>
    /// Повторяются разрыв с Pilot, недоступный или сбойный сервер и незаполненные настройки; отказ
    /// Госключа по существу запроса, удалённый документ и собственные проверки клиента завершают заявку.
    /// </summary>
    private static bool IsRetryable(Exception e) => e switch
    {
        GoskeyOutcomeUnknownException or PilotDocumentException or ArgumentException => false,
        GoskeyEpguException { StatusCode: { } code } => (int)code >= 500 || (int)code is 401 or 403 or 408 or 429,
        _ => true,
    };

    /// <summary>Пауза растёт вдвое с каждой попыткой, от интервала опроса до 30 минут.</summary>
    private static TimeSpan RetryDelay(int attempt, QueueSettings queueSettings)
    {
        // For example, with a 10 s interval: attempt 0 → 10 s, attempt 3 → 80 s, attempt 8 → 2560
        // s, capped to 1800 s. Min(attempt, 12) bounds the multiplier at 4096.
        var delay = TimeSpan.FromSeconds(Math.Max(1, queueSettings.PollIntervalSeconds) * Math.Pow(2, Math.Min(attempt, 12)));
        return delay < MaxRetryDelay ? delay : MaxRetryDelay;
    }

    private static string ResultText(SignatureWriteResult result) => result switch
    {
        SignatureWriteResult.DocumentChanged => "документ изменён, файла нет в текущей версии",
        SignatureWriteResult.RequestNotFound => "запрос на подпись не найден",
        SignatureWriteResult.AlreadySigned => "запрос на подпись уже подписан",
        _ => result.ToString(),
    };

    /// <summary>
    /// The deadline is inclusive: a job at exactly ExpirationUtc is expired.
    /// </summary>
    private bool IsExpired(SigningJob job) => job.ExpirationUtc <= Now;

    private DateTime Now => time.GetUtcNow().UtcDateTime;

    private async Task SaveAsync(GoskeyDbContext db, CancellationToken cancellationToken)
    {
        await db.SaveChangesAsync(cancellationToken);
        // Every saved change notifies the queue, so live pages refresh.
        queue.NotifyChanged();
    }
}
