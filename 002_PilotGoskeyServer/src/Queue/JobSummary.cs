/*
 * Immutable per-job listing row with state, people, document count, timing and last error.
 */
namespace PilotGoskeyServer.Queue;

public sealed record JobSummary(
    Guid Id,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    SigningJobState State,
    string InitiatorName,
    string? SignerName,
    string Snils,
    int DocumentCount,
    string? OrderId,
    string? LastError,
    string Description,
    DateTime? NextAttemptUtc);
