using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class UpgradePlanDialogView : UserControl
{
    /// <summary>
    /// View code wires focus and Escape; closing still goes through the view model.
    /// </summary>
    public UpgradePlanDialogView()
    {
        InitializeComponent();
    }

    // Give the cancel button keyboard focus once the view has loaded.
    private void View_Loaded(object sender, RoutedEventArgs e) => CancelUpgrade.Focus();

    // Escape closes the dialog through the view model.
    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Other keys pass through untouched, and Escape is ignored when the data context is not
        // the upgrade view model.
        if (e.Key != Key.Escape || DataContext is not UpgradePlanDialogViewModel vm) return;
        vm.CloseCommand.Execute(null);
        // Marking it handled stops Escape from reaching controls or hosts after this preview
        // handler.
        e.Handled = true;
    }
}
