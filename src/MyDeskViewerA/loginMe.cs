/*
 * A modal sign-in page that offers Google sign-in or email and password. ShowAsync pushes the page
 * and waits on a completion source, and the caller then reads IsAuthenticated and the
 * Authenticated* properties from the returned page. The Google path gets an ID token from
 * loginApp, validates it locally with GoogleJsonWebSignature, then exchanges the raw token for a
 * session through ApiSessionService; the password path goes straight to ApiSessionService. The
 * busy flag permits one attempt at a time, and the closed flag lets CompleteAsync finish the page
 * once, cancelling the shared lifetime token when the user backs out.
 */
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using Google.Apis.Auth;
using elmetix;
using pl.elmetix.eViewCore;
using ApiSession = pl.elmetix.MyDeskViewerA.ApiSessionInfo;

namespace pl.elmetix.MyDeskViewerA;
public sealed class loginMe : ContentPage
{
    /// <summary>
    /// The same constant is passed to the Google sign-in flow and used as the only accepted token
    /// audience, so both sides use one value.
    /// </summary>
    private const string WebClientId = "000000000000-your-web-client-id-placeholder.apps.googleusercontent.com";

    private const string LogPrefix = "loginMe.cs";
    private const string AndroidLogTag = "eViewGoogleLogin";

    /// <summary>
    /// Cancelled by CancelAsync to abort any pending Google or API call; disposed in CompleteAsync
    /// once the page finishes.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellationTokenSource;
    /// <summary>
    /// Completed with the final authenticated flag by CompleteAsync; asynchronous continuations
    /// keep the ShowAsync caller from resuming inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion;
    private readonly Label statusLabel;
    private readonly Label detailsLabel;
    private readonly ActivityIndicator activityIndicator;
    private readonly Button signInButton;
    private readonly Entry emailEntry;
    private readonly Entry passwordEntry;
    private readonly Button passwordSignInButton;
    private readonly Button cancelButton;

    /// <summary>
    /// 1 while an attempt runs; it is set and cleared with Interlocked and shared by the Google and
    /// password paths, so a second click on either path is ignored.
    /// </summary>
    private int busy;
    /// <summary>
    /// Becomes 1 when CompleteAsync first runs; it is read with Volatile so the handlers skip UI
    /// updates once the page is closing.
    /// </summary>
    private int closed;

    /// <summary>
    /// True only after an API session has been created; CompleteAsync(false) forces it back to
    /// false when the page closes through cancellation.
    /// </summary>
    public bool IsAuthenticated { get; private set; }

    public long AuthenticatedUserId { get; private set; }
    public string AuthenticatedEmail { get; private set; } = "";
    public string AuthenticatedDisplayName { get; private set; } = "";

