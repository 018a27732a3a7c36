/*
 * Code-behind that only loads the billing management view's XAML content.
 */
using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class BillingManagementView : System.Windows.Controls.UserControl
{
    public BillingManagementView()
    {
        InitializeComponent();
    }
}
