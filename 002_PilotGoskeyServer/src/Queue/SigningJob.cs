/*
 * Mutable record of one signing job: who started it, who must sign, the documents involved, its
 * state, retry timing and a history of events. Transition, Finish and ScheduleRetry each change
 * State or the retry fields first and then call AddEvent. Each logged event therefore records the
 * state after the change, and each call also refreshes UpdatedUtc.
 */
namespace PilotGoskeyServer.Queue;

public sealed class SigningJob
{
    public Guid Id { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime UpdatedUtc { get; set; }

    public int? InitiatorPersonId { get; set; }

    public string? InitiatorName { get; set; }

    // Конкретный пользователь Пилота, который должен подписать данные.
    public int? SignerPersonId { get; set; }

    public string? SignerName { get; set; }

    public string? Snils { get; set; }

    public string? Description { get; set; }

    public DateTime ExpirationUtc { get; set; }

    public SigningJobState State { get; set; }

    public string? OrderId { get; set; }

    public int? GoskeyStatusId { get; set; }

    public string? GoskeyStatusName { get; set; }

    public long? StatusHistoryId { get; set; }

    public int Attempt { get; set; }

    public DateTime? NextAttemptUtc { get; set; }

    public string? LastError { get; set; }

    public List<SigningJobDocument> Documents { get; set; } = [];

    public List<SigningJobEvent> Events { get; set; } = [];

    /// <summary>
    /// The event copies the current Id and State, so callers must set State before calling this
    /// method.
    /// </summary>
    public void AddEvent(DateTime now, string message)
    {
        Events.Add(new SigningJobEvent
        {
            JobId = Id,
            TimeUtc = now,
            State = State,
            Message = message
        });
        UpdatedUtc = now;
    }

    public void Transition(DateTime now, SigningJobState state, string message)
    {
        State = state;
        // A normal state change discards the previous error text, but Attempt is not reset.
        LastError = null;
        AddEvent(now, message);
    }

    public void Finish(DateTime now, SigningJobState state, string message)
    {
        State = state;
        // Clearing the next attempt time means no further retry is pending for a finished job.
        NextAttemptUtc = null;
        // For Failed, Expired, Rejected or Cancelled the message stays as LastError.
        LastError = state == SigningJobState.Completed ? null : message;
        // Signatures are cleared on every document in every final state, including Completed.
        foreach (var document in Documents)
        {
            // PKCS#7 is only needed until it is written into the Pilot folder. Keep lifecycle
            // facts historically long, but do not retain signed bytes forever.
            document.Signature = null;
        }
        AddEvent(now, message);
    }

    public void ScheduleRetry(DateTime now, TimeSpan delay, string message)
    {
        // Example: a delay of 100 s gives NextAttemptUtc = now + 100 s, and the event text ends
        // with "Повтор через 2 мин".
        Attempt++;
        NextAttemptUtc = now + delay;
        LastError = message;
        AddEvent(now, $"{WithoutFinalPeriod(message)}. Повтор через {FormatDelay(delay)}");
    }

    /// <summary>
    /// Null becomes empty, and trailing whitespace and all trailing periods are removed, so
    /// "Timeout.. " becomes "Timeout". The retry message then does not end up with a doubled period
    /// before the appended ". Повтор".
    /// </summary>
    internal static string WithoutFinalPeriod(string? text)
        => (text ?? string.Empty).TrimEnd().TrimEnd('.').TrimEnd();

    /// <summary>
    /// Delays of one minute or more are shown in whole minutes, so 600 s shows as "10 мин". Shorter
    /// delays are shown in seconds, so 30 s shows as "30 с".
    /// </summary>
    private static string FormatDelay(TimeSpan delay)
        => delay.TotalMinutes >= 1 ? $"{delay.TotalMinutes:0} мин" : $"{delay.TotalSeconds:0} с";
}
