/*
 * Checks that the service log page gathers three kinds of entry: a failed sign-in audit, a Pilot
 * connection error and a queue retry. It also checks that only admins whose rights include the
 * Logs section can reach the page. The Pilot address points at a closed port, so the enqueued job
 * fails to connect and gets rescheduled.
 */
using System.Net;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Settings;
using PilotGoskeyServer.Web;

namespace PilotGoskey.Tests;

public class LogsTests
{
    [Fact]
    public async Task LogPage_ShowsFailedSignIn_PilotError_AndRetry_OnlyToAdminsWithTheRight()
    {
        await using var host = new ServiceHost();
        var auth = host.Get<AdminAuth>();
        await auth.CreateAsync("admin", "Админ", "password1");
        // Full permissions with only the Logs section lowered to None.
        await auth.CreateAsync("viewer", "Без журнала", "password1", AdminPermissions.Full.With(AdminSection.Logs, AccessLevel.None));
        // A wrong password produces the SignInFailed audit entry that the page must show.
        await ServiceHost.PostFormAsync(host.Browser(), "/login", ("Input.Login", "admin"), ("Input.Password", "wrong-password"));
        var settings = host.Get<ISettingsStore>();
        // Port 9 on loopback has nothing listening, so every connection attempt to Pilot fails.
        await settings.SaveAsync(settings.Current with { Pilot = new PilotSettings { Url = "http://127.0.0.1:9/pilot", Login = "goskey", Password = "goskey" } });
        await host.Get<SigningQueue>().EnqueueAsync(new SigningJobRequest(
            [new SigningJobDocumentRequest(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "a.pdf")],
            "112-233-445 95", "Подписать", DateTime.UtcNow.AddDays(1), null, "Сидорова"));
        // Polls the in-memory log until the failed job reports that it will be retried.
        await SigningHosts.Until(() => Task.FromResult(host.Get<ServiceLog>().Entries.Any(e => e.Message.Contains("will be retried"))));

        var page = WebUtility.HtmlDecode(await (await host.SignInAsync("admin", "password1")).GetStringAsync("/logs"));

        Assert.Contains("Audit: SignInFailed by admin", page);
        Assert.Contains("Cannot connect to Pilot-Server http://127.0.0.1:9/pilot", page);
        Assert.Contains("will be retried", page);
        var viewer = await host.SignInAsync("viewer", "password1");
        Assert.DoesNotContain("href=\"/logs\"", await viewer.GetStringAsync("/"));
        // The viewer is redirected to the home page with a ReturnUrl rather than shown the log.
        Assert.StartsWith("/?ReturnUrl=", ServiceHost.Target(await viewer.GetAsync("/logs")));
    }
}
