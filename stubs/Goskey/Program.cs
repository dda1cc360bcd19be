// Stand-in for the Госключ signing service as reached over ЕПГУ with ЕСИА tokens: issues tokens for
// a CMS-signed API key, takes signing packages, keeps orders, signs them (CAdES-T) or refuses them on
// a stand-in action, and hands out the signatures. Orders live in memory; certificates in DataDir.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using GoskeyStandIn;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
if (string.IsNullOrEmpty(config["urls"]))
    builder.WebHost.UseUrls("http://localhost:5590");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 110L * 1024 * 1024);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = json.Encoder);

var apiKey = config["ApiKey"] ?? "standin-api-key";
var tokenLifetime = TimeSpan.FromSeconds(config.GetValue("TokenLifetimeSeconds", 3600));
// When true, a status request signs any order that is still pending at once, with no confirmation
// in the Госключ app, which the real service waits for before signing.
var autoSign = config.GetValue("AutoSign", false);
var dataDir = config["DataDir"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "goskey-standin");
var pki = new Pki(dataDir, config["SignerName"] ?? "Иванов Иван Иванович");
const string signRequestNs = "urn://mpkey.gosuslugi.ru/sign_document_ukep/1.0.0";
string[] extensions = [".pdf", ".tif", ".tiff", ".jpg", ".jpeg", ".xml", ".txt"];

var tokens = new ConcurrentDictionary<string, Token>();
var orders = new ConcurrentDictionary<long, Order>();
var nextId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); // ids stay unique across restarts
long NewId() => Interlocked.Increment(ref nextId);

var app = builder.Build();

IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

// The bearer token of an ЕПГУ call, or null when it is missing, unknown, revoked or expired.
Token? Authorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
        && tokens.TryGetValue(header[7..].Trim(), out var token) && token.Expires > DateTimeOffset.UtcNow ? token : null;
}

// ЕСИА: a token for the API key, given a detached CMS over its UTF-8 bytes.
app.MapGet("/esia-rs/api/public/v1/orgs/ext-app/{key}/tkn", (string key, string? signature) =>
{
    if (key != apiKey)
        return Error(400, "ESIA-API-KEY", "Неизвестный ключ API");
    X509Certificate2 org;
    try
    {
        org = Pki.VerifyDetached(Encoding.UTF8.GetBytes(key), signature ?? "");
    }
    catch (Exception e) when (e is CryptographicException or FormatException)
    {
        return Error(401, "ESIA-SIGNATURE", "Подпись ключа API не прошла проверку: " + e.Message);
    }
    var orgName = org.SubjectName.EnumerateRelativeDistinguishedNames()
        .FirstOrDefault(r => !r.HasMultipleElements && r.GetSingleElementType().Value == "2.5.4.10")?.GetSingleElementValue()?.Trim();
    var token = new Token(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), org.Thumbprint, orgName, DateTimeOffset.UtcNow + tokenLifetime);
    tokens[token.Value] = token;
    Console.WriteLine($"Выдан токен для {org.Subject} до {token.Expires:u}");
    return Results.Json(new { accessTkn = token.Value, expiresIn = (long)tokenLifetime.TotalSeconds });
});

