using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.Configuration;
using System.Net;

namespace PilotGoskeyServer.Web;

using Microsoft.Extensions.Diagnostics.HealthChecks;

/// <summary>
/// Сервер не знает про прокси: адрес всегда относительно него.
/// Говорим честно об этом, а не выдаём прокси за клиента.
/// </summary>
public static class ClientInfo
{
    /// <summary>Запрос с самой машины сервера — первому входу такому делать можно.</summary>
    public static bool IsLocal(HttpContext context)
    {
        // Через прокси адрес всегда адрес прокси, даже если он стоит на той же машине.
        if (context.Request.Headers.ContainsKey("X-Forwarded-For") || context.Request.Headers.ContainsKey("Forwarded"))
            return false;

        var address = context.Connection.RemoteIpAddress;
        // A connection with no remote address is never treated as local.
        if (address is null)
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        return IPAddress.IsLoopback(address);
    }

    public static string Address(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        var ip = (remote?.IsIPv4MappedToIPv6 == true ? remote.MapToIPv4() : remote)
            ?.ToString() ?? "неизвестно";
        var forwarded = context.Request.Headers["X-Forwarded-For"].ToString();
        return string.IsNullOrEmpty(forwarded) ? ip : $"{forwarded} (через {ip})";
    }
}

/// <summary>Адрес и доступ текущего соединения со страницей.</summary>
public sealed class CircuitClient
{
    public string? Address { get; set; }
    public bool IsLocal { get; set; }
}

internal sealed class CircuitClientHandler(CircuitClient client, IHttpContextAccessor accessor) : CircuitHandler
{
    /// <summary>
    /// Runs on every connect and reconnect. Without an HttpContext the previous values stay, which
    /// is null and false on the first connect.
    /// </summary>
    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        var context = accessor.HttpContext;
        if (context is not null)
        {
            client.Address = ClientInfo.Address(context);
            client.IsLocal = ClientInfo.IsLocal(context);
        }
        return Task.CompletedTask;
    }
}