    public loginMe()
    {
        Title = "Sign in";
        lifetimeCancellationTokenSource = new CancellationTokenSource();
        completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        statusLabel = new Label { Text = "Sign in to MyDeskViewer", FontSize = 18, FontAttributes = FontAttributes.Bold };
        detailsLabel = new Label { Text = "Use your Google account, or the email and password of your MyDeskViewer account." };
        activityIndicator = new ActivityIndicator { IsVisible = false, IsRunning = false };

        signInButton = new Button { Text = "Continue with Google" };
        signInButton.Clicked += SignInButton_Clicked;

        emailEntry = new Entry { Placeholder = "Email", Keyboard = Keyboard.Email, MaxLength = 320 };
        passwordEntry = new Entry { Placeholder = "Password", IsPassword = true, MaxLength = 128 };
        passwordEntry.Completed += PasswordEntry_Completed;

        passwordSignInButton = new Button { Text = "Sign in with password" };
        passwordSignInButton.Clicked += PasswordSignInButton_Clicked;

        cancelButton = new Button { Text = "Cancel" };
        cancelButton.Clicked += CancelButton_Clicked;

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 20,
                Spacing = 12,
                Children =
                {
                    statusLabel,
                    detailsLabel,
                    activityIndicator,
                    signInButton,
                    emailEntry,
                    passwordEntry,
                    passwordSignInButton,
                    cancelButton
                }
            }
        };
    }

    /// <summary>
    /// Completes only after CompleteAsync has run, on success or on cancel, so the properties of
    /// the returned page are final when the caller reads them.
    /// </summary>
    public static async Task<loginMe> ShowAsync(Page owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        var page = new loginMe();
        await owner.Navigation.PushModalAsync(page);

        await page.completion.Task;
        return page;
    }

    private async void SignInButton_Clicked(object sender, EventArgs e)
    {
        // Exchange returns the old value, so 1 means another attempt already holds the flag; this
        // path then leaves the flag and the UI untouched.
        if (Interlocked.Exchange(ref busy, 1) == 1)
        {
            await LogAsync(
                nameof(SignInButton_Clicked),
                "Ignored duplicate sign-in click because another attempt is active.");

            return;
        }

        try
        {
            SetBusy(
                true,
                "Opening Google sign-in...",
                "Select the Google account that you want to use with MyDeskViewer.");

            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

            await LogAsync(
                nameof(SignInButton_Clicked),
                $"Sign-in started. package={activity?.PackageName ?? "<null>"}, activity={activity?.GetType().FullName ?? "<null>"}, "
                + $"sdk={(int)Android.OS.Build.VERSION.SdkInt}, webClientId={MaskClientId(WebClientId)}.");

            // While busy the Cancel button is disabled, so only the back button can cancel the
            // lifetime token and end this wait with OperationCanceledException.
            var token = await RequestGoogleTokenAsync(lifetimeCancellationTokenSource.Token);

            // Only the token length and its dot-separated segment count are logged, never the
            // token itself; a three-part JWT has two dots and logs tokenSegments=3.
            await LogAsync(
                nameof(SignInButton_Clicked),
                $"Google token received. tokenLength={token.IdToken.Length}, tokenSegments={token.IdToken.Count(character => character == '.') + 1}.");

            SetStatus(
                "Verifying your Google account...",
                "Checking the Google ID token.");

            await LogAsync(
                nameof(SignInButton_Clicked),
                "Starting Google ID token validation.");

            // Local validation failures arrive as LoginMeException and are reported by the
            // matching catch below.
            var identity = await ValidateGoogleIdentityAsync(token.IdToken);

            await LogAsync(
                nameof(SignInButton_Clicked),
                $"Google identity verified. email={identity.Email}, subjectHash={HashForLog(identity.Subject)}, displayNameLength={identity.DisplayName.Length}.");

            SetStatus(
                "Creating or updating your account...",
                $"Verified Google account: {identity.Email}");

            await LogAsync(
                nameof(SignInButton_Clicked),
                "Starting MyDeskViewer account API update.");

            // The server receives the raw ID token, and the stored user comes from its session
            // rather than from the local payload; the local identity only feeds the UI text and
            // logs.
            var session = await ApiSessionService.CreateGoogleSessionAsync(token.IdToken, lifetimeCancellationTokenSource.Token);

            IsAuthenticated = true;
            AuthenticatedUserId = session.UserId;
            AuthenticatedEmail = session.Email;
            AuthenticatedDisplayName = session.DisplayName;

            SetSuccess(identity);

            await LogAsync(
                nameof(SignInButton_Clicked),
                $"MyDeskViewer sign-in completed. userId={session.UserId}, email={identity.Email}.");

            // Keeps the success message visible briefly; pressing back during the pause cancels
            // the token, and CompleteAsync(false) then closes the page as not signed in.
            await Task.Delay(500, lifetimeCancellationTokenSource.Token);
            await CompleteAsync(true);
        }
        catch (OperationCanceledException canceledException)
        {
            await LogAsync(
                nameof(SignInButton_Clicked),
                "Google sign-in cancelled. " + BuildExceptionDetails(canceledException));

            // When CancelAsync caused the cancellation the page is already closing, so no error
            // text is set on it.
            if (Volatile.Read(ref closed) == 0)
            {
                SetError("Google sign-in was cancelled.");
            }
        }
        catch (GoogleLoginException exception)
        {
            // Falls back to this exception's own details when the Google flow supplied no
            // diagnostic text.
            var details = string.IsNullOrWhiteSpace(exception.DiagnosticDetails)
                ? BuildExceptionDetails(exception)
                : exception.DiagnosticDetails;

            await LogAsync(
                nameof(SignInButton_Clicked),
                $"Google sign-in failed. publicMessage={exception.PublicMessage}; diagnostics={details}; exception={BuildExceptionDetails(exception)}");

            SetError(exception.PublicMessage);
        }
        catch (LoginMeException exception)
        {
            await LogAsync(
                nameof(SignInButton_Clicked),
                "MyDeskViewer sign-in failed. publicMessage=" + exception.PublicMessage + "; exception=" + BuildExceptionDetails(exception));

            SetError(exception.PublicMessage);
        }
        catch (Exception exception)
        {
            await LogAsync(
                nameof(SignInButton_Clicked),
                "Unexpected sign-in failure. " + BuildExceptionDetails(exception));

            SetError(
                "An unexpected error occurred while signing in. Please try again.");
        }
        finally
        {
            // Re-enables the form only after a failure on a page that is still open, keeping the
            // status and error text the catch blocks just set; a success leaves every control
            // disabled.
            if (!IsAuthenticated && Volatile.Read(ref closed) == 0)
            {
                SetBusy(false, statusLabel.Text, detailsLabel.Text);
            }

            // Released only after the UI has been restored, so a new attempt cannot start against
            // half-updated controls.
            Interlocked.Exchange(ref busy, 0);

            await LogAsync(
                nameof(SignInButton_Clicked),
                $"Sign-in attempt finished. authenticated={IsAuthenticated}, closed={Volatile.Read(ref closed) != 0}.");
        }
    }

    private async void PasswordEntry_Completed(object? sender, EventArgs e)
    {
        await PasswordSignInAsync();
    }

    private async void PasswordSignInButton_Clicked(object sender, EventArgs e)
    {
        await PasswordSignInAsync();
    }

    private async Task PasswordSignInAsync()
    {
        if (Interlocked.Exchange(ref busy, 1) == 1)
        {
            await LogAsync(
                nameof(PasswordSignInAsync),
                "Ignored duplicate password sign-in because another attempt is active.");

            return;
        }

        try
        {
            SetBusy(
                true,
                "Checking your account...",
                "Entering the password does not register a new account. If this email is already in MyDeskViewer, this device will receive its current demo plan.");

            // The email is trimmed, but the password is passed exactly as typed.
            var email = emailEntry.Text?.Trim() ?? "";
            var password = passwordEntry.Text ?? "";

            // Only lengths are logged, so neither the address nor the password reaches the log.
            await LogAsync(
                nameof(PasswordSignInAsync),
                $"Password sign-in started. emailLength={email.Length}, passwordLength={password.Length}.");

            var session = await ApiSessionService.CreatePasswordSessionAsync(
                email,
                password,
                lifetimeCancellationTokenSource.Token);

            IsAuthenticated = true;
            AuthenticatedUserId = session.UserId;
            AuthenticatedEmail = session.Email;
            AuthenticatedDisplayName = session.DisplayName;
            

            SetSuccess(session.DisplayName);

            await LogAsync(
                nameof(PasswordSignInAsync),
                $"Password sign-in completed. userId={session.UserId}, email={session.Email}.");

            await Task.Delay(500, lifetimeCancellationTokenSource.Token);
            await CompleteAsync(true);
        }
        catch (OperationCanceledException exception)
        {
            await LogAsync(
                nameof(PasswordSignInAsync),
                "Password sign-in cancelled. " + BuildExceptionDetails(exception));

            // Skipped when CancelAsync has already started closing the page.
            if (Volatile.Read(ref closed) == 0)
            {
                SetError("Password sign-in was cancelled.");
            }
        }
        catch (EViewApiException exception)
        {
            // The server message is shown only for 400, 401, 403 and 429; any other status, such
            // as 500, shows the generic text, while the log keeps the real status and message.
            var message = (int)exception.StatusCode is 400 or 401 or 403 or 429
                ? exception.Message
                : "MyDeskViewer could not sign in with this email and password.";

            await LogAsync(
                nameof(PasswordSignInAsync),
                "Password sign-in failed. status=" + (int)exception.StatusCode + "; publicMessage=" + exception.Message + "; exception=" + BuildExceptionDetails(exception));

            SetError(message);
        }
        catch (Exception exception)
        {
            await LogAsync(
                nameof(PasswordSignInAsync),
                "Unexpected password sign-in failure. " + BuildExceptionDetails(exception));

            SetError("An unexpected error occurred while signing in. Please try again.");
        }
        finally
        {
            if (!IsAuthenticated && Volatile.Read(ref closed) == 0)
            {
                SetBusy(false, statusLabel.Text, detailsLabel.Text);
            }

            Interlocked.Exchange(ref busy, 0);

            await LogAsync(
                nameof(PasswordSignInAsync),
                $"Password sign-in attempt finished. authenticated={IsAuthenticated}, closed={Volatile.Read(ref closed) != 0}.");
        }
    }

    /// <summary>
    /// Starts the Android Google sign-in flow and waits for its
    /// Google token response. The login UI and lifecycle remain owned by this page.
    /// </summary>
    private static Task<GoogleLoginToken> RequestGoogleTokenAsync(
        CancellationToken cancellationToken)
    {
        // A missing activity is reported as LoginMeException, so SignInButton_Clicked shows this
        // message to the user.
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity
            ?? throw new LoginMeException("The current Android activity is not available.");

        return loginApp.LoginGoogleAsync(activity, WebClientId, cancellationToken);
    }

    private async void CancelButton_Clicked(object sender, EventArgs e)
    {
        await CancelAsync();
    }

  


    /// <summary>
    /// Returning true suppresses the default back navigation; CancelAsync pops the page itself, and
    /// this path works even while busy, when the Cancel button is disabled.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = CancelAsync();
        return true;
    }

    private async Task CancelAsync()
    {
        try
        {
            // Cancelling first aborts any Google or API call that is still waiting on the lifetime
            // token before the page closes.
            lifetimeCancellationTokenSource.Cancel();
        }
        catch
        {
            // Disposal races during quick navigation are harmless.
        }

        await CompleteAsync(false);
    }

    private async Task CompleteAsync(bool authenticated)
    {
        // Only the first caller continues; a second cancel, or a success that finishes after a
        // cancel has begun, returns here.
        if (Interlocked.Exchange(ref closed, 1) == 1)
        {
            return;
        }

        // A cancel that arrives after a successful session still reports not signed in, so the
        // flag agrees with the completion result.
        if (!authenticated)
        {
            IsAuthenticated = false;
        }

        try
        {
            // The pop is skipped when this page is no longer on the modal stack, so no other modal
            // is removed.
            if (Navigation.ModalStack.Contains(this))
            {
                await Navigation.PopModalAsync();
            }
        }
        catch
        {
            // The modal may have been dismissed by the operating system.
        }
        finally
        {
            // Runs even when the pop throws, so the caller awaiting ShowAsync is released in
            // either case.
            completion.TrySetResult(authenticated);
            lifetimeCancellationTokenSource.Dispose();
        }
    }

    private static async Task<GoogleIdentity> ValidateGoogleIdentityAsync(
        string idToken)
    {
        // The token must name WebClientId as its audience; issued-at may be up to one minute ahead
        // and expiry up to 15 seconds past to absorb clock skew.
        var settings = new GoogleJsonWebSignature.ValidationSettings
        {
            Audience = [WebClientId],
            IssuedAtClockTolerance = TimeSpan.FromMinutes(1),
            ExpirationTimeClockTolerance = TimeSpan.FromSeconds(15)
        };

        await LogAsync(
            nameof(ValidateGoogleIdentityAsync),
            $"Validating token. tokenLength={idToken.Length}, audience={MaskClientId(WebClientId)}.");

        GoogleJsonWebSignature.Payload payload;

        try
        {
            payload = await GoogleJsonWebSignature.ValidateAsync(idToken, settings);
        }
        catch (Exception exception)
        {
            // Every validation failure becomes one user-facing message; the original exception is
            // kept as the inner exception for BuildExceptionDetails.
            throw new LoginMeException(
                "The Google identity token could not be verified.",
                exception);
        }

        await LogAsync(
            nameof(ValidateGoogleIdentityAsync),
            $"Token validated. issuer={payload.Issuer}, audience={payload.Audience}, emailVerified={payload.EmailVerified}.");

        // An unverified address is rejected even when the signature and audience are valid.
        if (!payload.EmailVerified)
        {
            throw new LoginMeException(
                "Your Google email address is not verified.");
        }

        var subject = (payload.Subject ?? "").Trim();
        // The email is lower-cased with the invariant culture, so differently cased forms of one
        // address compare equal.
        var email = (payload.Email ?? "").Trim().ToLowerInvariant();

        var firstName = (payload.GivenName ?? "").Trim();
        var lastName = (payload.FamilyName ?? "").Trim();
        var displayName = (payload.Name ?? "").Trim();

        if (subject.Length == 0 || email.Length == 0)
        {
            throw new LoginMeException(
                "Google did not return the verified account information required by MyDeskViewer.");
        }

        // The display name falls back from Name to given plus family name to email: GivenName
        // "Ann" with an empty FamilyName gives "Ann", and with all three empty the email is used.
        if (displayName.Length == 0)
        {
            displayName = string.Join(
                " ",
                new[] { firstName, lastName }
                    .Where(value => value.Length > 0));
        }

        if (displayName.Length == 0)
        {
            displayName = email;
        }

        return new GoogleIdentity(
            subject,
            email,
            firstName,
            lastName,
            displayName);
    }

    /// <summary>
    /// Enables or disables every input together, Cancel included, and toggles the spinner; the
    /// parameter shadows the busy field, which this method leaves unchanged.
    /// </summary>
    private void SetBusy(
        bool busy,
        string status,
        string details)
    {
        signInButton.IsEnabled = !busy;
        passwordSignInButton.IsEnabled = !busy;
        emailEntry.IsEnabled = !busy;
        passwordEntry.IsEnabled = !busy;
        cancelButton.IsEnabled = !busy;
        activityIndicator.IsVisible = busy;
        activityIndicator.IsRunning = busy;

        statusLabel.Text = status;
        detailsLabel.Text = details;

        if (!busy && !IsAuthenticated)
        {
            signInButton.Text = "Continue with Google";
        }
    }

    private void SetStatus(
        string status,
        string details)
    {
        // Resetting the color undoes the error color that SetError may have left from an earlier
        // failed attempt.
        statusLabel.TextColor = Color.FromArgb("#2D353E");
        statusLabel.Text = status;
        detailsLabel.Text = details;
    }

    private void SetSuccess(GoogleIdentity identity)
    {
        SetSuccess(identity.DisplayName);
    }

    /// <summary>
    /// Leaves every control disabled, because the page closes after the short delay that follows.
    /// </summary>
    private void SetSuccess(string displayName)
    {
        activityIndicator.IsRunning = false;
        activityIndicator.IsVisible = false;

        statusLabel.Text = "Signed in successfully.";
        statusLabel.TextColor = Color.FromArgb("#26704C");

        detailsLabel.Text = $"Welcome, {displayName}.";

        signInButton.IsEnabled = false;
        passwordSignInButton.IsEnabled = false;
        emailEntry.IsEnabled = false;
        passwordEntry.IsEnabled = false;
        cancelButton.IsEnabled = false;
    }

    /// <summary>
    /// Only the text and color change here; the finally blocks in the sign-in handlers re-enable
    /// the controls.
    /// </summary>
    private void SetError(string message)
    {
        statusLabel.Text = "Sign-in failed.";
        statusLabel.TextColor = Color.FromArgb("#A12622");

        detailsLabel.Text = message;
    }

    private static string HashForLog(
        string value)
    {
        // SHA-256 of the UTF-8 bytes, cut to the first 6 bytes, gives 12 lowercase hex characters;
        // that is enough to match one subject across log lines without writing the subject itself.
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(value));

        return Convert.ToHexString(hash.AsSpan(0, 6))
            .ToLowerInvariant();
    }

    private static async Task LogAsync(
        string from,
        string message)
    {
        // Each sink has its own try block, so a failing Android log still lets elog run.
        var composed = from + ": " + message;

        try
        {
            Android.Util.Log.Info(AndroidLogTag, composed);
        }
        catch
        {
            // Diagnostics must never change the login result.
        }

        try
        {
            await global::elmetix.elog.log(LogPrefix, from, message);
        }
        catch
        {
            // elog already protects its own public logging API.
        }
    }

    private static string MaskClientId(string clientId)
    {
        // Keeps the text before the first hyphen and six characters after it, so
        // "123456789012-abcdefghij.apps.googleusercontent.com" becomes
        // "123456789012-abcdef...apps.googleusercontent.com"; values without a hyphen or shorter
        // than 20 characters are returned unchanged.
        var separator = clientId.IndexOf('-');

        if (separator < 0 || clientId.Length < 20)
        {
            return clientId;
        }

        var start = Math.Min(
            separator + 1,
            clientId.Length);

        var visible = Math.Min(
            6,
            clientId.Length - start);

        return string.Concat(
            clientId.AsSpan(0, separator),
            "-",
            clientId.AsSpan(
                start,
                visible),
            "...apps.googleusercontent.com");
    }

    private static string BuildExceptionDetails(
        Exception exception)
    {
        // Without an inner exception the null parts concatenate as empty strings, so the text
        // reads "inner=: ".
        return exception.GetType().FullName
            + ": "
            + exception.Message
            + "; inner="
            + exception.InnerException?.GetType().FullName
            + ": "
            + exception.InnerException?.Message
            + "; stack="
            + exception.StackTrace;
    }

    /// <summary>
    /// The subject reaches the logs only as HashForLog output, and DisplayName feeds the success
    /// message.
    /// </summary>
    private sealed record GoogleIdentity(
        string Subject,
        string Email,
        string FirstName,
        string LastName,
        string DisplayName);

    /// <summary>
    /// Carries a message meant for the user, which SignInButton_Clicked shows as it is; unexpected
    /// exceptions get generic text instead.
    /// </summary>
    private sealed class LoginMeException : Exception
    {
        public string PublicMessage { get; }

        public LoginMeException(
            string publicMessage)
            : base(publicMessage)
        {
            PublicMessage = publicMessage;
        }

        public LoginMeException(
            string publicMessage,
            Exception innerException)
            : base(
                publicMessage,
                innerException)
        {
            PublicMessage = publicMessage;
        }
    }
}
