/*
 * Code-behind for this picker dialog that only builds its XAML-defined content.
 */
namespace CybeRia.Wpf.Views;

public partial class OverlayEventPickerDialogView : System.Windows.Controls.UserControl
{
    public OverlayEventPickerDialogView()
    {
        InitializeComponent();
    }
}
