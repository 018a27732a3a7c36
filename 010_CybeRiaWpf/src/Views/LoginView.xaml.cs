/*
 * Below 760 pixels of width, the login view hides the feature panel and shrinks the first column
 * to zero. At 760 or more, the panel shows again and the column returns to 0.95 star.
 */
using System.Windows;
using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class LoginView
{
    public LoginView()
    {
        InitializeComponent();
        SizeChanged += (_, _) =>
        {
            var mobile = ActualWidth < 760;
            FeaturePanel.Visibility = mobile ? Visibility.Collapsed : Visibility.Visible;
            LoginColumns.ColumnDefinitions[0].Width = mobile ? new GridLength(0) : new GridLength(0.95, GridUnitType.Star);
        };
    }
}
