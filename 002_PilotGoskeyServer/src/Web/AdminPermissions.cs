/*
 * Keeps one access level per admin section in an immutable map that covers every section, because
 * each constructor path goes through Of, which fills gaps with the enum default and clamps levels
 * to MaxLevel. Serialize and Parse store the map as JSON of names. With returns a new clamped
 * copy, and equality and hashing compare each section's level.
 */
using System.Collections.Immutable;

namespace PilotGoskeyServer.Web;

/// <summary>
/// Набор прав администратора — что ему можно просматривать и изменять. Служба
/// управляет своей конфигурацией, поэтому все полномочия сводятся к разделам этого
/// web-интерфейса.
/// </summary>
public sealed class AdminPermissions : IEquatable<AdminPermissions>
{
    private readonly System.Collections.Immutable.ImmutableDictionary<AdminSection, AccessLevel> _levels;

    /// <summary>
    /// Must stay declared above Full and ViewOnly, because static initializers run in textual order
    /// and both of them enumerate Sections through Of.
    /// </summary>
    public static IReadOnlyList<AdminSection> Sections { get; } = Enum.GetValues<AdminSection>();

    private AdminPermissions(System.Collections.Immutable.ImmutableDictionary<AdminSection, AccessLevel> levels) =>
        _levels = levels;

    /// <summary>Полный набор — все разделы с наивысшим допустимым уровнем.</summary>
    public static AdminPermissions Full { get; } = Of(Sections.ToDictionary(s => s, MaxLevel));

    /// <summary>Все разделы — только просмотр.</summary>
    public static AdminPermissions ViewOnly { get; } = Of(Sections.ToDictionary(s => s, _ => AccessLevel.View));

    /// <summary>Наивысший допустимый уровень раздела. Журналы изменять нельзя по определению.</summary>
    public static AccessLevel MaxLevel(AdminSection section) =>
        section is AdminSection.Audit or AdminSection.Logs ? AccessLevel.View : AccessLevel.Edit;

    public static AdminPermissions Of(IReadOnlyDictionary<AdminSection, AccessLevel> levels) =>
        new(Sections.ToImmutableDictionary(s => s, s =>
        {
            var level = levels.GetValueOrDefault(s);
            // Clamps to the section ceiling, so Edit requested for Audit or Logs becomes View; a
            // section absent from levels gets the enum default.
            return level > MaxLevel(s) ? MaxLevel(s) : level;
        }));

    public AccessLevel this[AdminSection section] => _levels.GetValueOrDefault(section);

    public bool Can(AdminSection section, AccessLevel level) => this[section] >= level;

    /// <summary>
    /// SetItem builds a new dictionary, and passing it back through Of clamps again, so With cannot
    /// raise a section above MaxLevel.
    /// </summary>
    public AdminPermissions With(AdminSection section, AccessLevel level) =>
        Of(_levels.SetItem(section, level));

    /// <summary>Права хранятся в БД словарём «раздел → уровень».</summary>
    public string Serialize() =>
        System.Text.Json.JsonSerializer.Serialize(
            _levels.ToDictionary(x => x.Key.ToString(), x => x.Value.ToString()));

    public static AdminPermissions Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Of(new Dictionary<AdminSection, AccessLevel>());
        }

        // A JSON null literal deserializes to null and yields an empty map; malformed JSON throws
        // JsonException from the serializer.
        var raw = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        var levels = new Dictionary<AdminSection, AccessLevel>();
        foreach (var (name, level) in raw)
        {
            // Entries whose section or level name does not parse are skipped, so unknown names
            // simply fall back to the default level.
            if (Enum.TryParse<AdminSection>(name, out var section) && Enum.TryParse<AccessLevel>(level, out var value))
            {
                levels[section] = value;
            }
        }
        return Of(levels);
    }

    public static string SectionText(AdminSection section) => section switch
    {
        AdminSection.Jobs => "Очередь",
        AdminSection.Users => "Пользователи",
        AdminSection.Settings => "Настройки",
        AdminSection.Admins => "Администраторы",
        AdminSection.Audit => "Журнал действий",
        AdminSection.Logs => "Журнал службы",
        _ => section.ToString()
    };

    public static string LevelText(AccessLevel level) => level switch
    {
        AccessLevel.View => "просмотр",
        AccessLevel.Edit => "изменение",
        _ => "нет доступа"
    };

    public bool Equals(AdminPermissions? other) =>
        other is not null && Sections.All(s => this[s] == other[s]);

    public override bool Equals(object? obj) => Equals(obj as AdminPermissions);

    /// <summary>
    /// Folds the levels in Sections order as base-3 digits; if the first two sections cast to 1 and
    /// 2, the hash is (0*3+1)*3+2 = 5.
    /// </summary>
    public override int GetHashCode() =>
        Sections.Aggregate(0, (h, s) => h * 3 + (int)this[s]);

    public override string ToString() =>
        string.Join(", ", Sections.Select(s => $"{SectionText(s)}: {LevelText(this[s])}"));
}
