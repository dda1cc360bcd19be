// The desktop client's part of a signing request: it sends IGoskeyService commands through
// Pilot-Server (here its stand-in) to the service's command processor and prints the answer.
//
//   dotnet run --project examples/GoskeyRequest -- submit <signerPersonId> [<objectId>:<fileId>:<requestId>:<file name> ...]
//   dotnet run --project examples/GoskeyRequest -- status <jobId>
//   dotnet run --project examples/GoskeyRequest -- snils <personId> ...
//
// Environment: PILOT_URL (http://localhost:5545), PILOT_LOGIN and PILOT_PASSWORD (ivanov).
using System.Net.Http.Headers;
using System.Text;
using PilotGoskey.Core;
using ProtoBuf;

var pilotUrl = Environment.GetEnvironmentVariable("PILOT_URL") ?? "http://localhost:5545";
var login = Environment.GetEnvironmentVariable("PILOT_LOGIN") ?? "ivanov";
var password = Environment.GetEnvironmentVariable("PILOT_PASSWORD") ?? login;
using var http = new HttpClient { BaseAddress = new Uri(pilotUrl), Timeout = TimeSpan.FromSeconds(90) };
http.DefaultRequestHeaders.Authorization =
    new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{login}:{password}")));

try
{
    switch (args.FirstOrDefault())
    {
        case "submit":
            var request = new SigningRequest
            {
                Description = "Подписать документы",
                ExpirationUtc = DateTime.UtcNow.AddDays(1),
                InitiatorPersonId = 4,
                InitiatorName = "Сидорова Анна Сергеевна",
                SignerPersonId = int.Parse(args[1]),
            };
            // Без документов в командной строке — первый документ заглушки Pilot-Server и запрос для должности 11.
            var documents = args.Length > 2 ? args[2..] :
                ["22222222-2222-4222-8222-000000000001:33333333-3333-4333-8333-000000000001:44444444-4444-4444-8444-000000000001:ПЗ-17.pdf"];
            foreach (var document in documents.Select(d => d.Split(':', 4)))
                request.Documents.Add(new SigningDocument
                {
                    ObjectId = Guid.Parse(document[0]), FileId = Guid.Parse(document[1]),
                    SignatureRequestId = Guid.Parse(document[2]), DocumentFileName = document[3],
                });
            Console.WriteLine($"Заявка {await SendAsync<SigningRequest, Guid>(nameof(IGoskeyService.SubmitAsync), request)}");
            break;
        case "status":
            var status = await SendAsync<Guid, SigningStatus>(nameof(IGoskeyService.GetStatusAsync), Guid.Parse(args[1]));
            Console.WriteLine($"{status.State}{(status.IsFinal ? " (окончательно)" : "")} заявка Госключа: {status.OrderId ?? "—"} {status.Error}");
            foreach (var e in status.Events)
                Console.WriteLine($"  {e.TimeUtc:u} {e.State}: {e.Message}");
            break;
        case "snils":
            var check = new SnilsCheckRequest { PersonIds = args[1..].Select(int.Parse).ToList() };
            var result = await SendAsync<SnilsCheckRequest, SnilsCheckResult>(nameof(IGoskeyService.CheckSnilsAsync), check);
            Console.WriteLine($"СНИЛС есть у: {string.Join(", ", result.PersonIdsWithSnils)}");
            break;
        default:
            Console.WriteLine("submit <signerPersonId> [<objectId>:<fileId>:<requestId>:<file name> ...] | status <jobId> | snils <personId> ...");
            return 2;
    }
    return 0;
}
catch (Exception e)
{
    Console.WriteLine($"Ошибка: {e.Message}");
    return 1;
}

// Команда называет метод IGoskeyService, тело — protobuf его аргумента; ответ — protobuf результата или текст ошибки.
async Task<TResult> SendAsync<TArgument, TResult>(string command, TArgument argument)
{
    using var body = new MemoryStream();
    Serializer.Serialize(body, argument);
    using var response = await http.PostAsync($"/commands/{Const.ProductName}/{command}", new ByteArrayContent(body.ToArray()));
    var data = await response.Content.ReadAsByteArrayAsync();
    if (!response.IsSuccessStatusCode)
        throw new InvalidOperationException(Encoding.UTF8.GetString(data));
    return Serializer.Deserialize<TResult>(new MemoryStream(data));
}
