/*
 * Wraps HttpClient as a JSON client for the eView HTTP API under the api/v1 prefix. API requests
 * other than the update file download go through SendAsync. SendAsync serializes the body, adds
 * the bearer token and device header on authenticated calls, logs the outcome, and turns
 * non-success replies into EViewApiException. Session state is the token and device id pair in two
 * fields. The login methods return a token but do not store it, so SetSession must be called
 * before any authenticated call. Update manifest and update file requests are unauthenticated and
 * retry transient failures up to four attempts with jittered backoff, and downloaded files are
 * checked against an expected SHA-256.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace pl.elmetix.eViewCore
{
    /// <summary>
    /// Client for the eView secure API. This client sends passwords only to HTTPS.
    /// </summary>
    public sealed class api : IDisposable
    {
        /// <summary>
        /// Source name passed as the first argument to every log call made through LogAsync.
        /// </summary>
        private const string elogPrefix = "api.cs";
        /// <summary>
        /// Same port as the one written into DefaultBaseUrl.
        /// </summary>
        public const int DefaultPort = 35903;
        /// <summary>
        /// Used when a constructor gets a null or blank base URL; it already ends with the slash
        /// that NormalizeBaseUrl requires.
        /// </summary>
        public const string DefaultBaseUrl = "https://api.elmetix.example:35903/";
        /// <summary>
        /// No leading slash, so request paths resolve relative to the base URL's path rather than
        /// replacing it from the host root.
        /// </summary>
        public const string ApiPrefix = "api/v1";
        /// <summary>
        /// Carries the device id on every authenticated request, next to the bearer token.
        /// </summary>
        public const string DeviceHeaderName = "X-EView-Device";
        /// <summary>
        /// Web defaults give camelCase property names when writing bodies; case-insensitive
        /// matching lets replies with differently cased names still bind when reading.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Either created by the first constructor or supplied by the caller; _ownsHttpClient
        /// decides whether Dispose releases it.
        /// </summary>
        private readonly HttpClient _http;
        private readonly bool _ownsHttpClient;
        /// <summary>
        /// An empty string means no session; only SetSession and ClearSession write these two
        /// fields, and HasSession needs both to be non-blank.
        /// </summary>
        private string _sessionToken = "";
        private string _deviceId = "";

        /// <summary>
        /// Normalizes the base URL first, so a non-https URL throws ArgumentException before any
        /// HttpClient is created.
        /// </summary>
        public api(string baseUrl = null, HttpMessageHandler handler = null)
        {
            var normalizedBaseUrl = NormalizeBaseUrl(baseUrl);
            if (handler == null)
            {
                _http = new HttpClient();
                _ownsHttpClient = true;
            }
            else
            {
                // disposeHandler: true hands the handler's lifetime to the client, so disposing
                // this object also disposes the supplied handler.
                _http = new HttpClient(handler, disposeHandler: true);
                _ownsHttpClient = true;
            }

            _http.BaseAddress = new Uri(normalizedBaseUrl, UriKind.Absolute);
            // A timeout surfaces as TaskCanceledException, which the update retry loops treat as
            // transient while the caller's token is not cancelled.
            _http.Timeout = TimeSpan.FromSeconds(20);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("eView/1.0");
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>With a shared HttpClient that has no BaseAddress, the given or default base URL is set on it.</summary>
        public api(HttpClient httpClient, string baseUrl = null)
        {
            // The caller keeps ownership, so Dispose leaves this client alone; its timeout and
            // default headers are not changed here.
            _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _ownsHttpClient = false;
            // An existing BaseAddress wins, and baseUrl is then ignored entirely, including its
            // https check.
            if (_http.BaseAddress == null)
            {
                _http.BaseAddress = new Uri(NormalizeBaseUrl(baseUrl), UriKind.Absolute);
            }
        }

        /// <summary>
        /// Checked by SendAsync before every authenticated request.
        /// </summary>
        public bool HasSession => !string.IsNullOrWhiteSpace(_sessionToken) && !string.IsNullOrWhiteSpace(_deviceId);

        public string SessionToken => _sessionToken;
        public string DeviceId => _deviceId;

        /// <summary>
        /// Both checks run before either field is assigned, so a rejected call leaves the previous
        /// session unchanged.
        /// </summary>
        public void SetSession(string token, string deviceId)
        {
            token = (token ?? "").Trim();
            // The device id is trimmed and cut to 190 characters, so a longer id is stored
            // truncated rather than rejected.
            deviceId = NormalizeDeviceId(deviceId);
            // Tokens shorter than 32 characters after trimming are rejected; the login methods
            // apply the same minimum to the tokens they receive.
            if (token.Length < 32) throw new ArgumentException("API session token is invalid.", nameof(token));
            if (deviceId.Length == 0) throw new ArgumentException("Device ID is required.", nameof(deviceId));

            _sessionToken = token;
            _deviceId = deviceId;
        }

        /// <summary>
        /// Makes HasSession false without any network call; LogoutAsync also ends with this.
        /// </summary>
        public void ClearSession()
        {
            _sessionToken = "";
            _deviceId = "";
        }

        public async Task<EViewApiHealthResponse> HealthAsync(CancellationToken ct = default)
        {
            // Unauthenticated, so it works before any session is set.
            return await SendAsync<object, EViewApiHealthResponse>(HttpMethod.Get, ApiPrefix + "/health", null, authenticated: false, ct);
        }

        /// <summary>
        /// Exchanges a Google ID token for an API session; the caller must pass the returned token
        /// and device id to SetSession.
        /// </summary>
        public async Task<EViewApiGoogleLoginResponse> GoogleLoginAsync(string idToken, string deviceId, CancellationToken ct = default)
        {
            idToken = (idToken ?? "").Trim();
            deviceId = NormalizeDeviceId(deviceId);
            // After trimming, the token must be between 100 and 16384 characters.
            if (idToken.Length < 100 || idToken.Length > 16384) throw new ArgumentException("Google ID token is invalid.", nameof(idToken));
            if (deviceId.Length == 0) throw new ArgumentException("Device ID is required.", nameof(deviceId));

            var response = await SendAsync<EViewApiGoogleLoginRequest, EViewApiGoogleLoginResponse>(
                HttpMethod.Post,
                ApiPrefix + "/auth/google",
                new EViewApiGoogleLoginRequest { IdToken = idToken, DeviceId = deviceId },
                authenticated: false,
                ct);

            // A 2xx reply can still lack a session: Ok false, no user, a non-positive user id or a
            // token under 32 characters all become an Unauthorized EViewApiException with an empty
            // code.
            if (!response.Ok || response.User == null || response.User.Id <= 0 || response.Token.Length < 32)
            {
                throw new EViewApiException(HttpStatusCode.Unauthorized, "eView API did not return a valid authenticated session.", "");
            }

            return response;
        }

        public async Task<EViewApiPasswordLoginResponse> PasswordLoginAsync(string email, string password, string deviceId, CancellationToken ct = default)
        {
            email = (email ?? "").Trim().ToLowerInvariant();
            // The password is not trimmed; surrounding spaces are sent as typed and count towards
            // the 128-character limit.
            password ??= "";
            deviceId = NormalizeDeviceId(deviceId);
            if (email.Length == 0 || email.Length > 320) throw new ArgumentException("Email address is invalid.", nameof(email));
            if (password.Length == 0 || password.Length > 128) throw new ArgumentException("Password is invalid.", nameof(password));
            if (deviceId.Length == 0) throw new ArgumentException("Device ID is required.", nameof(deviceId));

            var response = await SendAsync<EViewApiPasswordLoginRequest, EViewApiPasswordLoginResponse>(
                HttpMethod.Post,
                ApiPrefix + "/auth/password",
                new EViewApiPasswordLoginRequest { Email = email, Password = password, DeviceId = deviceId },
                authenticated: false,
                ct);

            // Same session check as GoogleLoginAsync; the token is again left for the caller to
            // store.
            if (!response.Ok || response.User == null || response.User.Id <= 0 || response.Token.Length < 32)
            {
                throw new EViewApiException(HttpStatusCode.Unauthorized, "eView API did not return a valid authenticated session.", "");
            }

            return response;
        }

        [Obsolete("Legacy client-trusted account creation is disabled. Use GoogleLoginAsync.")]
        public Task<long> UpsertAccountAsync(string googleSubject, string email, string firstName, string lastName, string displayName, CancellationToken ct = default)
        {
            // The method is not async, so the exception is thrown at the call itself rather than
            // through a returned task.
            throw new NotSupportedException("Legacy account upsert is disabled. Use GoogleLoginAsync.");
        }

        [Obsolete("Legacy client-generated sessions are disabled. Use GoogleLoginAsync.")]
        public Task CreateSessionAsync(long userId, byte[] tokenHash, string deviceId, DateTime createdAtUtc, DateTime expiresAtUtc, CancellationToken ct = default)
        {
            // Also throws at the call itself, and no request is sent.
            throw new NotSupportedException("Legacy client-generated sessions are disabled. Use GoogleLoginAsync.");
        }

        /// <summary>
        /// Requires a session; a null email is sent as an empty string along with the given stored
        /// user id.
        /// </summary>
        public async Task<EViewApiSessionResponse> ValidateSessionAsync(string email, long storedUserId, CancellationToken ct = default)
        {
            return await SendAsync<EViewApiSessionValidateRequest, EViewApiSessionResponse>(
                HttpMethod.Post,
                ApiPrefix + "/auth/validate",
                new EViewApiSessionValidateRequest { Email = email ?? "", StoredUserId = storedUserId },
                authenticated: true,
                ct);
        }

        public async Task LogoutAsync(CancellationToken ct = default)
        {
            try
            {
                // If no session is set, SendAsync throws InvalidOperationException here, and the
                // finally block still runs.
                await SendAsync<object, EViewApiOkResponse>(HttpMethod.Post, ApiPrefix + "/auth/logout", null, authenticated: true, ct);
            }
            finally
            {
                // Runs in finally, so the local session is dropped even when the request fails;
                // the exception still propagates to the caller.
                ClearSession();
            }
        }

        public async Task<EViewApiUserDto> GetMeAsync(CancellationToken ct = default)
        {
            var response = await SendAsync<object, EViewApiMeResponse>(HttpMethod.Get, ApiPrefix + "/account/me", null, authenticated: true, ct);
            // A 2xx reply without a user is reported as InternalServerError, even though the HTTP
            // status itself was a success.
            return response.User ?? throw new EViewApiException(HttpStatusCode.InternalServerError, "API returned no user data.");
        }

        public async Task<EViewApiBootstrapResponse> GetBootstrapAsync(CancellationToken ct = default)
        {
            return await SendAsync<object, EViewApiBootstrapResponse>(HttpMethod.Get, ApiPrefix + "/bootstrap", null, authenticated: true, ct);
        }

        public async Task<EViewApiSettingsDto> GetSettingsAsync(CancellationToken ct = default)
        {
            var response = await SendAsync<object, EViewApiSettingsResponse>(HttpMethod.Get, ApiPrefix + "/settings", null, authenticated: true, ct);
            // A reply without a settings object yields default settings instead of null.
            return response.Settings ?? new EViewApiSettingsDto();
        }

        public async Task<EViewApiSettingsDto> UpdateSettingsAsync(
            EViewApiSettingsUpdateRequest request,
            CancellationToken ct = default)
        {
            // A null request throws before any network call.
            ArgumentNullException.ThrowIfNull(request);
            var response = await SendAsync<EViewApiSettingsUpdateRequest, EViewApiSettingsResponse>(
                HttpMethod.Patch, ApiPrefix + "/settings", request, authenticated: true, ct);
            return response.Settings ?? new EViewApiSettingsDto();
        }

        public async Task<EViewApiServiceActionConsumeResponse> ConsumeServiceActionGrantAsync(
            string token, string machineId, SvcInteractiveProcessAction action, CancellationToken ct = default)
        {
            token = (token ?? "").Trim();
            machineId = (machineId ?? "").Trim();
            // After trimming, the token must be exactly 64 characters long.
            if (token.Length != 64) throw new ArgumentException("Service action authorization token is invalid.", nameof(token));
            if (machineId.Length == 0) throw new ArgumentException("Machine ID is required.", nameof(machineId));

            // Sent without session headers; the action enum is narrowed to a byte in the body.
            return await SendAsync<EViewApiServiceActionConsumeRequest, EViewApiServiceActionConsumeResponse>(
                HttpMethod.Post,
                ApiPrefix + "/service-action/consume",
                new EViewApiServiceActionConsumeRequest { Token = token, MachineId = machineId, Action = (byte)action },
                authenticated: false,
                ct);
        }

        public async Task<EViewApiMachinePasswordVerifyResponse> VerifyMachinePasswordAsync(
            int sourceServerId,
            int targetServerId,
            string machineId,
            string userMachine,
            string password,
            CancellationToken ct = default)
        {
            // The password must be 1 to 128 characters and is not trimmed; null machine and
            // user-machine values are sent as empty strings.
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Machine password is required.", nameof(password));
            if (password.Length > 128) throw new ArgumentException("Machine password is too long.", nameof(password));

            return await SendAsync<EViewApiMachinePasswordVerifyRequest, EViewApiMachinePasswordVerifyResponse>(
                HttpMethod.Post,
                ApiPrefix + "/machine-password/verify",
                new EViewApiMachinePasswordVerifyRequest
                {
                    SourceServerId = sourceServerId,
                    TargetServerId = targetServerId,
                    MachineId = machineId ?? "",
                    UserMachine = userMachine ?? "",
                    Password = password
                },
                authenticated: true,
                ct);
        }

        public async Task SetPeerAccessPasswordAsync(
            string machineId,
            string userMachine,
            string password,
            CancellationToken ct = default)
        {
            // Accepts 4 to 128 characters; the IsNullOrEmpty test keeps the Length reads from
            // running on null.
            if (string.IsNullOrEmpty(password) || password.Length < 4 || password.Length > 128)
                throw new ArgumentException("Peer access password must contain 4 to 128 characters.", nameof(password));

            await SendAsync<EViewApiPeerAccessPasswordRequest, EViewApiOkResponse>(
                HttpMethod.Post,
                ApiPrefix + "/peers/access-password",
                new EViewApiPeerAccessPasswordRequest
                {
                    MachineId = machineId ?? "",
                    UserMachine = userMachine ?? "",
                    Password = password
                },
                authenticated: true,
                ct);
        }

        public async Task<EViewApiGroupDto> EnsureGroupAsync(string name, CancellationToken ct = default)
        {
            var response = await SendAsync<EViewApiEnsureGroupRequest, EViewApiGroupResponse>(HttpMethod.Post, ApiPrefix + "/groups/ensure", new EViewApiEnsureGroupRequest { Name = name ?? "" }, authenticated: true, ct);
            // A 2xx reply without a group becomes an InternalServerError EViewApiException.
            return response.Group ?? throw new EViewApiException(HttpStatusCode.InternalServerError, "API returned no group data.");
        }

        public async Task<EViewApiPeerDto> UpsertPeerAsync(EViewApiPeerUpsertRequest request, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            var response = await SendAsync<EViewApiPeerUpsertRequest, EViewApiPeerResponse>(HttpMethod.Post, ApiPrefix + "/peers/upsert", request, authenticated: true, ct);
            // A 2xx reply without a peer becomes an InternalServerError EViewApiException.
            return response.Peer ?? throw new EViewApiException(HttpStatusCode.InternalServerError, "API returned no peer data.");
        }

        /// <summary>
        /// The peer can be named by id, by machine id and user machine, or both; null strings go as
        /// empty and the default id 0 is sent as is.
        /// </summary>
        public async Task<bool> DeletePeerAsync(double peerId = 0, string machineId = null, string userMachine = null, CancellationToken ct = default)
        {
            var response = await SendAsync<EViewApiPeerDeleteRequest, EViewApiDeletePeerResponse>(
                HttpMethod.Post,
                ApiPrefix + "/peers/delete",
                new EViewApiPeerDeleteRequest { PeerId = peerId, MachineId = machineId ?? "", UserMachine = userMachine ?? "" },
                authenticated: true,
                ct);
            return response.Deleted;
        }

        public async Task<EViewApiPeerFavoriteResponse> SetPeerFavoriteAsync(double peerId = 0, string machineId = null, string userMachine = null, int fav = 0, CancellationToken ct = default)
        {
            return await SendAsync<EViewApiPeerFavoriteRequest, EViewApiPeerFavoriteResponse>(
                HttpMethod.Post,
                ApiPrefix + "/peers/favorite",
                new EViewApiPeerFavoriteRequest { PeerId = peerId, MachineId = machineId ?? "", UserMachine = userMachine ?? "", Fav = fav != 0 ? 1 : 0 },
                authenticated: true,
                ct);
        }

        public async Task<EViewApiAdminMachinesResponse> GetAdminMachinesAsync(CancellationToken ct = default)
        {
            return await SendAsync<object, EViewApiAdminMachinesResponse>(HttpMethod.Get, ApiPrefix + "/admin/machines", null, authenticated: true, ct);
        }

        public async Task<EViewApiAdminUsersResponse> GetAdminUsersAsync(CancellationToken ct = default)
        {
            return await SendAsync<object, EViewApiAdminUsersResponse>(HttpMethod.Get, ApiPrefix + "/admin/users", null, authenticated: true, ct);
        }

        public Task<EViewApiUpdateManifestResponse> GetUpdateManifestAsync(string appKind, CancellationToken ct = default)
        {
            // Delegates to the overload with the normal channel.
            return GetUpdateManifestAsync(appKind, eViewUpdatePreference.Normal, ct);
        }

        /// <summary>
        /// Returns the server-side release cursor for one app.
        /// updateType=0 normal, updateType=1 beta/testing.
        /// </summary>
        public async Task<EViewApiUpdateManifestResponse> GetUpdateManifestAsync(string appKind, int updateType, CancellationToken ct = default)
        {
            // The kind is trimmed and URL-escaped, so "my app" is sent as "my%20app"; a null kind
            // is sent as empty.
            var kind = Uri.EscapeDataString((appKind ?? "").Trim());
            // Any value other than 1 becomes 0; for example, 7 is requested as the normal channel.
            updateType = eViewUpdatePreference.Normalize(updateType);
            Exception lastError = null;

            // Up to four tries. The catch filters only match on attempts 1 to 3, so a failure on
            // the fourth attempt propagates as its original exception.
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    return await SendAsync<object, EViewApiUpdateManifestResponse>(
                        HttpMethod.Get,
                        $"{ApiPrefix}/update/manifest?kind={kind}&updateType={updateType}",
                        null,
                        authenticated: false,
                        ct);
                }
                catch (EViewApiException ex) when (IsTransientUpdateStatus(ex.StatusCode) && attempt < 4)
                {
                    // Only the transient statuses in IsTransientUpdateStatus are retried; for
                    // example, a 404 escapes on the first attempt.
                    lastError = ex;
                }
                catch (HttpRequestException ex) when (attempt < 4)
                {
                    // Network-level failures are retried whatever their cause.
                    lastError = ex;
                }
                catch (TaskCanceledException ex) when (!ct.IsCancellationRequested && attempt < 4)
                {
                    // HttpClient timeout/cancellation without caller cancellation.
                    lastError = ex;
                }

                // The wait observes the caller's token, so cancelling during backoff throws
                // TaskCanceledException instead of starting another attempt.
                await Task.Delay(GetUpdateRetryDelay(attempt), ct);
            }

            throw new HttpRequestException("Update manifest could not be loaded after retries.", lastError);
        }

        /// <summary>
        /// Downloads an update file by API file id.
        /// </summary>
        public async Task<byte[]> DownloadUpdateFileAsync(long id, string expectedSha256, CancellationToken ct = default)
        {
            // Ids of zero or below throw ArgumentOutOfRangeException before any request.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(id);
            Exception lastError = null;
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Built directly rather than through SendAsync because the body is binary; no
                    // session headers are added.
                    using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiPrefix}/update/file/{id}");
                    // Reading only the headers first lets the status be checked before the body is
                    // buffered.
                    using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!response.IsSuccessStatusCode)
                    {
                        // Error bodies are read as text so the server's JSON error message can be
                        // extracted.
                        var json = await response.Content.ReadAsStringAsync(ct);
                        if (IsTransientUpdateStatus(response.StatusCode) && attempt < 4)
                        {
                            lastError = new EViewApiException(
                                response.StatusCode,
                                TryDeserialize<EViewApiErrorResponse>(json)?.Error ?? $"Update download failed with HTTP {(int)response.StatusCode}.",
                                "");
                            // A Retry-After delta above zero and up to 30 seconds replaces the
                            // backoff; for example, Retry-After: 10 waits 10 s, while 60 s, a date
                            // form or no header falls back to GetUpdateRetryDelay.
                            var delay = response.Headers.RetryAfter?.Delta is { } retryAfter && retryAfter > TimeSpan.Zero && retryAfter <= TimeSpan.FromSeconds(30)
                                ? retryAfter
                                : GetUpdateRetryDelay(attempt);
                            await Task.Delay(delay, ct);
                            // continue bypasses the catch blocks, so on this path lastError holds
                            // an EViewApiException.
                            continue;
                        }

                        // A non-transient status, or a transient one on the fourth attempt, throws
                        // EViewApiException with the server's code; no catch below matches that
                        // type, so it leaves the loop at once.
                        var error = TryDeserialize<EViewApiErrorResponse>(json);
                        throw new EViewApiException(response.StatusCode, error?.Error ?? $"Update download failed with HTTP {(int)response.StatusCode}.", error?.Code ?? "");
                    }

                    var body = await response.Content.ReadAsByteArrayAsync(ct);
                    // The whole body is hashed in memory and compared with
                    // UpdateIntegrity.FixedTimeEqualsHex against the trimmed expected digest; a
                    // null expected value is compared as an empty string.
                    var actualSha256 = UpdateIntegrity.Sha256Hex(body);
                    if (!UpdateIntegrity.FixedTimeEqualsHex((expectedSha256 ?? "").Trim(), actualSha256))
                    {
                        // InvalidDataException is not among the caught types, so a hash mismatch
                        // fails at once without a retry.
                        throw new InvalidDataException("Downloaded update SHA-256 does not match the authenticated manifest.");
                    }

                    return body;
                }
                catch (HttpRequestException ex) when (attempt < 4)
                {
                    lastError = ex;
                    await Task.Delay(GetUpdateRetryDelay(attempt), ct);
                }
                catch (TaskCanceledException ex) when (!ct.IsCancellationRequested && attempt < 4)
                {
                    lastError = ex;
                    await Task.Delay(GetUpdateRetryDelay(attempt), ct);
                }
                catch (IOException ex) when (attempt < 4)
                {
                    // Read errors while buffering the body are retried in the same way as network
                    // errors.
                    lastError = ex;
                    await Task.Delay(GetUpdateRetryDelay(attempt), ct);
                }
            }

            throw new HttpRequestException($"Update file id={id} could not be downloaded after retries.", lastError);
        }

        /// <summary>
        /// Statuses 408, 429, 500, 502, 503 and 504 count as transient for both update paths.
        /// </summary>
        private static bool IsTransientUpdateStatus(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.RequestTimeout ||
                   statusCode == HttpStatusCode.TooManyRequests ||
                   statusCode == HttpStatusCode.InternalServerError ||
                   statusCode == HttpStatusCode.BadGateway ||
                   statusCode == HttpStatusCode.ServiceUnavailable ||
                   statusCode == HttpStatusCode.GatewayTimeout;
        }

        /// <summary>
        /// The base delay is 1000, 2500 or 5000 ms by attempt, plus 150–849 ms of random jitter;
        /// for example, attempt 2 waits 2650–3349 ms, and attempt 3 and later use the 5000 ms base.
        /// </summary>
        private static TimeSpan GetUpdateRetryDelay(int attempt)
        {
            int baseMilliseconds = attempt switch
            {
                1 => 1000,
                2 => 2500,
                _ => 5000
            };

            return TimeSpan.FromMilliseconds(baseMilliseconds + Random.Shared.Next(150, 850));
        }

        /// <summary>
        /// Serializes the body, attaches the session, sends the request, reads the whole reply as
        /// text, logs it, then returns the deserialized result or throws EViewApiException.
        /// </summary>
        private async Task<TResponse> SendAsync<TRequest, TResponse>(HttpMethod method, string relativeUrl, TRequest body, bool authenticated, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(method, relativeUrl);
            // A null body sends no content, as for the GET calls and logout.
            if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);

            if (authenticated)
            {
                // Fails before any network I/O when no session is set.
                if (!HasSession) throw new InvalidOperationException("eView API session is not configured.");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _sessionToken);
                // The device id is added without header-format validation.
                request.Headers.TryAddWithoutValidation(DeviceHeaderName, _deviceId);
            }

            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            var json = await response.Content.ReadAsStringAsync(ct);
            // Every response is logged with method, path, status and body length; the body itself
            // is logged only on failure.
            await LogAsync(nameof(SendAsync), $"{method.Method} {relativeUrl} -> {(int)response.StatusCode} {response.StatusCode}, chars={json.Length}");

            if (!response.IsSuccessStatusCode)
            {
                var error = TryDeserialize<EViewApiErrorResponse>(json);
                var message = error?.Error;
                // An empty or non-JSON error body falls back to a message such as "eView API
                // returned HTTP 404 (NotFound)."
                if (string.IsNullOrWhiteSpace(message)) message = $"eView API returned HTTP {(int)response.StatusCode} ({response.StatusCode}).";
                // The error body is logged only in the shortened form produced by ShortForLog.
                await LogAsync(nameof(SendAsync), $"{method.Method} {relativeUrl} errorCode={error?.Code ?? ""}, body={ShortForLog(json)}");
                throw new EViewApiException(response.StatusCode, message, error?.Code ?? "");
            }

            var result = TryDeserialize<TResponse>(json);
            // Null covers an empty body, malformed JSON or a literal null; all are reported with
            // the reply's success status code.
            if (result == null)
            {
                await LogAsync(nameof(SendAsync), $"{method.Method} {relativeUrl} invalid JSON body={ShortForLog(json)}");
                throw new EViewApiException(response.StatusCode, "eView API returned an invalid JSON response.");
            }
            return result;
        }

        /// <summary>
        /// Returns default for blank input or a JsonException, so callers test for null instead of
        /// catching.
        /// </summary>
        private static T TryDeserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            try
            {
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        private static string ShortForLog(string value)
        {
            var text = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces so each log entry stays on one line; text over 1200
            // characters is cut to its first 1200 plus "...".
            return text.Length <= 1200 ? text : text[..1200] + "...";
        }

        /// <summary>
        /// SendAsync awaits this, so each request waits for the log call to finish, while any
        /// failure from the call is swallowed.
        /// </summary>
        private static async Task LogAsync(string from, string message)
        {
            try
            {
                await global::elmetix.elog.log(elogPrefix, from, message);
            }
            catch
            {
                // Logging must never break API connectivity or authentication.
            }
        }

        private static string NormalizeBaseUrl(string baseUrl)
        {
            // Blank input falls back to DefaultBaseUrl; the https prefix check is
            // case-insensitive.
            var value = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();
            if (!value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("eView API requires an https:// base URL.", nameof(baseUrl));
            }

            if (!value.EndsWith('/')) value += "/";
            return value;
        }

        /// <summary>
        /// Public so callers can apply the same trimming and 190-character cut that SetSession and
        /// the login methods use; null returns an empty string.
        /// </summary>
        public static string NormalizeDeviceId(string value)
        {
            value = (value ?? "").Trim();
            if (value.Length > 190) value = value[..190];
            return value;
        }

        public void Dispose()
        {
            // Only disposes a client that the first constructor created.
            if (_ownsHttpClient) _http.Dispose();
        }
    }
}
