/*
 * Implements the service contract on top of the signing queue, the Pilot people lookup and the
 * SNILS directory. SubmitAsync checks the request, turns its documents into queue requests, has
 * the people service check the signer against those documents, looks up the signer's SNILS and
 * enqueues a job, returning the job id. CheckSnilsAsync narrows a list of person ids to those with
 * a SNILS, and GetStatusAsync maps a stored job and its events to contract states. Bad input, a
 * signer without a SNILS and an unknown job id all surface as ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PilotGoskey.Core;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Signers;

namespace PilotGoskeyServer
{
    /// <summary>
    /// Реализация контракта службы: постановка документов в очередь на подписание и выдача состояния заявок.
    /// </summary>
    internal class GoskeyService : IGoskeyService
    {
        private readonly SigningQueue _queue;
        private readonly IPilotPeople _people;
        private readonly SnilsDirectory _directory;

        public GoskeyService(SigningQueue queue, IPilotPeople people, SnilsDirectory directory)
        {
            _queue = queue;
            _people = people;
            _directory = directory;
        }

        public async Task<Guid> SubmitAsync(SigningRequest request)
        {
            if (request == null)
                throw new ArgumentException("Не передан запрос на подписание");

            // A null or empty document list is rejected before anything is converted or sent.
            if (request.Documents == null || request.Documents.Count == 0)
                throw new ArgumentException("Не переданы документы");

            var documents = request.Documents
                .Select(d => new SigningJobDocumentRequest(d.ObjectId, d.FileId, d.SignatureRequestId, d.DocumentFileName))
                .ToList();

            // Signer ids of zero or below are rejected here, after the documents are converted but
            // before any remote call.
            if (request.SignerPersonId <= 0)
                throw new ArgumentException("Не указан подписант");

            // No cancellation is possible here. The returned signer supplies the PersonId, Name
            // and TaskTitle used below, not the raw request values.
            PilotSigner signer = await _people.CheckSignerAsync(documents, request.SignerPersonId, CancellationToken.None);
            // A null SNILS from the directory becomes an ArgumentException that names the signer
            // and sends the user to the service administrator.
            string snils = await _directory.FindAsync(signer.PersonId) ??
                throw new ArgumentException(
                    $"Для пользователя «{signer.Name}» не указан СНИЛС. Обратитесь к администратору Pilot-Goskey-Server, чтобы он указал СНИЛС в веб-интерфейсе службы");

            // The signer's task title wins over the request description when it is not null. An
            // initiator id of 0 means no initiator: 0 becomes null, while 42 stays 42.
            return await _queue.EnqueueAsync(new SigningJobRequest(
                documents,
                snils,
                signer.TaskTitle ?? request.Description,
                request.ExpirationUtc,
                request.InitiatorPersonId == 0 ? (int?)null : request.InitiatorPersonId,
                request.InitiatorName,
                signer.PersonId,
                signer.Name));
        }

        public async Task<SnilsCheckResult> CheckSnilsAsync(SnilsCheckRequest request)
        {
            // A null request or a null id list is checked as an empty list, not rejected.
            List<int> personIds = request?.PersonIds ?? new List<int>();
            return new SnilsCheckResult { PersonIdsWithSnils = (await _directory.FilterWithSnilsAsync(personIds)).ToList() };
        }

        public async Task<SigningStatus> GetStatusAsync(Guid jobId)
        {
            // An unknown job id raises ArgumentException rather than returning null.
            SigningJob job = await _queue.GetAsync(jobId) ??
                throw new ArgumentException("Заявка не найдена");

            // IsFinal is computed from the queue state, so a job in SigningSaving is reported as
            // Signed but is judged final by the queue's own rules.
            return new SigningStatus
            {
                JobId = job.Id,
                State = ToContract(job.State),
                IsFinal = SigningJobStates.IsFinal(job.State),
                OrderId = job.OrderId,
                Error = job.LastError,
                Events = job.Events.Select(e => new SigningStatusEvent
                {
                    TimeUtc = e.TimeUtc,
                    State = ToContract(e.State),
                    Message = e.Message
                }).ToList()
            };
        }

        /// <remarks>
        /// Сопоставление состояний очереди с состояниями контракта задано явно.
        /// </remarks>
        private static SigningState ToContract(SigningJobState state)
        {
            // Any queue state not listed here throws ArgumentOutOfRangeException, so a new queue
            // state must be added to this mapping before it can be reported.
            return state switch
            {
                SigningJobState.Queued => SigningState.Queued,
                SigningJobState.Sending => SigningState.Sending,
                SigningJobState.WaitingForSignature => SigningState.WaitingForSignature,
                SigningJobState.Signed => SigningState.Signed,
                // Подписи получены и записываются в Pilot: для клиента заявка подписана.
                SigningJobState.SigningSaving => SigningState.Signed,
                SigningJobState.Completed => SigningState.Completed,
                SigningJobState.Rejected => SigningState.Rejected,
                SigningJobState.Expired => SigningState.Expired,
                SigningJobState.Failed => SigningState.Failed,
                SigningJobState.Cancelled => SigningState.Cancelled,
                _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
            };
        }
    }
}
