using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using PrescriptionGatewayService.Configuration;

namespace PrescriptionGatewayService.Gui;

/// <summary>
/// Modal dialog for creating a new gateway instance.
/// </summary>
public partial class NewInstanceDialog : Window
{
    /// <summary>
    /// The validated instance name. Only valid when <see cref="DialogResult"/> is <see langword="true"/>.
    /// </summary>
    public string InstanceName { get; private set; } = string.Empty;

    private readonly HashSet<string> _existingNames;

    /// <summary>
    /// Creates the dialog.
    /// </summary>
    /// <param name="existingInstanceNames">
    /// Names that are already in use (case-insensitive). "default" is always blocked.
    /// </param>
    public NewInstanceDialog(IEnumerable<string> existingInstanceNames)
    {
        InitializeComponent();

        // Case-insensitive, so typing "Praxis2" is reported as a duplicate of an existing
        // "praxis2". The caller's sequence is read once into this set, so later changes to it are
        // not seen by the dialog.
        _existingNames = new HashSet<string>(existingInstanceNames, System.StringComparer.OrdinalIgnoreCase);

        InstanceNameInput.Attach(InstanceNameTextBox);

        // Focus is set on Loaded because the text box cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) =>
        {
            InstanceNameTextBox.Focus();
        };
    }

    private void InstanceNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateValidationState();
    }

    private void UpdateValidationState()
    {
        // The text is checked exactly as typed, without trimming or lower-casing. Upper case or
        // surrounding spaces therefore fail the format check instead of being normalised.
        // "Default" in any case still gets the reserved message first.
        var raw = InstanceNameTextBox.Text;

        // Empty is not an error – just keep the OK button disabled without a message.
        if (string.IsNullOrEmpty(raw))
        {
            SetInvalid(string.Empty);
            return;
        }

        // "default" is reserved.
        if (string.Equals(raw, GatewayInstance.DefaultName, System.StringComparison.OrdinalIgnoreCase))
        {
            SetInvalid("'default' ist für die Standardinstanz reserviert.");
            return;
        }

        // Duplicate check.
        if (_existingNames.Contains(raw))
        {
            SetInvalid($"Die Instanz '{raw}' existiert bereits.");
            return;
        }

        // Full format validation.
        if (!GatewayInstance.IsValidInstanceName(raw))
        {
            SetInvalid($"'{raw}' ist als Instanzname nicht zulässig.");
            return;
        }

        // All checks passed.
        ValidationText.Text = string.Empty;
        OkButton.IsEnabled = true;
    }

    private void SetInvalid(string message)
    {
        ValidationText.Text = message;
        OkButton.IsEnabled = false;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Final validation pass before accepting.
        UpdateValidationState();

        // After the re-check, IsEnabled is the single verdict of all the checks above.
        if (!OkButton.IsEnabled)
        {
            return;
        }

        // Every check passed, so the text already matches ^[a-z0-9]{1,12}$ and is stored
        // unchanged.
        InstanceName = InstanceNameTextBox.Text;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
