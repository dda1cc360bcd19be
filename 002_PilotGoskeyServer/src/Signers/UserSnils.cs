namespace PilotGoskeyServer.Signers;

/// <summary>Запись каталога СНИЛС сотрудников: связь id пользователя Pilot с указанным вручную
/// СНИЛС.</summary>
public sealed class UserSnils
{
	/// <summary>Id пользователя в Pilot.</summary>
	public int PersonId { get; set; }

	/// <summary>Нормализованный СНИЛС.</summary>
	public string Snils { get; set; } = null!;

	/// <summary>Момент последнего изменения записи, UTC.</summary>
	public DateTime UpdatedUtc { get; set; }
}