// ЕПГУ: a signing package, multipart "meta" (JSON) and "file" (zip of req.xml, documents and their .sig).
app.MapPost("/api/gusmev/push", async (HttpRequest request) =>
{
    if (Authorized(request) is not { } token)
        return Error(401, "UNAUTHORIZED", "Нет действующего токена");
    if (!request.HasFormContentType)
        return Error(400, "BAD_REQUEST", "Ожидается multipart/form-data");
    var form = await request.ReadFormAsync();
    try
    {
        var meta = JsonDocument.Parse(form["meta"].ToString()).RootElement;
        foreach (var field in new[] { "region", "serviceCode", "targetCode" })
            if (!meta.TryGetProperty(field, out var v) || string.IsNullOrEmpty(v.GetString()))
                return Error(400, "BAD_META", "В meta нет " + field);
        if (form.Files["file"] is not { } file)
            return Error(400, "BAD_REQUEST", "Нет части file");

        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        using (var zip = new ZipArchive(file.OpenReadStream(), ZipArchiveMode.Read))
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName.Contains('/') || entry.FullName.Contains('\\'))
                    return Error(400, "BAD_PACKAGE", "Пакет должен быть плоским: " + entry.FullName);
                using var ms = new MemoryStream();
                await using (var s = entry.Open())
                    await s.CopyToAsync(ms);
                entries[entry.FullName] = ms.ToArray();
            }

        // Every file but the signatures must come with "<name>.sig" signed by the token's certificate.
        var signed = entries.Keys.Where(n => !n.EndsWith(".sig", StringComparison.Ordinal)).ToList();
        if (!signed.Contains("req.xml"))
            return Error(400, "BAD_PACKAGE", "В пакете нет req.xml");
        foreach (var sig in entries.Keys.Where(n => n.EndsWith(".sig", StringComparison.Ordinal)))
            if (!entries.ContainsKey(sig[..^4]))
                return Error(400, "BAD_PACKAGE", "Подпись без файла: " + sig);
        foreach (var name in signed)
        {
            if (!entries.TryGetValue(name + ".sig", out var sig))
                return Error(400, "BAD_PACKAGE", "Нет подписи " + name + ".sig");
            var cert = Pki.VerifyDetached(entries[name], Encoding.ASCII.GetString(sig));
            if (cert.Thumbprint != token.Thumbprint)
                return Error(400, "BAD_SIGNATURE", name + ".sig подписан не тем сертификатом, которым получен токен");
        }
        var documents = signed.Where(n => n != "req.xml").ToList();
        if (documents.Count is 0 or > 20)
            return Error(400, "BAD_PACKAGE", "В пакете должно быть от 1 до 20 документов, а их " + documents.Count);
        if (documents.FirstOrDefault(n => n.Length > 50 || !extensions.Contains(Path.GetExtension(n).ToLowerInvariant())) is { } badName)
            return Error(400, "BAD_PACKAGE", "Недопустимое имя файла: " + badName);

        var xml = new XmlDocument();
        xml.Load(new MemoryStream(entries["req.xml"]));
        var root = xml.DocumentElement!;
        if (root.LocalName != "SignRequest" || root.NamespaceURI != signRequestNs)
            return Error(400, "BAD_REQ_XML", "Корень req.xml должен быть SignRequest в " + signRequestNs);
        string? Field(string name) => root.SelectSingleNode($"*[local-name()='{name}']")?.InnerText.Trim();
        string? Attribute(string name) => root.SelectSingleNode(
            $"*[local-name()='Attribute'][*[local-name()='AttributeName']='{name}']/*[local-name()='AttributeValue']")?.InnerText.Trim();

        var snils = new string((Field("Snils") ?? "").Where(char.IsDigit).ToArray());
        if (!SnilsValid(snils))
            return Error(400, "BAD_SNILS", "Неверный СНИЛС: " + Field("Snils"));
        if (!DateTimeOffset.TryParse(Field("SignExpiration"), out var deadline) || deadline <= DateTimeOffset.Now)
            return Error(400, "BAD_EXPIRATION", "SignExpiration пуст, неверен или уже прошёл: " + Field("SignExpiration"));
        var description = Field("Description");
        if (string.IsNullOrEmpty(description))
            return Error(400, "BAD_REQ_XML", "Пустое Description");
        var orgName = Attribute("orgName");
        if (string.IsNullOrEmpty(orgName) || orgName != token.OrgName)
            return Error(400, "BAD_REQ_XML", $"orgName «{orgName}» не совпадает с O сертификата «{token.OrgName}»");

        var order = new Order(NewId(), snils, description, deadline, orgName, Attribute("orgINN"),
            documents.Select(n => new Document(n, entries[n])).ToList());
        order.AddStatus(NewId(), 2, "Ожидает подписания в Госключе", false);
        orders[order.Id] = order;
        Console.WriteLine($"Заявка {order.Id}: СНИЛС {snils}, {documents.Count} док., «{description}», до {deadline:u}");
        return Results.Json(new { orderId = order.Id });
    }
    catch (Exception e) when (e is CryptographicException or FormatException or InvalidDataException or JsonException or XmlException)
    {
        return Error(400, "BAD_PACKAGE", e.Message);
    }
});

