/*
 * Selects a command in FunctionDialogViewModel when that command's text box gets keyboard focus.
 */
using System.Windows.Controls;
using System.Windows.Input;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class FunctionDialogView : UserControl
{
    public FunctionDialogView()
    {
        InitializeComponent();
    }

    private void CommandTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // This acts only when the text box is bound to a CommandLineViewModel and the view to a
        // FunctionDialogViewModel. Otherwise the focus is ignored.
        if (sender is TextBox { DataContext: CommandLineViewModel command } &&
            DataContext is FunctionDialogViewModel viewModel)
            viewModel.SelectCommand(command);
    }
}
