/*
 * Immutable criteria for selecting signing jobs by state, time window, text and page.
 */
namespace PilotGoskeyServer.Queue;

public sealed record JobFilter(
    IReadOnlyCollection<SigningJobState> States,
    DateTime? FromUtc,
    DateTime? ToUtc,
    string? Search,
    int Page = 0,
    int PageSize = 50);
