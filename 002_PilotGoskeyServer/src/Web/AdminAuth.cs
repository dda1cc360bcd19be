using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using PilotGoskeyServer.Data;

namespace PilotGoskeyServer.Web;

/// <summary>
/// Аккаунты администраторов и вход в консоль управления (PGK-55).
///
/// Консоль закрыта отдельной учёткой: логин и пароль. Администраторов может быть
/// сколько угодно, каждый со своим паролем.
///
/// Набор аккаунтов живёт в БД, чтобы их можно было заводить и отзывать из консоли;
/// в памяти — полный список, который читают часто, а меняют редко.
/// </summary>
public sealed class AdminAuth
{
    /// <summary>Минимальная длина пароля (PGK-9).</summary>
    public const int MinPasswordLength = 8;

    /// <summary>Длина логина в БД.</summary>
    public const int MaxLoginLength = 100;

    /// <summary>Время блокировки после исчерпанных попыток.</summary>
    private static readonly TimeSpan LockoutTime = TimeSpan.FromMinutes(1);

    private const string StampClaim = "admin-stamp";
    private const string MethodClaim = "admin-method";
    private const int MaxFailures = 5;

    private readonly IDbContextFactory<GoskeyDbContext> _dbFactory;
    private readonly TimeProvider _time;
    private readonly PasswordHasher<string> _hasher = new();
    /// <summary>
    /// Keyed by client rather than by login, so guessing across many logins from one client still
    /// counts toward the same lockout.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Failures, DateTime LockedUntil)> _failures = new();
    /// <summary>
    /// Single writer: every change and the reload that follows it run under this lock.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>Известные аккаунты (<see cref="Administrator"/>), заменяется целиком: рисовать и проверять.</summary>
    private IReadOnlyList<Administrator> _admins = [];

    public AdminAuth(IDbContextFactory<GoskeyDbContext> dbFactory, TimeProvider time)
    {
        _dbFactory = dbFactory;
        _time = time;
    }

    /// <summary>
    /// The list is swapped as a whole, never mutated, so a volatile read sees either the old or the
    /// new list complete.
    /// </summary>
    public bool HasAdmins => Volatile.Read(ref _admins).Count > 0;

