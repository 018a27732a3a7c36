/*
 * Server settings dialog code-behind; the constructor loads its XAML markup.
 */
using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class ServerSettingsDialogView : UserControl
{
    public ServerSettingsDialogView()
    {
        InitializeComponent();
    }
}
