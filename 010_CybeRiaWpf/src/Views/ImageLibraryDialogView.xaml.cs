/*
 * Code-behind that only loads the image library dialog's XAML content.
 */
using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class ImageLibraryDialogView : UserControl
{
    public ImageLibraryDialogView()
    {
        InitializeComponent();
    }
}
