/*
 * Immutable identifiers and file name for one document to be signed in a job.
 */
namespace PilotGoskeyServer.Queue;

public sealed record SigningJobDocumentRequest(
    Guid ObjectId,
    Guid FileId,
    Guid SignatureRequestId,
    string DocumentFileName);
