/*
 * Checks rules that stand apart from Pilot: SNILS validation and masking, admin rights and their
 * authorization, login lockout, keeping one recoverable admin, audit CSV and change text, and job
 * search. Most tests start a ServiceHost of their own with its own database. Lockout and search
 * build AdminAuth and SigningQueue directly with a Clock, so time moves only when the test sets
 * it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using PilotGoskeyServer;
using PilotGoskeyServer.Data;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Web;

namespace PilotGoskey.Tests;

/// <summary>A clock the test moves by hand.</summary>
internal sealed class Clock(DateTime utc) : TimeProvider
{
    public DateTime Now = utc;

    /// <summary>
    /// Every reading of the current time returns Now with zero offset, so time stands still between
    /// the test's own changes.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => new(Now, TimeSpan.Zero);
}

/// <summary>The rules the jobs rest on: SNILS, rights, lockout, recoverability, audit, job search.</summary>
public class RulesTests
{
    /// <summary>
    /// Each row gives the input, the expected validation error or null, and the normalized form.
    /// The mask keeps the last six characters, so 112-233-445 95 masks as ***-***-445 95.
    /// </summary>
    [Theory]
    [InlineData("112-233-445 95", null, "112-233-445 95")]
    [InlineData(" 11223344595 ", null, "112-233-445 95")]
    [InlineData("900-000-091 00", null, "900-000-091 00")] // sum 100 gives 00
    [InlineData("900 000 092-00", null, "900-000-092 00")] // so does 101
    [InlineData("112-233-445 96", "Неверное контрольное число СНИЛС", null)]
    [InlineData("112-233-445 9", "СНИЛС состоит из 11 цифр, например 112-233-445 95", null)]
    [InlineData("112-233-445 95 1", "СНИЛС состоит из 11 цифр, например 112-233-445 95", null)]
    [InlineData("112.233.445 95", "СНИЛС состоит из 11 цифр, например 112-233-445 95", null)]
    [InlineData("１１２-２３３-４４５ ９５", "СНИЛС состоит из 11 цифр, например 112-233-445 95", null)] // digits, but not ASCII
    [InlineData(" ", "СНИЛС состоит из 11 цифр, например 112-233-445 95", null)]
    public void Snils_IsElevenDigitsWithChecksum_AndIsKeptNormalized(string value, string error, string normalized)
    {
        // Validate returns a message instead of throwing; null means the value passed.
        Assert.Equal(error, Snils.Validate(value));
        if (normalized != null)
            Assert.Equal((normalized, "***-***-" + normalized[^6..]), (Snils.Normalize(value), Snils.Mask(value)));
    }

    [Fact]
    public async Task Rights_AreClampedStoredAndCheckedPerSectionAndLevel()
    {
        // Levels are clamped per section: Audit asked as Edit comes back as View, and sections not
        // given are None.
        var rights = AdminPermissions.Of(new Dictionary<AdminSection, AccessLevel>
        {
            [AdminSection.Jobs] = AccessLevel.Edit, [AdminSection.Users] = AccessLevel.View, [AdminSection.Audit] = AccessLevel.Edit,
        });
        // Logs are view-only; sections not named are closed.
        Assert.Equal([AccessLevel.Edit, AccessLevel.View, AccessLevel.None, AccessLevel.None, AccessLevel.View, AccessLevel.None],
            AdminPermissions.Sections.Select(s => rights[s]));
        // A Serialize and Parse round trip keeps the rights. JSON with an extra Reports key and an
        // Owner level parses to the same rights, and null parses to None everywhere.
        Assert.Equal(rights, AdminPermissions.Parse(rights.Serialize()));
        Assert.Equal(rights, AdminPermissions.Parse("""{"Jobs":"Edit","Users":"View","Audit":"Edit","Reports":"Edit","Settings":"Owner"}"""));
        Assert.True(AdminPermissions.Sections.All(s => AdminPermissions.Parse(null)[s] == AccessLevel.None));

        using var host = new ServiceHost();
        var auth = host.Get<AdminAuth>();
        var admin = await auth.CreateAsync("clerk", "Клерк", "password1", rights);
        var user = await auth.SignInAsync(admin.Id, AdminSignInMethod.Password);
        var authorization = host.Get<IAuthorizationService>();
        var granted = new List<bool>();
        // Each pair is checked against the signed-in principal. Edit on Jobs and View on Users and
        // Audit pass; Edit on Users, any Settings access and the admins-view policy fail.
        foreach (var (section, level) in new[] { (AdminSection.Jobs, AccessLevel.Edit), (AdminSection.Users, AccessLevel.View),
            (AdminSection.Users, AccessLevel.Edit), (AdminSection.Settings, AccessLevel.View), (AdminSection.Audit, AccessLevel.View) })
            granted.Add((await authorization.AuthorizeAsync(user, null, [new SectionRequirement(section, level)])).Succeeded);
        granted.Add((await authorization.AuthorizeAsync(user, AdminPolicies.AdminsView)).Succeeded);
        Assert.Equal([true, true, false, false, true, false], granted);
    }

    [Fact]
    public async Task Lockout_AfterFiveFailuresFromOneClient_LastsAMinute_ThenTheCountStartsAgain()
    {
        using var host = new ServiceHost();
        // The clock starts fixed, and failures are counted per client address passed to
        // TryLoginAsync.
        var clock = new Clock(new DateTime(2026, 3, 1, 9, 0, 0));
        var auth = new AdminAuth(host.Get<IDbContextFactory<GoskeyDbContext>>(), clock);
        await auth.CreateAsync("admin", "Администратор", "password1");
        async Task<AdminLoginResult> Login(string password, string client = "10.0.0.1") => (await auth.TryLoginAsync("admin", password, client)).Result;

        for (var i = 0; i < 4; i++)
            Assert.Equal(AdminLoginResult.Invalid, await Login("wrong"));
        // The fifth failure itself returns LockedOut, not Invalid.
        Assert.Equal(AdminLoginResult.LockedOut, await Login("wrong"));
        clock.Now = clock.Now.AddSeconds(59);
        // 59 s later, even the right password is refused for this address, while another address
        // signs in.
        Assert.Equal(AdminLoginResult.LockedOut, await Login("password1"));
        Assert.Equal(AdminLoginResult.Success, await Login("password1", "10.0.0.2"));

        // After the minute the count starts again: the fifth failure locks again.
        clock.Now = clock.Now.AddSeconds(1);
        // At 60 s the lock is over and four further failures are Invalid again.
        for (var i = 0; i < 4; i++)
            Assert.Equal(AdminLoginResult.Invalid, await Login("wrong"));
        Assert.Equal(AdminLoginResult.LockedOut, await Login("wrong"));

        // Failures sent in parallel each count too.
        var parallel = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => Task.Run(() => Login("wrong", "10.0.0.3"))));
        // Of ten parallel failures from a fresh address, exactly four are Invalid, so no attempt
        // slips past the count; afterwards the right password is locked out too.
        Assert.Equal(4, parallel.Count(result => result == AdminLoginResult.Invalid));
        Assert.Equal(AdminLoginResult.LockedOut, await Login("password1", "10.0.0.3"));
    }

    [Fact]
    public async Task Recoverability_OneAdminWithPasswordAndEditOnAdminsAlwaysRemains()
    {
        // first is the only admin with a password and Edit on Admins: oidc has no password and
        // viewer only View there. Any change that would remove that from first is therefore
        // refused.
        using var host = new ServiceHost();
        var auth = host.Get<AdminAuth>();
        var first = await auth.CreateAsync("first", "Первый", "password1");
        var noPassword = await auth.CreateAsync("oidc", "Через OIDC", null);
        var viewer = await auth.CreateAsync("viewer", "Смотрящий", "password2", AdminPermissions.Full.With(AdminSection.Admins, AccessLevel.View));
        const string Refusal = "Должен остаться хотя бы один администратор с паролем и правом изменять раздел «Администраторы»: иначе при сбое OIDC управлять доступом будет некому";
        async Task Refused(Func<Task> change) => Assert.Equal(Refusal, (await Assert.ThrowsAsync<ArgumentException>(change)).Message);

        await Refused(() => auth.SetPasswordAsync(first.Id, null));
        await Refused(() => auth.SetPermissionsAsync(first.Id, AdminPermissions.ViewOnly));
        await Refused(() => auth.DeleteAsync(first.Id, viewer.Id));
        // Deleting oneself is refused with a message of its own.
        Assert.Equal("Нельзя удалить самого себя", (await Assert.ThrowsAsync<ArgumentException>(() => auth.DeleteAsync(first.Id, first.Id))).Message);

        // With a second such admin the first may lose everything.
        await auth.SetPermissionsAsync(viewer.Id, AdminPermissions.Full);
        // Once viewer has full rights, first can lose its rights, its password and its account in
        // that order, and the rule then protects viewer.
        await auth.SetPermissionsAsync(first.Id, AdminPermissions.ViewOnly);
        await auth.SetPasswordAsync(first.Id, null);
        await auth.DeleteAsync(first.Id, viewer.Id);
        await auth.DeleteAsync(noPassword.Id, viewer.Id);
        await Refused(() => auth.SetPermissionsAsync(viewer.Id, AdminPermissions.ViewOnly));
        Assert.Equal("viewer", Assert.Single(auth.Admins).Login);
    }

    [Fact]
    public void AuditCsv_QuotesSeparatorsAndNeutralisesFormulas()
    {
        // Cells are separated by semicolons. A cell with a separator, quote or line break is
        // quoted with inner quotes doubled. One starting with =, +, -, @ or a tab gets a leading
        // apostrophe, inside the quotes when both apply. Times are written in local time as
        // dd.MM.yyyy HH:mm:ss, hence events built as local 09:00 and turned to UTC; a missing
        // address leaves the last cell empty.
        var csv = AuditExport.ToCsv(
        [
            new AuditEvent { TimeUtc = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Local).ToUniversalTime(), Action = AuditAction.SnilsSet,
                Login = "=HYPERLINK(\"http://x\")", FullName = "+7 999", Details = "a;b\r\nc", Address = "@SUM(1)" },
            new AuditEvent { TimeUtc = new DateTime(2026, 3, 1, 9, 0, 1, DateTimeKind.Local).ToUniversalTime(), Action = AuditAction.SignOut,
                Login = "-1", FullName = "\tTab", Details = "обычный текст" },
        ]);

        Assert.Equal("Время;Логин;ФИО;Действие;Подробности;Адрес\r\n"
            + "01.03.2026 09:00:00;\"'=HYPERLINK(\"\"http://x\"\")\";'+7 999;СНИЛС указан;\"a;b\r\nc\";'@SUM(1)\r\n"
            + "01.03.2026 09:00:01;'-1;'\tTab;Выход;обычный текст;\r\n", csv);
    }

    [Fact]
    public void SettingsAudit_ListsWhatChanged_SecretsOnlyAsSetChangedOrRemoved()
    {
        // Unchanged values and secrets are left out. Changed values show old → new with — for
        // null, while secrets report only set, changed or removed with no value shown. An empty
        // and a blank string count as equal, and no change at all gives "без изменений".
        Assert.Equal("Адрес: — → http://pilot:5545/db; Контур: продуктивный → тестовый; Пароль задан; API-ключ изменён; Секрет удалён",
            new AuditChanges().Value("Адрес", null, "http://pilot:5545/db").Value("Логин", "goskey", "goskey")
                .Value("Контур", "продуктивный", "тестовый").Secret("Пароль", null, "p1").Secret("API-ключ", "k1", "k2")
                .Secret("Секрет", "s1", "").Secret("Ключ", "k", "k").ToString());
        Assert.Equal("без изменений", new AuditChanges().Value("Интервал", 10, 10).Value("Адрес", "", " ").ToString());
    }

    [Fact]
    public async Task JobSearch_FindsByIdsSnilsOrderNumberAndNames_WithinDates_PageByPage()
    {
        using var host = new ServiceHost();
        // Three jobs are queued a day apart from 1 March 09:00. The first and third share a SNILS
        // in two spellings; the second gets the shared object id and then an order number written
        // straight into the database.
        var clock = new Clock(new DateTime(2026, 3, 1, 9, 0, 0));
        var db = host.Get<IDbContextFactory<GoskeyDbContext>>();
        var queue = new SigningQueue(db, clock);
        var ids = new List<Guid>();
        var objectId = Guid.NewGuid();
        foreach (var (signer, snils, initiator) in new[]
        {
            ("Иванов Иван Иванович", "112-233-445 95", "Сидорова Анна"), ("Петров Пётр Петрович", "123-456-789 64", "Кузнецов Олег"),
            ("Иванов Иван Иванович", "11223344595", "Сидорова Анна"),
        })
        {
            // ids.Count is 1 only while the second job is built, so only that job gets objectId.
            ids.Add(await queue.EnqueueAsync(new SigningJobRequest(
                [new SigningJobDocumentRequest(ids.Count == 1 ? objectId : Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "a.pdf")],
                snils, "Подписать", clock.Now.AddYears(10), 4, initiator, 2, signer)));
            clock.Now = clock.Now.AddDays(1);
        }
        await using (var context = await db.CreateDbContextAsync())
            await context.Jobs.Where(j => j.Id == ids[1]).ExecuteUpdateAsync(j => j.SetProperty(x => x.OrderId, "7701"));

        async Task<Guid[]> Find(string search, DateTime? from = null, DateTime? to = null) =>
            (await queue.ListAsync(new JobFilter(null, from, to, search))).Items.Select(j => j.Id).ToArray();
        // Results come newest first. Spaces around an id are trimmed, a SNILS matches in any
        // spelling, an order number only whole, and names in any case.
        Assert.Equal([ids[0]], await Find($" {ids[0]} "));
        Assert.Equal([ids[1]], await Find(objectId.ToString()));
        Assert.Equal([ids[2], ids[0]], await Find("112 233 445 95"));
        Assert.Equal([ids[1]], await Find("7701"));
        Assert.Empty(await Find("770"));
        Assert.Equal([ids[2], ids[0]], await Find("Иван"));
        Assert.Equal([ids[1]], await Find("кузнецов"));
        // The range 2 to 3 March covers only the second job, created 2 March 09:00.
        Assert.Equal([ids[1]], await Find(null, new DateTime(2026, 3, 2), new DateTime(2026, 3, 3)));
        // Page 1 with size 2 returns the third and oldest job, so pages count from zero; Total
        // still counts all three.
        var page = await queue.ListAsync(new JobFilter(null, null, null, "", Page: 1, PageSize: 2));
        Assert.Equal((3, ids[0]), (page.Total, Assert.Single(page.Items).Id));
    }
}
