using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PilotGoskey.Core;
using PilotGoskeyServer;
using PilotGoskeyServer.Components;
using PilotGoskeyServer.Data;
using PilotGoskeyServer.Pilot;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Settings;
using PilotGoskeyServer.Signers;
using PilotGoskeyServer.Web;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
// Скрипты Blazor и стили отдаются и при запуске из папки сборки, не только из публикации.
builder.WebHost.UseStaticWebAssets();
// Журнал службы в памяти для страницы /logs.
var serviceLog = new ServiceLog(TimeProvider.System);
// The same instance is the logging provider and the service, so the /logs page reads what logging
// wrote.
builder.Logging.AddProvider(serviceLog);
services.AddSingleton(serviceLog);

services.AddDbContextFactory<GoskeyDbContext>(options =>
    GoskeyDbContext.Configure(options, builder.Configuration.GetConnectionString("Goskey")));
services.AddSingleton(TimeProvider.System);
services.AddDataProtection();
services.AddHttpClient();
services.AddHttpContextAccessor();

services.AddSingleton<ISettingsStore, SettingsStore>();
services.AddSingleton<AdminAuth>();
services.AddSingleton<AuditLog>();
services.AddSingleton<SigningQueue>();
services.AddSingleton<SnilsDirectory>();
services.AddSingleton<ServerDiagnostics>();
// One instance serves the interface and the hosted service. Registering the hosted service by type
// would create a second, separate connection.
services.AddSingleton<PilotConnectionProvider>();
services.AddSingleton<IPilotConnectionProvider>(sp => sp.GetRequiredService<PilotConnectionProvider>());
services.AddHostedService(sp => sp.GetRequiredService<PilotConnectionProvider>());
services.AddSingleton<IPilotPeople, PilotPeople>();
services.AddSingleton<IPilotDocuments, PilotDocuments>();
services.AddSingleton<IGoskeyGateway, GoskeyEpguClientProvider>();
services.AddHostedService<SigningProcessor>();
services.AddSingleton<GoskeyService>();
// Callers of IGoskeyService get a logging wrapper around the single GoskeyService.
services.AddSingleton<IGoskeyService>(sp => new GoskeyServiceLogger(
    sp.GetRequiredService<GoskeyService>(), sp.GetRequiredService<ILogger<GoskeyServiceLogger>>()));

services.AddScoped<CircuitClient>();
services.AddScoped<CircuitHandler, CircuitClientHandler>();
services.AddScoped<AdminActivity>();
services.AddScoped<AuthenticationStateProvider, AdminSessionValidation>();

services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/login";
        options.AccessDeniedPath = "/";
        // The cookie is revalidated on each request, not only checked for a valid signature.
        options.Events.OnValidatePrincipal = AdminSessionValidation.ValidateCookieAsync;
    })
    .AddAdminOidc();
services.AddAuthorization(options => options.AddAdminPolicies());
services.AddSingleton<IAuthorizationHandler, SectionHandler>();
services.AddCascadingAuthenticationState();
services.AddRazorComponents().AddInteractiveServerComponents();

services.AddSingleton<GoskeyHealthCheck>();
services.AddHealthChecks()
    .AddCheck<DatabaseHealthCheck>("database")
    .AddCheck<PilotHealthCheck>("pilot")
    .AddCheck<GoskeyHealthCheck>("goskey")
    .AddCheck<QueueHealthCheck>("queue");

var app = builder.Build();

// Схема БД создаётся при старте; настройки и администраторы читаются до первого запроса.
await using (var db = await app.Services.GetRequiredService<IDbContextFactory<GoskeyDbContext>>().CreateDbContextAsync())
    await db.Database.EnsureCreatedAsync();
// Runs before app.Run, so hosted services such as the Pilot connection loop read initialized
// settings when they start.
await app.Services.GetRequiredService<ISettingsStore>().InitializeAsync(app.Configuration.GetSection("Settings"));
await app.Services.GetRequiredService<AdminAuth>().InitializeAsync();

app.MapStaticAssets();
// Placed before authentication and authorization, so it runs for every request, signed in or not.
app.UseMiddleware<FirstRunMiddleware>();
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapHealthChecks("/health");
app.MapAdminOidc();
app.MapAuditExport();
// The admin is resolved before sign-out. An audit entry is written only if the user maps to a
// known admin.
app.MapPost("/logout", async (HttpContext context, AdminAuth auth, AuditLog audit,
    [FromForm(Name = "_handler")] string? handler) =>
{
    var admin = auth.GetCurrent(context.User);
    await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    if (admin != null)
        await audit.WriteAsync(AuditAction.SignOut, admin, ClientInfo.Address(context), "Выход");
    return Results.Redirect("/login");
});
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

/// <summary>Точка входа службы; открыта для тестов хоста.</summary>
public partial class Program;
