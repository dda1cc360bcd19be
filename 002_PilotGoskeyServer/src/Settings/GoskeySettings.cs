/*
 * Signing-service credentials plus the chosen contour. Contour Test selects the test hosts, and
 * any other value selects the production hosts. The derived properties are excluded from JSON.
 * IsComplete requires both the key and the thumbprint to be non-blank.
 */
using System.Text.Json.Serialization;

namespace PilotGoskeyServer.Settings;

public sealed record GoskeySettings
{
    public string ApiKey { get; init; } = string.Empty;

    public string CertificateThumbprint { get; init; } = string.Empty;

    public GoskeyContour Contour { get; init; }

    [JsonIgnore]
    public string EpguBaseUrl => Contour == GoskeyContour.Test
        ? "https://svcdev-beta.test.gosuslugi.ru"
        : "https://www.gosuslugi.ru";

    [JsonIgnore]
    public string EsiaHost => Contour == GoskeyContour.Test
        ? "https://esia-portal1.test.gosuslugi.ru"
        : "https://esia.gosuslugi.ru";

    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(ApiKey) &&
        !string.IsNullOrWhiteSpace(CertificateThumbprint);
}