    /// <summary>Все аккаунты по ФИО — без полей, по которым входят: на странице их не показывают.</summary>
    public IReadOnlyList<AdminAccount> Admins => Volatile.Read(ref _admins)
        .OrderBy(a => a.FullName, StringComparer.CurrentCultureIgnoreCase)
        .Select(ToAccount)
        .ToList();

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var loaded = await db.Administrators.AsNoTracking().ToListAsync(cancellationToken);
        Volatile.Write(ref _admins, loaded);
    }

    /// <summary>
    /// Завести аккаунт. Пароля может не быть — тогда вход только через OIDC (PGK-97):
    /// администратор заводит аккаунт заранее, под логин из токена, а в писаря не входит,
    /// пока провайдер не признает этого человека.
    /// </summary>
    public async Task<AdminAccount> CreateAsync(string login, string fullName, string? password,
        AdminPermissions? permissions = null, CancellationToken cancellationToken = default)
    {
        // A null argument becomes empty and is rejected below with the same message as a blank
        // one.
        login = login?.Trim() ?? "";
        fullName = fullName?.Trim() ?? "";
        if (login.Length == 0)
            throw new ArgumentException("Укажите логин");
        if (login.Length > MaxLoginLength)
            throw new ArgumentException($"Логин не длиннее {MaxLoginLength} символов");
        if (fullName.Length == 0)
            throw new ArgumentException("Укажите ФИО");
        if (password != null)
            ValidatePassword(password);

        return await ChangeAsync(async db =>
        {
            // The in-memory list is current here because every write reloads it under the same
            // lock; the match ignores case, so "Admin" and "admin" clash.
            if (Find(login) != null)
                throw new ArgumentException($"Администратор с логином «{login}» уже есть");

            var admin = new Administrator
            {
                Login = login,
                FullName = fullName,
                PasswordHash = password == null ? null : _hasher.HashPassword(login, password),
                Permissions = (permissions ?? AdminPermissions.Full).Serialize(),
                SecurityStamp = NewStamp(),
                CreatedUtc = _time.GetUtcNow().UtcDateTime,
            };
            db.Administrators.Add(admin);
            await db.SaveChangesAsync(cancellationToken);
            return ToAccount(admin);
        }, cancellationToken);
    }

    public Task RenameAsync(int id, string fullName, CancellationToken cancellationToken = default)
    {
        fullName = fullName?.Trim() ?? "";
        if (fullName.Length == 0)
            throw new ArgumentException("Укажите ФИО");
        return ChangeAsync(id, admin => admin.FullName = fullName, cancellationToken);
    }

    /// <summary>null убирает пароль — аккаунт после этого входит только через OIDC.</summary>
    public Task SetPasswordAsync(int id, string? password, CancellationToken cancellationToken = default)
    {
        if (password != null)
            ValidatePassword(password);
        else
            EnsureRecoverable(id, hasPassword: false);
        return ChangeAsync(id, admin =>
        {
            admin.PasswordHash = password == null ? null : _hasher.HashPassword(admin.Login, password);
            // A new stamp ends every session issued earlier, because GetCurrent compares the stamp
            // in the cookie with this one. The same holds when the password is removed.
            admin.SecurityStamp = NewStamp();
        }, cancellationToken);
    }

    public async Task DeleteAsync(int id, int callerId, CancellationToken cancellationToken = default)
    {
        // Blocks deleting your own account, so the caller never loses the session they are acting
        // from.
        if (id == callerId)
            throw new ArgumentException("Нельзя удалить самого себя");
        // Deletion is simulated before it happens: the target is excluded from the check that
        // another recoverable admin remains.
        EnsureRecoverable(id, deleted: true);
        await ChangeAsync(async db =>
        {
            // A bulk delete skips the change tracker; an id that is already gone deletes zero rows
            // without error.
            await db.Administrators.Where(a => a.Id == id).ExecuteDeleteAsync(cancellationToken);
            return true;
        }, cancellationToken);
    }

    /// <summary>Смена перепишет права у уже вошедших в следующем же запросе: проверка идёт по актуальному списку на каждый запрос.</summary>
    public Task SetPermissionsAsync(int id, AdminPermissions permissions,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // Only the rights change, not the stamp, so existing sessions survive and pick up the new
        // rights on their next request.
        EnsureRecoverable(id, permissions: permissions);
        return ChangeAsync(id, admin => admin.Permissions = permissions.Serialize(), cancellationToken);
    }

    public AdminAccount? FindByLogin(string? login)
    {
        var admin = Find(login);
        return admin == null ? null : ToAccount(admin);
    }

    /// <summary>Проверка пароля: увеличивает счётчик блокировки и выдаёт сессию при успехе.</summary>
    public async Task<(AdminLoginResult Result, ClaimsPrincipal? Principal)> TryLoginAsync(
        string login, string password, string clientKey, CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        // A locked client is refused before the password is checked, so a right password does not
        // help during the lockout.
        if (_failures.TryGetValue(clientKey, out var attempts) && attempts.LockedUntil > now)
            return (AdminLoginResult.LockedOut, null);

        var admin = Find(login);
        // An unknown login and a wrong password count and answer the same, so the result does not
        // reveal which logins exist.
        if (admin == null || !Verify(admin, password))
        {
            // One atomic update of the stored count, so parallel failures from one client each
            // add one, and a lockout that another attempt has just set stays.
            var counted = _failures.AddOrUpdate(clientKey, (1, DateTime.MinValue), (_, attempts) =>
            {
                if (attempts.LockedUntil > now)
                    return attempts;
                // A lockout left here has expired, and it restarts the count at 1. Example: five
                // failures lock for one minute; the first failure after that minute is counted as 1,
                // not 6.
                var failures = attempts.LockedUntil > DateTime.MinValue
                    ? 1
                    : attempts.Failures + 1;
                // The fifth failure stores (0, now + 1 min) and already answers LockedOut; failures
                // 1 to 4 answer Invalid.
                return failures >= MaxFailures
                    ? (0, now + LockoutTime)
                    : (failures, DateTime.MinValue);
            });
            return (counted.LockedUntil > now ? AdminLoginResult.LockedOut : AdminLoginResult.Invalid, null);
        }

        // Success clears the client's counter completely.
        _failures.TryRemove(clientKey, out _);
        var principal = await SignInAsync(admin.Id, AdminSignInMethod.Password, cancellationToken);
        return (AdminLoginResult.Success, principal);
    }

    /// <summary>Выдача сессии — пропуск по паролю и вход через OIDC идут одним путём.</summary>
    public Task<ClaimsPrincipal> SignInAsync(int id, AdminSignInMethod method,
        CancellationToken cancellationToken = default) => ChangeAsync(async db =>
    {
        // Reads from the database rather than the cached list, so a concurrent delete makes this
        // throw instead of issuing a session.
        var admin = await db.Administrators.SingleAsync(a => a.Id == id, cancellationToken);
        admin.LastLoginUtc = _time.GetUtcNow().UtcDateTime;
        await db.SaveChangesAsync(cancellationToken);
        // The stamp claim ties the cookie to the current password; the method claim is read back
        // by GetMethod.
        return new ClaimsPrincipal(new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, admin.Id.ToString()),
            new Claim(ClaimTypes.Name, admin.Login),
            new Claim(StampClaim, admin.SecurityStamp),
            new Claim(MethodClaim, method.ToString()),
        ], CookieAuthenticationDefaults.AuthenticationScheme));
    }, cancellationToken);

    /// <summary>Аккаунт из текущей сессии — null, если аккаунт удалён или сессия выдана до смены пароля.</summary>
    public AdminAccount? GetCurrent(ClaimsPrincipal? principal)
    {
        var idValue =
            principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // A missing or non-numeric id yields no account rather than an exception.
        if (!int.TryParse(idValue, out var id))
            return null;
        var stamp = principal?.FindFirst(StampClaim)?.Value;
        var admin = Volatile.Read(ref _admins).FirstOrDefault(a => a.Id == id);
        // An account that was deleted, or one whose stamp changed after sign-in, gives null, which
        // ends that session.
        return admin == null || admin.SecurityStamp != stamp ? null : ToAccount(admin);
    }

    /// <summary>
    /// Пароль не идёт по открытому соединению: без TLS его открытым текстом слушает вся сеть
    /// (PGK-52.10). Удалённый вход по паролю — только явным разрешением в конфигурации
    /// (для экземпляра за обратным прокси, который принимает HTTPS и говорит с писарем по HTTP).
    /// </summary>
    public static bool IsPasswordSignInAllowed(HttpContext context) =>
        ClientInfo.IsLocal(context)
        || context.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()
            .GetValue<bool>("Server:AllowRemotePasswordLogin");

    /// <summary>Способ входа из сессии — для ленты действий.</summary>
    public static AdminSignInMethod GetMethod(ClaimsPrincipal? principal) =>
        Enum.TryParse(principal?.FindFirst(MethodClaim)?.Value, out AdminSignInMethod method)
            ? method
            : AdminSignInMethod.Password;

    /// <summary>
    /// Только пути внутри сервера: <c>/\evil.example</c> браузер считает адресом
    /// с другого узла, и это был бы открытый редирект после входа.
    /// </summary>
    public static bool IsLocalUrl(string? url) =>
        !string.IsNullOrEmpty(url) && url.StartsWith('/') && !url.StartsWith("//") && !url.StartsWith("/\\");

    private Administrator? Find(string? login)
    {
        login = login?.Trim();
        // Trimmed, ordinal and case-insensitive; null, empty or whitespace never matches.
        return login is { Length: > 0 }
            ? Volatile.Read(ref _admins).FirstOrDefault(a =>
                string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>
    /// An account without a hash (OIDC only) never passes. A hash that needs rehashing still counts
    /// as a match.
    /// </summary>
    private bool Verify(Administrator admin, string password) =>
        admin.PasswordHash is { Length: > 0 } && password is { Length: > 0 }
        && _hasher.VerifyHashedPassword(admin.Login, admin.PasswordHash, password) != PasswordVerificationResult.Failed;

    /// <summary>
    /// Не дать оставить консоль без входа: без аккаунта с паролем войти будет некуда,
    /// а без права Edit раздела «Администраторы» — некому управлять аккаунтами, если упал
    /// вход через OIDC.
    /// </summary>
    private void EnsureRecoverable(int id, bool? hasPassword = null, AdminPermissions? permissions = null,
        bool deleted = false)
    {
        if (!Volatile.Read(ref _admins).Any(a =>
        {
            if (deleted && a.Id == id)
                return false;
            // The target account is judged as it would be after the change; all other accounts are
            // judged as stored.
            var withPassword = a.Id == id && hasPassword.HasValue ? hasPassword.Value : a.PasswordHash != null;
            var rights = a.Id == id && permissions != null ? permissions : AdminPermissions.Parse(a.Permissions);
            // Example: if A is the only admin with a password and Edit on Admins, removing A's
            // password, deleting A or dropping A's Edit right is refused.
            return withPassword && rights.Can(AdminSection.Admins, AccessLevel.Edit);
        }))
            throw new ArgumentException("Должен остаться хотя бы один администратор с паролем и правом изменять раздел «Администраторы»: иначе при сбое OIDC управлять доступом будет некому");
    }

    private static void ValidatePassword(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
            throw new ArgumentException($"Пароль должен быть не короче {MinPasswordLength} символов");
    }

    /// <remarks>Метод выполняется под <see cref="_lock"/>: с него перечитывается весь список, и без блокировки две параллельные правки затирали бы изменения друг друга.</remarks>
    private Task ChangeAsync(int id, Action<Administrator> change, CancellationToken cancellationToken)
        => ChangeAsync<bool>(async db =>
        {
            var admin = await db.Administrators.SingleOrDefaultAsync(a => a.Id == id, cancellationToken)
                ?? throw new ArgumentException("Администратор не найден: возможно, его уже удалили");
            change(admin);
            await db.SaveChangesAsync(cancellationToken);
            return true;
        }, cancellationToken);

    private async Task<T> ChangeAsync<T>(Func<GoskeyDbContext, Task<T>> change, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            var result = await change(db);
            // The reload runs only after the change succeeds; if the change throws, the previous
            // list stays published.
            var loaded = await db.Administrators.AsNoTracking().ToListAsync(cancellationToken);
            Volatile.Write(ref _admins, loaded);
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 32 hex digits without dashes; it only has to differ from the previous stamp.
    /// </summary>
    private static string NewStamp() => Guid.NewGuid().ToString("N");

    private static AdminAccount ToAccount(Administrator a) =>
        new AdminAccount(a.Id, a.Login, a.FullName, a.PasswordHash != null,
            AdminPermissions.Parse(a.Permissions),
            a.CreatedUtc, a.LastLoginUtc);
}
