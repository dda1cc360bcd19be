using Microsoft.AspNetCore.Authorization;

namespace PilotGoskeyServer.Web;

/// <summary>
/// Политика доступа к разделу администратора. Раздел может быть доступен только для
/// просмотра, поэтому требование задаёт не только раздел, но и нужный уровень.
/// </summary>
public sealed record SectionRequirement(AdminSection Section, AccessLevel Level) : IAuthorizationRequirement;

/// <summary>
/// Имя политики раздела. Политики формируются из <see cref="AdminPermissions.Sections"/>,
/// чтобы новый раздел автоматически получал защиту.
/// </summary>
public static class AdminPolicies
{
    /// <summary>
    /// These must match the "&lt;Section&gt;.View" names built in AddAdminPolicies, so renaming an
    /// AdminSection member breaks the matching constant.
    /// </summary>
    public const string JobsView = "Jobs.View";
    public const string UsersView = "Users.View";
    public const string SettingsView = "Settings.View";
    public const string AdminsView = "Admins.View";
    public const string AuditView = "Audit.View";
    public const string LogsView = "Logs.View";

    /// <summary>Добавляет на каждый раздел политику «только просмотр».</summary>
    public static void AddAdminPolicies(this AuthorizationOptions options)
    {
        foreach (var section in AdminPermissions.Sections)
        {
            // Every section, including a newly added one, gets exactly one view-level policy.
            options.AddPolicy($"{section}.View", p =>
                p.AddRequirements(new SectionRequirement(section, AccessLevel.View)));
        }
    }
}

/// <summary>
/// Пускает администратора в раздел, только если его уровень доступа к этому разделу
/// не ниже требуемого.
/// </summary>
internal sealed class SectionHandler(AdminAuth auth) : AuthorizationHandler<SectionRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, SectionRequirement requirement)
    {
        // If no current admin is found, the null result is not equal to true and the requirement
        // stays unmet.
        if (auth.GetCurrent(context.User)?.Permissions.Can(requirement.Section, requirement.Level) == true)
        {
            context.Succeed(requirement);
        }
        return Task.CompletedTask;
    }
}
