/*
 * Adds an OpenID Connect sign-in to the admin console on top of cookie authentication.
 * AddAdminOidc registers the scheme with an empty setup and lets AdminOidcOptions fill in every
 * option from the server settings whenever the options are built; a settings change evicts the
 * cached options, so the next request rebuilds them. MapAdminOidc exposes the endpoint that starts
 * the provider challenge. When the provider answers, the ticket handler looks up an administrator
 * by the login claim and swaps in the principal from AdminAuth.SignInAsync, so an OIDC cookie
 * carries the same claims as a password sign-in.
 */
using System.Net;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using PilotGoskeyServer.Settings;

namespace PilotGoskeyServer.Web;

/// <summary>
/// Вход в консоль через OIDC-провайдер (Keycloak, Entra, Authentik…), PGK-97.
///
/// Провайдер отвечает, кто пришёл; в консоль пускают, только если среди администраторов
/// заведён аккаунт с тем же логином, что передал провайдер.
///
/// Пароль не убирается: он по-прежнему нужен для восстановления, когда вход через OIDC
/// недоступен (PGK-55).
/// </summary>
public static class AdminOidc
{
    /// <summary>Схема OIDC-входа админки.</summary>
    public const string Scheme = "oidc";

    /// <summary>Куда провайдер возвращает ответ: тот же путь во всех экземплярах, чтобы
    /// оставить в списке разрешённых одну строку.</summary>
    public const string CallbackPath = "/signin-oidc";

    /// <summary>Эндпоинт входа через провайдера.</summary>
    public const string LoginPath = "/login/oidc";

    /// <summary>
    /// The empty delegate is intentional: the configurator registered on the next line receives the
    /// scheme name and supplies every value.
    /// </summary>
    public static AuthenticationBuilder AddAdminOidc(this AuthenticationBuilder builder)
    {
        builder.Services.AddSingleton<IConfigureOptions<OpenIdConnectOptions>, AdminOidcOptions>();
        return builder.AddOpenIdConnect(Scheme, _ => { });
    }

    public static void MapAdminOidc(this IEndpointRouteBuilder endpoints)
    {
        // returnUrl is bound from the query string.
        endpoints.MapGet(LoginPath, async (HttpContext context, string? returnUrl,
            ISettingsStore settings, AuditLog audit, ILogger<AdminOidcOptions> logger) =>
        {
            // When OIDC is switched off, the user goes to the password login page and no challenge
            // to a provider is made.
            if (!settings.Current.Security.Oidc.IsActive)
            {
                context.Response.Redirect("/login");
                return;
            }
            try
            {
                // Only local paths survive as RedirectUri, so a returnUrl such as "//host" or
                // "/\host" falls back to "/".
                await context.ChallengeAsync(Scheme, new AuthenticationProperties
                {
                    RedirectUri = AdminAuth.IsLocalUrl(returnUrl) ? returnUrl : "/",
                });
            }
            catch (Exception e) when (!context.Response.HasStarted)
            {
                // The catch filter handles the error only before any response has been sent; after
                // that, the exception propagates.
                logger.LogWarning(e, "Cannot start OIDC sign-in");
                await audit.WriteAsync(AuditAction.SignInFailed, null, null, ClientInfo.Address(context),
                    $"Не удалось обратиться к OIDC-провайдеру: {e.Message}");
                // Clear drops any headers the failed challenge may already have set, so the
                // redirect is sent cleanly.
                context.Response.Clear();
                context.Response.Redirect("/login?error=oidc");
            }
        }).AllowAnonymous();
    }

    /// <summary>Провайдер только по HTTPS; HTTP допускается лишь для адреса на этой же машине.</summary>
    public static bool IsAllowedAuthority(string? authority) =>
        Uri.TryCreate(authority, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && IsLoopback(uri));

    private static bool IsLoopback(Uri uri) =>
        uri.IsLoopback || IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
}

/// <summary>Настройки OIDC-входа берутся из настроек сервера; при их сохранении кэш
/// сбрасывается, и новые подхватываются на следующем обращении без перезапуска.</summary>
internal sealed class AdminOidcOptions : IConfigureNamedOptions<OpenIdConnectOptions>
{
    private readonly ISettingsStore _settings;
    private readonly AdminAuth _auth;
    private readonly AuditLog _audit;
    private readonly ILogger<AdminOidcOptions> _logger;

    public AdminOidcOptions(ISettingsStore settings, AdminAuth auth, AuditLog audit,
        IOptionsMonitorCache<OpenIdConnectOptions> cache, ILogger<AdminOidcOptions> logger)
    {
        _settings = settings;
        _auth = auth;
        _audit = audit;
        _logger = logger;
        // Removing the named entry makes the options monitor call Configure again on the next
        // access, so new settings apply without a restart.
        settings.Changed += _ => cache.TryRemove(AdminOidc.Scheme);
    }

