namespace PilotGoskeyServer.Queue;

/// <summary>
/// Состояние заявки в очереди. Номера совпадают с <see cref="PilotGoskey.Core.SigningState"/>, где
/// совпадают имена.
/// </summary>
public enum SigningJobState
{
    Queued = 0,
    Sending = 1,
    WaitingForSignature = 2,
    Signed = 3,
    Completed = 4,

    /// <summary>Подписи записываются в Pilot.</summary>
    SigningSaving = 5,
    Rejected = 6,
    Expired = 7,
    Failed = 8,
    Cancelled = 9,
}
