namespace PilotGoskeyServer.Web;

/// <summary>Раздел веб-интерфейса, на который выдаются права.</summary>
public enum AdminSection
{
    Jobs,
    Users,
    Settings,
    Admins,
    Audit,
    Logs,
}

/// <summary>Уровень доступа к разделу, по возрастанию.</summary>
public enum AccessLevel
{
    None,
    View,
    Edit,
}

public enum AdminLoginResult
{
    Success,
    Invalid,
    LockedOut,
}

/// <summary>Способ входа в консоль.</summary>
public enum AdminSignInMethod
{
    Password,
    Oidc,
}

/// <summary>Действие в журнале аудита.</summary>
public enum AuditAction
{
    SignIn,
    SignInFailed,
    SignOut,
    AdminCreated,
    AdminRenamed,
    AdminPasswordSet,
    AdminPasswordRemoved,
    AdminDeleted,
    AdminPermissionsChanged,
    SnilsSet,
    SnilsRemoved,
    PilotSettingsChanged,
    GoskeySettingsChanged,
    QueueSettingsChanged,
    OidcSettingsChanged,
    JobCancelled,
    AuditExported,
}

/// <summary>Группа действий для фильтра журнала.</summary>
public enum AuditGroup
{
    SignIns,
    Snils,
    Settings,
    Admins,
    Jobs,
}

/// <summary>Итог проверки или сохранения для показа на странице.</summary>
public sealed record CheckResult(bool Ok, string Message);

/// <summary>Сертификаты из хранилищ или ошибка их чтения.</summary>
public sealed record CertificateList(IReadOnlyList<CertificateInfo> Certificates, string? Error);
