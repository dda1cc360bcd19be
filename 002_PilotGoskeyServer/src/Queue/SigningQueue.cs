using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PilotGoskeyServer.Data;

namespace PilotGoskeyServer.Queue;

/// <summary>Очередь заявок на подписание в БД сервера Госключа.</summary>
public sealed class SigningQueue(IDbContextFactory<GoskeyDbContext> dbFactory, TimeProvider time)
{
    // Ограничения Госключа берём из клиента, чтобы принять заявку так же, как её примет клиент.
    private static readonly GoskeyEpguClientOptions Limits = new();

    /// <summary>Описание заявки не длиннее, чем его примет Госключ.</summary>
    public const int MaxDescriptionLength = 249;

    /// <summary>Сработало после изменения любой заявки: добавления, опроса, отмены.</summary>
    public event Action? JobsChanged;

    /// <summary>Добавляет заявку в очередь.</summary>
    public async Task<Guid> EnqueueAsync(SigningJobRequest request, CancellationToken cancellationToken = default)
    {
        // One timestamp serves validation, CreatedUtc, UpdatedUtc and the first history event, so
        // all of them agree.
        var now = time.GetUtcNow().UtcDateTime;
        Validate(request, now);

        // Время приходит с клиента: храним и сравниваем его в UTC.
        var job = new SigningJob
        {
            Id = Guid.NewGuid(),
            CreatedUtc = now,
            UpdatedUtc = now,
            InitiatorPersonId = request.InitiatorPersonId,
            InitiatorName = request.InitiatorName,
            SignerPersonId = request.SignerPersonId,
            SignerName = request.SignerName,
            Snils = Snils.Normalize(request.Snils),
            // Описание входит в текст запроса на подпись (346.1): сервис его не заменит, значит
            // не длиннее Госключа и без переносов строк.
            Description = TrimDescription(request.Description),
            ExpirationUtc = DateTime.SpecifyKind(request.ExpirationUtc, DateTimeKind.Utc),
            State = SigningJobState.Queued,
            Documents = request.Documents.Select((d, i) => new SigningJobDocument
            {
                Position = i,
                ObjectId = d.ObjectId,
                FileId = d.FileId,
                SignatureRequestId = d.SignatureRequestId,
                DocumentFileName = d.DocumentFileName
            }).ToList()
        };
        job.AddEvent(now, "Заявка поставлена в очередь");

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        db.Jobs.Add(job);
        await db.SaveChangesAsync(cancellationToken);
        // Listeners are told only after the save succeeds. A failed save throws before this line.
        JobsChanged?.Invoke();
        return job.Id;
    }

    /// <summary>Оповещает о событии, случившемся вне самой очереди: добавления запроса на ключ.</summary>
    public void NotifyChanged() => JobsChanged?.Invoke();

