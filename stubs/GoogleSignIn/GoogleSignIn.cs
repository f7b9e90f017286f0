// Stand-in for the Google sign-in flow (Android Credential Manager with Google ID). Google's
// account picker and token service cannot be reached here, so every attempt ends with a readable
// failure; no token is ever made up.
namespace pl.elmetix.MyDeskViewerA;

public sealed class GoogleLoginToken
{
    public string IdToken { get; init; } = "";
}

public sealed class GoogleLoginException : Exception
{
    public GoogleLoginException(string publicMessage, string diagnosticDetails) : base(publicMessage)
    {
        PublicMessage = publicMessage;
        DiagnosticDetails = diagnosticDetails;
    }

    public string PublicMessage { get; }
    public string DiagnosticDetails { get; }
}

public static class loginApp
{
    public static Task<GoogleLoginToken> LoginGoogleAsync(Android.App.Activity activity, string webClientId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw new GoogleLoginException(
            "Google sign-in is not available on this device. Sign in with your email and password.",
            $"No Google account service on this device. package={activity?.PackageName}, clientId length={webClientId?.Length ?? 0}");
    }
}
