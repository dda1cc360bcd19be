/*
 * Renders the audit-log page as an interactive server component that builds its markup by hand:
 * three filters, a refresh button, a CSV export link, a table of at most one page of records and a
 * pager. A change to any filter goes through ApplyAsync, which calls GoToAsync(0) and then
 * LoadAsync. The pager buttons call GoToAsync with the neighbouring index, and the refresh button
 * calls LoadAsync directly. LoadAsync reads the login list and the requested page from the
 * injected AuditLog, and the _loads counter lets only the most recently started load replace the
 * shown page. The export link is rebuilt from the same filter values on every render.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PilotGoskeyServer.Web;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PilotGoskeyServer.Components.Pages;

// Журнал: вход и выход администраторов, неудачные входы, изменения СНИЛС, настроек, администраторов и
// их прав, отмена заявок. СНИЛС в записях показаны частично.

[Authorize(Policy = AdminPolicies.AuditView)]
[Route("/audit")]
[Audit.InteractiveServerRenderMode]
public class Audit : ComponentBase
{
    /// <summary>
    /// Used for the filter's page size, the range text and the rule that disables the forward
    /// button, so changing it keeps all three consistent.
    /// </summary>
    private const int PageSize = 50;

    [Inject]
    private AuditLog Log { get; set; }

    /// <summary>
    /// Starts as an empty page with a total of 0. Before the first load finishes, the page shows
    /// "Записей нет", an empty range text and both pager buttons disabled.
    /// </summary>
    private AuditPage _page = new(System.Array.Empty<AuditEvent>(), 0);

    // Логины, по которым есть записи: они появляются в раскрывающемся списке по мере работы журнала.
    private IReadOnlyList<string> _logins = System.Array.Empty<string>();

    // Имя значения AuditGroup из раскрывающегося списка; пустая строка значит «всё».
    private string Group { get; set; } = "";

    // Строка из раскрывающегося списка логинов; пустая строка значит «все администраторы».
    private string Login { get; set; } = "";

    /// <summary>
    /// Stays null until the user types. LoadAsync passes it as it is, while the export link trims
    /// it and drops it when blank.
    /// </summary>
    private string Search { get; set; }

    /// <summary>
    /// Zero-based index of the shown page.
    /// </summary>
    private int PageIndex { get; set; }

    // Номер последней начатой загрузки: результат более ранней, закончившейся позже, не показываем.
    private int _loads;

    // Адрес выгрузки с теми же условиями отбора, что на экране; постраничного вывода в файле нет.
    private string ExportUrl
    {
        get
        {
            // Only non-empty values become query parameters, each escaped. For example, Login
            // "ivanov" and Search "  abc " give AuditExport.Path + "?login=ivanov&search=abc".
            // With no filters the bare path is returned.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Group)) parts.Add($"group={System.Uri.EscapeDataString(Group)}");
            if (!string.IsNullOrEmpty(Login)) parts.Add($"login={System.Uri.EscapeDataString(Login)}");
            if (!string.IsNullOrWhiteSpace(Search)) parts.Add($"search={System.Uri.EscapeDataString(Search.Trim())}");
            return parts.Count == 0 ? AuditExport.Path : AuditExport.Path + "?" + string.Join("&", parts);
        }
    }

    /// <summary>
    /// Shows a one-based range of records. With PageIndex 2 and Total 120 it gives 2*50+1 = 101 and
    /// min(150, 120) = 120, so "101–120 из 120".
    /// </summary>
    private string PageText => _page.Total == 0
        ? ""
        : $"{PageIndex * PageSize + 1}–{System.Math.Min((PageIndex + 1) * PageSize, _page.Total)} из {_page.Total}";

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match elements between
    /// renders. Inside loops the same numbers repeat for each item, which is why table rows also
    /// get a key.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Журнал действий — Pilot-Goskey-Server")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h1>Журнал действий</h1>\r\n");
        builder.AddMarkupContent(5, "<p class=\"muted\" style=\"max-width: 760px\">\r\n    Входы и выходы администраторов, неудачные попытки входа, изменения СНИЛС, настроек, администраторов и их прав, отмена заявок.\r\n    СНИЛС в журнале показаны частично.\r\n</p>\r\n\r\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "toolbar");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "field");
        builder.AddMarkupContent(10, "<label for=\"group\">Что</label>\r\n        ");
        builder.OpenElement(11, "select");
        builder.AddAttribute(12, "id", "group");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(Group));
        // The binder assigns the chosen value and then reloads from the first page. Its last
        // argument is the current value used for conversion.
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            Group = value;
            return ApplyAsync();
        }, Group));
        // Marks "value" as the attribute this event updates, so the renderer keeps the browser's
        // selection in step with Group.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(15, "option");
        // The empty value maps to "" in Group, which LoadAsync cannot parse, so no group filter is
        // applied.
        builder.AddAttribute(16, "value");
        builder.AddMarkupContent(17, "Всё");
        builder.CloseElement();
        foreach (var group in System.Enum.GetValues<AuditGroup>())
        {
            builder.OpenElement(18, "option");
            // The enum value is written as the option value, and LoadAsync turns the selected
            // string back into AuditGroup with Enum.TryParse.
            builder.AddAttribute(19, "value", group);
            builder.AddContent(20, AuditLog.GroupText(group));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n    ");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "field");
        builder.AddMarkupContent(24, "<label for=\"login\">Кто</label>\r\n        ");
        builder.OpenElement(25, "select");
        builder.AddAttribute(26, "id", "login");
        builder.AddAttribute(27, "value", BindConverter.FormatValue(Login));
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            Login = value;
            return ApplyAsync();
        }, Login));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(29, "option");
        builder.AddAttribute(30, "value");
        builder.AddMarkupContent(31, "Все");
        builder.CloseElement();
        // Built from _logins, which every load refreshes, so logins that appear while the page is
        // open show up after the next load.
        foreach (var login in _logins)
        {
            builder.OpenElement(32, "option");
            builder.AddAttribute(33, "value", login);
            builder.AddContent(34, login);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n    ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "field");
        builder.AddAttribute(38, "style", "flex: 1; min-width: 260px");
        builder.AddMarkupContent(39, "<label for=\"search\">Поиск</label>\r\n        ");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "id", "search");
        builder.AddAttribute(42, "type", "search");
        builder.AddAttribute(43, "placeholder", "ФИО, логин, адрес, подробности");
        builder.AddAttribute(44, "value", BindConverter.FormatValue(Search));
        // Bound to oninput, so every keystroke starts a new load from page 0. Loads that overlap
        // are resolved by the _loads counter.
        builder.AddAttribute(45, "oninput", EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            Search = value;
            return ApplyAsync();
        }, Search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n    ");

        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "btn");
        // Reloads with the current page and filters unchanged.
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddMarkupContent(50, "Обновить");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n    ");

        builder.OpenElement(52, "a");
        builder.AddAttribute(53, "class", "btn");
        builder.AddAttribute(54, "href", ExportUrl);
        builder.AddAttribute(55, "download");
        // Turns off enhanced navigation for this link, so the browser follows it as an ordinary
        // download instead of the router handling it.
        builder.AddAttribute(56, "data-enhance-nav", "false");
        builder.AddMarkupContent(57, "Выгрузить в CSV");
        builder.CloseElement();
        builder.CloseElement();

        if (_page.Items.Count == 0)
        {
            builder.AddMarkupContent(58, "<div class=\"card muted\">Записей нет</div>");
        }
        else
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "table-wrap");
            builder.OpenElement(61, "table");
            builder.AddMarkupContent(62, "<thead><tr><th>Время</th>\r\n                    <th>Администратор</th>\r\n                    <th>Действие</th>\r\n                    <th>Подробности</th>\r\n                    <th>Адрес</th></tr></thead>\r\n            ");
            builder.OpenElement(63, "tbody");
            foreach (var item in _page.Items)
            {
                builder.OpenElement(64, "tr");
                // Keys each row by record Id so rows are matched by record, not by position, when
                // a reload shifts them.
                builder.SetKey(item.Id);

                builder.OpenElement(65, "td");
                builder.AddAttribute(66, "class", "nowrap");
                // Converts the stored UTC time to the local time zone of the process rendering the
                // page, which for this server-rendered component is the server.
                builder.AddContent(67, item.TimeUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                builder.CloseElement();
                builder.AddMarkupContent(68, "\r\n                        ");

                builder.OpenElement(69, "td");
                // Shows the full name, or the login if there is no name, or a dash if both are
                // missing. The login is repeated underneath only when both are present.
                builder.AddContent(70, item.FullName ?? item.Login ?? "—");
                if (item.FullName != null && item.Login != null)
                {
                    builder.OpenElement(71, "div");
                    builder.AddAttribute(72, "class", "muted");
                    builder.AddContent(73, item.Login);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(74, "\r\n                        ");

                builder.OpenElement(75, "td");
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "badge " + BadgeClass(item.Action));
                builder.AddContent(78, AuditLog.ActionText(item.Action));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(79, "\r\n                        ");

                builder.OpenElement(80, "td");
                builder.AddContent(81, item.Details);
                builder.CloseElement();
                builder.AddMarkupContent(82, "\r\n                        ");

                builder.OpenElement(83, "td");
                builder.AddAttribute(84, "class", "nowrap mono");
                builder.AddContent(85, item.Address);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "pager");

        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "class", "btn");
        // Disabled on the first page, so GoToAsync is never called with -1 from here.
        builder.AddAttribute(90, "disabled", PageIndex == 0);
        builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(PageIndex - 1)));
        builder.AddMarkupContent(92, "Назад");
        builder.CloseElement();
        builder.AddMarkupContent(93, "\r\n    ");

        builder.OpenElement(94, "span");
        builder.AddAttribute(95, "class", "muted");
        builder.AddContent(96, PageText);
        builder.CloseElement();
        builder.AddMarkupContent(97, "\r\n    ");

        builder.OpenElement(98, "button");
        builder.AddAttribute(99, "class", "btn");
        // Disabled once the next page would start at or past the total. With PageIndex 1 and Total
        // 100, 2*50 = 100 >= 100, so it is disabled. With Total 101 it is enabled.
        builder.AddAttribute(100, "disabled", (PageIndex + 1) * PageSize >= _page.Total);
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(PageIndex + 1)));
        builder.AddMarkupContent(102, "Вперёд");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // First load, using the default filters and page 0.
        await LoadAsync();
    }

    private Task ApplyAsync()
    {
        // A filter change alters the result set, so the index is reset to avoid asking for a page
        // beyond the new total.
        return GoToAsync(0);
    }

    private Task GoToAsync(int page)
    {
        // Set before loading because LoadAsync builds the filter from PageIndex.
        PageIndex = page;
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Each call takes the next number before its first await. For example, load A takes 1 and
        // load B takes 2 while A is still waiting.
        var load = ++_loads;
        // Assigned as soon as it arrives, without the counter check that applies to the page.
        _logins = await Log.ListLoginsAsync();
        // An empty or unrecognised group name becomes null, which means no group filter. An empty
        // Login likewise becomes null.
        AuditGroup? group = System.Enum.TryParse(Group, out AuditGroup parsed) ? parsed : null;
        var filter = new AuditFilter(group, string.IsNullOrEmpty(Login) ? null : Login, Search, PageIndex, PageSize);
        var page = await Log.ListAsync(filter);
        // Continuing the example: if B finishes first and shows its page, A later sees 1 != 2 and
        // its result is dropped, so the screen reflects the latest filters.
        if (load == _loads)
            _page = page;
    }

    /// <summary>
    /// Picks the badge style: failed sign-ins get "bad", ordinary sign-ins and sign-outs get
    /// "muted", and every other action gets "active".
    /// </summary>
    private static string BadgeClass(AuditAction action)
    {
        return action switch
        {
            AuditAction.SignInFailed => "bad",
            AuditAction.SignIn or AuditAction.SignOut => "muted",
            _ => "active",
        };
    }

    /// <summary>
    /// Supplies the interactive server render mode through the attribute placed on Audit, so the
    /// page's event handlers run on the server over a live connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