    /// <summary>Список заявок для окна «Очередь и лог ошибок», без документов заявки.</summary>
    public async Task<JobPage> ListAsync(JobFilter filter, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<SigningJob> query = db.Jobs.AsNoTracking();
        if (filter.States is { Count: > 0 } states)
        {
            // Copied to an array so the filter works on a fixed snapshot of the states.
            var stateSet = states.ToArray();
            query = query.Where(x => stateSet.Contains(x.State));
        }
        if (filter.FromUtc is {} from)
        {
            // FromUtc is inclusive and ToUtc is exclusive, so consecutive ranges do not overlap.
            query = query.Where(x => x.CreatedUtc >= from);
        }
        if (filter.ToUtc is {} to)
        {
            query = query.Where(x => x.CreatedUtc < to);
        }
        var search = filter.Search?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            // A GUID can be a job id or the object, file or signature request id of any of its
            // documents.
            if (Guid.TryParse(search, out var id))
            {
                query = query.Where(x => x.Id == id || x.Documents.Any(d =>
                    d.ObjectId == id || d.FileId == id || d.SignatureRequestId == id));
            }
            else if (search.Count(char.IsDigit) == 11 && search.All(c => char.IsDigit(c) || c is ' ' or '-'))
            {
                var snils = Snils.Normalize(search);
                query = query.Where(x => x.Snils == snils);
            }
            else
            {
                var pattern = $"%{search}%";
                // OrderId must match exactly, while the names and description match any substring.
                query = query.Where(x => x.OrderId == search ||
                    EF.Functions.Like(x.InitiatorName, pattern) ||
                    EF.Functions.Like(x.SignerName, pattern) ||
                    EF.Functions.Like(x.Description, pattern));
            }
        }
        // The total is counted before paging, so it covers every row that passes the filter.
        var total = await query.CountAsync(cancellationToken);
        // PageSize 0 becomes 1 and 1000 becomes 500. A negative Page counts as 0. Page 2 with size
        // 50 skips 100 rows.
        var pageSize = Math.Clamp(filter.PageSize, 1, 500);
        var items = await query.OrderByDescending(x => x.CreatedUtc)
            .Skip(Math.Max(0, filter.Page) * pageSize).Take(pageSize)
            .Select(x => new JobSummary(x.Id, x.CreatedUtc, x.UpdatedUtc, x.State, x.InitiatorName, x.SignerName,
                x.Snils, x.Documents.Count, x.OrderId, x.LastError, x.Description, x.NextAttemptUtc))
            .ToListAsync(cancellationToken);
        return new JobPage(items, total);
    }

    /// <summary>Сколько заявок в каждом состоянии. Состояний без заявок в ответе нет.</summary>
    /// <param name="updatedSinceUtc">Считать только заявки, обновлённые с этого момента.</param>
    public async Task<IReadOnlyDictionary<SigningJobState, int>> CountByStateAsync(
        DateTime? updatedSinceUtc = null, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<SigningJob> query = db.Jobs;
        if (updatedSinceUtc is { } since)
        {
            query = query.Where(x => x.UpdatedUtc >= since);
        }
        var counts = await query.GroupBy(x => x.State)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);
        return counts.ToDictionary(x => x.Key, x => x.Count);
    }

    /// <summary>Заявки в состоянии <see cref="SigningJobState.SigningSaving"/>, к которым сервер так и не вернулся.</summary>
    /// <param name="signedBeforeUtc">Прошло не меньше этого времени с отправки подписи; источник даты — журнал.</param>
    public async Task<int> CountStuckSavingAsync(DateTime signedBeforeUtc,
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Uses the latest SigningSaving event of each job, so a job that entered this state more
        // than once is timed from its most recent entry.
        return await db.Jobs.CountAsync(x => x.State == SigningJobState.SigningSaving &&
            db.JobEvents.Where(e => e.JobId == x.Id && e.State == SigningJobState.SigningSaving)
                .Max(e => e.TimeUtc) < signedBeforeUtc, cancellationToken);
    }

    /// <summary>Заявка с историей и списком документов.</summary>
    public async Task<SigningJob?> GetAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Журнал своим объёмом перевешивает всё остальное: отдельный запрос.
        return await db.Jobs.AsNoTracking().AsSplitQuery()
            .Include(x => x.Documents.OrderBy(d => d.Position))
            .Include(x => x.Events.OrderBy(e => e.Id))
            .FirstOrDefaultAsync(x => x.Id == jobId, cancellationToken);
    }

    /// <summary>Отменяет заявку. Запросы в приложении Госключ при этом не отзываются.</summary>
    public Task CancelAsync(Guid jobId, CancellationToken cancellationToken = default) => ChangeAsync(jobId, (job, now) =>
    {
        // Cancelling a finished job throws, and its state and history stay unchanged.
        if (SigningJobStates.IsFinal(job.State))
        {
            throw new InvalidOperationException("Заявка уже завершена");
        }
        // Если запрос уже создан в Госключе, он так и остаётся непогашенным.
        var reason = job.State == SigningJobState.WaitingForSignature
            ? "Заявка отменена администратором. Запрос в приложении Госключ при этом не отзывается"
            : "Заявка отменена администратором";
        job.Finish(now, SigningJobState.Cancelled, reason);
    }, cancellationToken);

    private async Task ChangeAsync(Guid jobId, Action<SigningJob, DateTime> change, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // An unknown id throws before the change runs, so nothing is saved and no event fires.
        var job = await db.Jobs.Include(x => x.Documents).FirstOrDefaultAsync(x => x.Id == jobId, cancellationToken)
            ?? throw new InvalidOperationException("Заявка не найдена");
        // The time is read after the job is loaded, so the change is stamped with the moment it is
        // applied.
        change(job, time.GetUtcNow().UtcDateTime);
        await db.SaveChangesAsync(cancellationToken);
        JobsChanged?.Invoke();
    }

    private static void Validate(SigningJobRequest request, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both a null list and an empty list are rejected.
        if (request.Documents is not { Count: > 0 })
        {
            throw new ArgumentException("Не переданы документы");
        }
        // Один запрос Госключа подписывает только один документ владельца ключа (346.1).
        if (request.Documents.Count > Limits.MaxDocumentCount)
        {
            throw new ArgumentException(
                $"В одной заявке может быть не больше {Limits.MaxDocumentCount} документов");
        }
        // Хранилище одно на все заявки, а имя в пути запроса на подпись совпадает с именем файла.
        if (request.Documents.Select(x => x.DocumentFileName).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != request.Documents.Count)
        {
            throw new ArgumentException("Имена файлов документов в заявке должны быть уникальными");
        }
        foreach (var document in request.Documents)
        {
            if (document.ObjectId == Guid.Empty || document.FileId == Guid.Empty || document.SignatureRequestId == Guid.Empty)
            {
                throw new ArgumentException("Не указан документ, файл или запрос на подпись");
            }
            ValidateFileName(document.DocumentFileName);
        }
        if (!Snils.IsValid(request.Snils))
        {
            throw new ArgumentException("Неверный формат СНИЛС");
        }
        if (string.IsNullOrWhiteSpace(request.Description))
        {
            throw new ArgumentException("Не указано описание запроса");
        }
        // DateTime comparison ignores Kind, so the incoming value is compared as if it were
        // already UTC. A deadline equal to now is rejected.
        if (request.ExpirationUtc <= now)
        {
            throw new ArgumentException("Срок подписания уже истёк");
        }
    }

    /// <summary>
    /// Приводит описание к одной строке не длиннее <see cref="MaxDescriptionLength"/> символов.
    /// </summary>
    internal static string TrimDescription(string description)
    {
        // Every run of whitespace, line breaks included, becomes one space, so "a\r\n\r\n b" turns
        // into "a b". Validate has already rejected null or blank text.
        var collapsed = System.Text.RegularExpressions.Regex.Replace(description.Trim(), @"\s+", " ");
        // After cutting to 249 characters the trailing space is trimmed, so a cut that lands just
        // after a space gives 248 characters.
        return collapsed.Length <= MaxDescriptionLength
            ? collapsed
            : collapsed[..MaxDescriptionLength].TrimEnd();
    }

    private static void ValidateFileName(string name)
    {
        // Имя попадает в путь запроса на подпись (346.11): ему нужно то же, что Госключ спрашивает с файлов (259).
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
            name.IndexOfAny(['/', '\\']) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException($"Недопустимое имя файла документа: {name}");
        }
        if (name.Length > Limits.MaxFileNameLength)
        {
            throw new ArgumentException($"Имя файла длиннее {Limits.MaxFileNameLength} символов: {name}");
        }
        // Госключ принимает лишь эти расширения (259, перечень 2).
        var extension = Path.GetExtension(name);
        if (!Limits.AllowedDocumentExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Госключ не принимает файлы с расширением {extension}");
        }
    }
}
