/*
 * Code-behind for this dialog that only builds its XAML-defined content.
 */
namespace CybeRia.Wpf.Views;

public partial class OverlaySettingsDialogView : System.Windows.Controls.UserControl
{
    public OverlaySettingsDialogView()
    {
        InitializeComponent();
    }
}
