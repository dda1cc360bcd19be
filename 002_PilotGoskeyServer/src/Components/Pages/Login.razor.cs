/*
 * Serves the administrator sign-in page, offering a password form, an OIDC link, or a hint when
 * neither is possible. OnInitialized decides once per request whether password sign-in is allowed
 * for this caller, and that flag drives both the rendering and the check inside SubmitAsync. A
 * posted form binds back into Input, SubmitAsync passes the credentials to AdminAuth, and each
 * outcome is written to the audit log. On success it issues the authentication cookie and
 * redirects to a local return address or the root. Error codes passed in the query string from
 * OIDC become messages, but a local submit error takes precedence over them.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using PilotGoskeyServer.Components.Layout;
using PilotGoskeyServer.Settings;
using PilotGoskeyServer.Web;

namespace PilotGoskeyServer.Components.Pages;

/// <summary>Вход в консоль: по паролю (только с сервера) или через OIDC.</summary>
[AllowAnonymous]
[Microsoft.AspNetCore.Components.Layout(typeof(CenteredLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    /// <summary>
    /// Supplies the caller's address and the sign-in target for the cookie; SubmitAsync assumes it
    /// is present when it calls SignInAsync.
    /// </summary>
    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Filled from the posted form named "login"; on a plain GET it stays null until OnInitialized
    /// creates an empty model.
    /// </summary>
    [SupplyParameterFromForm] private LoginModel? Input { get; set; }

    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery] private string? ReturnUrl { get; set; }

    /// <summary>
    /// Only the codes "oidc-unknown" and "oidc" turn into a message; any other value shows nothing.
    /// </summary>
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery] private string? Error { get; set; }

    [Inject] private AuditLog Audit { get; set; } = default!;

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    [Inject] private ISettingsStore Settings { get; set; } = default!;

    [Inject] private AdminAuth Auth { get; set; } = default!;

    /// <summary>
    /// Set only by SubmitAsync, and shown in place of any query-string error.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Computed once in OnInitialized and reused by both the render method and SubmitAsync.
    /// </summary>
    private bool _passwordAllowed;

    /// <summary>Сообщение об ошибке входа, в том числе причина отказа при возврате из OIDC.</summary>
    private string? Message => _error ?? Error switch
    {
        "oidc-unknown" => "Вы вошли через OIDC, но среди администраторов Pilot-Goskey-Server нет вашего логина. " +
                          "Обратитесь к администратору службы",
        "oidc" => "Не удалось войти через OIDC. Подробности — в журнале службы",
        _ => null
    };

    /// <summary>
    /// Reads the current settings on each use, so an OIDC configuration change shows on the next
    /// render without a restart.
    /// </summary>
    private bool OidcActive => Settings.Current.Security.Oidc.IsActive;

    /// <summary>
    /// An empty or whitespace-only configured label falls back to the default text.
    /// </summary>
    private string OidcButtonText => string.IsNullOrWhiteSpace(Settings.Current.Security.Oidc.ButtonText)
        ? "Войти через OIDC"
        : Settings.Current.Security.Oidc.ButtonText;

    /// <summary>Куда после входа вернуться: только свои ссылки, иначе на главную.</summary>
    private string OidcUrl => AdminAuth.IsLocalUrl(ReturnUrl)
        ? AdminOidc.LoginPath + "?returnUrl=" + Uri.EscapeDataString(ReturnUrl!)
        : AdminOidc.LoginPath;

    /// <summary>
    /// With password sign-in allowed, the page shows the form, plus a secondary OIDC button if OIDC
    /// is active. Without it, the page shows either a primary OIDC button alone or, when OIDC is
    /// inactive, a hint to sign in on the server.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent),
            (RenderFragment)(title => title.AddContent(2, "Вход — Pilot-Goskey-Server")));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "<h2>Вход администратора</h2>");

        if (Message != null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "message bad");
            builder.AddContent(7, Message);
            builder.CloseElement();
        }

        if (_passwordAllowed)
        {
            builder.OpenComponent<EditForm>(8);
            builder.AddComponentParameter(9, nameof(EditForm.Model), Input);
            builder.AddComponentParameter(10, nameof(EditForm.FormName), "login");
            builder.AddComponentParameter(11, nameof(EditForm.OnSubmit), EventCallback.Factory.Create<EditContext>(this, SubmitAsync));
            builder.AddComponentParameter(12, "method", "post");
            // The field markup does not use the EditContext the form passes in; it binds straight
            // to Input.
            builder.AddComponentParameter(13, nameof(EditForm.ChildContent), (RenderFragment<EditContext>)(_ => RenderFields));
            builder.CloseComponent();
        }
        else if (!OidcActive)
        {
            // This hint is shown only when neither sign-in path is open to this caller.
            builder.AddMarkupContent(37, "<p class=\"muted\">\r\n        С этого компьютера можно войти только через OIDC, но он ещё не настроен. Войдите по паролю на сервере\r\n        <span class=\"mono\">http://localhost:5580</span> и настройте OIDC на странице «Администраторы».\r\n    </p>");
        }

        if (OidcActive)
        {
            builder.OpenElement(38, "div");
            // When the OIDC button is the only way in, it is styled as the primary action and its
            // wrapper gets no extra class.
            builder.AddAttribute(39, "class", _passwordAllowed ? "login-alt" : "");
            builder.OpenElement(40, "a");
            builder.AddAttribute(41, "class", "btn " + (_passwordAllowed ? "" : "primary"));
            builder.AddAttribute(42, "style", "display: block; text-align: center");
            builder.AddAttribute(43, "href", OidcUrl);
            builder.AddContent(44, OidcButtonText);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Its sequence numbers continue from those in BuildRenderTree (14 to 36), so they must not
    /// clash with the numbers used there.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "field");
        builder.AddMarkupContent(16, "<label for=\"login\">Логин</label>");
        builder.OpenComponent<InputText>(17);
        builder.AddComponentParameter(18, "id", "login");
        builder.AddComponentParameter(19, "autocomplete", "username");
        builder.AddComponentParameter(20, "autofocus", true);
        builder.AddComponentParameter(21, nameof(InputText.Value), Input!.Login);
        builder.AddComponentParameter(22, nameof(InputText.ValueChanged),
            EventCallback.Factory.Create<string?>(this, value => Input!.Login = value));
        // InputText requires a ValueExpression to identify the bound field, and it throws without
        // one.
        builder.AddComponentParameter(23, nameof(InputText.ValueExpression), (Expression<Func<string?>>)(() => Input!.Login));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "field");
        builder.AddMarkupContent(27, "<label for=\"password\">Пароль</label>");
        builder.OpenComponent<InputText>(28);
        builder.AddComponentParameter(29, "id", "password");
        builder.AddComponentParameter(30, "type", "password");
        builder.AddComponentParameter(31, "autocomplete", "current-password");
        builder.AddComponentParameter(32, nameof(InputText.Value), Input!.Password);
        builder.AddComponentParameter(33, nameof(InputText.ValueChanged),
            EventCallback.Factory.Create<string?>(this, value => Input!.Password = value));
        builder.AddComponentParameter(34, nameof(InputText.ValueExpression), (Expression<Func<string?>>)(() => Input!.Password));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(36, "<button type=\"submit\" class=\"btn primary\">Войти</button>");
    }

    protected override void OnInitialized()
    {
        // Keeps the posted model when the form is being submitted, and otherwise creates an empty
        // one for the form to bind to.
        Input ??= new LoginModel();
        // Вход по паролю разрешён только на самом сервере
        _passwordAllowed = AdminAuth.IsPasswordSignInAllowed(HttpContext);
    }

    private async Task SubmitAsync()
    {
        // The client address is taken first, so that every audit entry below can record it.
        var address = ClientInfo.Address(HttpContext);
        var password = Input!.Password;
        // The password is cleared on the model before any branch, so a re-rendered form never
        // sends it back to the browser.
        Input.Password = null;
        var login = Input.Login?.Trim();
        // The known administrator is looked up only to enrich the audit entries with the stored
        // login and full name; the login decision itself comes from TryLoginAsync.
        var known = Auth.FindByLogin(login);

        // A form post can reach this method even when the form was not rendered, so the
        // server-only rule is enforced again here and recorded as a failed sign-in.
        if (!_passwordAllowed)
        {
            await Audit.WriteAsync(AuditAction.SignInFailed, known?.Login ?? login, known?.FullName, address, "Вход по паролю не с сервера запрещён");
            _error = "Вход по паролю возможен только на сервере. Войдите через OIDC";
            return;
        }

        var (result, principal) = await Auth.TryLoginAsync(login, password, address);
        switch (result)
        {
            case AdminLoginResult.Success:
                // Issues the cookie for the cookie authentication scheme from the principal
                // returned on success.
                await HttpContext!.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal!);
                await Audit.WriteAsync(AuditAction.SignIn, known, address, "Вход по паролю");
                // Only a local return address is followed; anything else goes to the root.
                Navigation.NavigateTo(AdminAuth.IsLocalUrl(ReturnUrl) ? ReturnUrl! : "/");
                break;

            case AdminLoginResult.LockedOut:
                await Audit.WriteAsync(AuditAction.SignInFailed, known?.Login ?? login, known?.FullName, address,
                    "Вход заблокирован на минуту после 5 неудачных попыток");
                _error = "Слишком много неудачных попыток. Попробуйте через минуту";
                break;

            default:
                // The audit entry records the exact reason, such as an unknown login, a wrong
                // password or no password set, while the user sees one generic message for all of
                // them.
                await Audit.WriteAsync(AuditAction.SignInFailed, known?.Login ?? login, known?.FullName, address,
                    known is null ? "Неизвестный логин" : known.HasPassword ? "Неверный пароль" : "У администратора нет пароля");
                _error = "Неверный логин или пароль";
                break;
        }
    }

    /// <summary>Анкета входа: логин и пароль.</summary>
    private sealed class LoginModel
    {
        public string? Login { get; set; }

        public string? Password { get; set; }
    }
}
