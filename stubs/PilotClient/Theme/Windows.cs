// Stand-in for the Pilot client SDK: the client's themed windows, here plain WPF windows.
using System.Linq;
using System.Windows;

namespace Welletec.Pilot.Theme.Controls
{
    /// <summary>Окно клиента без собственного оформления.</summary>
    public class PureWindow : Window
    {
    }

    /// <summary>Диалоговое окно клиента.</summary>
    public class DialogWindow : Window
    {
    }
}

namespace Welletec.Pilot.Theme.Tools
{
    public static class LayoutHelper
    {
        /// <summary>Активное окно клиента, иначе главное; null без приложения WPF.</summary>
        public static Window GetOwnerWindow()
        {
            var app = Application.Current;
            return app?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app?.MainWindow;
        }
    }
}
