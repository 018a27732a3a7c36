/*
 * Holds a yes/no question and exposes one awaitable answer: accept gives true, decline gives
 * false, and a close without a choice gives null. Only the first of these sets the result, since
 * each uses TrySetResult.
 */
using System.Windows.Input;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Simple yes/no confirmation modal. The caller awaits <see cref="Result"/>.
/// </summary>
public sealed class ConfirmationDialogViewModel : DialogViewModel
{
    public string Title { get; }
    public string Message { get; }
    public string AcceptLabel { get; }
    public string DeclineLabel { get; }
    public bool CanDecline { get; }
    /// <summary>Marks an answer that destroys data, for the view's warning style.</summary>
    public bool IsDestructive { get; }

    public Task<bool?> Result => _completion.Task;

    public ICommand AcceptCommand { get; }
    public ICommand DeclineCommand { get; }

    /// <summary>
    /// Continuations run asynchronously, so a caller awaiting Result does not resume inside
    /// Complete before Close has run.
    /// </summary>
    private readonly TaskCompletionSource<bool?> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ConfirmationDialogViewModel(LocalizationManager localization, string title, string message,
        string? acceptLabel = null, string? declineLabel = null, bool canDecline = true, bool isDestructive = false) : base(localization)
    {
        Title = title;
        Message = message;
        // Missing labels fall back to the localized Yes and No.
        AcceptLabel = acceptLabel ?? Localization["Yes"];
        DeclineLabel = declineLabel ?? Localization["No"];
        CanDecline = canDecline;
        IsDestructive = isDestructive;

        AcceptCommand = new RelayCommand(_ => Complete(true));
        DeclineCommand = new RelayCommand(_ => Complete(false));

        // Closed without answering resolves null.
        Closed += (_, _) => _completion.TrySetResult(null);
    }

    private void Complete(bool answer)
    {
        // Setting the answer before Close means a later null from the Closed handler is ignored.
        _completion.TrySetResult(answer);
        Close();
    }
}
