/*
 * Code-behind for this dialog that only builds its XAML-defined content.
 */
namespace CybeRia.Wpf.Views;

public partial class OverlayEventDialogView : System.Windows.Controls.UserControl
{
    public OverlayEventDialogView()
    {
        InitializeComponent();
    }
}
