namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// Modal dialog that returns the entered machine password, or null when cancelled or closed with
/// the back button.
/// </summary>
internal sealed class MachinePasswordPage : ContentPage
{
    private readonly Entry passwordEntry;
    private readonly Entry confirmEntry;
    private readonly Label statusLabel;
    /// <summary>
    /// Continuations run asynchronously, so the awaiting caller does not resume inside CloseAsync
    /// before the pop starts.
    /// </summary>
    private readonly TaskCompletionSource<string?> completion
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private bool closing;

    public static async Task<string?> ShowAsync(Page owner)
    {
        var page = new MachinePasswordPage();
        await owner.Navigation.PushModalAsync(page);
        return await page.completion.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        return true;
    }

    private async void SaveButton_Clicked(object sender, EventArgs e)
    {
        var pass = passwordEntry.Text ?? "";
        var confirm = confirmEntry.Text ?? "";

        // Accepted lengths run from 4 to 128 characters inclusive, checked before the confirmation
        // so that length errors are reported first.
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

        // Ordinal comparison, so case or culture differences count as a mismatch.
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
        // The first close wins; the result is set before the pop, so the caller gets it even if
        // the pop fails.
        if (closing) return;
        closing = true;
        completion.TrySetResult(result);
        try { await Navigation.PopModalAsync(); } catch { }
    }

    private void ShowPasswordCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        passwordEntry.IsPassword = !e.Value;
        confirmEntry.IsPassword = !e.Value;
    }

    private async void CancelButton_Clicked(object sender, EventArgs e)
        => await CloseAsync(null);

    private void Card_Tapped(object sender, EventArgs e)
        => passwordEntry.Focus();
}
