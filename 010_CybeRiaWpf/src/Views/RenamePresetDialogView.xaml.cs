/*
 * Code-behind for this dialog that only builds its XAML-defined content.
 */
namespace CybeRia.Wpf.Views;

public partial class RenamePresetDialogView : System.Windows.Controls.UserControl
{
    public RenamePresetDialogView()
    {
        InitializeComponent();
    }
}
