namespace PilotGoskeyServer.Web;

/// <summary>Администратор консоли.</summary>
public sealed class Administrator
{
    /// <summary>Идентификатор записи.</summary>
    public int Id { get; set; }

    /// <summary>Уникальное имя входа.</summary>
    public string Login { get; set; } = null!;

    /// <summary>Отображаемое имя администратора.</summary>
    public string FullName { get; set; } = null!;

    /// <summary>Хэш пароля.</summary>
    public string PasswordHash { get; set; } = null!;

    /// <summary>Метка безопасности учётной записи.</summary>
    public string SecurityStamp { get; set; } = null!;

    /// <summary>Набор функциональных прав доступа в строковом виде.</summary>
    public string Permissions { get; set; } = null!;

    /// <summary>Момент создания учётной записи в UTC.</summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>Момент последнего успешного входа в UTC.</summary>
    public DateTime? LastLoginUtc { get; set; }
}
