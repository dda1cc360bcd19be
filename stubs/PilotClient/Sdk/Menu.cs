// Stand-in for the Pilot client SDK: the context-menu extension contract of the desktop client.
using System.Collections.Generic;

namespace Welletec.Pilot.SDK.Menu;

/// <summary>Расширение контекстного меню; клиент находит его через MEF.</summary>
public interface IMenu<TContext>
{
    void Build(IMenuBuilder builder, TContext context);

    void OnMenuItemClick(string name, TContext context);
}

public interface IMenuBuilder
{
    void AddItem(string name, string header);
}

/// <summary>Выделенные объекты в списке объектов клиента.</summary>
public sealed class ObjectsViewContext
{
    public ObjectsViewContext(IReadOnlyList<IDataObject> selectedObjects)
    {
        SelectedObjects = selectedObjects;
    }

    public IReadOnlyList<IDataObject> SelectedObjects { get; }
}
