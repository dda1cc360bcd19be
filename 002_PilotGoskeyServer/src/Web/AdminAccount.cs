namespace PilotGoskeyServer.Web;

/// <summary>Учетная запись для интерфейса сервера</summary>
public sealed record AdminAccount(
    int Id,
    string Login,
    string FullName,
    bool HasPassword,
    AdminPermissions Permissions,
    DateTime CreatedUtc,
    DateTime? LastLoginUtc);
