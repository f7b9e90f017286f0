namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// The phone's own machine ID: made once, kept in Preferences, the same after every restart.
/// </summary>
internal static class PhoneMachineId
{
    private const string PreferenceKey = "phone-machine-id-v1";
    private static readonly object SyncRoot = new();

    public static string GetOrCreate()
    {
        lock (SyncRoot)
        {
            var id = Preferences.Default.Get(PreferenceKey, "");
            if (!string.IsNullOrWhiteSpace(id))
                return id;

            // Twelve lower-case hex digits, so the ID reads the same as a typed, lower-cased one.
            id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            Preferences.Default.Set(PreferenceKey, id);
            return id;
        }
    }
}
