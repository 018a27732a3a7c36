/*
 * Code-behind for the command library dialog; the constructor only loads its XAML content.
 */
using System.Windows.Controls;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class CommandLibraryDialogView : UserControl
{
    public CommandLibraryDialogView()
    {
        InitializeComponent();
    }
}
