namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// Holds the screen-capture consent between MainActivity, which receives it, and the projection
/// service, which uses it once.
/// </summary>
internal static class PhoneRemoteProjectionGrant
{
    private static readonly object SyncRoot = new();
    private static Android.App.Result resultCode;
    private static Android.Content.Intent? data;

    public static void Store(Android.App.Result code, Android.Content.Intent intent)
    {
        lock (SyncRoot)
        {
            resultCode = code;
            data = intent;
        }
    }

    /// <summary>
    /// Hands the consent over and forgets it, since Android accepts each grant only once.
    /// </summary>
    public static bool TryTake(out Android.App.Result code, out Android.Content.Intent? intent)
    {
        lock (SyncRoot)
        {
            code = resultCode;
            intent = data;
            data = null;
            return intent != null;
        }
    }
}
