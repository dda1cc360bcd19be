// Stand-in for Pilot-Server: serves the database of seed.json to the stand-in SDK (JSON over HTTP
// under /api) and relays server commands sent to POST /commands/{processor}/{command}.
using System.Text;
using Microsoft.AspNetCore.Mvc;
using PilotServerStandIn;
using Welletec.Pilot;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api.Contracts;
using Welletec.Pilot.Transport;

// Runs a small web app over one PilotDb loaded from a seed file. A client first calls connect to
// get a session id, which it sends back in a header, and then logs in against that db. Only after
// login can it reach the /api group, whose filter stores the session in HttpContext.Items for
// Current to read. A command posted under /commands with Basic credentials is queued on the
// session that db.FindProcessor returns. That session's long poll of /api/poll picks the command
// up, and the answer arrives through /api/commands/result. That call completes the
// TaskCompletionSource kept in db.Pending, unless the 60-second timeout or the caller's abort
// comes first.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5545");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddResponseCompression();
var db = new PilotDb(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
var commandTimeout = TimeSpan.FromSeconds(60);

var app = builder.Build();
app.UseResponseCompression();
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or ChangeObjectException && !context.Response.HasStarted)
    {
        var kind = (e as ChangeObjectException)?.ErrorKind;
        await Fail(kind != null ? 409 : e is KeyNotFoundException ? 404 : 400, e.Message, kind).ExecuteAsync(context);
    }
});

app.MapPost("/api/connect", () =>
{
    var session = new Session();
    db.Sessions[session.Id] = session;
    return new WireSession(session.Id);
});
app.MapPost("/api/disconnect", (HttpContext context) =>
{
    if (Find(context) is { } session)
        db.Sessions.TryRemove(session.Id, out _);
});
app.MapPost("/api/login", (HttpContext context, WireLogin login) =>
{
    if (Find(context) is not { } session)
        return Fail(401, "Сеанс не найден: подключитесь заново");
    if (login.Database != db.DatabaseName)
        return Fail(404, $"Базы «{login.Database}» на сервере нет");
    if (db.CheckPassword(login.Login, login.Password) is not { } person)
        return Fail(401, "Неверный логин или пароль");
    session.PersonId = person.Id;
    session.Identity = login.Identity;
    return Results.Ok();
});

var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var session = Find(context.HttpContext);
    if (session?.PersonId == null)
        return Fail(401, session == null ? "Сеанс не найден: подключитесь заново" : "Вход не выполнен");
    context.HttpContext.Items[nameof(Session)] = session;
    return await next(context);
});
api.MapPost("/database", (HttpContext context) => db.Open(Current(context).PersonId!.Value));
api.MapPost("/objects", ([FromBody] Guid[] ids) => db.GetObjects(ids));
api.MapGet("/units", () => db.Units);
api.MapPost("/units", ([FromBody] int[] ids) => db.Units.Where(x => ids.Contains(x.Id)));
api.MapGet("/people", () => db.People);
api.MapPost("/people", ([FromBody] int[] ids) => db.People.Where(x => ids.Contains(x.Id)));
api.MapGet("/metadata", (long version) => db.Metadata(version));
api.MapPost("/change", (DChangesetData changeset) => db.Apply(changeset));
api.MapGet("/files/{id:guid}", (Guid id, long position, int count) =>
    Results.Bytes(db.ReadChunk(id, position, count), "application/octet-stream"));
api.MapPut("/files/{id:guid}", async (Guid id, long position, bool isLast, HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    db.PutChunk(id, body.ToArray(), position, isLast);
});
api.MapPost("/files/archive", (DFileBody body) => db.PutInArchive(body));
api.MapPost("/commands/register", (HttpContext context) =>
{
    var session = Current(context);
    if (string.IsNullOrEmpty(session.Identity))
        return Fail(400, "Клиент вошёл без имени (SelfIdentity.Id): команды ему адресовать нельзя");
    session.ProcessorSince = DateTime.UtcNow;
    return Results.Ok();
});
// The push channel: open from Connect on, before the login.
app.MapGet("/api/poll", async (HttpContext context, IHostApplicationLifetime lifetime) =>
{
    if (Find(context) is not { } session)
        return Fail(401, "Сеанс не найден: подключитесь заново");
    var commands = new List<WireCommand>();
    using var wait = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
    wait.CancelAfter(TimeSpan.FromSeconds(20));
    try
    {
        if (await session.Commands.Reader.WaitToReadAsync(wait.Token))
            while (session.Commands.Reader.TryRead(out var command))
                commands.Add(command);
    }
    catch (OperationCanceledException) when (lifetime.ApplicationStopping.IsCancellationRequested)
    {
        return Fail(503, "Сервер останавливается");
    }
    catch (OperationCanceledException)
    {
    }

    return Results.Json(commands);
});
api.MapPost("/commands/result", (HttpContext context, WireCommandResult result) =>
{
    if (!db.Pending.TryGetValue(result.RequestId, out var pending))
        return Fail(404, $"Команда {result.RequestId} не ждёт ответа");
    if (pending.Target != Current(context))
        return Fail(403, $"Команда {result.RequestId} отправлена другому клиенту");
    pending.Result.TrySetResult(result);
    return Results.Ok();
});

// The desktop client's side: a Pilot account sends a command to the processor registered under that name
// and waits for its answer.
app.MapPost("/commands/{processor}/{command}", async (string processor, string command, HttpContext context) =>
{
    if (!CheckBasic(context.Request.Headers.Authorization.ToString()))
    {
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"pilot\"";
        return Results.Text("Неверный логин или пароль", statusCode: 401);
    }

    if (db.FindProcessor(processor) is not { } target)
        return Results.Text($"Обработчик команд «{processor}» не подключён", statusCode: 503);
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    var requestId = Guid.NewGuid();
    var result = new TaskCompletionSource<WireCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
    db.Pending[requestId] = (target, result);
    try
    {
        target.Commands.Writer.TryWrite(new WireCommand(command, requestId, body.ToArray()));
        var answer = await result.Task.WaitAsync(commandTimeout, context.RequestAborted);
        return answer.Result == ServerCommandResult.Success
            ? Results.Bytes(answer.Data, "application/octet-stream")
            : Results.Text(Encoding.UTF8.GetString(answer.Data), statusCode: 500);
    }
    catch (TimeoutException)
    {
        return Results.Text($"Обработчик «{processor}» не ответил за {commandTimeout.TotalSeconds} с", statusCode: 504);
    }
    finally
    {
        db.Pending.TryRemove(requestId, out _);
    }
});

app.Run();

Session? Find(HttpContext context)
{
    if (!Guid.TryParse(context.Request.Headers[WireSession.Header], out var id) || !db.Sessions.TryGetValue(id, out var session))
        return null;
    session.LastSeen = DateTime.UtcNow;
    return session;
}

Session Current(HttpContext context) => (Session)context.Items[nameof(Session)]!;

bool CheckBasic(string header)
{
    if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        return false;
    try
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2);
        return pair.Length == 2 && db.CheckPassword(pair[0], pair[1]) != null;
    }
    catch (FormatException)
    {
        return false;
    }
}

static IResult Fail(int status, string message, ChangeObjectErrorKind? kind = null) =>
    Results.Json(new WireError(message, kind), statusCode: status);
