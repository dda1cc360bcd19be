using System.Text.Json.Serialization;

namespace PilotGoskeyServer.Settings;

/// <summary>Настройки PilotGoskeyServer по секциям.</summary>
public sealed record ServerSettings
{
	/// <summary>
	/// Each section starts as a new instance, so a section missing from the source gives defaults
	/// instead of null.
	/// </summary>
	public PilotSettings Pilot { get; init; } = new();
	public GoskeySettings Goskey { get; init; } = new();
	public QueueSettings Queue { get; init; } = new();
	public SecuritySettings Security { get; init; } = new();
}

/// <summary>Защита панели сервера.</summary>
public sealed record SecuritySettings
{
	public OidcSettings Oidc { get; init; } = new();
}

/// <summary>Вход сотрудников в панель через OIDC-провайдера (OpenID Connect).</summary>
public sealed record OidcSettings
{
	/// <summary>Имя claim'а по умолчанию, которое считается логином.</summary>
	public const string DefaultLoginClaim = "preferred_username";

	/// <summary>
	/// On its own this does not enable login. IsActive also needs Authority and ClientId.
	/// </summary>
	public bool Enabled { get; init; }

	/// <summary>Адрес (issuer) OIDC-провайдера.</summary>
	public string? Authority { get; init; }

	public string? ClientId { get; init; }

	/// <summary>Секрет клиента.</summary>
	public string? ClientSecret { get; init; }

	/// <summary>Имя claim'а с логином — по умолчанию <see cref="DefaultLoginClaim"/>.</summary>
	public string? LoginClaim { get; init; } = DefaultLoginClaim;

	/// <summary>Текст кнопки на странице входа.</summary>
	public string? ButtonText { get; init; }

	/// <summary>Активен: включён и заданы <see cref="Authority"/> и <see cref="ClientId"/>.</summary>
	[JsonIgnore]
	public bool IsActive =>
		Enabled && !string.IsNullOrWhiteSpace(Authority) && !string.IsNullOrWhiteSpace(ClientId);
}

/// <summary>Настройки подключения к Pilot Server (url, login, password).</summary>
public sealed record PilotSettings
{
	public string? Url { get; init; }
	public string? Login { get; init; }
	/// <summary>
	/// Unlike Url and Login, a whitespace-only password still counts as set in IsComplete.
	/// </summary>
	public string? Password { get; init; }

	/// <summary>Заданы ли все три.</summary>
	[JsonIgnore]
	public bool IsComplete => !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Login) && !string.IsNullOrEmpty(Password);
}

/// <summary>Очередь задач подписи.</summary>
public sealed record QueueSettings
{
	/// <summary>
	/// These defaults apply only when the value is absent. No range is enforced here.
	/// </summary>
	public int PollIntervalSeconds { get; init; } = 10;
	public int MaxParallelJobs { get; init; } = 4;

	/// <summary>Срок хранения задач, дней.</summary>
	public int RetentionDays { get; init; } = 90;
}
