using System.Windows.Input;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Modal account card body: shows the account plus a sign-out action. Sign-out runs the
/// injected callback; on success the dialog closes, on failure the error message is shown.
/// </summary>
public sealed class AccountDialogViewModel : DialogViewModel
{
    private string _errorMessage = string.Empty;
    private bool _isSigningOut;

    public PlanViewModel Account { get; }

    public bool IsSigningOut
    {
        get => _isSigningOut;
        private set => Set(ref _isSigningOut, value);
    }

    public string ErrorMessage
    {
        get => Localization.TranslateText(_errorMessage);
        private set => SetLocalized(ref _errorMessage, value);
    }

    public ICommand SignOutCommand { get; }

    public AccountDialogViewModel(PlanViewModel account, Func<Task> signOut) : base(account.Localization)
    {
        Account = account;
        SignOutCommand = new AsyncRelayCommand(async _ =>
        {
            // Clear any earlier failure so a retry starts with no stale message.
            ErrorMessage = string.Empty;
            IsSigningOut = true;
            try
            {
                await signOut();
                // Close only after sign-out succeeds; a throw skips it and leaves the card open.
                Close();
            }
            catch (Exception ex)
            {
                // The message is shown through the localized getter, so it is passed through
                // translation on read.
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so the busy flag never stays set.
                IsSigningOut = false;
            }
        });
    }
}
