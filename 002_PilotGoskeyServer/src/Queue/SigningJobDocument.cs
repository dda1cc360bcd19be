/*
 * One file inside a signing job, ordered by Position, linking object, file and signature request.
 * Its Signature is cleared when SigningJob.Finish runs.
 */
namespace PilotGoskeyServer.Queue;

public sealed class SigningJobDocument
{
    public long Id { get; set; }

    public Guid JobId { get; set; }

    public int Position { get; set; }

    public Guid ObjectId { get; set; }

    public Guid FileId { get; set; }

    public Guid SignatureRequestId { get; set; }

    public string? DocumentFileName { get; set; }

    // GosKey returns the complete PKCS#7.
    public byte[]? Signature { get; set; }

    public DateTime? SavedToPilotUtc { get; set; }
}
