/*
 * A modal text prompt that returns trimmed input through Prompt, with Enter acting as OK and blank
 * input refused.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace TabExplorer.Dialogs;

public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string value, bool selectNameWithoutExtension = true)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ValueBox.Text = value;

        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            if (selectNameWithoutExtension)
            {
                string ext = Path.GetExtension(value);
                // Example: "photo.jpg" gives ".jpg" and selects "photo"; with no extension the
                // whole value is selected, and ".gitignore" is all extension, so nothing is
                // selected.
                int stem = string.IsNullOrEmpty(ext) ? value.Length : value.Length - ext.Length;
                ValueBox.Select(0, Math.Max(0, stem));
            }
            else
            {
                ValueBox.SelectAll();
            }
        };

        ValueBox.PreviewKeyDown += (_, e) =>
        {
            // Enter calls OnOk directly and is marked handled, so the TextBox does not process the
            // key itself.
            if (e.Key == Key.Enter) { OnOk(this, new RoutedEventArgs()); e.Handled = true; }
        };
    }

    public string Value => ValueBox.Text.Trim();

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ValueBox.Text)) return;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>Returns true and the trimmed value when the user confirms.</summary>
    public static bool Prompt(Window owner, string title, string prompt, string value, out string result,
                              bool selectNameWithoutExtension = true)
    {
        var dlg = new InputDialog(title, prompt, value, selectNameWithoutExtension) { Owner = owner };
        if (dlg.ShowDialog() == true)
        {
            result = dlg.Value;
            return true;
        }
        // On cancel the caller gets back the value it passed in, unchanged.
        result = value;
        return false;
    }
}
