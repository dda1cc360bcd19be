using System.Formats.Asn1;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PilotGoskey.Core;
using PilotGoskeyServer;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Settings;
using PilotGoskeyServer.Signers;
using PilotGoskeyServer.Web;
using ProtoBuf;

namespace PilotGoskey.Tests;

/// <summary>The service connected to the Pilot-Server stand-in: an admin signed in, Иванов (2) with a SNILS, two certificates.</summary>
public sealed class PilotService : IDisposable
{
    /// <summary>
    /// The normalized form the SNILS rules produce, so job fields, masks and lookups are compared
    /// against it; it must stay one that passes validation.
    /// </summary>
    public const string IvanovSnils = "112-233-445 95";
    /// <summary>
    /// Started as its own process during construction on a free port; its Url is the base for both
    /// the Pilot settings and the client commands.
    /// </summary>
    public readonly StandIn Pilot = new("PilotServer/Server");
    // The queue processor passes only at start: its save overwrites a cancel that comes while it sends.
    public readonly ServiceHost Host = new(new() { ["Settings:Queue:PollIntervalSeconds"] = "3600" });
    /// <summary>
    /// A life of 10.5 days sits half a day off a whole count, so the dashboard's "10 days" holds
    /// whether the service rounds or truncates. It also makes health Degraded, while Valid at 400
    /// days makes it Healthy.
    /// </summary>
    public readonly X509Certificate2 Expiring = AddCertificate("ООО Ромашка", "7701234567", TimeSpan.FromDays(10.5));
    public readonly X509Certificate2 Valid = AddCertificate("ООО Лютик", "7707654321", TimeSpan.FromDays(400));
    /// <summary>
    /// A cookie-holding client signed in as the fixture's admin, assigned only in the constructor
    /// and used by every admin page check.
    /// </summary>
    public readonly HttpClient Admin;

    public PilotService()
    {
        try
        {
            // The steps block on Wait and Result because a constructor cannot await. A failure
            // arrives wrapped in AggregateException and goes to the catch.
            Host.Get<AdminAuth>().CreateAsync("admin", "Администратор Службы", "password1").Wait();
            Admin = Host.SignInAsync("admin", "password1").Result;
            Host.Get<SnilsDirectory>().SetAsync(2, IvanovSnils).Wait();
            // Saving the Pilot settings is what starts the connection, so the next line polls the
            // provider until it reports Connected, or fails the fixture after 10 s.
            SavePilotAsync("goskey").Wait();
            Until(() => Host.Get<IPilotConnectionProvider>().Status.State == PilotConnectionState.Connected);
        }
        catch
        {
            // xunit does not dispose a fixture that failed to start.
            Dispose();
            throw;
        }
    }

    public ISettingsStore Settings => Host.Get<ISettingsStore>();

    public Task SavePilotAsync(string password) => Settings.SaveAsync(Settings.Current with
    {
        Pilot = new PilotSettings { Url = $"{Pilot.Url}/pilot", Login = "goskey", Password = password },
    });

    /// <summary>
    /// Replaces the whole Goskey section, so anything another test set there, such as the contour,
    /// is dropped; the API key is a fixed test value.
    /// </summary>
    public Task SaveGoskeyAsync(X509Certificate2 certificate) => Settings.SaveAsync(Settings.Current with
    {
        Goskey = new GoskeySettings { ApiKey = "key", CertificateThumbprint = certificate.Thumbprint },
    });

    /// <summary>A command of the desktop client through Pilot-Server: the result, or the error text as an exception.</summary>
    public async Task<TResult> SendAsync<TArgument, TResult>(string command, TArgument argument)
    {
        using var http = new HttpClient { BaseAddress = new Uri(Pilot.Url) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("ivanov:ivanov"u8));
        using var body = new MemoryStream();
        // The argument goes as a protobuf body. The path puts the product name and the command
        // name, taken from IGoskeyService member names, under /commands.
        Serializer.Serialize(body, argument);
        using var response = await http.PostAsync($"/commands/{Const.ProductName}/{command}", new ByteArrayContent(body.ToArray()));
        var data = await response.Content.ReadAsByteArrayAsync();
        // Any status other than 200 carries the refusal text, which the tests then compare as the
        // exception message.
        if (response.StatusCode != HttpStatusCode.OK)
            throw new InvalidOperationException(Encoding.UTF8.GetString(data));
        return Serializer.Deserialize<TResult>(new MemoryStream(data));
    }

