/*
 * Code-behind for the signing window; it only loads the XAML layout.
 */
using System.Windows;
using Welletec.Pilot.Theme.Controls;

namespace CryptoProvider.Goskey.View
{
    public partial class GoskeySigningView : PureWindow
    {
        public GoskeySigningView()
        {
            InitializeComponent();
        }
    }
}
