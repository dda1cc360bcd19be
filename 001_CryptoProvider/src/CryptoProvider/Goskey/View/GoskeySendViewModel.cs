/*
 * Submits prepared signing requests one batch at a time and keeps a progress line per signer.
 * RunAsync walks the batches in order: a batch that already carries an error is only reported, and
 * any other is posted, with its line then updated in place to success or error. Every change to
 * ProgressMessages and its items goes through the application dispatcher, so RunAsync can run off
 * the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Welletec.Pilot.SDK.Controls.Commands;
using CryptoProvider.Goskey.Requests;
using PilotGoskey.Core;

namespace CryptoProvider.Goskey.View
{
    public class GoskeySendViewModel : PropertyChangedBase
    {
        private readonly IGoskeyService _goskeyService;
        private readonly IReadOnlyList<SendBatch> _batches;

        public ObservableCollection<ProgressMessage> ProgressMessages { get; } = new ObservableCollection<ProgressMessage>();

        public GoskeySendViewModel(IReadOnlyList<SendBatch> batches, IGoskeyService goskeyService)
        {
            _batches = batches ?? throw new ArgumentNullException(nameof(batches));
            _goskeyService = goskeyService ?? throw new ArgumentNullException(nameof(goskeyService));
        }

        /// <summary>
        /// Sends signer requests one by one and reports each one in <see cref="ProgressMessages"/> as it proceeds.
        /// Posting one request returns immediately - signing does not happen here.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            // Counts successful posts; with three batches of which one fails, the closing hint
            // still appears.
            var sent = 0;
            foreach (var batch in _batches)
            {
                // The token is checked only between batches, so a post that has started is still
                // awaited.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (batch.Error != null)
                {
                    Add($"{batch.SignerName}: {batch.Error}", ProgressMessageState.Error);
                    continue;
                }

                var message = Add($"{batch.SignerName}: отправка запроса...");
                try
                {
                    await _goskeyService.SubmitAsync(batch.Request);
                    Set(message, $"{batch.SignerName}: запрос отправлен в Госключ", ProgressMessageState.Success);
                    sent++;
                }
                catch (Exception ex)
                {
                    // Trailing dots and spaces are cut so the exception text reads cleanly after
                    // the signer name.
                    Set(message, $"{batch.SignerName}: {ex.Message.TrimEnd('.', ' ')}", ProgressMessageState.Error);
                }
            }

            if (sent > 0)
            {
                Add("Окно можно закрыть: подписи сохранятся в документах после подписания в Госключе", ProgressMessageState.Success);
            }
        }

        /// <summary>
        /// Returns the added message so Set can later change it in place.
        /// </summary>
        private ProgressMessage Add(string text, ProgressMessageState state = ProgressMessageState.InProgress)
        {
            var message = new ProgressMessage { Text = text, State = state };
            Application.Current.Dispatcher.Invoke(() => ProgressMessages.Add(message));
            return message;
        }

        private static void Set(ProgressMessage message, string text, ProgressMessageState state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                message.Text = text;
                message.State = state;
            });
        }
    }
}