    /// <summary>A request for the stand-in's document ПЗ-17 and its request for position 11.</summary>
    public Task<Guid> SubmitAsync(int signer, string fileName = "ПЗ-17.pdf", double days = 1) => SendAsync<SigningRequest, Guid>(nameof(IGoskeyService.SubmitAsync), new()
    {
        Description = "Подписать документы", ExpirationUtc = DateTime.UtcNow.AddDays(days),
        InitiatorPersonId = 4, InitiatorName = "Сидорова Анна Сергеевна", SignerPersonId = signer,
        Documents =
        {
            new SigningDocument
            {
                ObjectId = Guid.Parse("22222222-2222-4222-8222-000000000001"), FileId = Guid.Parse("33333333-3333-4333-8333-000000000001"),
                SignatureRequestId = Guid.Parse("44444444-4444-4444-8444-000000000001"), DocumentFileName = fileName,
            },
        },
    });

    /// <summary>
    /// Polls every 50 ms for seconds × 20 rounds, so 10 gives 200 rounds or about 10 s. It then
    /// checks once more, so the assertion fails on the last state rather than timing out silently.
    /// </summary>
    public static void Until(Func<bool> condition, int seconds = 10)
    {
        for (var i = 0; i < seconds * 20 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition());
    }

    /// <summary>An organisation certificate with a private key in the user's My store, as make-org-cert.sh makes it.</summary>
    private static X509Certificate2 AddCertificate(string organisation, string inn, TimeSpan life)
    {
        // The name carries the common name, the organisation and the inn as a NumericString under
        // that OID; the certificate list reads organisation and inn back from it.
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName(organisation + " (тест)");
        name.AddOrganizationName(organisation);
        name.Add("1.2.643.100.4", inn, UniversalTagNumber.NumericString);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Valid from five minutes ago, so small clock differences cannot make it not-yet-valid;
        // expiry is now plus life.
        using var made = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow + life);
        // Exported as PFX and loaded back with PersistKeySet, so the store entry keeps a private
        // key and the certificate list shows HasPrivateKey true.
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Added to CurrentUser My, the store the service lists certificates from; Dispose removes
        // both again.
        store.Add(certificate);
        return certificate;
    }

    public void Dispose()
    {
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(Expiring);
            store.Remove(Valid);
        }
        Host.Dispose();
        Pilot.Dispose();
    }
}

