using System.Collections.Generic;

namespace PilotGoskeyServer.Queue;

/// <summary>Страница списка задач + общее количество.</summary>
public sealed record JobPage(IReadOnlyList<JobSummary> Items, int Total);
