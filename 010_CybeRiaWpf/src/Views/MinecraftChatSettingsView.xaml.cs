/*
 * Code-behind for this settings view that only builds its XAML-defined content.
 */
namespace CybeRia.Wpf.Views;

public partial class MinecraftChatSettingsView : System.Windows.Controls.UserControl
{
    public MinecraftChatSettingsView()
    {
        InitializeComponent();
    }
}
