using elmetix;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// The signed-in account as kept on the phone. A positive UserId is what counts as signed in.
/// </summary>
public sealed class ApiSessionInfo
{
    public long UserId { get; init; }
    public string Email { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public DateTime ExpiresAtUtc { get; init; }
}

/// <summary>
/// Creates, keeps and ends the account session with the eView API. The token lives in
/// SecureStorage, the user fields in Preferences; the device ID is the phone's machine ID.
/// </summary>
internal static class ApiSessionService
{
    private const string LogPrefix = "ApiSessionService.cs";
    private const string TokenKey = "eview-api-session-token-v1";
    private const string UserIdKey = "eview-api-session-user-id-v1";
    private const string EmailKey = "eview-api-session-email-v1";
    private const string DisplayNameKey = "eview-api-session-display-name-v1";
    private const string ExpiresKey = "eview-api-session-expires-v1";

    /// <summary>
    /// The API runs on the server named by the shared library's settings, on the API's own port.
    /// </summary>
    public static string BaseUrl => $"https://{secData.serverDNS}:{api.DefaultPort}/";

    public static async Task<ApiSessionInfo> CreatePasswordSessionAsync(string email, string password, CancellationToken ct)
    {
        using var client = new api(BaseUrl);
        var response = await client.PasswordLoginAsync(email, password, PhoneMachineId.GetOrCreate(), ct);
        return await StoreAsync(response.Token, response.User!, response.ExpiresAtUtc);
    }

    public static async Task<ApiSessionInfo> CreateGoogleSessionAsync(string idToken, CancellationToken ct)
    {
        using var client = new api(BaseUrl);
        var response = await client.GoogleLoginAsync(idToken, PhoneMachineId.GetOrCreate(), ct);
        return await StoreAsync(response.Token, response.User, response.ExpiresAtUtc);
    }

    /// <summary>
    /// The session as stored on the phone, without asking the server; null when signed out or expired.
    /// </summary>
    public static ApiSessionInfo? GetStoredSessionInfo()
    {
        var userId = Preferences.Default.Get(UserIdKey, 0L);
        if (userId <= 0) return null;

        var expires = new DateTime(Preferences.Default.Get(ExpiresKey, 0L), DateTimeKind.Utc);
        if (expires <= DateTime.UtcNow) return null;

        return new ApiSessionInfo
        {
            UserId = userId,
            Email = Preferences.Default.Get(EmailKey, ""),
            DisplayName = Preferences.Default.Get(DisplayNameKey, ""),
            ExpiresAtUtc = expires
        };
    }

    /// <summary>
    /// Checks the stored session with the server. A session the server refuses is cleared; when the
    /// server cannot be reached the stored session is kept.
    /// </summary>
    public static async Task<ApiSessionInfo?> TryRestoreSessionAsync(CancellationToken ct = default)
    {
        var stored = GetStoredSessionInfo();
        var token = await SecureStorage.Default.GetAsync(TokenKey);
        if (stored == null || string.IsNullOrWhiteSpace(token))
        {
            if (stored != null || Preferences.Default.ContainsKey(UserIdKey)) ClearLocalSession();
            return null;
        }

        try
        {
            using var client = new api(BaseUrl);
            client.SetSession(token, PhoneMachineId.GetOrCreate());
            var response = await client.ValidateSessionAsync(stored.Email, stored.UserId, ct);
            if (!response.Ok || response.User == null || response.User.Id != stored.UserId)
            {
                await elog.log(LogPrefix, nameof(TryRestoreSessionAsync), "Stored session was not confirmed; signing out locally.");
                ClearLocalSession();
                return null;
            }

            return await StoreAsync(token, response.User, response.ExpiresAtUtc > DateTime.UtcNow ? response.ExpiresAtUtc : stored.ExpiresAtUtc);
        }
        catch (EViewApiException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            await elog.log(LogPrefix, nameof(TryRestoreSessionAsync), $"Stored session refused: {(int)ex.StatusCode} {ex.Message}");
            ClearLocalSession();
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            await elog.log(LogPrefix, nameof(TryRestoreSessionAsync), "Session check failed, keeping the stored session: " + ex.Message);
            return stored;
        }
    }

    /// <summary>
    /// An API client carrying the stored session; the caller disposes it.
    /// </summary>
    public static async Task<api> CreateAuthenticatedApiAsync()
    {
        var token = await SecureStorage.Default.GetAsync(TokenKey);
        if (GetStoredSessionInfo() == null || string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("No authenticated MyDeskViewer API session is available.");

        var client = new api(BaseUrl);
        client.SetSession(token, PhoneMachineId.GetOrCreate());
        return client;
    }

    /// <summary>
    /// Ends the session on the server; the phone forgets it even when that call fails.
    /// </summary>
    public static async Task SignOutAsync()
    {
        try
        {
            using var client = await CreateAuthenticatedApiAsync();
            await client.LogoutAsync();
        }
        catch (Exception ex)
        {
            await elog.log(LogPrefix, nameof(SignOutAsync), "Server logout failed: " + ex.Message);
        }
        finally
        {
            ClearLocalSession();
        }
    }

    private static async Task<ApiSessionInfo> StoreAsync(string token, EViewApiUserDto user, DateTime expiresAtUtc)
    {
        var info = new ApiSessionInfo
        {
            UserId = user.Id,
            Email = (user.Email ?? "").Trim(),
            DisplayName = (user.DisplayName ?? "").Trim(),
            ExpiresAtUtc = expiresAtUtc.ToUniversalTime()
        };

        await SecureStorage.Default.SetAsync(TokenKey, token);
        Preferences.Default.Set(UserIdKey, info.UserId);
        Preferences.Default.Set(EmailKey, info.Email);
        Preferences.Default.Set(DisplayNameKey, info.DisplayName);
        Preferences.Default.Set(ExpiresKey, info.ExpiresAtUtc.Ticks);
        return info;
    }

    private static void ClearLocalSession()
    {
        SecureStorage.Default.Remove(TokenKey);
        foreach (var key in new[] { UserIdKey, EmailKey, DisplayNameKey, ExpiresKey })
            Preferences.Default.Remove(key);
    }
}
