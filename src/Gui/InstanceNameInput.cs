using System.Windows.Controls;

using PrescriptionGatewayService.Configuration;

namespace PrescriptionGatewayService.Gui;

/// <summary>
/// Input rules for a text box that takes an instance name.
/// </summary>
public static class InstanceNameInput
{
    /// <summary>
    /// Caps the length at <see cref="GatewayInstance.MaxNameLength"/>; the dialog checks the rest as typed.
    /// </summary>
    public static void Attach(TextBox textBox)
    {
        textBox.MaxLength = GatewayInstance.MaxNameLength;
    }
}
