using Microsoft.AspNetCore.Components;
using PilotGoskeyServer.Queue;

namespace PilotGoskeyServer.Components;

/// <summary>Страница, которая перечитывает данные при открытии и при каждом изменении заявок.</summary>
public abstract class LiveComponentBase : ComponentBase, IDisposable
{
    [Inject]
    protected SigningQueue Queue { get; set; } = default!;

    /// <summary>Перечитывает данные страницы.</summary>
    protected abstract Task RefreshAsync();

    protected override async Task OnInitializedAsync()
    {
        // Subscribes before the first refresh, so a change made during that refresh still triggers
        // another one.
        Queue.JobsChanged += OnJobsChanged;
        await RefreshAsync();
    }

    /// <summary>
    /// The event can fire on a background thread. InvokeAsync moves the refresh onto the
    /// component's dispatcher, and the task is discarded so the raiser does not wait for rendering.
    /// </summary>
    private void OnJobsChanged() => _ = InvokeAsync(async () =>
    {
        await RefreshAsync();
        StateHasChanged();
    });

    /// <summary>
    /// SigningQueue is a singleton. Without unsubscribing, it would keep calling disposed pages.
    /// </summary>
    public void Dispose() => Queue.JobsChanged -= OnJobsChanged;
}

/// <summary>Время и состояние заявки словами.</summary>
public static class JobStateView
{
    /// <summary>Местное время сервера.</summary>
    public static string Time(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    /// <summary>
    /// A missing time is shown as a dash.
    /// </summary>
    public static string Time(DateTime? utc) => utc is { } value ? Time(value) : "—";

    /// <summary>
    /// States not listed fall back to the enum name.
    /// </summary>
    public static string Text(SigningJobState state) => state switch
    {
        SigningJobState.Queued => "В очереди",
        SigningJobState.Sending => "Отправляется",
        SigningJobState.WaitingForSignature => "Ожидает подписи",
        SigningJobState.Signed => "Подписана",
        SigningJobState.SigningSaving => "Сохраняется в Pilot",
        SigningJobState.Completed => "Завершена",
        SigningJobState.Rejected => "Отклонена",
        SigningJobState.Expired => "Истёк срок",
        SigningJobState.Failed => "Ошибка",
        SigningJobState.Cancelled => "Отменена",
        _ => state.ToString(),
    };

    /// <summary>Класс значка состояния.</summary>
    public static string Css(SigningJobState state) => state switch
    {
        SigningJobState.Completed => "ok",
        SigningJobState.Failed or SigningJobState.Rejected or SigningJobState.Expired => "bad",
        SigningJobState.Cancelled => "warn",
        _ => "active",
    };
}

/// <summary>Слова после числа.</summary>
public static class RussianPlural
{
    /// <summary>«1 день», «2 дня», «5 дней», «11 дней».</summary>
    public static string Days(int count)
    {
        // Abs makes negative counts pick the same word. % 100 makes 111 behave like 11. For
        // example, 21 → "день", 22 → "дня", 112 → "дней".
        var n = Math.Abs(count) % 100;
        // 11 is excluded from "день" and 12–14 from "дня", so 11–14 always give "дней".
        var word = n % 10 == 1 && n != 11 ? "день" : n % 10 is >= 2 and <= 4 && n is < 12 or > 14 ? "дня" : "дней";
        return $"{count} {word}";
    }
}

/// <summary>Интерактивный рендеринг на сервере, атрибутом [RenderModeInteractiveServer].</summary>
public sealed class RenderModeInteractiveServerAttribute : RenderModeAttribute
{
    public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
}
