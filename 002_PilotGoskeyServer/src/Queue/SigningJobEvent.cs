/*
 * One history entry appended by SigningJob.AddEvent, holding the job state and message.
 */
namespace PilotGoskeyServer.Queue;

public sealed class SigningJobEvent
{
    public long Id { get; set; }

    public Guid JobId { get; set; }

    public DateTime TimeUtc { get; set; }

    public SigningJobState State { get; set; }

    public string? Message { get; set; }
}
