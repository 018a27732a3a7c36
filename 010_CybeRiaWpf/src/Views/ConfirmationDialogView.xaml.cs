/*
 * Code-behind that only loads the confirmation dialog's XAML content.
 */
using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class ConfirmationDialogView : UserControl
{
    public ConfirmationDialogView()
    {
        InitializeComponent();
    }
}
