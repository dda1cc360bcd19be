using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using PilotGoskeyServer.Data;

namespace PilotGoskeyServer.Web;

/// <summary>
/// Пока нет ни одного администратора, вход невозможен: все страницы ведут на первую настройку.
/// </summary>
internal sealed class FirstRunMiddleware(RequestDelegate next, AdminAuth auth)
{
    public const string SetupPath = "/setup";

    public Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        // StartsWithSegments matches "/setup" and "/setup/..." but not "/setupx".
        var isSetupPage = path.StartsWithSegments(SetupPath);

        // Без этого открыть первую страницу настройки нельзя: до неё никто не вошёл,
        // и браузер бесконечно ходит по этим файлам.
        if (IsInfrastructure(path))
            return next(context);

        if (!auth.HasAdmins && !isSetupPage)
        {
            context.Response.Redirect(SetupPath);
            return Task.CompletedTask;
        }

        // Once an admin exists, the setup page is closed and sends to login, so it cannot create
        // more admins.
        if (auth.HasAdmins && isSetupPage)
        {
            context.Response.Redirect("/login");
            return Task.CompletedTask;
        }

        return next(context);
    }

    /// <summary>Создание первого администратора со всей сети открыто только по явному разрешению.</summary>
    public static bool IsSetupAllowed(HttpContext context, IConfiguration configuration) =>
        configuration.GetValue<bool>("Server:AllowRemoteSetup") || ClientInfo.IsLocal(context);

    /// <summary>
    /// /health is listed so monitoring gets the real status before setup instead of a redirect.
    /// </summary>
    private static bool IsInfrastructure(PathString path) =>
        path.StartsWithSegments("/health") || path.StartsWithSegments("/_framework")
        || path.StartsWithSegments("/_blazor") || path.StartsWithSegments("/_content")
        || (path.Value?.EndsWith(".css", StringComparison.OrdinalIgnoreCase) ?? false)
        || (path.Value?.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ?? false);
}
