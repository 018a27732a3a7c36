using System.Windows.Controls;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class AccountDialogView : UserControl
{
    /// <summary>
    /// The billing card below the account reads the plan view model's billing summary, which is
    /// loaded here as PlanView loads it; within a minute of the last load nothing is asked again.
    /// </summary>
    public AccountDialogView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is AccountDialogViewModel model)
                await model.Account.LoadBillingAsync(false);
        };
    }
}