    /// <summary>
    /// An unnamed build forwards the default name, which fails the scheme check below and leaves
    /// the options untouched.
    /// </summary>
    public void Configure(OpenIdConnectOptions options) => Configure(Options.DefaultName, options);

    public void Configure(string? name, OpenIdConnectOptions options)
    {
        if (name != AdminOidc.Scheme)
            return;

        var oidc = _settings.Current.Security.Oidc;
        options.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
        options.CallbackPath = AdminOidc.CallbackPath;
        options.ResponseType = OpenIdConnectResponseType.Code;
        // The cookies use Lax so the browser still sends them on the top-level redirect back from
        // the provider, and SameAsRequest lets them work over plain HTTP.
        options.ResponseMode = OpenIdConnectResponseMode.Query;
        options.CorrelationCookie.SameSite = SameSiteMode.Lax;
        options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        options.NonceCookie.SameSite = SameSiteMode.Lax;
        options.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        options.UsePkce = true;
        // With MapInboundClaims off, claim names stay exactly as the provider sends them, so the
        // configured LoginClaim and "name" match them directly.
        options.MapInboundClaims = false;
        options.GetClaimsFromUserInfoEndpoint = true;
        // Clear removes the handler's default scopes, so exactly these three are requested.
        options.Scope.Clear();
        options.Scope.Add("openid");
        options.Scope.Add("profile");
        options.Scope.Add("email");
        options.Events = new OpenIdConnectEvents
        {
            OnTicketReceived = OnTicketReceivedAsync,
            OnRemoteFailure = OnRemoteFailure,
        };

        // A placeholder ClientId and an empty Configuration pass option validation without
        // fetching metadata from an unusable authority; the login endpoint refuses the challenge
        // anyway.
        if (!oidc.IsActive || !AdminOidc.IsAllowedAuthority(oidc.Authority))
        {
            options.ClientId = "disabled";
            options.Configuration = new Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration();
            return;
        }
        var authority = oidc.Authority.Trim();
        options.Authority = authority;
        // HTTPS metadata is required unless the authority uses HTTP, which IsAllowedAuthority
        // permits only on loopback.
        options.RequireHttpsMetadata = authority.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
        options.ClientId = oidc.ClientId.Trim();
        // An empty secret becomes null, and the client then relies on PKCE alone.
        options.ClientSecret = string.IsNullOrEmpty(oidc.ClientSecret) ? null : oidc.ClientSecret;
    }

    private async Task OnTicketReceivedAsync(TicketReceivedContext context)
    {
        var claim = _settings.Current.Security.Oidc.LoginClaim;
        if (string.IsNullOrWhiteSpace(claim))
            claim = OidcSettings.DefaultLoginClaim;
        var login = context.Principal?.FindFirst(claim)?.Value;
        // FindByLogin trims the login and compares it case-insensitively; a missing or blank claim
        // yields null and ends in rejection.
        var admin = _auth.FindByLogin(login);
        var address = ClientInfo.Address(context.HttpContext);
        if (admin == null)
        {
            _logger.LogWarning("OIDC sign-in of {Login} rejected: no administrator with this login (claim {Claim})",
                login ?? "(no claim)", claim);
            await _audit.WriteAsync(AuditAction.SignInFailed, login,
                context.Principal?.FindFirst("name")?.Value, address,
                login == null
                    ? $"Вход через OIDC: провайдер не передал claim «{claim}»"
                    : "Вход через OIDC: нет администратора с таким логином");
            context.Response.Redirect("/login?error=oidc-unknown");
            // HandleResponse stops the handler from issuing the cookie, so a rejected user gets no
            // session.
            context.HandleResponse();
            return;
        }

        // SignInAsync records LastLoginUtc and returns claims with the account's security stamp,
        // so AdminAuth.GetCurrent can invalidate this session later.
        context.Principal = await _auth.SignInAsync(admin.Id, AdminSignInMethod.Oidc, context.HttpContext.RequestAborted);
        await _audit.WriteAsync(AuditAction.SignIn, admin, address, "Вход через OIDC");
    }

    private async Task OnRemoteFailure(RemoteFailureContext context)
    {
        _logger.LogWarning(context.Failure, "OIDC sign-in failed");
        await _audit.WriteAsync(AuditAction.SignInFailed, null, null,
            ClientInfo.Address(context.HttpContext), $"Вход через OIDC не удался: {context.Failure?.Message}");
        context.Response.Redirect("/login?error=oidc");
        // Without HandleResponse, the failure would surface as an unhandled exception instead of
        // this redirect.
        context.HandleResponse();
    }
}
