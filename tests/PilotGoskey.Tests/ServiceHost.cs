/*
 * Starts the service under test and the stub programs it talks to. ServiceHost runs the service on
 * Kestrel at a random loopback port with a SQLite file in a temporary folder. It gives tests its
 * services, cookie-keeping clients and a form helper that signs in as a browser does. StandIn
 * finds a stub's built dll, picks a free port and runs it with dotnet, restartable on the same
 * URL.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace PilotGoskey.Tests;

/// <summary>The service's own host on Kestrel, with a database of its own in a temporary folder.</summary>
public sealed class ServiceHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Created per host, so two hosts never share a database; Dispose deletes it.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("pgs-test-").FullName;
    private readonly Dictionary<string, string> _settings;
    private readonly Action<IServiceCollection> _services;

    public ServiceHost(Dictionary<string, string> settings = null, Action<IServiceCollection> services = null)
    {
        _settings = settings ?? new();
        _services = services;
        // UseKestrel and StartServer run in the constructor, so the host is listening on a real
        // port before it is returned.
        UseKestrel();
        StartServer();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Port 0 lets the OS choose a port; Address reads the chosen one back from the server.
        builder.UseSetting("urls", "http://127.0.0.1:0");
        builder.UseSetting("ConnectionStrings:Goskey", $"Data Source={Folder}/goskey.db");
        builder.UseSetting("Settings:Queue:PollIntervalSeconds", "1");
        // Applied after the defaults, so a key given here wins, as PilotService's 3600 s poll
        // interval does over 1 s.
        foreach (var (key, value) in _settings)
            builder.UseSetting(key, value);
        if (_services != null)
            builder.ConfigureServices(_services);
    }

    public T Get<T>() => Services.GetRequiredService<T>();

    public string Address => Get<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>A browser of its own: cookies kept, redirects not followed.</summary>
    public HttpClient Browser(bool remote = false)
    {
        // Redirects are not followed, so tests can read Location through Target; the cookie
        // container keeps the sign-in cookie across requests.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new() })
        {
            BaseAddress = new Uri(Address),
        };
        // Через прокси адрес клиента не локальный.
        if (remote)
            client.DefaultRequestHeaders.Add("X-Forwarded-For", "203.0.113.7");
        return client;
    }

    /// <summary>Fills a server-rendered form the way a browser does: handler name and antiforgery token from the page.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string path, params (string Name, string Value)[] fields)
    {
        // Fetches the page first to take the form's handler name and antiforgery token; if either
        // is missing, the match gives an empty string. Fields are written after them and so can
        // override both.
        var page = await client.GetStringAsync(path);
        var form = new Dictionary<string, string>
        {
            ["_handler"] = Regex.Match(page, "name=\"_handler\" value=\"([^\"]+)\"").Groups[1].Value,
            ["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value,
        };
        foreach (var (name, value) in fields)
            form[name] = value;
        return await client.PostAsync(path, new FormUrlEncodedContent(form));
    }

    /// <summary>Where a redirect leads, as a path and query.</summary>
    public static string Target(HttpResponseMessage response) =>
        response.Headers.Location is { IsAbsoluteUri: true } uri ? uri.PathAndQuery : response.Headers.Location?.OriginalString;

    public async Task<HttpClient> SignInAsync(string login, string password)
    {
        var client = Browser();
        var response = await PostFormAsync(client, "/login", ("Input.Login", login), ("Input.Password", password));
        // A successful sign-in answers with a redirect, and the returned client carries its
        // cookie.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        // The host is disposed first so the database file is released; a folder still in use is
        // left behind.
        base.Dispose(disposing);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>A stand-in program of stubs/ started as its own process on a free port.</summary>
public sealed class StandIn : IDisposable
{
    private readonly string _dll;
    private readonly string[] _args;
    private Process _process;

    public StandIn(string project, params string[] args)
    {
        // Walks up from the test output folder to the folder holding PilotGoskey.sln. The
        // configuration is the output folder's parent, so bin/Debug/net10.0/ gives Debug and the
        // stub is taken from its build of the same configuration.
        var bin = AppContext.BaseDirectory;
        var root = bin;
        while (!File.Exists(Path.Combine(root, "PilotGoskey.sln")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        var configuration = new DirectoryInfo(bin).Parent!.Name;
        // A project whose last segment is Server runs PilotServerStandIn.dll; any other runs
        // GoskeyStandIn.dll.
        _dll = Path.Combine(root, "stubs", project, "bin", configuration, "net10.0", Path.GetFileName(project) == "Server" ? "PilotServerStandIn.dll" : "GoskeyStandIn.dll");
        // Binding port 0 and stopping the listener finds a free port for the stub. The URL then
        // stays fixed across Stop and Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        _args = args;
        Start();
    }

    public string Url { get; }

    public void Start()
    {
        // Output is redirected and read asynchronously, so a full pipe never blocks the child.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { _dll, "--urls", Url }.Concat(_args))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Tries up to 100 times 100 ms apart, about 10 s. Any HTTP answer means the stub is up; a
        // refused connection surfaces from Wait as AggregateException.
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(Url).Wait(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new TimeoutException($"{_dll} did not start");
    }

    public void Stop()
    {
        // Kills the whole process tree and waits for it, so the port is free again before a later
        // Start.
        _process.Kill(true);
        _process.WaitForExit();
    }

    public void Dispose() => Stop();
}