/// <summary>Jobs that need Pilot: settings, dashboard, users, requests from the desktop client, jobs, health.</summary>
public class RequestTests(PilotService service) : IClassFixture<PilotService>
{
    /// <summary>
    /// Submits for person 2, who holds the position and has a SNILS, then checks the queued job,
    /// the status command and the SNILS check; the refusals that follow each change one input.
    /// </summary>
    [Fact]
    public async Task Request_FromDesktopClient_IsQueued_OrRefusedWithItsMessage_AndReportsStatusAndSnils()
    {
        var id = await service.SubmitAsync(2);

        // The job carries a description, signer name and SNILS that were not in the submitted
        // request, so these asserts check what the service filled in.
        var job = await service.Host.Get<SigningQueue>().GetAsync(id);
        Assert.Equal(SigningJobState.Queued, job.State);
        Assert.Equal(("Иванов Иван Иванович", PilotService.IvanovSnils, "Подписать проектную документацию ПЗ-17"),
            (job.SignerName, job.Snils, job.Description));
        var status = await service.SendAsync<Guid, SigningStatus>(nameof(IGoskeyService.GetStatusAsync), id);
        Assert.Equal((id, SigningState.Queued, false), (status.JobId, status.State, status.IsFinal));
        // A fresh job has exactly one event: being queued.
        Assert.Equal((SigningState.Queued, "Заявка поставлена в очередь"), (status.Events.Single().State, status.Events[0].Message));
        var snils = await service.SendAsync<SnilsCheckRequest, SnilsCheckResult>(nameof(IGoskeyService.CheckSnilsAsync),
            new SnilsCheckRequest { PersonIds = [2, 3, 99] });
        // Of persons 2, 3 and 99, only 2 was given a SNILS by the fixture.
        Assert.Equal([2], snils.PersonIdsWithSnils);

        async Task<string> Refusal(int signer, string fileName = "ПЗ-17.pdf", double days = 1) =>
            (await Assert.ThrowsAsync<InvalidOperationException>(() => service.SubmitAsync(signer, fileName, days))).Message;
        // A signer Pilot does not know holds no position either: the same refusal as for one holding another.
        foreach (var signer in new[] { 99, 4 })
            Assert.Equal("Подписать запрос для должности «Главный инженер проекта» может только тот, кто её занимает или замещает",
                await Refusal(signer));
        // Петров deputises position 11, so he passes the position check.
        Assert.StartsWith("Для пользователя «Петров Пётр Петрович» не указан СНИЛС", await Refusal(3));
        // A file name containing a path separator is refused, and the message quotes the name.
        Assert.Equal("Недопустимое имя файла документа: a/b.pdf", await Refusal(2, "a/b.pdf"));
        Assert.Equal("Госключ не принимает файлы с расширением .exe", await Refusal(2, "ПЗ-17.exe"));
        // days = -1 puts ExpirationUtc one day in the past.
        Assert.Equal("Срок подписания уже истёк", await Refusal(2, days: -1));
        // An unknown job id gets its own refusal through the status command.
        Assert.Equal("Заявка не найдена", (await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.SendAsync<Guid, SigningStatus>(nameof(IGoskeyService.GetStatusAsync), Guid.NewGuid()))).Message);
    }

    /// <summary>
    /// Breaks and restores the shared connection, with the right password saved back in finally, so
    /// later tests in the fixture still find Pilot connected.
    /// </summary>
    [Fact]
    public async Task Settings_PilotSaveReconnectsAndIsChecked_GoskeyShowsCertificatesOfTheStore()
    {
        var diagnostics = service.Host.Get<ServerDiagnostics>();
        var pilot = service.Host.Get<IPilotConnectionProvider>();
        var page = await Pages.TextAsync(service.Admin, "/settings");
        Assert.Contains($"value=\"{service.Pilot.Url}/pilot\"", page);
        Assert.Contains("задан; оставьте пустым, чтобы не менять", page);

        var right = service.Settings.Current.Pilot;
        // CheckPilotAsync tests settings without saving them: the right credentials pass, while a
        // wrong password and a non-admin login both fail.
        Assert.Equal(new CheckResult(true, "Подключение установлено: goskey — администратор базы"), await Check(right));
        Assert.StartsWith("Не удалось подключиться: Неверный логин или пароль", (await Check(right with { Password = "wrong" })).Message);
        Assert.False((await Check(right with { Login = "ivanov", Password = "ivanov" })).Ok);
        try
        {
            await service.SavePilotAsync("wrong");
            PilotService.Until(() => pilot.Status.State == PilotConnectionState.Disconnected);
            Assert.Contains("Неверный логин или пароль", pilot.Status.Error);
            Assert.Throws<PilotNotConnectedException>(() => pilot.GetConnection());
        }
        finally
        {
            await service.SavePilotAsync("goskey");
        }
        PilotService.Until(() => pilot.Status.State == PilotConnectionState.Connected);
        // A lost connection comes back by itself 10 s after the loss.
        service.Pilot.Stop();
        PilotService.Until(() => pilot.Status.Error?.StartsWith("Подключение разорвано: ") == true);
        service.Pilot.Start();
        PilotService.Until(() => pilot.Status.State == PilotConnectionState.Connected, 15);

        // The list comes from the store, and the organisation and inn are parsed from the name
        // built in AddCertificate.
        var certificate = diagnostics.ListCertificates().Certificates.Single(c => c.Thumbprint == service.Expiring.Thumbprint);
        Assert.Equal((new Organisation("ООО Ромашка", "7701234567"), true), (certificate.Organisation, certificate.HasPrivateKey));
        // Replaces the Goskey section and so drops the key and certificate; tests that need them
        // save them again.
        await service.Settings.SaveAsync(service.Settings.Current with { Goskey = new GoskeySettings { Contour = GoskeyContour.Test } });
        Assert.Contains("https://svcdev-beta.test.gosuslugi.ru", await Pages.TextAsync(service.Admin, "/settings"));

        Task<CheckResult> Check(PilotSettings settings) => diagnostics.CheckPilotAsync(settings);
    }

    /// <summary>
    /// Reads the cancelled count before and after, because other tests in the shared fixture also
    /// cancel jobs.
    /// </summary>
    [Fact]
    public async Task Dashboard_ShowsPilotGoskeyCertificateExpiryAndQueueCounts()
    {
        await service.SaveGoskeyAsync(service.Expiring);
        var cancelled = Cancelled(await Pages.TextAsync(service.Admin, "/"));
        var queue = service.Host.Get<SigningQueue>();
        // The job is cancelled directly through the queue; with the fixture's hourly poll, the
        // processor does not pick it up first.
        await queue.CancelAsync(await service.SubmitAsync(2));

        var page = await Pages.TextAsync(service.Admin, "/");
        Assert.Contains($"подключено</span> <span class=\"muted\">с ", page);
        Assert.Contains($"<dd class=\"mono\">{service.Pilot.Url}/pilot</dd><dt>Учётная запись</dt><dd>goskey</dd>", page);
        Assert.Contains("<dt>Организация</dt><dd>ООО Ромашка</dd><dt>Сертификат</dt><dd>ООО Ромашка (тест)", page);
        // 10.5 days of life show as 10.
        Assert.Contains("Сертификат истекает через 10 дней", page);
        Assert.Equal(cancelled + 1, Cancelled(page));

        // Takes the number after the "cancelled by administrator" label; int.Parse throws if the
        // label is missing from the page.
        static int Cancelled(string page) => int.Parse(Regex.Match(page, "Отменено администратором</dt><dd>(\\d+)").Groups[1].Value);
    }

    /// <summary>
    /// Person 4 gets the same SNILS in two spellings, which counts as one value and not as a
    /// duplicate. Person 2's SNILS and a bad check number are refused for 4.
    /// </summary>
    [Fact]
    public async Task Users_ShowPilotPeopleWithPositionsAndSnils_KeepPeopleGoneFromPilot_RefuseTakenSnils()
    {
        var directory = service.Host.Get<SnilsDirectory>();
        await directory.SetAsync(4, "123-456-789 64");
        await directory.SetAsync(4, "12345678964 ");
        Assert.Equal("Этот СНИЛС уже указан у другого пользователя",
            (await Assert.ThrowsAsync<ArgumentException>(() => directory.SetAsync(4, "11223344595"))).Message);
        Assert.Equal("Неверное контрольное число СНИЛС", (await Assert.ThrowsAsync<ArgumentException>(() => directory.SetAsync(4, "123-456-789 65"))).Message);
        await directory.SetAsync(5, "987-654-321 83");
        // Person 77 is not in Pilot; while a SNILS is stored for that person, the row shows as
        // gone from Pilot.
        await directory.SetAsync(77, "111-111-111 45");

        var page = await Pages.TextAsync(service.Admin, "/users");
        Assert.Matches("Сидорова Анна Сергеевна <div class=\"muted\">sidorova</div></td> <td>Ведущий инженер</td> <td><div class=\"snils-edit\"><input [^>]*value=\"123-456-789 64\"", page);
        Assert.Contains("Кузнецов Олег Игоревич <div class=\"muted\">kuznetsov<span class=\"badge bad\">удалён из Pilot", page);
        Assert.Contains("Пользователь Id 77 <div class=\"muted\"><span class=\"badge bad\">удалён из Pilot", page);
        // Past the <main tag, the service account's login must not appear in the user list.
        Assert.DoesNotContain("goskey", page.Split("<main")[1].Replace("Госключ", ""));

        // Whitespace and null both remove a SNILS, leaving only 2 and 77. A person gone from Pilot
        // with no SNILS then drops off the page.
        await directory.SetAsync(4, " ");
        await directory.SetAsync(5, null);
        Assert.Equal(new[] { 2, 77 }, (await directory.ListAsync()).Keys.Order());
        Assert.DoesNotContain("Кузнецов", await Pages.TextAsync(service.Admin, "/users"));
    }

    [Fact]
    public async Task JobsPage_FindsTheJob_DetailsShowDocumentsHistoryAndMaskedSnils_CancelledJobHasNoCancel()
    {
        // The list is searched by job id. The SNILS shows masked to its last six characters, and
        // the full value is absent from the details HTML.
        var id = await service.SubmitAsync(2);

        var list = await Pages.TextAsync(service.Admin, $"/jobs?q={id}");
        Assert.Contains($"<a href=\"/jobs/{id}\">", list);
        Assert.Contains("1–1 из 1", list);
        Assert.Contains("<td>Иванов Иван Иванович</td><td class=\"nowrap mono\">***-***-445 95</td><td>1</td>", list);
        var details = await Pages.TextAsync(service.Admin, $"/jobs/{id}");
        Assert.Contains("Отменить заявку", details);
        Assert.Contains("***-***-445 95<a href=\"javascript:void(0)\" style=\"margin-left: 8px\">показать</a>", details);
        Assert.DoesNotContain(PilotService.IvanovSnils, details);
        Assert.Contains("<td>ПЗ-17.pdf</td> <td>22222222-2222-4222-8222-000000000001</td>", details);
        Assert.Contains("Заявка поставлена в очередь", details);

        // After the cancel, the cancel button disappears and the job moves from the active filter
        // to Cancelled; a second cancel is refused as already finished.
        await service.Host.Get<SigningQueue>().CancelAsync(id);
        details = await Pages.TextAsync(service.Admin, $"/jobs/{id}");
        Assert.DoesNotContain("Отменить заявку", details);
        Assert.Contains("<span class=\"badge warn\">Отменена</span></h1><div class=\"message bad\">Заявка отменена администратором</div>", details);
        Assert.Contains($"<a href=\"/jobs/{id}\">", await Pages.TextAsync(service.Admin, "/jobs?filter=Cancelled"));
        Assert.DoesNotContain($"<a href=\"/jobs/{id}\">", await Pages.TextAsync(service.Admin, "/jobs?filter=active"));
        Assert.Equal("Заявка уже завершена", (await Assert.ThrowsAsync<InvalidOperationException>(() => service.Host.Get<SigningQueue>().CancelAsync(id))).Message);
    }

    [Fact]
    public async Task Health_IsUnhealthyWithoutGoskey_DegradedWhenCertificateExpiresSoon_HealthyOtherwise()
    {
        // An anonymous browser is enough for /health. The endpoint gives 503 with the status text
        // when Goskey is unset, and GetStringAsync succeeding shows Degraded and Healthy come with
        // a success status.
        using var http = service.Host.Browser();
        await service.Settings.SaveAsync(service.Settings.Current with { Goskey = new GoskeySettings() });
        var response = await http.GetAsync("/health");
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "Unhealthy"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
        await service.SaveGoskeyAsync(service.Expiring);
        Assert.Equal("Degraded", await http.GetStringAsync("/health"));
        await service.SaveGoskeyAsync(service.Valid);
        Assert.Equal("Healthy", await http.GetStringAsync("/health"));
    }
}
