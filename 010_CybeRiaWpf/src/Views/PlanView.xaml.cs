/*
 * Activates the plan view model's presentation on load and then loads billing, and deactivates
 * presentation on unload.
 */
using System.Windows;
using System.Windows.Controls;
using CybeRia.Wpf.Controls;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class PlanView : UserControl
{
    public PlanView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is PlanViewModel model)
            {
                await model.SetPresentationActiveAsync(true);
                // Billing is fetched only after activation finishes, and it is skipped if the view
                // was unloaded during that await.
                if (IsLoaded) await model.LoadBillingAsync(false);
            }
        };
        Unloaded += (_, _) => (DataContext as PlanViewModel)?.SetPresentationActiveAsync(false);
    }
}
