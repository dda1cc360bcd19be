using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace PilotGoskeyServer.Web;

/// <summary>Запись журнала действий администраторов.</summary>
public sealed class AuditEvent
{
    public long Id { get; set; }

    /// <summary>
    /// This is treated as UTC, and the CSV export converts it to the server's local time.
    /// </summary>
    public DateTime TimeUtc { get; set; }

    public AuditAction Action { get; set; }

    /// <summary>
    /// A null Login, FullName, Address or Details becomes an empty CSV cell.
    /// </summary>
    public string? Login { get; set; }

    public string? FullName { get; set; }

    public string? Address { get; set; }

    public string? Details { get; set; }
}

/// <summary>Отбор записей журнала действий и страница выдачи.</summary>
public sealed record AuditFilter(AuditGroup? Group = null, string? Login = null, string? Search = null,
    int Page = 0, int PageSize = 50);

/// <summary>Страница журнала и общее число записей по всем страницам.</summary>
public sealed record AuditPage(IReadOnlyList<AuditEvent> Items, int Total);
