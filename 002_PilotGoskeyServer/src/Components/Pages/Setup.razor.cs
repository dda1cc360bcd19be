/*
 * Blazor page that creates the first administrator account and signs it in. On initialization it
 * supplies an empty form model and asks FirstRunMiddleware whether setup may run for this request.
 * On submit it re-checks that flag and that no admins exist yet, then compares the password with
 * its confirmation. It then creates the account, audits the creation, issues the cookie sign-in,
 * audits that too, and navigates to /settings. Errors from the password comparison and from
 * CreateAsync reach the user through _error.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using PilotGoskeyServer.Components.Layout;
using PilotGoskeyServer.Web;

namespace PilotGoskeyServer.Components.Pages
{
    /// <summary>
    /// Первоначальная настройка: создание первого администратора. Доступна анонимно,
    /// но только пока в системе нет ни одного администратора, и — по умолчанию — только
    /// с localhost.
    /// </summary>
    [AllowAnonymous]
    [Route("/setup")]
    [Layout(typeof(CenteredLayout))]
    public partial class Setup : ComponentBase
    {
        /// <summary>
        /// SubmitAsync dereferences this with ! for the cookie sign-in, so the submit path needs a
        /// live HTTP request context.
        /// </summary>
        [CascadingParameter] private HttpContext? HttpContext { get; set; }
        [Inject] private AdminAuth Auth { get; set; } = default!;
        [Inject] private AuditLog Audit { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private IConfiguration Configuration { get; set; } = default!;

        /// <summary>
        /// Bound from the posted form on submit; on a plain GET nothing is posted, which is why
        /// OnInitialized fills it.
        /// </summary>
        [SupplyParameterFromForm]
        private SetupModel? Input { get; set; }

        private bool _allowed;
        private string? _error;

        protected override void OnInitialized()
        {
            // ??= keeps posted values and only creates a blank model, with login "admin", when
            // nothing was posted.
            Input ??= new SetupModel();
            // SubmitAsync reads this flag rather than re-evaluating the request.
            _allowed = FirstRunMiddleware.IsSetupAllowed(HttpContext, Configuration);
        }

        private async Task SubmitAsync()
        {
            // Re-checking HasAdmins blocks a second first admin from a form posted after setup
            // already finished.
            if (!_allowed || Auth.HasAdmins) return;

            if (Input!.Password != Input.Confirm)
            {
                _error = "Пароли не совпадают";
                return;
            }

            AdminAccount admin;
            try
            {
                admin = await Auth.CreateAsync(Input.Login, Input.FullName, Input.Password, null);
            }
            catch (ArgumentException ex)
            {
                // The exception text is shown to the user unchanged.
                _error = ex.Message;
                return;
            }

            var address = ClientInfo.Address(HttpContext);
            await Audit.WriteAsync(AuditAction.AdminCreated, admin, address,
                $"Первый администратор {admin.FullName} ({admin.Login}) создан при первоначальной настройке");

            var principal = await Auth.SignInAsync(admin.Id, AdminSignInMethod.Password);
            // The principal comes from Auth.SignInAsync before the cookie is written, and the
            // sign-in audit runs only after both succeed.
            await HttpContext!.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
            await Audit.WriteAsync(AuditAction.SignIn, admin, address, "Вход по паролю");

            Navigation.NavigateTo("/settings");
        }

        private sealed class SetupModel
        {
            /// <summary>
            /// The length bounds for login and password come from AdminAuth constants.
            /// </summary>
            [Required(ErrorMessage = "Введите логин"), MaxLength(AdminAuth.MaxLoginLength, ErrorMessage = "Логин слишком длинный")]
            public string Login { get; set; } = "admin";

            [Required(ErrorMessage = "Введите ФИО")]
            public string FullName { get; set; } = default!;

            [Required(ErrorMessage = "Введите пароль"), MinLength(AdminAuth.MinPasswordLength, ErrorMessage = "Пароль слишком короткий")]
            public string Password { get; set; } = default!;

            [Required(ErrorMessage = "Повторите пароль")]
            public string Confirm { get; set; } = default!;
        }
    }
}
