/*
 * Tests the api HTTP client with no network. ScriptedHandler replaces the message handler, answers
 * requests with canned replies in order and records each request with its body. The tests check
 * URLs, headers and JSON bodies, and argument checks that fail before anything is sent. They also
 * check how error or malformed replies become EViewApiException, local session handling, and the
 * retry and checksum rules of the update calls.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using pl.elmetix.eViewCore;
using Xunit;

namespace eViewCore.Tests;

/// <summary>Answers each request with the next reply and keeps what was sent.</summary>
internal sealed class ScriptedHandler(params Func<HttpRequestMessage, HttpResponseMessage>[] replies) : HttpMessageHandler
{
    /// <summary>
    /// Each request is stored with its body, which is read when the request is sent so tests can
    /// parse it later.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
        Sent.Add((request, body));
        // Request n gets reply n, and once the list runs out the last reply repeats. With two
        // replies, the third request takes index Min(3, 2) - 1 = 1, the second reply.
        return replies[Math.Min(Sent.Count, replies.Length) - 1](request);
    }

    /// <summary>
    /// Builds a reply with the given status and a UTF-8 JSON body.
    /// </summary>
    public static HttpResponseMessage Json(HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

public class ApiClientTests
{
    /// <summary>
    /// A 32-character token, long enough for SetSession, unlike "short".
    /// </summary>
    private const string Token = "0123456789abcdef0123456789abcdef";
    private const string LoginOk = "{\"ok\":true,\"token\":\"" + Token + "\",\"deviceId\":\"dev\",\"user\":{\"id\":7,\"email\":\"ann@example.test\",\"displayName\":\"Ann\",\"level\":1}}";

    private static api Client(ScriptedHandler handler) => new("https://api.test/", handler);

    [Fact]
    public async Task PasswordLogin_posts_lowercased_email_without_credentials_and_returns_the_user()
    {
        var handler = new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.OK, LoginOk));
        using var client = Client(handler);

        // The email is trimmed and lower-cased, while the password is sent exactly as given,
        // spaces included. The login request carries no Authorization header.
        var response = await client.PasswordLoginAsync("  Ann@Example.TEST ", " secret ", "dev");

        Assert.Equal(7, response.User!.Id);
        var (request, body) = Assert.Single(handler.Sent);
        Assert.Equal("https://api.test/api/v1/auth/password", request.RequestUri!.ToString());
        Assert.Null(request.Headers.Authorization);
        using var json = JsonDocument.Parse(body);
        Assert.Equal("ann@example.test", json.RootElement.GetProperty("email").GetString());
        Assert.Equal(" secret ", json.RootElement.GetProperty("password").GetString());
    }

    [Theory]
    [InlineData("{\"ok\":true,\"token\":\"short\",\"user\":{\"id\":7}}")]
    [InlineData("{\"ok\":true,\"token\":\"" + Token + "\",\"user\":{\"id\":0}}")]
    [InlineData("{\"ok\":false,\"token\":\"" + Token + "\",\"user\":{\"id\":7}}")]
    [InlineData("{\"ok\":true,\"token\":\"" + Token + "\"}")]
    public async Task PasswordLogin_refuses_a_success_reply_without_a_valid_session(string json)
    {
        using var client = Client(new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.OK, json)));

        var ex = await Assert.ThrowsAsync<EViewApiException>(() => client.PasswordLoginAsync("a@b.c", "pw", "dev"));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }

    [Fact]
    public async Task Login_arguments_are_checked_before_anything_is_sent()
    {
        var handler = new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.OK, LoginOk));
        using var client = Client(handler);

        // Blank email, empty password, blank device id, a too-short Google token, a 63-character
        // grant and a 3-character access password are all refused with ArgumentException.
        // Bootstrap without a session throws InvalidOperationException instead.
        await Assert.ThrowsAsync<ArgumentException>(() => client.PasswordLoginAsync(" ", "pw", "dev"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.PasswordLoginAsync("a@b.c", "", "dev"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.PasswordLoginAsync("a@b.c", "pw", "  "));
        await Assert.ThrowsAsync<ArgumentException>(() => client.GoogleLoginAsync("too-short", "dev"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ConsumeServiceActionGrantAsync(new string('a', 63), "m1", SvcInteractiveProcessAction.Run));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetBootstrapAsync());
        await Assert.ThrowsAsync<ArgumentException>(() => client.SetPeerAccessPasswordAsync("m1", "u", "abc"));
        // None of the calls above reached the handler.
        Assert.Empty(handler.Sent);
    }

    [Fact]
    public void Base_url_must_be_https_and_session_token_must_be_long_enough()
    {
        // An http base URL is refused.
        Assert.Throws<ArgumentException>(() => new api("http://api.test/"));
        using var client = new api("https://api.test");
        Assert.Throws<ArgumentException>(() => client.SetSession("short", "dev"));
        // The token is trimmed, and a 250-character device id is cut to 190.
        client.SetSession(" " + Token + " ", new string('d', 250));
        Assert.Equal(190, client.DeviceId.Length);
        Assert.True(client.HasSession);
    }

    [Fact]
    public async Task Authenticated_calls_carry_the_bearer_token_and_device_header()
    {
        var handler = new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.OK, "{\"ok\":true,\"settings\":null}"));
        using var client = Client(handler);
        client.SetSession(Token, "phone-1");

        var settings = await client.GetSettingsAsync();

        // A null settings object yields defaults, such as the default session timeout.
        Assert.Equal(EViewSessionTimeout.DefaultMinutes, settings.SessionTimeoutMinutes);
        var request = handler.Sent[0].Request;
        Assert.Equal("Bearer", request.Headers.Authorization!.Scheme);
        Assert.Equal(Token, request.Headers.Authorization.Parameter);
        Assert.Equal("phone-1", request.Headers.GetValues(api.DeviceHeaderName).Single());
    }

    [Fact]
    public async Task Error_bodies_become_EViewApiException_with_the_server_message_and_code()
    {
        using var client = Client(new ScriptedHandler(
            _ => ScriptedHandler.Json(HttpStatusCode.Forbidden, "{\"ok\":false,\"error\":\"Account is locked.\",\"code\":\"locked\"}"),
            _ => ScriptedHandler.Json(HttpStatusCode.NotFound, "<html>not json</html>")));

        var first = await Assert.ThrowsAsync<EViewApiException>(() => client.PasswordLoginAsync("a@b.c", "pw", "dev"));
        Assert.Equal(HttpStatusCode.Forbidden, first.StatusCode);
        Assert.Equal("Account is locked.", first.Message);
        Assert.Equal("locked", first.Code);

        var second = await Assert.ThrowsAsync<EViewApiException>(() => client.HealthAsync());
        Assert.Equal("eView API returned HTTP 404 (NotFound).", second.Message);
        Assert.Equal("", second.Code);
    }

    [Theory]
    [InlineData("")]
    [InlineData("{not json")]
    public async Task A_success_status_with_an_unreadable_body_is_an_error(string body)
    {
        // Status 200 with an empty or broken body is still an error.
        using var client = Client(new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.OK, body)));

        var ex = await Assert.ThrowsAsync<EViewApiException>(() => client.HealthAsync());
        Assert.Equal("eView API returned an invalid JSON response.", ex.Message);
    }

    [Fact]
    public async Task Logout_clears_the_local_session_even_when_the_server_fails()
    {
        using var client = Client(new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.InternalServerError, "{}")));
        client.SetSession(Token, "dev");

        // The logout call fails on status 500, but the local session is cleared anyway.
        await Assert.ThrowsAsync<EViewApiException>(() => client.LogoutAsync());
        Assert.False(client.HasSession);
    }

    [Fact]
    public async Task Replies_without_the_expected_object_are_errors_or_defaults()
    {
        // "ok":true without the expected object is an error: GetMe reports status 500, and
        // EnsureGroup also throws.
        using var client = Client(new ScriptedHandler(
            _ => ScriptedHandler.Json(HttpStatusCode.OK, "{\"ok\":true}"),
            _ => ScriptedHandler.Json(HttpStatusCode.OK, "{\"ok\":true}")));
        client.SetSession(Token, "dev");

        var me = await Assert.ThrowsAsync<EViewApiException>(() => client.GetMeAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, me.StatusCode);
        await Assert.ThrowsAsync<EViewApiException>(() => client.EnsureGroupAsync("Office"));
    }

    [Fact]
    public async Task Update_manifest_retries_a_transient_status_but_not_a_client_error()
    {
        // A 503 is retried and the second reply succeeds.
        var handler = new ScriptedHandler(
            _ => ScriptedHandler.Json(HttpStatusCode.ServiceUnavailable, "{\"error\":\"busy\"}"),
            _ => ScriptedHandler.Json(HttpStatusCode.OK, "{\"ok\":true,\"updateType\":1,\"betaVersion\":\"2.0\"}"));
        using var client = Client(handler);

        var manifest = await client.GetUpdateManifestAsync(" phone app ", 7);

        Assert.Equal("2.0", manifest.BetaVersion);
        Assert.Equal(2, handler.Sent.Count);
        // The kind is trimmed and space-escaped, and an updateType of 7 is sent as 0.
        Assert.Equal("/api/v1/update/manifest?kind=phone%20app&updateType=0", handler.Sent[1].Request.RequestUri!.PathAndQuery);

        // A 404 is a client error and is not retried, so only one request is sent.
        var refused = new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.NotFound, "{\"error\":\"no such app\"}"));
        using var other = Client(refused);
        var ex = await Assert.ThrowsAsync<EViewApiException>(() => other.GetUpdateManifestAsync("x"));
        Assert.Equal("no such app", ex.Message);
        Assert.Single(refused.Sent);
    }

    [Fact]
    public async Task Update_download_checks_sha256_and_honours_retry_after()
    {
        var body = Encoding.UTF8.GetBytes("update payload");
        var sha = UpdateIntegrity.Sha256Hex(body);
        // A 429 with Retry-After of 200 ms is retried. The checksum is passed in upper case and
        // still matches, so the comparison ignores case.
        var handler = new ScriptedHandler(
            _ =>
            {
                var busy = ScriptedHandler.Json(HttpStatusCode.TooManyRequests, "{\"error\":\"slow down\"}");
                busy.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromMilliseconds(200));
                return busy;
            },
            _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        using var client = Client(handler);

        Assert.Equal(body, await client.DownloadUpdateFileAsync(5, sha.ToUpperInvariant()));
        Assert.Equal(2, handler.Sent.Count);
        Assert.EndsWith("api/v1/update/file/5", handler.Sent[1].Request.RequestUri!.ToString());

        // The handler repeats the last reply, so the body arrives but its hash does not match the
        // all-zero string.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadUpdateFileAsync(5, new string('0', 64)));
        Assert.Equal(3, handler.Sent.Count);
        // File id 0 is refused as out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.DownloadUpdateFileAsync(0, sha));
    }
}
