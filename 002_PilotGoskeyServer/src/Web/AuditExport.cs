/*
 * Maps a GET endpoint under the Audit view policy that turns query values into an AuditFilter,
 * loads matching events and returns them as a CSV download. Before building the file it logs the
 * export itself, with row count and filter, so exports appear in the same log. Every cell passes
 * through Escape.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PilotGoskeyServer.Web;

/// <summary>
/// Выгрузка журнала действий в файл. CSV с разделителем «;» и BOM — так файл корректно
/// открывается в Excel с кириллицей без дополнительных настроек.
/// </summary>
public static class AuditExport
{
    public const string Path = "/audit/export";

    public static void MapAuditExport(this IEndpointRouteBuilder endpoints) =>
        endpoints.MapGet(Path, async (HttpContext context, AuditLog log, AdminAuth auth,
            string? group, string? login, string? search) =>
        {
            // A missing or unrecognised group name leaves the group filter null instead of failing
            // the request.
            AuditGroup? filterGroup = Enum.TryParse<AuditGroup>(group, out var g) ? g : null;
            var filter = new AuditFilter(filterGroup, login, search);

            var events = await log.ListAllAsync(filter, context.RequestAborted);
            await log.WriteAsync(AuditAction.AuditExported, auth.GetCurrent(context.User),
                ClientInfo.Address(context), $"Выгружено записей: {events.Count}{Describe(filter)}");

            var csv = ToCsv(events);
            // The UTF-8 preamble is prepended by hand because GetBytes does not emit it.
            var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
            var name = $"goskey-audit-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
            return Results.File(bytes, "text/csv; charset=utf-8", name);
        }).RequireAuthorization(AdminPolicies.AuditView);

    internal static string ToCsv(IEnumerable<AuditEvent> events)
    {
        var csv = new StringBuilder();
        Row(csv, "Время", "Логин", "ФИО", "Действие", "Подробности", "Адрес");
        foreach (var e in events)
        {
            Row(csv, e.TimeUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), e.Login, e.FullName,
                AuditLog.ActionText(e.Action), e.Details, e.Address);
        }
        return csv.ToString();
    }

    private static void Row(StringBuilder csv, params string?[] values) =>
        csv.AppendJoin(';', values.Select(Escape)).Append("\r\n");

    /// <summary>
    /// Защита от внедрения формул: значение, начинающееся с =, +, - или @, открывается
    /// в Excel как формула.
    /// </summary>
    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        // For example, =SUM(A1) is written as '=SUM(A1); this check runs before quoting, so the
        // apostrophe ends up inside any surrounding quotes.
        if (value[0] is '=' or '+' or '-' or '@' or '\r' or '\t')
        {
            value = "'" + value;
        }
        // Only values containing the delimiter, a quote or a line break are quoted, with inner
        // quotes doubled, so a"b becomes "a""b".
        return value.IndexOfAny([';', '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static string Describe(AuditFilter filter)
    {
        var parts = new List<string>();
        if (filter.Group is { } group)
        {
            parts.Add("вид: " + AuditLog.GroupText(group));
        }
        if (!string.IsNullOrWhiteSpace(filter.Login))
        {
            parts.Add("администратор: " + filter.Login);
        }
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            parts.Add($"поиск: «{filter.Search.Trim()}»");
        }
        // An empty filter adds nothing; a login of admin alone gives " (администратор: admin)".
        return parts.Count == 0 ? "" : " (" + string.Join(", ", parts) + ")";
    }
}
