/*
 * Code-behind for the signer selection window; it only loads the XAML layout.
 */
using System.Windows;
using Welletec.Pilot.Theme.Controls;

namespace CryptoProvider.Goskey.View
{
    public partial class SignerSelectionView : PureWindow
    {
        public SignerSelectionView()
        {
            InitializeComponent();
        }
    }
}
