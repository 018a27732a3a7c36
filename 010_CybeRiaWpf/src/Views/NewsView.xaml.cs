/*
 * Code-behind for the news view that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class NewsView : UserControl
{
    public NewsView()
    {
        InitializeComponent();
    }
}
