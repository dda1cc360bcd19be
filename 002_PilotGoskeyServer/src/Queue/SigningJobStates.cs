/*
 * Groups job states. Processable lists the three non-final states, and IsFinal returns true for
 * the five terminal states and false for every other state.
 */
namespace PilotGoskeyServer.Queue;

public static class SigningJobStates
{
    public static readonly SigningJobState[] Processable =
    [
        SigningJobState.Queued,
        SigningJobState.WaitingForSignature,
        SigningJobState.Signed
    ];

    public static bool IsFinal(this SigningJobState state) => state is
        SigningJobState.Completed or
        SigningJobState.Failed or
        SigningJobState.Expired or
        SigningJobState.Rejected or
        SigningJobState.Cancelled;
}
