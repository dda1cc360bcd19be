/*
 * Backs a page that shows one signing job and lets an editor cancel it after confirming.
 * RefreshAsync reloads the edit right and the job. AskCancel stores a question with a deferred
 * action, and ConfirmAsync runs it through RunAsync, which checks the right, acts, audits, reports
 * and reloads.
 */
using Microsoft.AspNetCore.Components;
using PilotGoskeyServer.Components.Shared;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Web;

namespace PilotGoskeyServer.Components.Pages;

/// <summary>Заявка: детали, состав документов, история. Действия — с подтверждением.</summary>
public partial class JobDetails
{
    [Parameter] public Guid JobId { get; set; }

    private SigningJob? _job;
    private bool _loaded;
    private bool _showSnils;
    private string? _actionMessage;
    private bool _actionOk;
    private Confirmation? _confirm;

    private bool _canEdit;

    protected override async Task RefreshAsync()
    {
        _canEdit = await Activity.CanAsync(AdminSection.Jobs, AccessLevel.Edit);
        _job = await Queue.GetAsync(JobId);
        _loaded = true;
    }

    // ---------------------------------------------------------- Действия

    private bool CanCancel => _canEdit && !SigningJobStates.IsFinal(_job!.State);

    /// <summary>
    /// Nothing runs yet; the cancel waits in _confirm until ConfirmAsync.
    /// </summary>
    private void AskCancel() => _confirm = new Confirmation(
        "Отменить заявку? Подпись не будет записана в Pilot.",
        () => RunAsync(() => Queue.CancelAsync(JobId),
            "Заявка отменена", AuditAction.JobCancelled));

    private async Task ConfirmAsync()
    {
        // The action is taken before _confirm is cleared, so the dialog closes before the action
        // runs.
        var action = _confirm!.Action;
        _confirm = null;
        await action();
    }

    /// <summary>Проверка права, выполнение, журнал, сообщение.</summary>
    private async Task RunAsync(Func<Task> action, string success, AuditAction audit)
    {
        // The right is checked again because it may have changed since the page loaded.
        if (!await Activity.CanAsync(AdminSection.Jobs, AccessLevel.Edit))
        {
            _canEdit = false;
            _actionOk = false;
            _actionMessage = "Нет прав на изменение заявок";
            return;
        }

        try
        {
            await action();
            // The audit entry is written only after success.
            await Activity.WriteAsync(audit, $"Заявка {JobId}{(_job?.SignerName == null ? "" : ", подписант " + _job.SignerName)}");
            _actionOk = true;
            _actionMessage = success;
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException becomes a message; other exceptions skip the refresh.
            _actionOk = false;
            _actionMessage = e.Message;
        }
        await RefreshAsync();
    }

    [Inject] private AdminActivity Activity { get; set; } = null!;

    private sealed record Confirmation(string Question, Func<Task> Action);
}
