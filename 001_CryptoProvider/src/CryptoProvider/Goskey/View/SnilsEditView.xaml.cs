/*
 * Code-behind of a dialog for entering a SNILS. Keystrokes that are not digits are blocked, and
 * each text change reformats the input as XXX-XXX-XXX XX. Confirm is enabled only while exactly 11
 * digits are present, and clicking it closes the dialog with a true result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welletec.Pilot.Theme.Controls;

namespace CryptoProvider.Goskey.View;

public partial class SnilsEditView : DialogWindow
{
    public SnilsEditView()
    {
        InitializeComponent();
    }

    public string Snils
    {
        get { return tbSnils.Text; }
        set { tbSnils.Text = value; }
    }

    private void SnilsTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only the first character of the typed text is checked; TextChanged strips non-digits
        // again for text that arrives in other ways.
        e.Handled = !char.IsDigit(e.Text, 0);
    }

    private void SnilsTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var textBox = (TextBox)sender;
        var digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
        // Digits past the eleventh are dropped; for example "123456789012" becomes "123-456-789
        // 01".
        if (digits.Length > 11)
            digits = digits.Substring(0, 11);
        string formatted = digits;
        if (digits.Length > 9)
            formatted = $"{digits.Substring(0, 3)}-{digits.Substring(3, 3)}-{digits.Substring(6, 3)} {digits.Substring(9)}";
        else if (digits.Length > 6)
            formatted = $"{digits.Substring(0, 3)}-{digits.Substring(3, 3)}-{digits.Substring(6)}";
        else if (digits.Length > 3)
            formatted = $"{digits.Substring(0, 3)}-{digits.Substring(3)}";
        // Assigning Text raises TextChanged again, but the second pass produces the same string,
        // so the formatting settles. The caret is then moved to the end of the text.
        textBox.Text = formatted;
        textBox.CaretIndex = textBox.Text.Length;

        btConfirm.IsEnabled = ValidateSnils(Snils);
    }

    private static bool ValidateSnils(string snils)
    {
        if (string.IsNullOrEmpty(snils))
            return false;

        // Оставляем только цифры
        string digits = new string(snils.Where(char.IsDigit).ToArray());

        // Only the count of digits is checked.
        if (digits.Length != 11)
            return false;

        return true;
    }

    private void BtConfirm_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
