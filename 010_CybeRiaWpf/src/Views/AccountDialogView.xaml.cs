using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class AccountDialogView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; behaviour lives in bindings.
    /// </summary>
    public AccountDialogView()
    {
        InitializeComponent();
    }
}
