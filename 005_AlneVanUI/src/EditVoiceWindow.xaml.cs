/*
 * A dialog that edits a voice's display name, gender and thumbnail, with every label translated
 * into the given language. Edits are kept in the dialog until Save. The preview shows copies of
 * the profile made with record `with`, so the passed-in profile is left unchanged. Save checks the
 * name, fills Result, then sets DialogResult.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using AlneVan.Core;

namespace AlneVan.UI;

public partial class EditVoiceWindow
{
    readonly VoiceProfile _profile;
    readonly string _language;
    /// <summary>
    /// Starts as the profile's thumbnail; null means the default image.
    /// </summary>
    string? _image;

    /// <summary>
    /// Stays null unless Save passes validation.
    /// </summary>
    public VoiceEdits? Result { get; private set; }

    string T(string key) => UiTextCatalog.Get(key, _language);

    public EditVoiceWindow(VoiceProfile profile, string language)
    {
        InitializeComponent();
        _profile = profile;
        _language = language;
        _image = profile.Thumbnail;
        AutomationProperties.SetName(CloseButton, T("Close"));
        Heading.Text = T("Edit voice");
        NameLabel.Text = T("Display name");
        GenderLabel.Text = T("Voice gender");
        GenderPlaceholder.Text = T("Choose male or female");
        ChooseImageButton.Content = T("Choose image");
        ClearImageButton.Content = T("Default image");
        SaveButton.Content = T("Save changes");
        CancelButton.Content = T("Cancel");
        NameInput.Text = profile.DisplayName;
        AvatarPreview.Profile = profile;
        GenderInput.ItemsSource = new[] { new GenderChoice("Male", T("Male")), new GenderChoice("Female", T("Female")) };
        // Male is tested before Female; a profile matching neither gets no selection.
        GenderInput.SelectedValue = VoiceCatalog.MatchesCategory(profile, "Male") ? "Male" : VoiceCatalog.MatchesCategory(profile, "Female") ? "Female" : null;
        // Keeps the window 24 units shorter than the screen work area.
        MaxHeight = SystemParameters.WorkArea.Height - 24;
    }

    void ChooseImage(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Title = T("Choose image"), Filter = "PNG / JPG|*.png;*.jpg;*.jpeg", CheckFileExists = true };
        if (d.ShowDialog(this) == true)
        {
            _image = d.FileName;
            // The preview gets a copy with the new thumbnail; nothing is applied until the caller
            // reads Result.
            AvatarPreview.Profile = _profile with { Thumbnail = _image };
        }
    }

    void ClearImage(object sender, RoutedEventArgs e)
    {
        _image = null;
        AvatarPreview.Profile = _profile with { Thumbnail = null };
    }

    void Save(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameInput.Text))
        {
            ErrorLabel.Text = T("Enter a voice name.");
            NameInput.Focus();
            return;
        }
        // The name is trimmed, so "  Ana " becomes "Ana"; gender is null if none was chosen.
        Result = new VoiceEdits(NameInput.Text.Trim(), GenderInput.SelectedValue as string, _image);
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    void Cancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Value holds the untranslated category and Name the translated label, which ToString returns
    /// for display.
    /// </summary>
    sealed record GenderChoice(string Value, string Name)
    {
        public override string ToString() => Name;
    }
}
