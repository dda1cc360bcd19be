/*
 * A Blazor admin page at /settings edits three sections of the service settings: Pilot-Server
 * connection, Goskey and the queue. Each section is its own EditForm card bound to a private form
 * model. OnInitializedAsync copies the stored values into those models, leaving the secrets out,
 * and checks the edit right. The certificate list is loaded after the first interactive render.
 * Every check, save and refresh goes through BusyAsync, which checks the edit right again, toggles
 * the busy flag and turns exceptions into the error banner. Saves merge the form into
 * Settings.Current, store the result, write an audit entry with before and after values, then show
 * a result under the card.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PilotGoskeyServer.Components.Shared;
using PilotGoskeyServer.Settings;
using PilotGoskeyServer.Web;

namespace PilotGoskeyServer.Components.Pages;

/// <summary>Страница настроек подключений и очереди</summary>
[SettingsPage.InteractiveServerRenderMode]
[Authorize(Policy = AdminPolicies.SettingsView)]
[Route("/settings")]
public class SettingsPage : ComponentBase
{
    /// <summary>Форма Pilot</summary>
    private readonly PilotForm _pilot = new();

    /// <summary>Форма Госключа</summary>
    private readonly GoskeyForm _goskey = new();

    /// <summary>Форма очереди</summary>
    private readonly QueueForm _queue = new();

    /// <summary>Сертификаты из хранилищ Windows</summary>
    private CertificateList? _certificates;

    /// <summary>Результат проверки Pilot-Server</summary>
    private CheckResult? _pilotResult;

    /// <summary>Результат проверки ЕСИА</summary>
    private CheckResult? _goskeyResult;

    /// <summary>Результат сохранения очереди</summary>
    private CheckResult? _queueResult;

    /// <summary>Идёт проверка или сохранение</summary>
    private bool _busy;

    /// <summary>Можно ли менять настройки</summary>
    private bool _canEdit;

    /// <summary>Сообщение об отказе или сбое на вкладке</summary>
    private string? _error;

    /// <summary>Права и журнал действий администратора</summary>
    [Inject]
    private AdminActivity Activity { get; set; } = default!;

    /// <summary>Проверки подключений и сертификатов</summary>
    [Inject]
    private ServerDiagnostics Diagnostics { get; set; } = default!;

    /// <summary>Хранилище настроек</summary>
    [Inject]
    private ISettingsStore Settings { get; set; } = default!;

    /// <summary>Задан ли пароль Pilot (показываем признак, сам пароль не выводим)</summary>
    private bool HasPilotPassword => !string.IsNullOrEmpty(Settings.Current.Pilot.Password);

    /// <summary>Задан ли API-ключ Госключа</summary>
    private bool HasApiKey => !string.IsNullOrEmpty(Settings.Current.Goskey.ApiKey);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent",
            (RenderFragment)(title => title.AddContent(0, "Настройки — Pilot-Goskey-Server")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "<h1>Настройки</h1>\n");
        builder.AddMarkupContent(3, "<p class=\"muted\">Изменения применяются сразу, перезапуск службы не нужен.</p>");
        // Until CanAsync in OnInitializedAsync completes, _canEdit keeps its default false, so any
        // render before then shows this warning and a disabled fieldset.
        if (!_canEdit)
        {
            builder.AddMarkupContent(4, "<div class=\"message warn\">У вас есть права только на просмотр настроек.</div>");
        }
        // Filled by BusyAsync, either with a refusal or with the innermost exception message of a
        // failed action. It is cleared at the start of the next permitted action.
        if (_error != null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "message bad");
            builder.AddContent(7, _error);
            builder.CloseElement();
        }
        // A disabled fieldset makes the browser disable every input, select and button inside it,
        // so this one attribute makes all three cards read-only. When the value is false, Blazor
        // leaves the attribute out.
        builder.OpenElement(8, "fieldset");
        builder.AddAttribute(9, "class", "plain");
        builder.AddAttribute(10, "disabled", !_canEdit);
        // Each card gets its own outer sequence number. BuildCard opens a region, so the sequence
        // numbers inside each card can restart at 0 without clashing.
        BuildCard(builder, 11, "Pilot-Server", _pilot, SavePilotAsync, BuildPilotForm);
        BuildCard(builder, 12, "Госключ", _goskey, SaveGoskeyAsync, BuildGoskeyForm);
        BuildCard(builder, 13, "Очередь", _queue, SaveQueueAsync, BuildQueueForm);
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // Password and ApiKey are not copied, so those inputs start empty. Their placeholders,
        // driven by HasPilotPassword and HasApiKey, show whether a stored value exists.
        var s = Settings.Current;
        _pilot.Url = s.Pilot.Url;
        _pilot.Login = s.Pilot.Login;
        _goskey.CertificateThumbprint = s.Goskey.CertificateThumbprint;
        _goskey.Contour = s.Goskey.Contour;
        _queue.PollIntervalSeconds = s.Queue.PollIntervalSeconds;
        _queue.MaxParallelJobs = s.Queue.MaxParallelJobs;
        _queue.RetentionDays = s.Queue.RetentionDays;
        _canEdit = await Activity.CanAsync(AdminSection.Settings, AccessLevel.Edit);
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render loads certificates. Later reloads come from the refresh button.
        // Because OnAfterRenderAsync runs only once the circuit is interactive, the page first
        // shows the "reading" text in place of the list.
        if (!firstRender)
        {
            return;
        }
        await LoadCertificatesAsync();
        // OnAfterRenderAsync does not re-render by itself, so without this call the loaded list
        // would not appear until some other event.
        StateHasChanged();
    }

    /// <summary>Читает сертификаты</summary>
    private async Task LoadCertificatesAsync()
    {
        // Task.Run moves the store listing onto a pool thread, so it does not hold the component's
        // synchronisation context while it runs.
        _certificates = await Task.Run(Diagnostics.ListCertificates);
    }

    /// <summary>Перечитывает хранилища сертификатов</summary>
    private Task RefreshCertificatesAsync() => BusyAsync(LoadCertificatesAsync, edit: false);

    /// <summary>Где лежит сертификат</summary>
    private static string LocationText(CertificateInfo certificate)
        => certificate.Location == System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine
            ? "компьютер"
            : "учётная запись службы";

    /// <summary>Сертификат, выбранный в форме</summary>
    private CertificateInfo? SelectedCertificate
        => _certificates?.Certificates.FirstOrDefault(c =>
            string.Equals(c.Thumbprint, _goskey.CertificateThumbprint?.Replace(" ", string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase));

    /// <summary>Pilot так, как он введён в форме, без проверки</summary>
    private PilotSettings PilotFromForm() => new()
    {
        Url = _pilot.Url?.Trim(),
        Login = _pilot.Login?.Trim(),
        // Пустой пароль означает, что он не менялся
        Password = string.IsNullOrEmpty(_pilot.Password) ? Settings.Current.Pilot.Password : _pilot.Password
    };

    /// <summary>Госключ так, как он введён в форме, без проверки</summary>
    private GoskeySettings GoskeyFromForm() => Settings.Current.Goskey with
    {
        ApiKey = string.IsNullOrEmpty(_goskey.ApiKey) ? Settings.Current.Goskey.ApiKey : _goskey.ApiKey.Trim(),
        CertificateThumbprint = _goskey.CertificateThumbprint?.Replace(" ", string.Empty).Trim(),
        Contour = _goskey.Contour
    };

    /// <summary>Адреса Госключа для выбранного в форме контура, только для показа</summary>
    private GoskeySettings GoskeyEndpoints => new() { Contour = _goskey.Contour };

    /// <summary>Проверяет черновик Pilot, не сохраняя его</summary>
    private Task CheckPilotAsync() => BusyAsync(async () =>
    {
        // The check button is type=button, so EditForm validation does not run. The draft from
        // PilotFromForm goes to Diagnostics as typed, with an empty password field replaced by the
        // stored password. Nothing is saved.
        _pilotResult = await Diagnostics.CheckPilotAsync(PilotFromForm());
    }, edit: true);

    /// <summary>Проверяет черновик Госключа, не сохраняя его</summary>
    private Task CheckGoskeyAsync() => BusyAsync(async () =>
    {
        // GoskeyFromForm starts from Settings.Current.Goskey with a with-expression, so Goskey
        // settings not shown on the form carry into the check unchanged. The thumbprint loses its
        // spaces and outer whitespace, so " a1 b2 " becomes "a1b2".
        _goskeyResult = await Diagnostics.CheckGoskeyAsync(GoskeyFromForm());
    }, edit: true);

    /// <summary>Сохраняет настройки Pilot</summary>
    private Task SavePilotAsync() => BusyAsync(async () =>
    {
        // The old section is captured before SaveAsync, so the audit entry can show the value that
        // was replaced.
        var before = Settings.Current.Pilot;
        var after = PilotFromForm();
        // The with-expression replaces only the Pilot section and keeps the Goskey and Queue
        // sections as they are now.
        await Settings.SaveAsync(Settings.Current with { Pilot = after });
        // Пароль в форму не возвращаем
        _pilot.Password = null;
        // If SaveAsync throws, nothing after it runs: no audit entry is written, the typed
        // password stays in the form, and BusyAsync shows the exception message. The password goes
        // through Secret, not Value.
        await Activity.WriteAsync(AuditAction.PilotSettingsChanged,
            new AuditChanges()
                .Value("Адрес", before.Url, after.Url)
                .Value("Логин", before.Login, after.Login)
                .Secret("Пароль", before.Password, after.Password)
                .ToString());
        // Shown under the Pilot card by the Result component in BuildFooter, in the same slot a
        // check result uses.
        _pilotResult = new CheckResult(true, "Сохранено. Служба переподключается к Pilot-Server");
    });

    /// <summary>Сохраняет настройки Госключа</summary>
    private Task SaveGoskeyAsync() => BusyAsync(async () =>
    {
        // The same pattern as SavePilotAsync. An empty API-key field keeps the stored key, and a
        // typed key is trimmed before it is stored.
        var before = Settings.Current.Goskey;
        var after = GoskeyFromForm();
        await Settings.SaveAsync(Settings.Current with { Goskey = after });
        // This clears the key from the form only after a successful save. The placeholder then
        // reports the key as set through HasApiKey.
        _goskey.ApiKey = null;
        // The contour is logged as words through ContourText, so both test and production read as
        // text in the journal instead of enum values.
        await Activity.WriteAsync(AuditAction.GoskeySettingsChanged,
            new AuditChanges()
                .Value("Контур", ContourText(before.Contour), ContourText(after.Contour))
                .Value("Сертификат", before.CertificateThumbprint, after.CertificateThumbprint)
                .Secret("API-ключ", before.ApiKey, after.ApiKey)
                .ToString());
        _goskeyResult = new CheckResult(true, "Сохранено");
    });

    /// <summary>Сохраняет настройки очереди</summary>
    private Task SaveQueueAsync() => BusyAsync(async () =>
    {
        // This runs only from OnValidSubmit, so the Range attributes on QueueForm have already
        // passed. For example, a poll interval of 1 fails Range(2, 300) and this method is never
        // called.
        var before = Settings.Current.Queue;
        // Unlike the other sections, queue settings are built entirely from the form, since all
        // three values are shown and bound there.
        var after = new QueueSettings
        {
            PollIntervalSeconds = _queue.PollIntervalSeconds,
            MaxParallelJobs = _queue.MaxParallelJobs,
            RetentionDays = _queue.RetentionDays
        };
        await Settings.SaveAsync(Settings.Current with { Queue = after });
        await Activity.WriteAsync(AuditAction.QueueSettingsChanged,
            new AuditChanges()
                .Value("Интервал опроса, с", before.PollIntervalSeconds, after.PollIntervalSeconds)
                .Value("Заявок одновременно", before.MaxParallelJobs, after.MaxParallelJobs)
                .Value("Хранить СНИЛС в заявках, дней", before.RetentionDays, after.RetentionDays)
                .ToString());
        _queueResult = new CheckResult(true, "Сохранено");
    });

    /// <summary>Контур словами для журнала</summary>
    private static string ContourText(GoskeyContour contour)
        => contour == GoskeyContour.Test ? "тестовый" : "продуктивный";

    /// <summary>Выполняет действие с блокировкой кнопок</summary>
    private async Task BusyAsync(Func<Task> action, bool edit = true)
    {
        // Edit rights are checked again on every editing action, not only at load, so rights
        // withdrawn while the page is open stop the action. Setting _canEdit to false disables the
        // fieldset on the next render. The refresh button passes edit: false and skips this check.
        if (edit && !await Activity.CanAsync(AdminSection.Settings, AccessLevel.Edit))
        {
            _canEdit = false;
            _error = "Нет прав на изменение настроек";
            return;
        }
        // Only the disabled attributes of the rendered buttons read this flag, and the flag itself
        // does not reject a second call. The message of an earlier failure goes.
        _error = null;
        // An EventCallback handler re-renders the component when it first yields and again when it
        // finishes, so the disabled buttons appear while the action awaits and come back after it.
        _busy = true;
        try
        {
            // If the action throws, its message is shown instead of the result, and the finally
            // still clears the flag so the buttons come back.
            await action();
        }
        catch (Exception e)
        {
            // GetBaseException walks down InnerException to the innermost one, so a wrapped
            // failure shows the root message instead of the wrapper's.
            _error = e.GetBaseException().Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Карточка с заголовком и формой</summary>
    private void BuildCard(RenderTreeBuilder builder, int sequence, string title, object model, Func<Task> submit,
        RenderFragment content)
    {
        // The region scopes the sequence numbers 0 to 7 below, so the same numbers are reused in
        // every card.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, title);
        builder.CloseElement();
        builder.OpenComponent<EditForm>(4);
        builder.AddComponentParameter(5, "Model", model);
        // EditForm calls this only after the validators report no errors. The submit delegate is
        // the section's save method wrapped in an EventCallback on this component, which
        // re-renders it afterwards.
        builder.AddComponentParameter(6, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, submit));
        // The EditContext argument is ignored. DataAnnotationsValidator has to sit inside the
        // EditForm to receive its cascading EditContext and check the model's attributes.
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment<EditContext>)(_ => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(0);
            form.CloseComponent();
            // content is the section's field builder, such as BuildPilotForm, passed as a
            // RenderFragment.
            form.AddContent(1, content);
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Поля формы Pilot</summary>
    private void BuildPilotForm(RenderTreeBuilder builder)
    {
        BuildField(builder, 0, "pilot-url", "Адрес подключения к Pilot-Server с указанием базы данных", field =>
        {
            // The id reaches the input element, which matches the label's for attribute written by
            // BuildField, so clicking the label focuses the input.
            BuildTextInput(field, 0, _pilot.Url, value => _pilot.Url = value, () => _pilot.Url,
                ("id", "pilot-url"), ("placeholder", "http://server:5545/database"));
            BuildValidationMessage(field, 1, () => _pilot.Url);
        });
        BuildField(builder, 1, "pilot-login", "Логин учётной записи службы", field =>
        {
            BuildTextInput(field, 0, _pilot.Login, value => _pilot.Login = value, () => _pilot.Login,
                ("id", "pilot-login"), ("autocomplete", "off"));
            BuildValidationMessage(field, 1, () => _pilot.Login);
        });
        BuildField(builder, 2, "pilot-password", "Пароль", field =>
        {
            // autocomplete=new-password asks the browser not to fill in a saved password.
            // Otherwise an auto-filled value would be taken as a change and replace the stored one
            // on save.
            BuildTextInput(field, 0, _pilot.Password, value => _pilot.Password = value, () => _pilot.Password,
                ("id", "pilot-password"), ("type", "password"), ("autocomplete", "new-password"),
                ("placeholder", HasPilotPassword ? "задан; оставьте пустым, чтобы не менять" : ""));
            field.AddMarkupContent(1,
                "<span class=\"hint\">Учётная запись должна быть администратором базы Pilot, иначе служба не подключится.</span>");
        });
        // The footer's sequence follows the three fields. Its check button runs CheckPilotAsync on
        // the draft, and its submit button saves.
        BuildFooter(builder, 3, _pilotResult, "Проверить подключение", CheckPilotAsync);
    }

    /// <summary>Поля формы Госключа</summary>
    private void BuildGoskeyForm(RenderTreeBuilder builder)
    {
        BuildField(builder, 0, "api-key", "API-ключ", field =>
        {
            BuildTextInput(field, 0, _goskey.ApiKey, value => _goskey.ApiKey = value, () => _goskey.ApiKey,
                ("id", "api-key"), ("type", "password"), ("autocomplete", "off"),
                ("placeholder", HasApiKey ? "задан; оставьте пустым, чтобы не менять" : ""));
        });
        BuildField(builder, 1, "contour", "Контур Госключа", field =>
        {
            // A hand-built select, not an InputSelect, so the contour is bound without an
            // EditContext field. The value attribute, the onchange binder and
            // SetUpdatesAttributeName together give two-way binding like @bind.
            field.OpenElement(0, "select");
            field.AddAttribute(1, "id", "contour");
            field.AddAttribute(2, "value", BindConverter.FormatValue(_goskey.Contour));
            field.AddAttribute(3, "onchange",
                EventCallback.Factory.CreateBinder<GoskeyContour>(this, value => _goskey.Contour = value, _goskey.Contour));
            field.SetUpdatesAttributeName("value");
            field.OpenElement(4, "option");
            field.AddAttribute(5, "value", GoskeyContour.Production);
            field.AddContent(6, "Продуктивный");
            field.CloseElement();
            field.OpenElement(7, "option");
            field.AddAttribute(8, "value", GoskeyContour.Test);
            field.AddContent(9, "Тестовый");
            field.CloseElement();
            field.CloseElement();
            // The warning follows the contour chosen in the form, not the stored one, so it
            // appears as soon as Test is selected, before saving.
            if (_goskey.Contour == GoskeyContour.Test)
            {
                field.AddMarkupContent(10,
                    "<span class=\"validation-message\">Заявки уходят на тестовый стенд ЕПГУ и ЕСИА. " +
                    "Используйте его только для проверки: API-ключ и сертификат должны быть выданы для тестового контура.</span>");
            }
            field.AddMarkupContent(11,
                "<span class=\"hint\">Служба опрашивает заявки в работе в том контуре, который выбран сейчас. " +
                "Переключайте контур, когда в очереди нет заявок в работе, иначе они не найдутся.</span>");
        });
        BuildField(builder, 2, "certificate", "Обезличенный сертификат УКЭП организации", field =>
        {
            // The list is null until the first-render load finishes. The two branches use
            // different sequence numbers, so the placeholder is swapped for the list rather than
            // patched in place.
            if (_certificates == null)
            {
                field.AddMarkupContent(0, "<span class=\"muted\">Чтение сертификатов...</span>");
            }
            else
            {
                BuildCertificateChoice(field, 1, _certificates);
            }
            BuildValidationMessage(field, 2, () => _goskey.CertificateThumbprint);
        });

        // The summary shows the organisation of the certificate whose thumbprint matches the form
        // value, ignoring spaces and case. It shows "—" when nothing matches or the list is not
        // loaded yet.
        builder.OpenElement(3, "dl");
        builder.AddAttribute(4, "class", "kv");
        builder.AddAttribute(5, "style", "margin: 0 0 14px");
        builder.AddMarkupContent(6, "<dt>Организация</dt>");
        builder.OpenElement(7, "dd");
        builder.AddContent(8, SelectedCertificate?.Organisation.Name ?? "—");
        builder.CloseElement();
        builder.AddMarkupContent(9, "<dt>ИНН</dt>");
        builder.OpenElement(10, "dd");
        builder.AddContent(11, SelectedCertificate?.Organisation.Inn ?? "—");
        builder.CloseElement();
        builder.AddMarkupContent(12, "<dt>Адрес ЕПГУ</dt>");
        builder.OpenElement(13, "dd");
        builder.OpenElement(14, "code");
        // GoskeyEndpoints is a GoskeySettings holding only the form's Contour, so these addresses
        // follow the select before anything is saved.
        builder.AddContent(15, GoskeyEndpoints.EpguBaseUrl);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "<dt>Адрес ЕСИА</dt>");
        builder.OpenElement(17, "dd");
        builder.OpenElement(18, "code");
        builder.AddContent(19, GoskeyEndpoints.EsiaHost);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        BuildFooter(builder, 20, _goskeyResult, "Проверить доступ к ЕСИА", CheckGoskeyAsync);
    }

    /// <summary>Выбор сертификата из доступных службе</summary>
    private void BuildCertificateChoice(RenderTreeBuilder builder, int sequence, CertificateList certificates)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "id", "certificate");
        // The select's value is the form thumbprint as it stands. The manual input below edits the
        // same property, so the select and the text field stay in step.
        builder.AddAttribute(2, "value", BindConverter.FormatValue(_goskey.CertificateThumbprint));
        builder.AddAttribute(3, "onchange",
            EventCallback.Factory.CreateBinder(this, (string? value) => _goskey.CertificateThumbprint = value,
                _goskey.CertificateThumbprint));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(4, "option");
        builder.AddAttribute(5, "value", "");
        builder.AddContent(6, "— выберите —");
        builder.CloseElement();
        foreach (var certificate in certificates.Certificates)
        {
            builder.OpenElement(7, "option");
            builder.AddAttribute(8, "value", certificate.Thumbprint);
            // Certificates without a private key are listed so they stay visible, but as disabled
            // options they cannot be picked from the select.
            builder.AddAttribute(9, "disabled", !certificate.HasPrivateKey);
            // The expiry is converted to the server's local time and printed as day.month.year,
            // followed by the store location from LocationText.
            builder.AddContent(10,
                $"{certificate.Subject} — до {certificate.NotAfter.ToLocalTime():dd.MM.yyyy} · {LocationText(certificate)}" +
                (certificate.HasPrivateKey ? "" : " (нет закрытого ключа)"));
            builder.CloseElement();
        }
        // Сохранённый отпечаток, которого служба не видит, всё равно показываем
        if (!string.IsNullOrEmpty(_goskey.CertificateThumbprint)
            && certificates.Certificates.All(c =>
                !string.Equals(c.Thumbprint, _goskey.CertificateThumbprint, StringComparison.OrdinalIgnoreCase)))
        {
            // This option lets the select keep showing a stored thumbprint whose certificate is
            // not in the list. Without it, the select would have no matching option for the saved
            // value.
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value", _goskey.CertificateThumbprint);
            builder.AddContent(13, _goskey.CertificateThumbprint + " (службе не доступен)");
            builder.CloseElement();
        }
        builder.CloseElement();

        // A listing error takes precedence. The "no certificates" message appears only when the
        // listing succeeded and returned an empty list.
        if (certificates.Error != null)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "validation-message");
            builder.AddContent(16, certificates.Error);
            builder.CloseElement();
        }
        else if (certificates.Certificates.Count == 0)
        {
            builder.AddMarkupContent(17,
                "<span class=\"validation-message\">Службе не доступен ни один сертификат. " +
                "Установите сертификат организации для компьютера или запустите службу под учётной записью, " +
                "у которой он установлен.</span>");
        }

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "hint");
        builder.AddContent(20,
            "Показаны сертификаты, которые доступны службе: установленные для компьютера и для учётной записи «");
        builder.AddContent(21, ServerDiagnostics.ServiceAccount);
        builder.AddContent(22,
            "», под которой она работает. Сертификаты, установленные только для вашего пользователя, служба не видит.");
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "btn");
        // The refresh button is disabled while any action runs. It goes through BusyAsync with
        // edit: false, so a failed listing also ends up in the error banner.
        builder.AddAttribute(27, "disabled", _busy);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshCertificatesAsync));
        builder.AddContent(29, "Обновить список");
        builder.CloseElement();
        builder.CloseElement();

        // The manual field writes the same CertificateThumbprint property, so a thumbprint the
        // service cannot list can still be entered. Spaces in it are removed only when the draft
        // is built for a check or a save.
        builder.OpenElement(30, "details");
        builder.AddMarkupContent(31, "<summary>Указать отпечаток вручную</summary>");
        BuildTextInput(builder, 32, _goskey.CertificateThumbprint, value => _goskey.CertificateThumbprint = value,
            () => _goskey.CertificateThumbprint,
            ("class", "mono"), ("placeholder", "Отпечаток SHA-1"));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Поля формы очереди</summary>
    private void BuildQueueForm(RenderTreeBuilder builder)
    {
        BuildField(builder, 0, "poll", "Интервал опроса статуса в Госключе, секунд", field =>
        {
            BuildNumberInput(field, 0, "poll", _queue.PollIntervalSeconds,
                value => _queue.PollIntervalSeconds = value, () => _queue.PollIntervalSeconds);
            BuildValidationMessage(field, 1, () => _queue.PollIntervalSeconds);
        });
        BuildField(builder, 1, "parallel", "Сколько заявок обрабатывать одновременно", field =>
        {
            BuildNumberInput(field, 0, "parallel", _queue.MaxParallelJobs,
                value => _queue.MaxParallelJobs = value, () => _queue.MaxParallelJobs);
            BuildValidationMessage(field, 1, () => _queue.MaxParallelJobs);
        });
        BuildField(builder, 2, "retention", "Хранить СНИЛС в завершённых заявках, дней", field =>
        {
            BuildNumberInput(field, 0, "retention", _queue.RetentionDays,
                value => _queue.RetentionDays = value, () => _queue.RetentionDays);
            BuildValidationMessage(field, 1, () => _queue.RetentionDays);
        });
        // Passing null for the check hides the check button, so the queue card only has Save.
        BuildFooter(builder, 3, _queueResult, null, null);
    }

    /// <summary>Поле формы с подписью</summary>
    private static void BuildField(RenderTreeBuilder builder, int sequence, string id, string label, RenderFragment content)
    {
        // The label's for attribute points at the id that the caller gives the input, such as
        // "pilot-url". Labels match their inputs only when the caller passes the same id to the
        // input builder.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.AddContent(5, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Текстовое поле, привязанное к свойству формы</summary>
    private void BuildTextInput(RenderTreeBuilder builder, int sequence, string? value, Action<string?> setValue,
        Expression<Func<string?>> valueExpression, params (string Name, object Value)[] attributes)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputText>(0);
        // InputText accepts unmatched parameters as extra attributes for its input element, so id,
        // type, placeholder and autocomplete pass through here. Reusing sequence 1 inside the loop
        // is allowed for repeated attributes of one component.
        foreach (var (name, attributeValue) in attributes)
        {
            builder.AddComponentParameter(1, name, attributeValue);
        }
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string?>(this, setValue));
        // ValueExpression tells the EditContext which model property this input edits. Validation
        // state and CSS classes attach to that field, and it must name the same property as the
        // matching ValidationMessage.
        builder.AddComponentParameter(4, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>Числовое поле, привязанное к свойству формы</summary>
    private void BuildNumberInput(RenderTreeBuilder builder, int sequence, string id, int value, Action<int> setValue,
        Expression<Func<int>> valueExpression)
    {
        builder.OpenRegion(sequence);
        // InputNumber<int> parses the typed text. Text that does not parse is reported as a
        // validation error for the field instead of being written to the model, which blocks
        // OnValidSubmit.
        builder.OpenComponent<InputNumber<int>>(0);
        builder.AddComponentParameter(1, "id", id);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
        builder.AddComponentParameter(4, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>Сообщение проверки для поля</summary>
    private static void BuildValidationMessage<T>(RenderTreeBuilder builder, int sequence, Expression<Func<T>> field)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<ValidationMessage<T>>(0);
        // For must name the same property as the input's ValueExpression. Otherwise the messages
        // produced for that field are not shown here.
        builder.AddComponentParameter(1, "For", field);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>Результат и кнопки формы</summary>
    private void BuildFooter(RenderTreeBuilder builder, int sequence, CheckResult? result, string? checkText,
        Func<Task>? check)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Result>(0);
        // The value is null before the first check or save in the section, and the Result
        // component receives it as is.
        builder.AddComponentParameter(1, "Value", result);
        builder.CloseComponent();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "buttons");
        if (check != null)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "btn");
            builder.AddAttribute(7, "disabled", _busy);
            // type=button keeps this button from submitting the EditForm, so a check neither runs
            // validation nor saves.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, check));
            builder.AddContent(9, checkText);
            builder.CloseElement();
        }
        builder.OpenElement(10, "button");
        // The only submit button in the card. Clicking it makes the EditForm validate the model
        // and call OnValidSubmit only when there are no errors.
        builder.AddAttribute(11, "type", "submit");
        builder.AddAttribute(12, "class", "btn primary");
        builder.AddAttribute(13, "disabled", _busy);
        builder.AddContent(14, "Сохранить");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Форма Pilot</summary>
    private sealed class PilotForm
    {
        /// <summary>Адрес</summary>
        [Required(ErrorMessage = "Укажите адрес"), Url(ErrorMessage = "Укажите адрес вида http://server:5545/database")]
        public string? Url { get; set; }

        /// <summary>Логин</summary>
        [Required(ErrorMessage = "Укажите логин")]
        public string? Login { get; set; }

        /// <summary>Пароль</summary>
        public string? Password { get; set; }
    }

    /// <summary>Форма Госключа</summary>
    private sealed class GoskeyForm
    {
        /// <summary>API-ключ</summary>
        public string? ApiKey { get; set; }

        /// <summary>Контур</summary>
        public GoskeyContour Contour { get; set; }

        /// <summary>Отпечаток сертификата</summary>
        [Required(ErrorMessage = "Выберите сертификат")]
        public string? CertificateThumbprint { get; set; }
    }

    /// <summary>Форма настроек очереди</summary>
    private sealed class QueueForm
    {
        /// <summary>Интервал опроса</summary>
        [Range(2, 300, ErrorMessage = "От 2 до 300 секунд")]
        public int PollIntervalSeconds { get; set; }

        /// <summary>Заявок одновременно</summary>
        [Range(1, 32, ErrorMessage = "От 1 до 32")]
        public int MaxParallelJobs { get; set; }

        /// <summary>Срок хранения СНИЛС в завершённых заявках</summary>
        [Range(1, 3650, ErrorMessage = "От 1 до 3650 дней")]
        public int RetentionDays { get; set; }
    }

    /// <summary>Интерактивный серверный режим отрисовки страницы</summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <inheritdoc />
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
