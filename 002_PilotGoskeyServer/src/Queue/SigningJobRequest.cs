/*
 * Immutable input for creating a signing job over a list of documents.
 */
namespace PilotGoskeyServer.Queue;

/// <summary>
/// Signer fields default to null and may be omitted, while InitiatorName must always be given.
/// </summary>
public sealed record SigningJobRequest(
    IReadOnlyList<SigningJobDocumentRequest> Documents,
    string Snils,
    string Description,
    DateTime ExpirationUtc,
    int? InitiatorPersonId,
    string InitiatorName,
    int? SignerPersonId = null,
    string? SignerName = null);
