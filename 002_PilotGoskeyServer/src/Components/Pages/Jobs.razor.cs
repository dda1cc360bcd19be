/*
 * Renders the signing-queue admin page, builds a filtered, paged request from its controls and
 * shows one page of job summaries. The filter and search can arrive from the query string, while
 * the date range and page index live only in the component. Every control change goes through
 * ApplyAsync, which resets to the first page and calls RefreshAsync. The pager goes through
 * GoToAsync instead. RefreshAsync turns the current state into a JobFilter, asks Queue for one
 * page and replaces _page, which the render method then draws.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PilotGoskeyServer.Components.Shared;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Web;

namespace PilotGoskeyServer.Components.Pages;

/// <summary>Очередь подписания: фильтр по состоянию и датам, поиск, страницы по 50.</summary>
[Authorize(Policy = AdminPolicies.JobsView)]
[Route("/jobs")]
[RenderModeInteractiveServer]
public class Jobs : LiveComponentBase
{
    /// <summary>
    /// Used for the request size, the range shown in PageText and the disabling of the Next button,
    /// so changing it changes all three together.
    /// </summary>
    private const int PageSize = 50;

    /// <summary>
    /// Starts empty, so until the first RefreshAsync finishes the page shows "Заявок не найдено"
    /// and the pager reads "0 заявок".
    /// </summary>
    private JobPage _page = new(Array.Empty<JobSummary>(), 0);
    /// <summary>
    /// Holds the calendar date exactly as picked in the date input, with no time zone; RefreshAsync
    /// converts it to a UTC bound.
    /// </summary>
    private DateTime? _from;
    private DateTime? _to;

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>Фильтр из ссылки: active, problems, completed или название состояния.</summary>
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "filter")]
    public string? Filter { get; set; }

    /// <summary>Поиск из ссылки.</summary>
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "q")]
    public string? Search { get; set; }

    /// <summary>
    /// Zero-based page number; it is only changed by ApplyAsync (reset to 0) and GoToAsync (clamped
    /// at 0).
    /// </summary>
    private int PageIndex { get; set; }

    /// <summary>
    /// For PageIndex 1 and Total 120 this gives 51–100 из 120; for PageIndex 2 the upper end is
    /// capped by Total, giving 101–120 из 120.
    /// </summary>
    private string PageText => _page.Total == 0
        ? "0 заявок"
        : $"{PageIndex * PageSize + 1}–{Math.Min((PageIndex + 1) * PageSize, _page.Total)} из {_page.Total}";

    /// <summary>
    /// Sequence numbers are hand-written constants tied to source positions; the loops reuse the
    /// same numbers on each pass, and renumbering changes how the renderer diffs old and new trees.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent),
            (RenderFragment)(title => title.AddContent(2, "Очередь — Pilot-Goskey-Server")));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "<h1>Очередь</h1>");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "toolbar");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "field");
        builder.AddMarkupContent(9, "<label for=\"filter\">Состояние</label>");
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "id", "filter");
        builder.AddAttribute(12, "value", BindConverter.FormatValue(Filter));
        // The binder writes the new value straight into Filter and refreshes; the address bar is
        // not updated, so the query-string value comes back only when the page is loaded again.
        builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this,
            async (string? value) => { Filter = value; await ApplyAsync(); }, Filter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(14, "option");
        // The empty value sets Filter to an empty string, which StatesFor cannot parse, so it
        // yields null and the request is not limited by state.
        builder.AddAttribute(15, "value");
        builder.AddContent(16, "Все");
        builder.CloseElement();
        builder.OpenElement(18, "option");
        builder.AddAttribute(19, "value", "active");
        builder.AddContent(20, "В работе");
        builder.CloseElement();
        builder.OpenElement(22, "option");
        builder.AddAttribute(23, "value", "problems");
        builder.AddContent(24, "Проблемные");
        builder.CloseElement();
        builder.OpenElement(26, "option");
        builder.AddAttribute(27, "value", "completed");
        builder.AddContent(28, "Завершены успешно");
        builder.CloseElement();
        // Each enum member gets an option whose value is the member name, which StatesFor parses
        // back into a single-state filter.
        foreach (var state in Enum.GetValues<SigningJobState>())
        {
            builder.OpenElement(29, "option");
            builder.AddAttribute(30, "value", state.ToString());
            builder.AddContent(31, "— ");
            builder.AddContent(32, JobStateView.Text(state));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "field");
        builder.AddMarkupContent(36, "<label for=\"from\">Создана с</label>");
        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "id", "from");
        builder.AddAttribute(39, "type", "date");
        // The yyyy-MM-dd invariant format is the value format that HTML date inputs read and
        // write.
        builder.AddAttribute(40, "value", BindConverter.FormatValue(_from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this,
            async (DateTime? value) => { _from = value; await ApplyAsync(); }, _from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "field");
        builder.AddMarkupContent(45, "<label for=\"to\">по</label>");
        builder.OpenElement(46, "input");
        builder.AddAttribute(47, "id", "to");
        builder.AddAttribute(48, "type", "date");
        builder.AddAttribute(49, "value", BindConverter.FormatValue(_to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this,
            async (DateTime? value) => { _to = value; await ApplyAsync(); }, _to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "field");
        builder.AddAttribute(54, "style", "flex: 1; min-width: 260px");
        builder.AddMarkupContent(55, "<label for=\"search\">Поиск</label>");
        builder.OpenElement(56, "input");
        builder.AddAttribute(57, "id", "search");
        builder.AddAttribute(58, "type", "search");
        builder.AddAttribute(59, "placeholder", "Номер заявки Госключа, СНИЛС, Id объекта или заявки, подписант, инициатор");
        builder.AddAttribute(60, "value", BindConverter.FormatValue(Search));
        // This uses oninput rather than onchange, so every keystroke triggers a new query and
        // sends the view back to the first page.
        builder.AddAttribute(61, "oninput", EventCallback.Factory.CreateBinder(this,
            async (string? value) => { Search = value; await ApplyAsync(); }, Search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // This tests only the items of the current page, not Total.
        if (_page.Items.Count == 0)
        {
            builder.AddMarkupContent(62, "<div class=\"card muted\">Заявок не найдено</div>");
        }
        else
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "table-wrap");
            builder.OpenElement(65, "table");
            builder.AddMarkupContent(66, "<thead><tr><th>Создана</th><th>Состояние</th><th>Подписант</th><th>СНИЛС</th>"
                                         + "<th>Документов</th><th>Заявка Госключа</th><th>Последняя ошибка</th></tr></thead>");
            builder.OpenElement(67, "tbody");
            foreach (var job in _page.Items)
            {
                builder.OpenElement(68, "tr");
                builder.AddAttribute(69, "class", "clickable");
                // The whole row navigates on click, and the first cell also carries a real link to
                // the same address so ordinary link behaviour still works there.
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo(Href(job))));

                builder.OpenElement(71, "td");
                builder.AddAttribute(72, "class", "nowrap");
                builder.OpenElement(73, "a");
                builder.AddAttribute(74, "href", Href(job));
                builder.AddContent(75, JobStateView.Time(job.CreatedUtc));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(77, "td");
                builder.OpenComponent<StateBadge>(78);
                builder.AddComponentParameter(79, "State", job.State);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(81, "td");
                builder.AddContent(82, job.SignerName ?? "—");
                builder.CloseElement();

                builder.OpenElement(84, "td");
                builder.AddAttribute(85, "class", "nowrap mono");
                // When the masking result is null, the cell shows "удалён" instead of a number.
                builder.AddContent(86, Snils.Mask(job.Snils) ?? "удалён");
                builder.CloseElement();

                builder.OpenElement(88, "td");
                builder.AddContent(89, job.DocumentCount);
                builder.CloseElement();

                builder.OpenElement(91, "td");
                builder.AddAttribute(92, "class", "mono");
                builder.AddContent(93, job.OrderId ?? "—");
                builder.CloseElement();

                builder.OpenElement(95, "td");
                builder.AddAttribute(96, "class", "truncate error-text");
                // The full error is repeated in the title, so text cut off by the truncate class
                // can still be read on hover.
                builder.AddAttribute(97, "title", job.LastError);
                builder.AddContent(98, job.LastError);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "pager");
        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "class", "btn");
        // On the first page there is no previous page; GoToAsync clamps at 0 as well.
        builder.AddAttribute(103, "disabled", PageIndex == 0);
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(PageIndex - 1)));
        builder.AddContent(105, "Назад");
        builder.CloseElement();
        builder.OpenElement(107, "span");
        builder.AddAttribute(108, "class", "muted");
        builder.AddContent(109, PageText);
        builder.CloseElement();
        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "class", "btn");
        // Example: PageIndex 2 with Total 120 gives 150 >= 120, so Next is disabled; PageIndex 1
        // gives 100 < 120, so it stays enabled.
        builder.AddAttribute(113, "disabled", (PageIndex + 1) * PageSize >= _page.Total);
        builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(PageIndex + 1)));
        builder.AddContent(115, "Вперёд");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Reads the current Filter, Search, date range and page, and replaces the whole _page with the
    /// result of Queue.ListAsync.
    /// </summary>
    protected override async Task RefreshAsync()
    {
        // The picked dates are taken as midnight in the server's local time zone, not the
        // browser's, and then converted to UTC. The "to" date is moved forward one day, so jobs
        // created during the chosen day itself fall before that bound.
        var filter = new JobFilter(
            StatesFor(Filter),
            _from.HasValue ? DateTime.SpecifyKind(_from.Value, DateTimeKind.Local).ToUniversalTime() : null,
            _to.HasValue ? DateTime.SpecifyKind(_to.Value.AddDays(1), DateTimeKind.Local).ToUniversalTime() : null,
            Search, PageIndex, PageSize);
        _page = await Queue.ListAsync(filter);
    }

    private async Task ApplyAsync()
    {
        // A changed filter can shrink the result, so staying on a later page could show an empty
        // page past the end.
        PageIndex = 0;
        await RefreshAsync();
    }

    private async Task GoToAsync(int page)
    {
        // Clamping stops a stray negative index; there is no upper clamp here, so the Next
        // button's disabled state is what keeps the index in range.
        PageIndex = Math.Max(0, page);
        await RefreshAsync();
    }

    private static string Href(JobSummary job) => $"/jobs/{job.Id}";

    /// <summary>Фильтр → состояния заявок; неизвестный фильтр — все.</summary>
    private static IReadOnlyCollection<SigningJobState>? StatesFor(string? filter) => filter switch
    {
        "active" => [SigningJobState.Queued, SigningJobState.Sending, SigningJobState.WaitingForSignature, SigningJobState.Signed],
        "problems" => [SigningJobState.Failed, SigningJobState.Expired],
        "completed" => [SigningJobState.Completed],
        _ when Enum.TryParse(filter, out SigningJobState state) => [state],
        _ => null
    };
}
