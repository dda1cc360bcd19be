/*
 * Drives admin sign-in through a node-run OIDC provider started on a free loopback port, with the
 * service's host configured to use it as the OIDC authority. SignInAsync replays the browser's
 * redirect chain, passing the login as login_hint, and returns where the callback finally sends
 * the browser. The main test covers several cases in order: a match by login, a password-less
 * admin's refused password, an unknown login, a provider that dies mid-sign-in, and an authority
 * that answers nothing. A second test checks the diagnostics reachability message.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PilotGoskeyServer.Settings;
using PilotGoskeyServer.Web;

namespace PilotGoskey.Tests;

/// <summary>Sign-in through the OIDC stand-in provider (stubs/Oidc), through the service's host.</summary>
public class OidcTests
{
    [Fact]
    public async Task SignIn_MatchesAdminByLogin_RefusesUnknown_AndFailsToLoginPage()
    {
        using var provider = new OidcProvider();
        using var host = new ServiceHost();
        // A null password makes OIDC the only way this admin can sign in.
        var admin = await host.Get<AdminAuth>().CreateAsync("Petrov", "Петров П. П.", null);
        await ConfigureAsync(host, provider.Url);

        // A remote visitor sees only the OIDC button; the password-less admin signs in through it.
        var browser = host.Browser(remote: true);
        var page = WebUtility.HtmlDecode(await browser.GetStringAsync("/login"));
        Assert.Contains("Войти через СЭД", page);
        Assert.DoesNotContain("type=\"password\"", page);
        // The hint is given in upper case, so the match against the stored "Petrov" does not
        // depend on letter case.
        Assert.Equal("/", await SignInAsync(browser, "PETROV"));
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/jobs")).StatusCode);
        var events = await host.Get<AuditLog>().ListAllAsync(new AuditFilter(Login: admin.Login));
        Assert.Contains(events, e => e.Action == AuditAction.SignIn && e.Details == "Вход через OIDC");

        // The same admin has no password to sign in with.
        var byPassword = await ServiceHost.PostFormAsync(host.Browser(), "/login", ("Input.Login", "Petrov"), ("Input.Password", "password1"));
        Assert.Contains("Неверный логин или пароль", WebUtility.HtmlDecode(await byPassword.Content.ReadAsStringAsync()));

        browser = host.Browser();
        // No admin has this login, so the callback ends on the login page with the oidc-unknown
        // error and an audit entry.
        Assert.Equal("/login?error=oidc-unknown", await SignInAsync(browser, "sidorov"));
        Assert.Contains("нет вашего логина", WebUtility.HtmlDecode(await browser.GetStringAsync("/login?error=oidc-unknown")));
        events = await host.Get<AuditLog>().ListAllAsync(new AuditFilter(Login: "sidorov"));
        Assert.Contains(events, e => e.Action == AuditAction.SignInFailed && e.Details.Contains("нет администратора"));
        // The refused sign-in left no session, so a protected page sends the browser back to
        // /login.
        Assert.Equal("/login", ServiceHost.Target(await browser.GetAsync("/jobs")).Split('?')[0]);

        // The provider goes away between the sign-in's start and its return: the code cannot be redeemed.
        Assert.Equal("/login?error=oidc", await SignInAsync(browser, "petrov", provider.Dispose));

        // A saved address that answers nothing takes effect at once and ends on the login page.
        await ConfigureAsync(host, "http://127.0.0.1:" + FreePort());
        Assert.Equal("/login?error=oidc", ServiceHost.Target(await browser.GetAsync(AdminOidc.LoginPath)));
        events = await host.Get<AuditLog>().ListAllAsync(new AuditFilter());
        Assert.Contains(events, e => e.Action == AuditAction.SignInFailed && e.Details.StartsWith("Не удалось обратиться к OIDC-провайдеру"));
    }

    [Fact]
    public async Task CheckProvider_ReportsReachableOrError()
    {
        using var provider = new OidcProvider();
        using var host = new ServiceHost();
        var diagnostics = host.Get<ServerDiagnostics>();

        // The authority has a trailing slash, yet the success message shows the provider URL
        // without it.
        var ok = await diagnostics.CheckOidcAsync(provider.Url + "/");
        Assert.True(ok.Ok, ok.Message);
        Assert.Equal($"Провайдер доступен: {provider.Url}", ok.Message);
        var wrong = await diagnostics.CheckOidcAsync("http://127.0.0.1:" + FreePort());
        Assert.False(wrong.Ok);
        Assert.StartsWith("Провайдер недоступен: ", wrong.Message);
        // A host name that is not served locally must also be reported as unreachable.
        Assert.False((await diagnostics.CheckOidcAsync("http://sso.example.ru")).Ok);
    }

    /// <summary>Saves the settings the way the Administrators page does.</summary>
    private static Task ConfigureAsync(ServiceHost host, string authority)
    {
        var store = host.Get<ISettingsStore>();
        var settings = store.Current;
        return store.SaveAsync(settings with
        {
            Security = settings.Security with
            {
                Oidc = new OidcSettings { Enabled = true, Authority = authority, ClientId = "console", ButtonText = "Войти через СЭД" },
            },
        });
    }

    /// <summary>The browser's way: the service sends to the provider, the provider (as this login) back to the callback,
    /// and the callback to where the sign-in ends.</summary>
    private static async Task<string> SignInAsync(HttpClient browser, string login, Action beforeCallback = null)
    {
        // The service's login path answers with a redirect whose Location is the provider's
        // /authorize URL.
        var authorize = (await browser.GetAsync(AdminOidc.LoginPath)).Headers.Location!;
        Assert.Equal("/authorize", authorize.AbsolutePath);
        // Location already carries a query string, so the hint is appended with "&". The provider
        // then redirects to the service's callback.
        var callback = (await browser.GetAsync(authorize + "&login_hint=" + login)).Headers.Location!;
        Assert.Equal(AdminOidc.CallbackPath, callback.AbsolutePath);
        // Lets a test break things between the provider's redirect and the callback request.
        beforeCallback?.Invoke();
        // Target reads where the callback redirects the browser.
        return ServiceHost.Target(await browser.GetAsync(callback));
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port. The listener is stopped at once
    /// so the port is free for the caller.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>stubs/Oidc/provider.js as a node process on a free loopback port.</summary>
    private sealed class OidcProvider : IDisposable
    {
        private readonly Process _process;

        public OidcProvider()
        {
            var root = AppContext.BaseDirectory;
            // Walks up from the test output folder until the solution file is found, to locate
            // stubs/Oidc.
            while (!File.Exists(Path.Combine(root, "PilotGoskey.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            var port = FreePort();
            Url = $"http://127.0.0.1:{port}";
            var start = new ProcessStartInfo("node", $"provider.js {port}")
            {
                WorkingDirectory = Path.Combine(root, "stubs", "Oidc"),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _process = Process.Start(start)!;
            // Blocks for at most 20 seconds waiting for the first stdout line. A timeout throws
            // here, from .Result.
            var line = _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).Result;
            // A null line, meaning the output ended, or any line without "listening" means the
            // provider failed to start, and its stderr is reported.
            if (line?.Contains("listening") != true)
                throw new InvalidOperationException("stubs/Oidc did not start (npm ci there?): " + _process.StandardError.ReadToEnd());
        }

        public string Url { get; }

        public void Dispose()
        {
            // The main test disposes the provider mid-test and again at the end of its using, so
            // an exited process is skipped.
            if (_process.HasExited)
                return;
            // Kill(true) ends the process together with its child processes, and the wait makes
            // sure it is gone before returning.
            _process.Kill(true);
            _process.WaitForExit();
        }
    }
}