// ЕПГУ: order status; "order" is a string holding JSON, as the portal sends it.
app.MapPost("/api/gusmev/order/{id}", (string id, HttpRequest request) =>
{
    if (Authorized(request) is null)
        return Error(401, "UNAUTHORIZED", "Нет действующего токена");
    if (!long.TryParse(id, out var orderId) || !orders.TryGetValue(orderId, out var order))
        return Error(404, "NOT_FOUND", "Заявка не найдена: " + id);
    lock (order)
    {
        if (!order.Current.Final && order.Deadline <= DateTimeOffset.Now)
            order.AddStatus(NewId(), 5, "Истёк срок подписания", true);
        else if (!order.Current.Final && autoSign)
            Sign(order);
        var current = order.Current;
        var body = new
        {
            id = order.Id,
            orderStatusId = current.StatusId,
            orderStatusName = current.Title,
            currentStatusHistory = new { id = current.Id, statusId = current.StatusId, title = current.Title, date = current.Date.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz"), finalStatus = current.Final },
        };
        return Results.Json(new { code = "OK", message = (string?)null, order = JsonSerializer.Serialize(body, json) });
    }
});

// ЕПГУ: the detached signature (DER) of one document, by the history id of the signed status.
app.MapGet("/api/storage/v2/files/{historyId:long}/3/download", (long historyId, string? mnemonic, HttpRequest request) =>
{
    if (Authorized(request) is null)
        return Error(401, "UNAUTHORIZED", "Нет действующего токена");
    var order = orders.Values.FirstOrDefault(o => o.SignedHistoryId == historyId);
    var document = order?.Documents.FirstOrDefault(d => d.Name == mnemonic || d.Name + ".sig" == mnemonic);
    if (document?.Signature is not { } signature)
        return Error(404, "NOT_FOUND", $"Нет подписи {mnemonic} для статуса {historyId}");
    return Results.File(signature, "application/octet-stream", document.Name + ".sig");
});

// Stand-in actions: the signer's decision, the order list and token revocation.
app.MapPost("/standin/orders/{id:long}/sign", (long id) => Decide(id, Sign));
app.MapPost("/standin/orders/{id:long}/refuse", (long id) => Decide(id, o => o.AddStatus(NewId(), 4, "Отказано в подписании", true)));
app.MapGet("/standin/orders", () => Results.Json(orders.Values.OrderBy(o => o.Id).Select(Summary)));
app.MapPost("/standin/tokens/revoke", () =>
{
    var count = tokens.Count;
    tokens.Clear();
    return Results.Json(new { revoked = count });
});

IResult Decide(long id, Action<Order> decide)
{
    if (!orders.TryGetValue(id, out var order))
        return Error(404, "NOT_FOUND", "Заявка не найдена: " + id);
    lock (order)
    {
        if (order.Current.Final)
            return Error(409, "FINAL", $"Заявка уже в конечном статусе {order.Current.StatusId} «{order.Current.Title}»");
        decide(order);
        return Results.Json(Summary(order));
    }
}

void Sign(Order order)
{
    foreach (var document in order.Documents)
        document.Signature = pki.SignCadesT(document.Data, order.Snils);
    order.SignedHistoryId = NewId();
    order.AddStatus(order.SignedHistoryId.Value, 3, "Документы подписаны", true);
    Console.WriteLine($"Заявка {order.Id} подписана, statusHistoryId {order.SignedHistoryId}");
}

object Summary(Order o) => new
{
    o.Id, o.Snils, o.Description, o.Deadline, o.OrgName, o.OrgInn,
    Documents = o.Documents.Select(d => d.Name), o.SignedHistoryId, History = o.History,
};

static bool SnilsValid(string d)
{
    if (d.Length != 11)
        return false;
    var sum = 0;
    for (var i = 0; i < 9; i++)
        sum += (d[i] - '0') * (9 - i);
    return sum % 101 % 100 == int.Parse(d[9..]);
}

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine(
    $"Заменитель Госключа: {string.Join(", ", app.Urls)}; ApiKey={apiKey}; токен живёт {tokenLifetime}; AutoSign={autoSign}\n" +
    $"Корневой сертификат (доверить при проверке подписей): {pki.RootPath}\nСертификат службы штампов времени: {pki.TsaPath}"));
app.Run();

record Token(string Value, string Thumbprint, string? OrgName, DateTimeOffset Expires);

record Status(long Id, int StatusId, string Title, bool Final, DateTimeOffset Date);

class Document(string name, byte[] data)
{
    public string Name { get; } = name;
    public byte[] Data { get; } = data;
    public byte[]? Signature { get; set; }
}

class Order(long id, string snils, string description, DateTimeOffset deadline, string orgName, string? orgInn, List<Document> documents)
{
    public long Id { get; } = id;
    public string Snils { get; } = snils;
    public string Description { get; } = description;
    public DateTimeOffset Deadline { get; } = deadline;
    public string OrgName { get; } = orgName;
    public string? OrgInn { get; } = orgInn;
    public List<Document> Documents { get; } = documents;
    public List<Status> History { get; } = [];
    public long? SignedHistoryId { get; set; }
    public Status Current => History[^1];

    public void AddStatus(long id, int statusId, string title, bool final) => History.Add(new Status(id, statusId, title, final, DateTimeOffset.Now));
}
