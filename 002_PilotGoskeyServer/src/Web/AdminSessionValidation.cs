using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;

namespace PilotGoskeyServer.Web;

/// <summary>
/// Сессия удалённого администратора или выданная до смены пароля больше не входит: и в запросах,
/// и в открытых страницах (<see cref="AdminAuth.GetCurrent"/> для неё null).
/// </summary>
internal sealed class AdminSessionValidation(ILoggerFactory loggerFactory, AdminAuth auth)
    : RevalidatingServerAuthenticationStateProvider(loggerFactory)
{
    protected override TimeSpan RevalidationInterval => TimeSpan.FromSeconds(30);

    protected override Task<bool> ValidateAuthenticationStateAsync(AuthenticationState authenticationState,
        CancellationToken cancellationToken) => Task.FromResult(auth.GetCurrent(authenticationState.User) != null);

    /// <summary>Отклоняет куки, для которой нет действующего администратора.</summary>
    public static async Task ValidateCookieAsync(CookieValidatePrincipalContext context)
    {
        if (context.HttpContext.RequestServices.GetRequiredService<AdminAuth>().GetCurrent(context.Principal) == null)
        {
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }
    }
}
