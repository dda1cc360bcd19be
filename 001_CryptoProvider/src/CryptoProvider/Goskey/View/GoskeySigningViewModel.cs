/*
 * Follows one signing job from the client: submits the request once, then polls its status and
 * appends each new server event to ProgressMessages until the job ends or the token is cancelled.
 * Only the newest line can be in progress: Progress settles it before adding the next, and
 * CompleteLast gives it a final state. Completion raises CloseRequested, while failure states end
 * the loop and leave the window open.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Welletec.Pilot.SDK.Controls.Commands;
using PilotGoskey.Core;

namespace CryptoProvider.Goskey.View
{
    public class GoskeySigningViewModel : PropertyChangedBase
    {
        /// <summary>How often the server is asked for job status.</summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        private readonly IGoskeyService _goskeyService;
        private readonly SigningRequest _request;

        public ObservableCollection<ProgressMessage> ProgressMessages { get; } = new ObservableCollection<ProgressMessage>();

        public GoskeySigningViewModel(SigningRequest request, IGoskeyService goskeyService)
        {
            _request = request ?? throw new ArgumentNullException(nameof(request));
            _goskeyService = goskeyService ?? throw new ArgumentNullException(nameof(goskeyService));
        }

        /// <summary>Raised once signing succeeds.</summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Posts the request, then shows every status change in <see cref="ProgressMessages"/>.
        /// The server runs the job on its own, so the loop only needs events no older than
        /// the last one already shown - a lost web request affects nothing here.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            Progress("Отправка запроса на сервер Госключа...");

            Guid jobId;
            try
            {
                jobId = await _goskeyService.SubmitAsync(_request);
            }
            catch (Exception ex)
            {
                // A failed submit marks both the sending line and the error line as errors and
                // ends the method before any polling.
                Progress("Ошибка: " + ex.Message, ProgressMessageState.Error, ProgressMessageState.Error);
                return;
            }

            // The server keeps the job, so the client only watches it - it may be closed any time
            Progress("Запрос принят. Окно можно закрыть: подпись будет сохранена в документе автоматически",
                newState: ProgressMessageState.Success);

            var shownEvents = 0;
            var pollErrorShown = false;

            while (!cancellationToken.IsCancellationRequested)
            {
                SigningStatus status;
                try
                {
                    status = await _goskeyService.GetStatusAsync(jobId);
                    // A successful poll re-arms the error line, so a later failure is shown again.
                    pollErrorShown = false;
                }
                catch (Exception ex)
                {
                    // Do not show each failed poll: the last message would only repeat
                    if (!pollErrorShown)
                    {
                        Progress("Не удалось получить статус: " + ex.Message.TrimEnd('.', ' ')
                            + ". Заявка продолжает обрабатываться на сервере",
                            newState: ProgressMessageState.Error);
                    }
                    pollErrorShown = true;
                    await DelayAsync(cancellationToken);
                    continue;
                }

                // At least one event is always skipped, so the first event in the list is never
                // shown. With 0 shown and 3 events, events 2 and 3 appear; a later list of 5 then
                // adds only 4 and 5.
                foreach (var e in status.Events.Skip(Math.Max(shownEvents, 1)))
                {
                    Progress(e.Message);
                }
                // Max keeps the count from moving back if a later response carries fewer events.
                shownEvents = Math.Max(shownEvents, status.Events.Count);

                // Any other state keeps polling.
                switch (status.State)
                {
                    case SigningState.Completed:
                        CompleteLast(ProgressMessageState.Success);
                        CloseRequested?.Invoke(this, EventArgs.Empty);
                        return;

                    case SigningState.Failed:
                    case SigningState.Cancelled:
                    case SigningState.Rejected:
                    case SigningState.Expired:
                        CompleteLast(ProgressMessageState.Error);
                        return;
                }

                await DelayAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Catching only the cancellation lets a closed window cut the wait short while RunAsync
        /// still returns normally.
        /// </summary>
        private static async Task DelayAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(PollInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The window was closed - polling ends with the next state check
            }
        }

        /// <summary>
        /// With no messages this does nothing.
        /// </summary>
        private void CompleteLast(ProgressMessageState state)
            => Application.Current.Dispatcher.Invoke(() =>
            {
                var last = ProgressMessages.LastOrDefault();
                if (last != null)
                {
                    last.State = state;
                }
            });

        /// <summary>
        /// The previous line takes previousState only if it is still in progress; by default the
        /// old line becomes success and the new one is added as in progress.
        /// </summary>
        private void Progress(string newMessageText, ProgressMessageState previousState = ProgressMessageState.Success,
            ProgressMessageState newState = ProgressMessageState.InProgress)
            => Application.Current.Dispatcher.Invoke(() =>
            {
                var last = ProgressMessages.LastOrDefault();
                if (last?.State == ProgressMessageState.InProgress)
                {
                    last.State = previousState;
                }

                ProgressMessages.Add(new ProgressMessage { Text = newMessageText, State = newState });
            });
    }
}
