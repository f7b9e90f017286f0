/*
 * A modal page that asks for a new machine password twice and returns it to the caller. ShowAsync
 * pushes the page and awaits the completion source. Save, Cancel and the hardware back button all
 * end in CloseAsync, which sets the result and pops the modal. The result is the password after a
 * valid save and null otherwise, and the closing flag lets only the first of these paths take
 * effect.
 */
namespace pl.elmetix.MyDeskViewerA;

internal sealed class MachinePasswordPage : ContentPage
{
    private readonly Entry passwordEntry;
    private readonly Entry confirmEntry;
    private readonly Label statusLabel;
    /// <summary>
    /// Continuations run asynchronously, so the caller of ShowAsync does not resume inline inside
    /// TrySetResult while CloseAsync is still about to pop the page.
    /// </summary>
    private readonly TaskCompletionSource<string?> completion
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Set by the first CloseAsync call; later calls return at once, so the result is set and the
    /// modal is popped only once.
    /// </summary>
    private bool closing;

    public MachinePasswordPage()
    {
        Title = "Machine password";
        passwordEntry = new Entry { Placeholder = "New password", IsPassword = true, MaxLength = 128 };
        confirmEntry = new Entry { Placeholder = "Confirm password", IsPassword = true, MaxLength = 128 };
        statusLabel = new Label { TextColor = Color.FromArgb("#A12622") };

        var showPasswordCheckBox = new CheckBox();
        showPasswordCheckBox.CheckedChanged += ShowPasswordCheckBox_CheckedChanged;
        var saveButton = new Button { Text = "Save" };
        saveButton.Clicked += SaveButton_Clicked;
        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.Clicked += CancelButton_Clicked;

        var cardTap = new TapGestureRecognizer();
        cardTap.Tapped += Card_Tapped;
        var card = new Border
        {
            Padding = 16,
            Margin = 20,
            VerticalOptions = LayoutOptions.Center,
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label { Text = "Machine password", FontSize = 18, FontAttributes = FontAttributes.Bold },
                    new Label { Text = "Viewers must enter this password before they can connect to this phone." },
                    passwordEntry,
                    confirmEntry,
                    new HorizontalStackLayout { Children = { showPasswordCheckBox, new Label { Text = "Show password", VerticalOptions = LayoutOptions.Center } } },
                    statusLabel,
                    new HorizontalStackLayout { Spacing = 10, Children = { saveButton, cancelButton } }
                }
            }
        };
        card.GestureRecognizers.Add(cardTap);
        Content = card;
    }

    /// <summary>
    /// Returns the accepted password, or null after cancel or back; the caller may resume before
    /// the pop has finished.
    /// </summary>
    public static async Task<string?> ShowAsync(Page owner)
    {
        var page = new MachinePasswordPage();
        await owner.Navigation.PushModalAsync(page);
        return await page.completion.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        // Returning true suppresses the default back navigation, because CloseAsync pops the page
        // itself after setting a null result.
        return true;
    }

    private async void SaveButton_Clicked(object sender, EventArgs e)
    {
        var pass = passwordEntry.Text ?? "";
        var confirm = confirmEntry.Text ?? "";

        // Checks run in order and stop at the first failure, so "abc" is rejected here before the
        // match check runs; the 128 limit matches the Entry MaxLength.
        if (pass.Length < 4)
        {
            statusLabel.Text = "Password must contain at least 4 characters.";
            passwordEntry.Focus();
            return;
        }

        if (pass.Length > 128)
        {
            statusLabel.Text = "Password cannot exceed 128 characters.";
            passwordEntry.Focus();
            return;
        }

        // Ordinal comparison, so any difference in case or culture-sensitive characters counts as
        // a mismatch.
        if (!string.Equals(pass, confirm, StringComparison.Ordinal))
        {
            statusLabel.Text = "Passwords do not match.";
            confirmEntry.Focus();
            return;
        }

        await CloseAsync(pass);
    }

    private async Task CloseAsync(string? result)
    {
        if (closing) return;
        closing = true;
        completion.TrySetResult(result);
        // Pop failures are swallowed; the result was already set, so the awaiting caller still
        // receives its value.
        try { await Navigation.PopModalAsync(); } catch { }
    }

    private void ShowPasswordCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // A checked box means show, so both entries stop masking at the same time.
        passwordEntry.IsPassword = !e.Value;
        confirmEntry.IsPassword = !e.Value;
    }

    private async void CancelButton_Clicked(object sender, EventArgs e)
        => await CloseAsync(null);

    /// <summary>
    /// Tapping anywhere on the card that no control handles moves focus to the first entry.
    /// </summary>
    private void Card_Tapped(object sender, EventArgs e)
        => passwordEntry.Focus();
}
