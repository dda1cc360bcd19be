/*
 * Records and reads the server's audit trail in the database and formats it for pages. AuditLog
 * opens a fresh database context for each call. Writes go to the application log first and then to
 * the AuditEvents table. Reads go through one shared Filter query that the paged list and the full
 * export both use. AdminActivity fills in the signed-in admin and the connection address before
 * calling AuditLog. AuditChanges collects before/after differences into the details string that a
 * settings write stores.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PilotGoskeyServer.Data;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace PilotGoskeyServer.Web;

/// <summary>
/// Журнал аудита: кто входил в сервер и что в нём меняли.
/// Запись не должна ломать основное действие, поэтому любая ошибка глотается и пишется в лог.
/// </summary>
public sealed class AuditLog(IDbContextFactory<GoskeyDbContext> dbFactory, TimeProvider time, ILogger<AuditLog> logger)
{
    /// <summary>Группа, к которой относится событие — для фильтрации в журнале.</summary>
    public static AuditGroup GroupOf(AuditAction action) => action switch
    {
        AuditAction.SignIn or AuditAction.SignInFailed or AuditAction.SignOut => AuditGroup.SignIns,
        AuditAction.SnilsSet or AuditAction.SnilsRemoved => AuditGroup.Snils,
        AuditAction.AdminCreated or AuditAction.AdminRenamed or AuditAction.AdminPasswordSet or AuditAction.AdminPasswordRemoved
            or AuditAction.AdminDeleted or AuditAction.AdminPermissionsChanged or AuditAction.AuditExported => AuditGroup.Admins,
        AuditAction.JobCancelled => AuditGroup.Jobs,
        _ => AuditGroup.Settings,
    };

    public async Task WriteAsync(AuditAction action, string? login, string? fullName, string? address,
        string? details, CancellationToken cancellationToken = default)
    {
        // The log line is written before the database attempt, so the event stays in the
        // application log even when saving fails.
        logger.LogInformation("Audit: {Action} by {Login} from {Address}: {Details}",
            action, login ?? "-", address ?? "-", details ?? "");
        // Every exception is caught, including a cancelled token, so the caller's action continues
        // and never sees the failure.
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
            // The time comes from the injected TimeProvider, converted to a UTC DateTime.
            db.AuditEvents.Add(new AuditEvent
            {
                TimeUtc = time.GetUtcNow().UtcDateTime,
                Action = action,
                Login = login,
                FullName = fullName,
                Address = address,
                Details = details,
            });
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Cannot record audit event {Action} by {Login}", action, login);
        }
    }

    /// <summary>
    /// When there is no admin, login and full name are stored as null.
    /// </summary>
    public Task WriteAsync(AuditAction action, AdminAccount? admin, string? address, string? details,
        CancellationToken cancellationToken = default) =>
        WriteAsync(action, admin?.Login, admin?.FullName, address, details, cancellationToken);

    /// <summary>Название группы для фильтра.</summary>
    public static string GroupText(AuditGroup group) => group switch
    {
        AuditGroup.SignIns => "Входы и выходы",
        AuditGroup.Snils => "СНИЛС",
        AuditGroup.Settings => "Настройки",
        AuditGroup.Admins => "Администраторы",
        AuditGroup.Jobs => "Заявки",
        _ => group.ToString(),
    };

    /// <summary>Человекочитаемое название действия — вместо внутреннего имени в журнале.</summary>
    public static string ActionText(AuditAction action) => action switch
    {
        AuditAction.SignIn => "Вход",
        AuditAction.SignInFailed => "Неудачный вход",
        AuditAction.SignOut => "Выход",
        AuditAction.AdminCreated => "Администратор добавлен",
        AuditAction.AdminRenamed => "ФИО изменено",
        AuditAction.AdminPasswordSet => "Пароль задан",
        AuditAction.AdminPasswordRemoved => "Пароль удалён",
        AuditAction.AdminDeleted => "Администратор удалён",
        AuditAction.AdminPermissionsChanged => "Права изменены",
        AuditAction.SnilsSet => "СНИЛС указан",
        AuditAction.SnilsRemoved => "СНИЛС удалён",
        AuditAction.PilotSettingsChanged => "Настройки Pilot",
        AuditAction.GoskeySettingsChanged => "Настройки Госключа",
        AuditAction.QueueSettingsChanged => "Настройки очереди",
        AuditAction.OidcSettingsChanged => "Настройки OIDC",
        AuditAction.JobCancelled => "Заявка отменена",
        AuditAction.AuditExported => "Выгрузка журнала",
        _ => action.ToString(),
    };

    /// <summary>Записи журнала по фильтру, новые сверху, постранично. Все фильтры делает база.</summary>
    public async Task<AuditPage> ListAsync(AuditFilter filter, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);

        var query = Filter(db, filter);
        // The count is taken before Skip/Take, so it covers every matching row, not only the
        // current page.
        var total = await query.CountAsync(cancellationToken);
        // Page is zero-based: Page 2 with PageSize 50 skips 100 rows and returns rows 101–150 in
        // Id-descending order.
        var events = await query
            .OrderByDescending(e => e.Id)
            .Skip(filter.Page * filter.PageSize)
            .Take(filter.PageSize)
            .ToListAsync(cancellationToken);

        return new AuditPage(events, total);
    }

    /// <summary>Все записи по фильтру — для выгрузки в файл, без постраничности.</summary>
    public async Task<IReadOnlyList<AuditEvent>> ListAllAsync(AuditFilter filter, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // There is no Take, so the whole filtered set is loaded into memory at once.
        return await Filter(db, filter).OrderByDescending(e => e.Id).ToListAsync(cancellationToken);
    }

    private static IQueryable<AuditEvent> Filter(GoskeyDbContext db, AuditFilter filter)
    {
        var query = db.AuditEvents.AsNoTracking();

        if (filter.Group is { } group)
        {
            // The group is turned into its list of actions in memory, and Contains is sent to the
            // database as a list match. Because GroupOf sends any action not named in its other
            // arms to Settings, the Settings filter also picks those up.
            var actions = Enum.GetValues<AuditAction>().Where(a => GroupOf(a) == group).ToList();
            query = query.Where(e => actions.Contains(e.Action));
        }

        // A whitespace-only login is treated as no filter. Otherwise the login must match exactly.
        if (!string.IsNullOrWhiteSpace(filter.Login))
            query = query.Where(e => e.Login == filter.Login);

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Only the ends are trimmed. Any % or _ inside the search text is not escaped, so it
            // still acts as a LIKE wildcard.
            var pattern = $"%{filter.Search.Trim()}%";
            // A row matches if any one of the four columns contains the text. A null column simply
            // does not match through that column.
            query = query.Where(e => EF.Functions.Like(e.Details, pattern)
                || EF.Functions.Like(e.FullName, pattern)
                || EF.Functions.Like(e.Login, pattern)
                || EF.Functions.Like(e.Address, pattern));
        }

        return query;
    }

    /// <summary>Логины, которые были в журнале, — для выпадающего списка.</summary>
    public async Task<IReadOnlyList<string>> ListLoginsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Distinct and ordering both run in the database, so the database collation decides the
        // sort order.
        return await db.AuditEvents.Where(e => e.Login != null).Select(e => e.Login!)
            .Distinct().OrderBy(l => l).ToListAsync(cancellationToken);
    }
}

/// <summary>Удобный набор для записи событий страниц: адрес и текущий вошедший берутся сами.</summary>
public sealed class AdminActivity(AuditLog audit, AdminAuth auth, AuthenticationStateProvider authState, CircuitClient client)
{
    /// <summary>Вошедший сейчас.</summary>
    public async Task<AdminAccount?> CurrentAsync()
    {
        // The authentication state is read fresh on every call and not cached.
        var state = await authState.GetAuthenticationStateAsync();
        return auth.GetCurrent(state.User);
    }

    /// <summary>Может ли этот администратор открывать этот раздел на этом уровне доступа.</summary>
    public async Task<bool> CanAsync(AdminSection section, AccessLevel level = AccessLevel.Edit) =>
        (await CurrentAsync())?.Permissions.Can(section, level) ?? false;

    /// <summary>
    /// An explicit actor takes priority over the signed-in admin. The address is whatever the
    /// circuit handler stored, and it can be null.
    /// </summary>
    public async Task WriteAsync(AuditAction action, string? details, AdminAccount? actor = null) =>
        await audit.WriteAsync(action, actor ?? await CurrentAsync(), client.Address, details);
}

/// <summary>
/// Что именно поменяли в настройках. Пишется в запись журнала: "сохранены настройки очереди"
/// не отвечает на вопрос, кто и что изменил.
/// </summary>
public sealed class AuditChanges
{
    /// <summary>
    /// Holds one text entry per detected change, in the order the calls were made.
    /// </summary>
    private readonly List<string> _changes = [];

    /// <summary>
    /// Both values are compared after formatting, so null, "" and "  " all become "—" and count as
    /// equal. For example, Value("Port", 80, 8080) adds "Port: 80 → 8080".
    /// </summary>
    public AuditChanges Value(string name, object? before, object? after)
    {
        var b = Format(before);
        var a = Format(after);
        if (b != a)
            _changes.Add($"{name}: {b} → {a}");
        return this;
    }

    /// <summary>Пароли и секреты в журнал не попадают — только факт смены.</summary>
    public AuditChanges Secret(string name, string? before, string? after)
    {
        // The raw strings are compared, so null versus "" counts as a change and is recorded as
        // removed.
        if (before == after)
            return this;
        _changes.Add(string.IsNullOrEmpty(after) ? $"{name} удалён"
            : string.IsNullOrEmpty(before) ? $"{name} задан" : $"{name} изменён");
        return this;
    }

    public bool Any => _changes.Count > 0;

    public override string ToString() => _changes.Count == 0 ? "без изменений" : string.Join("; ", _changes);

    /// <summary>
    /// Values other than strings and bools use ToString, so numbers and dates follow the current
    /// culture.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => "—",
        string s when string.IsNullOrWhiteSpace(s) => "—",
        bool b => b ? "да" : "нет",
        _ => value.ToString()!,
    };
}
