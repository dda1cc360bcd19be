using System.Net;
using Microsoft.EntityFrameworkCore;
using PilotGoskeyServer.Data;
using PilotGoskeyServer.Web;

namespace PilotGoskey.Tests;

/// <summary>First-run setup, password sign-in and the admins' rights, through the service's host.</summary>
public class ConsoleTests
{
    [Fact]
    public async Task FirstRun_LeadsToSetup_OnlyFromThisMachine_AndClosesAfterwards()
    {
        using var host = new ServiceHost();
        var browser = host.Browser();
        Assert.Equal("/setup", ServiceHost.Target(await browser.GetAsync("/jobs")));
        Assert.Contains("можно создать только на компьютере", await host.Browser(remote: true).GetStringAsync("/setup"));
        // /health answers before setup instead of leading there.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await browser.GetAsync("/health")).StatusCode);

        var created = await ServiceHost.PostFormAsync(browser, "/setup", ("Input.Login", "admin"), ("Input.FullName", "Иванов И. И."),
            ("Input.Password", "password1"), ("Input.Confirm", "password1"));

        Assert.Equal("/settings", ServiceHost.Target(created));
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/settings")).StatusCode);
        Assert.Equal("/login", ServiceHost.Target(await host.Browser().GetAsync("/setup")));
    }
}
