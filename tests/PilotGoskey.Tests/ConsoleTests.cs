/*
 * Drives the service's admin console through ServiceHost's in-process browsers, which look local
 * by default and like another machine with remote: true. The tests cover first-run setup, password
 * sign-in with lockout and audit, admin rights and the ending of sessions, and audit paging and
 * CSV export. One test races two audit searches by reaching into the Audit page through
 * reflection. Pages turns HTML into comparable text and builds a form post carrying the page's
 * hidden fields, which a test may alter before sending.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PilotGoskeyServer.Components.Pages;
using PilotGoskeyServer.Data;
using PilotGoskeyServer.Web;

namespace PilotGoskey.Tests;

/// <summary>First-run setup, password sign-in and the admins' rights, through the service's host.</summary>
public class ConsoleTests
{
    [Fact]
    public async Task FirstRun_LeadsToSetup_OnlyFromThisMachine_AndClosesAfterwards()
    {
        // Disposing the host at the end of the test releases whatever it started.
        using var host = new ServiceHost();
        var browser = host.Browser();
        // On a fresh host, with no admin yet, pages send the browser to /setup.
        Assert.Equal("/setup", ServiceHost.Target(await browser.GetAsync("/jobs")));
        // A remote browser gets the refusal text instead of the setup form.
        Assert.Contains("можно создать только на компьютере", await host.Browser(remote: true).GetStringAsync("/setup"));
        // /health answers before setup instead of leading there.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await browser.GetAsync("/health")).StatusCode);

        var created = await ServiceHost.PostFormAsync(browser, "/setup", ("Input.Login", "admin"), ("Input.FullName", "Иванов И. И."),
            ("Input.Password", "password1"), ("Input.Confirm", "password1"));

        // A successful setup leads straight to /settings, and the same browser is then signed in.
        Assert.Equal("/settings", ServiceHost.Target(created));
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/settings")).StatusCode);
        // Once an admin exists, /setup is closed and sends a new, unsigned browser to /login.
        Assert.Equal("/login", ServiceHost.Target(await host.Browser().GetAsync("/setup")));
    }

    [Fact]
    public async Task RemoteSetupAndPasswordSignIn_WorkWhenAllowed()
    {
        // Both switches together let a remote browser create the first admin and sign in with a
        // password.
        using var host = new ServiceHost(new() { ["Server:AllowRemoteSetup"] = "true", ["Server:AllowRemotePasswordLogin"] = "true" });
        var remote = host.Browser(remote: true);

        var created = await ServiceHost.PostFormAsync(remote, "/setup", ("Input.Login", "admin"), ("Input.FullName", "Иванов И. И."),
            ("Input.Password", "password1"), ("Input.Confirm", "password1"));
        Assert.Equal("/settings", ServiceHost.Target(created));
        var signedIn = await ServiceHost.PostFormAsync(host.Browser(remote: true), "/login", ("Input.Login", "admin"), ("Input.Password", "password1"));
        Assert.Equal("/", ServiceHost.Target(signedIn));
    }

    [Fact]
    public async Task PasswordSignIn_RefusesBadCredentialsAndRemoteVisitors_LocksOut_ReturnsToAskedPage_AndIsAudited()
    {
        using var host = new ServiceHost();
        await host.Get<AdminAuth>().CreateAsync("admin", "Иванов И. И.", "password1");
        // A null password makes this an admin who can only fail a password sign-in; the audit
        // records that it has no password.
        await host.Get<AdminAuth>().CreateAsync("oidc", "Петров П. П.", null);
        var browser = host.Browser();
        Assert.Equal("/login?ReturnUrl=%2Fjobs", ServiceHost.Target(await browser.GetAsync("/jobs")));
        // Posts the login form and returns the decoded page, so messages compare as written.
        async Task<string> SignIn(string login, string password) => WebUtility.HtmlDecode(await (await ServiceHost.PostFormAsync(browser,
            "/login", ("Input.Login", login), ("Input.Password", password))).Content.ReadAsStringAsync());

        // Three different failures (wrong password, unknown login, admin without a password) all
        // show the same message.
        foreach (var (login, password) in new[] { ("admin", "wrong-password"), ("nobody", "password1"), ("oidc", "password1") })
            Assert.Contains("Неверный логин или пароль", await SignIn(login, password));
        // A remote visitor gets no form, and a form posted past it is not accepted.
        Assert.Contains("можно войти только через OIDC", await host.Browser(remote: true).GetStringAsync("/login"));
        // The form and its token are fetched locally, then posted with a header naming another
        // address. That is enough for the post to be refused with 400 instead of signing in.
        var form = await Pages.FormAsync(browser, "/login", ("Input.Login", "admin"), ("Input.Password", "password1"));
        form.Headers.Add("X-Forwarded-For", "203.0.113.7");
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.SendAsync(form)).StatusCode);

        // ReturnUrl survives the sign-in and becomes the redirect target.
        var returned = await ServiceHost.PostFormAsync(browser, "/login?ReturnUrl=%2Fjobs", ("Input.Login", "admin"), ("Input.Password", "password1"));
        Assert.Equal("/jobs", ServiceHost.Target(returned));
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/jobs")).StatusCode);
        // Logout needs a posted token, so the form is taken from the home page and its address is
        // switched to /logout.
        var logout = await Pages.FormAsync(browser, "/");
        logout.RequestUri = new Uri("/logout", UriKind.Relative);
        Assert.Equal("/login", ServiceHost.Target(await browser.SendAsync(logout)));
        Assert.Equal("/login?ReturnUrl=%2Fjobs", ServiceHost.Target(await browser.GetAsync("/jobs")));

        // The sign-in cleared the count: the fifth failure in a row locks, then the right password is refused too.
        for (var i = 0; i < 4; i++)
            Assert.Contains("Неверный логин или пароль", await SignIn("admin", "wrong-password"));
        Assert.Contains("Слишком много неудачных попыток", await SignIn("admin", "wrong-password"));
        // During the lock even the right password is refused, and the attempt is recorded as a
        // lock entry.
        Assert.Contains("Слишком много неудачных попыток", await SignIn("admin", "password1"));

        // The list is newest first, so Reverse gives the order of events. The refused remote post
        // is absent: it left no entry.
        var audit = await host.Get<AuditLog>().ListAsync(new AuditFilter(AuditGroup.SignIns));
        Assert.Equal(
        [
            "Неверный пароль", "Неизвестный логин", "У администратора нет пароля", "Вход по паролю", "Выход",
            "Неверный пароль", "Неверный пароль", "Неверный пароль", "Неверный пароль",
            "Вход заблокирован на минуту после 5 неудачных попыток", "Вход заблокирован на минуту после 5 неудачных попыток",
        ], audit.Items.Reverse().Select(e => e.Details));
        // An unknown login is still recorded under the name typed.
        Assert.Equal("nobody", audit.Items.Single(e => e.Details == "Неизвестный логин").Login);
    }

    [Fact]
    public async Task Admins_AreAddedRenamedRightedAndDeleted_SessionsEnd_ViewOnlyAdminSeesNoActionsOrLinks()
    {
        using var host = new ServiceHost();
        var auth = host.Get<AdminAuth>();
        var admin = await auth.CreateAsync("admin", "Главный Админ", "password1");
        // View-only rights with jobs and audit turned off, so the viewer gets no links to either.
        var rights = AdminPermissions.ViewOnly.With(AdminSection.Jobs, AccessLevel.None).With(AdminSection.Audit, AccessLevel.None);
        var viewer = await auth.CreateAsync("viewer", "Смотрящий", "password2", rights);
        await auth.CreateAsync("oidc", "Только OIDC", null);
        var main = await host.SignInAsync("admin", "password1");
        var watching = await host.SignInAsync("viewer", "password2");

        var menu = await Pages.TextAsync(watching, "/");
        Assert.DoesNotContain("href=\"/jobs\"", menu);
        Assert.DoesNotContain("href=\"/audit\"", menu);
        Assert.Contains("href=\"/admins\"", menu);
        // A signed-in admin without rights to a section is sent home, keeping ReturnUrl, rather
        // than to login.
        Assert.Equal("/?ReturnUrl=%2Fjobs", ServiceHost.Target(await watching.GetAsync("/jobs")));
        var admins = await Pages.TextAsync(watching, "/admins");
        Assert.Contains("только на просмотр этого раздела", admins);
        Assert.DoesNotContain("Добавить администратора", admins);
        Assert.DoesNotContain(">Изменить<", admins);
        Assert.Contains("только на просмотр настроек", await Pages.TextAsync(watching, "/settings"));

        await auth.RenameAsync(viewer.Id, "Смотрящий Новый");
        // Jobs become viewable again, and the next checks expect this to take effect without
        // signing in anew.
        await auth.SetPermissionsAsync(viewer.Id, rights.With(AdminSection.Jobs, AccessLevel.View));
        admins = await Pages.TextAsync(main, "/admins");
        Assert.Contains("Смотрящий Новый", admins);
        Assert.Contains("Очередь: просмотр; Пользователи: просмотр; Настройки: просмотр; Администраторы: просмотр; Журнал службы: просмотр", admins);
        // The admin created without a password is shown as having none, with OIDC off.
        Assert.Contains("нет пароля, OIDC выключен", admins);
        // New rights hold in the same session from its next request.
        Assert.Contains("href=\"/jobs\"", await Pages.TextAsync(watching, "/"));

        await auth.SetPasswordAsync(viewer.Id, "password3");
        // Setting a new password ends that admin's open sessions: the next request is sent to
        // login.
        Assert.Equal("/login?ReturnUrl=%2F", ServiceHost.Target(await watching.GetAsync("/")));
        watching = await host.SignInAsync("viewer", "password3");
        await auth.DeleteAsync(viewer.Id, admin.Id);
        // Deleting the viewer likewise ends its fresh session, and the viewer disappears from the
        // admins list.
        Assert.Equal("/login?ReturnUrl=%2F", ServiceHost.Target(await watching.GetAsync("/")));
        Assert.DoesNotContain("Смотрящий", await Pages.TextAsync(main, "/admins"));
    }

    [Fact]
    public async Task AuditPage_ShowsEntries_AndExportsFilteredCsvWithBom()
    {
        using var host = new ServiceHost();
        var auth = host.Get<AdminAuth>();
        await auth.CreateAsync("admin", "Главный Админ", "password1");
        await auth.CreateAsync("viewer", "Смотрящий", "password2", AdminPermissions.ViewOnly.With(AdminSection.Audit, AccessLevel.None));
        var browser = await host.SignInAsync("admin", "password1");
        var audit = host.Get<AuditLog>();
        // Two entries are written directly; together with the admin's own sign-in, the page shows
        // three.
        await audit.WriteAsync(AuditAction.SnilsSet, "admin", "Главный Админ", "127.0.0.1", "Иванов: указан СНИЛС ***-***-445 95");
        await audit.WriteAsync(AuditAction.SnilsRemoved, "other", "Другой", "127.0.0.1", "Петров: удалён СНИЛС ***-***-111 45");

        var page = await Pages.TextAsync(browser, "/audit");
        Assert.Contains("Иванов: указан СНИЛС ***-***-445 95", page);
        Assert.Contains("1–3 из 3", page);

        // The filter keeps SNILS actions by login admin whose text matches the search, so only the
        // first entry qualifies.
        var export = await browser.GetAsync("/audit/export?group=Snils&login=admin&search=Иванов");
        Assert.Equal("text/csv", export.Content.Headers.ContentType!.MediaType);
        var bytes = await export.Content.ReadAsByteArrayAsync();
        // The CSV starts with the UTF-8 byte order mark, followed by semicolon-separated lines
        // ending in CRLF.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Время;Логин;ФИО;Действие;Подробности;Адрес", lines[0]);
        Assert.EndsWith(";admin;Главный Админ;СНИЛС указан;Иванов: указан СНИЛС ***-***-445 95;127.0.0.1", Assert.Single(lines[1..]));
        // The export itself is audited in the admins group, stating the count and each filter
        // used.
        var exported = (await audit.ListAsync(new AuditFilter(AuditGroup.Admins))).Items[0];
        Assert.Equal((AuditAction.AuditExported, "Выгружено записей: 1 (вид: СНИЛС, администратор: admin, поиск: «Иванов»)"),
            (exported.Action, exported.Details));
        // Paged, newest first.
        var second = await audit.ListAsync(new AuditFilter(Page: 1, PageSize: 3));
        // Page index 1 with size 3 is the second page. There are four entries now (sign-in, two
        // SNILS entries, export), so it holds only the oldest, the sign-in.
        Assert.Equal((4, "Вход по паролю"), (second.Total, second.Items.Single().Details));

        var viewer = await host.SignInAsync("viewer", "password2");
        // An admin without audit rights is sent home, and an anonymous browser is sent to login.
        Assert.Equal("/?ReturnUrl=%2Faudit%2Fexport", ServiceHost.Target(await viewer.GetAsync("/audit/export")));
        Assert.Equal("/login?ReturnUrl=%2Faudit%2Fexport", ServiceHost.Target(await host.Browser().GetAsync("/audit/export")));
    }

    [Fact]
    public async Task AuditPage_SearchTypedOnWhileAnEarlierLoadRuns_ShowsTheLatestSearch()
    {
        using var host = new ServiceHost();
        var audit = host.Get<AuditLog>();
        await audit.WriteAsync(AuditAction.SnilsSet, "admin", "Главный Админ", "127.0.0.1", "Иванов: указан СНИЛС ***-***-445 95");
        await audit.WriteAsync(AuditAction.SnilsSet, "admin", "Главный Админ", "127.0.0.1", "Петров: указан СНИЛС ***-***-111 45");
        var gate = new TaskCompletionSource();
        // The component is created directly, not rendered; its private Log, Search, LoadAsync and
        // _page are reached by reflection.
        var page = new Audit();
        void Set(string property, object value) => typeof(Audit).GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, value);
        Task Load() => (Task)typeof(Audit).GetMethod("LoadAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, null)!;
        // Every other context comes from the real factory; only the second asynchronous creation
        // waits for the gate.
        Set("Log", new AuditLog(new SecondContextWaits(host.Get<IDbContextFactory<GoskeyDbContext>>(), gate.Task), TimeProvider.System, NullLogger<AuditLog>.Instance));

        // The first search's page query waits until the second search has loaded.
        Set("Search", "Иванов");
        // Not awaited: this load stops at its second context creation, its page query, while the
        // gate is closed.
        var first = Load();
        Set("Search", "Петров");
        // This load runs to the end with later contexts, which pass straight through.
        await Load();
        // Only now does the first load get its context and finish, after the newer search has
        // already loaded.
        gate.SetResult();
        await first;

        var shown = (AuditPage)typeof(Audit).GetField("_page", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;
        // Only the second search's entry is shown, so the late result of the first load did not
        // replace it.
        Assert.StartsWith("Петров", Assert.Single(shown.Items).Details);
    }

    /// <summary>The service's context factory, with its second context given only when the gate opens.</summary>
    private sealed class SecondContextWaits(IDbContextFactory<GoskeyDbContext> inner, Task gate) : IDbContextFactory<GoskeyDbContext>
    {
        /// <summary>
        /// Counts asynchronous creations from every caller. Interlocked keeps the count right even
        /// if loads run on different threads, and only the call that makes it 2 waits.
        /// </summary>
        private int _calls;

        /// <summary>
        /// Synchronous creation passes straight through and is not counted.
        /// </summary>
        public GoskeyDbContext CreateDbContext() => inner.CreateDbContext();

        public async Task<GoskeyDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
        {
            // Later calls, the third onward, go straight through, so the newer load is not held
            // back.
            if (Interlocked.Increment(ref _calls) == 2)
                await gate;
            return inner.CreateDbContext();
        }
    }
}

/// <summary>Pages as a browser shows them: entities decoded, render markers dropped, spaces collapsed; a form filled without sending it.</summary>
internal static class Pages
{
    /// <summary>
    /// Decodes entities first, then drops HTML comments non-greedily even across lines, then
    /// collapses every whitespace run to a single space.
    /// </summary>
    public static async Task<string> TextAsync(HttpClient client, string path) =>
        Regex.Replace(Regex.Replace(WebUtility.HtmlDecode(await client.GetStringAsync(path)), "<!--.*?-->", "", RegexOptions.Singleline), @"\s+", " ");

    public static async Task<HttpRequestMessage> FormAsync(HttpClient client, string path, params (string Name, string Value)[] fields)
    {
        var page = await client.GetStringAsync(path);
        var form = fields.ToDictionary(f => f.Name, f => f.Value);
        // A field missing from the page yields an empty value, because a failed match's group is
        // empty rather than null.
        foreach (var name in new[] { "_handler", "__RequestVerificationToken" })
            form[name] = Regex.Match(page, $"name=\"{name}\" value=\"([^\"]+)\"").Groups[1].Value;
        // The request is only built, so the caller can change its headers or address before
        // sending it.
        return new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) };
    }
}
