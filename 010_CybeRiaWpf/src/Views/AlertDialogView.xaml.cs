using System.Windows;
using System.Windows.Controls;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class AlertDialogView : UserControl
{
    public AlertDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A video the preview player cannot open is reported in the dialog's status.
    /// </summary>
    private void VideoPreview_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (DataContext is AlertDialogViewModel viewModel)
            viewModel.ReportPreviewFailure(e.ErrorException);
    }
}
