// Stand-in for the Pilot-Server SDK: helpers over data classes.
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.Common;

public static class ObjectExtensions
{
    /// <summary>Заголовок объекта: значения атрибутов-заголовков типа через пробел, в порядке атрибутов.</summary>
    public static string GetTitle(this INObject obj, INType type) =>
        string.Join(" ", type.Attributes.Where(a => a.IsTitle)
            .Select(a => obj.Dto.Attributes.GetValueOrDefault(a.Name))
            .Where(v => !string.IsNullOrEmpty(v)));
}
