/*
 * Wraps another IGoskeyService, forwarding each call unchanged and writing log entries around it.
 * Every caught exception is rethrown with `throw;`, so callers see the original exception and
 * stack. SubmitAsync logs success at Information, ArgumentException rejections at Warning and
 * other failures at Error. CheckSnilsAsync logs every failure, while GetStatusAsync leaves
 * ArgumentException, such as an unknown job, unlogged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PilotGoskey.Core;

namespace PilotGoskeyServer
{
    /// <summary>
    /// Обёртка над <see cref="IGoskeyService"/>, логирующая запросы и ошибки их обработки.
    /// </summary>
    internal class GoskeyServiceLogger : IGoskeyService
    {
        private readonly IGoskeyService _goskeyService;
        private readonly ILogger<GoskeyServiceLogger> _logger;

        public GoskeyServiceLogger(IGoskeyService goskeyService, ILogger<GoskeyServiceLogger> logger)
        {
            _goskeyService = goskeyService;
            _logger = logger;
        }

        public async Task<Guid> SubmitAsync(SigningRequest request)
        {
            // Built before the call so the same text is available to every log branch. A null
            // request or a null document list gives an empty string instead of throwing.
            string documents = string.Join("; ", request?.Documents?.Select(x => x.ToString()) ?? Array.Empty<string>());
            // With a null request this yields " ()", so logging never fails on missing initiator
            // data.
            string initiator = $"{request?.InitiatorName} ({request?.InitiatorPersonId})";

            try
            {
                Guid jobId = await _goskeyService.SubmitAsync(request);
                _logger.LogInformation("Job {JobId} queued by {Initiator}. Signer: {Signer}, documents: {Documents}", jobId, initiator, request?.SignerPersonId, documents);
                return jobId;
            }
            catch (ArgumentException e)
            {
                // Запрос отклонён — в том числе подписант без СНИЛС.
                _logger.LogWarning("Signing request from {Initiator} rejected: {Reason}. Signer: {Signer}, documents: {Documents}", initiator, e.Message, request?.SignerPersonId, documents);
                // The rejection is rethrown unchanged after logging, so the caller still receives
                // the ArgumentException message.
                throw;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Cannot queue signing request from {Initiator}. Signer: {Signer}, documents: {Documents}", initiator, request?.SignerPersonId, documents);
                throw;
            }
        }

        public async Task<SnilsCheckResult> CheckSnilsAsync(SnilsCheckRequest request)
        {
            try
            {
                return await _goskeyService.CheckSnilsAsync(request);
            }
            catch (Exception e)
            {
                // A null request or null id list is logged as an empty list, so building the log
                // entry cannot throw.
                _logger.LogError(e, "Cannot check SNILS of people {PersonIds}", string.Join(", ", request?.PersonIds ?? new System.Collections.Generic.List<int>()));
                throw;
            }
        }

        public async Task<SigningStatus> GetStatusAsync(Guid jobId)
        {
            // The exception filter below skips ArgumentException, so an unknown job id passes to
            // the caller without an error entry; the logger also leaves the exception untouched
            // because a filter does not unwind the stack.
            try
            {
                return await _goskeyService.GetStatusAsync(jobId);
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                _logger.LogError(e, "Cannot get status of job {JobId}", jobId);
                throw;
            }
        }
    }
}
