// Stand-in for the maker's HTTPS API under api/v1: the endpoints that the app and the core
// example call, over the shared state. Errors come back as { ok: false, error, code }.
using System.Text;
using pl.elmetix.eViewCore;

namespace Backend;

public static class Api
{
    public static void Map(WebApplication app, BackendState state)
    {
        var v1 = app.MapGroup("/" + api.ApiPrefix);

        v1.MapGet("/health", () => Results.Ok(new EViewApiHealthResponse { Ok = true, Version = "backend-standin-1", ServerUtc = DateTime.UtcNow }));

        v1.MapPost("/auth/google", (EViewApiGoogleLoginRequest request) =>
            Error(401, "Google sign-in cannot be verified by this server. Sign in with your email and password.", "google_unavailable"));

        v1.MapPost("/auth/password", (EViewApiPasswordLoginRequest request) =>
        {
            var email = (request.Email ?? "").Trim().ToLowerInvariant();
            var deviceId = api.NormalizeDeviceId(request.DeviceId);
            if (email.Length == 0 || string.IsNullOrEmpty(request.Password) || deviceId.Length == 0)
                return Error(400, "Email, password and device are required.", "invalid_request");

            lock (state.Sync)
            {
                var account = state.Seed.Accounts.FirstOrDefault(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                if (account == null || !string.Equals(account.Password, request.Password, StringComparison.Ordinal))
                    return Error(401, "Wrong email or password.", "invalid_credentials");

                var session = new ApiSession(BackendState.NewToken(), account.Id, deviceId, DateTime.UtcNow + BackendState.SessionLifetime);
                state.Sessions[session.Token] = session;
                account.LastLoginUtc = DateTime.UtcNow;
                return Results.Ok(new EViewApiPasswordLoginResponse { Ok = true, Token = session.Token, DeviceId = deviceId, User = User(account), ExpiresAtUtc = session.ExpiresAtUtc });
            }
        });

        v1.MapPost("/auth/validate", (HttpContext http, EViewApiSessionValidateRequest request) => Authenticated(http, state, (account, session) =>
            account.Id != request.StoredUserId || !account.Email.Equals((request.Email ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                ? Error(401, "The session belongs to another account.", "session_mismatch")
                : Results.Ok(new EViewApiSessionResponse { Ok = true, User = User(account), ExpiresAtUtc = session.ExpiresAtUtc })));

        v1.MapPost("/auth/logout", (HttpContext http) => Authenticated(http, state, (account, session) =>
        {
            state.Sessions.Remove(session.Token);
            return Results.Ok(new EViewApiOkResponse { Ok = true });
        }));

        v1.MapGet("/account/me", (HttpContext http) => Authenticated(http, state, (account, session) =>
            Results.Ok(new EViewApiMeResponse { Ok = true, User = User(account) })));

        v1.MapGet("/bootstrap", (HttpContext http) => Authenticated(http, state, (account, session) =>
            Results.Ok(new EViewApiBootstrapResponse
            {
                Ok = true,
                Groups = state.Seed.Groups.Where(g => g.UserId == account.Id).Select(g => new EViewApiGroupDto { Id = g.Id, Name = g.Name }).ToList(),
                Peers = state.Seed.Peers.Where(p => p.UserId == account.Id).Select(p => Peer(state, p)).ToList(),
                Settings = account.Settings,
                MachineStates = state.Seed.Peers.Where(p => p.UserId == account.Id).Select(p => state.LiveSender(p.MachineId)).Where(c => c != null)
                    .Select(c => new EViewApiMachineStateDto { MachineId = c.MachineId, Login = c.Login, Name = c.Name, UserMachine = c.Login, RemoteEndpoint = c.Remote, FirstSeenUtc = c.FirstSeenUtc, LastSeenUtc = c.LastSeenUtc, ScreenW = c.ScreenW, ScreenH = c.ScreenH, Online = true })
                    .ToList()
            })));

        v1.MapGet("/settings", (HttpContext http) => Authenticated(http, state, (account, session) =>
            Results.Ok(new EViewApiSettingsResponse { Ok = true, Settings = account.Settings })));

        v1.MapMethods("/settings", ["PATCH"], (HttpContext http, EViewApiSettingsUpdateRequest request) => Authenticated(http, state, (account, session) =>
        {
            if (request.SessionTimeoutMinutesSpecified && !EViewSessionTimeout.IsValid(request.SessionTimeoutMinutes))
                return Error(400, $"Session timeout must be {EViewSessionTimeout.MinMinutes} to {EViewSessionTimeout.MaxMinutes} minutes.", "invalid_timeout");
            var settings = account.Settings;
            if (request.LangSpecified) settings.Lang = request.Lang;
            if (request.SessionTimeoutMinutesSpecified) settings.SessionTimeoutMinutes = request.SessionTimeoutMinutes;
            if (request.AllowBetaUpdatesSpecified) settings.AllowBetaUpdates = request.AllowBetaUpdates;
            if (request.MachinePasswordSpecified) settings.MachinePasswordSet = !string.IsNullOrEmpty(request.MachinePassword);
            return Results.Ok(new EViewApiSettingsResponse { Ok = true, Settings = settings });
        }));

        v1.MapPost("/service-action/consume", (EViewApiServiceActionConsumeRequest request) =>
        {
            lock (state.Sync)
            {
                // A grant is good for one use, for its machine and action only.
                var grant = state.Seed.ServiceActionGrants.FirstOrDefault(g => g.Token == request.Token &&
                    g.MachineId.Equals(request.MachineId, StringComparison.OrdinalIgnoreCase) && g.Action == request.Action);
                if (grant != null) state.Seed.ServiceActionGrants.Remove(grant);
                return Results.Ok(new EViewApiServiceActionConsumeResponse { Ok = true, Granted = grant != null, Action = request.Action, MachineId = request.MachineId });
            }
        });

        v1.MapPost("/machine-password/verify", (HttpContext http, EViewApiMachinePasswordVerifyRequest request) => Authenticated(http, state, (account, session) =>
        {
            var expected = state.MachinePasswordOf(request.MachineId);
            var granted = expected.Length > 0 && string.Equals(expected, request.Password, StringComparison.Ordinal);
            var until = DateTime.UtcNow + BackendState.GrantLifetime;
            if (granted) state.PasswordGrants[(request.SourceServerId, request.MachineId.ToLowerInvariant())] = until;
            return Results.Ok(new EViewApiMachinePasswordVerifyResponse { Ok = true, Granted = granted, ExpiresAtUtc = granted ? until : default });
        }));

        v1.MapPost("/peers/access-password", (HttpContext http, EViewApiPeerAccessPasswordRequest request) => Authenticated(http, state, (account, session) =>
        {
            var peer = FindPeer(state, account, 0, request.MachineId, request.UserMachine);
            if (peer == null) return Error(404, "No saved computer has this machine ID.", "peer_not_found");
            peer.AccessPassword = request.Password;
            return Results.Ok(new EViewApiOkResponse { Ok = true });
        }));

        v1.MapPost("/groups/ensure", (HttpContext http, EViewApiEnsureGroupRequest request) => Authenticated(http, state, (account, session) =>
        {
            var name = (request.Name ?? "").Trim();
            if (name.Length == 0) return Error(400, "Group name is required.", "invalid_group");
            var group = state.Seed.Groups.FirstOrDefault(g => g.UserId == account.Id && g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (group == null)
            {
                group = new SavedGroup { Id = state.Seed.Groups.Select(g => g.Id).DefaultIfEmpty(0).Max() + 1, UserId = account.Id, Name = name };
                state.Seed.Groups.Add(group);
            }
            return Results.Ok(new EViewApiGroupResponse { Ok = true, Group = new EViewApiGroupDto { Id = group.Id, Name = group.Name } });
        }));

        v1.MapPost("/peers/upsert", (HttpContext http, EViewApiPeerUpsertRequest request) => Authenticated(http, state, (account, session) =>
        {
            if (string.IsNullOrWhiteSpace(request.MachineId) && string.IsNullOrWhiteSpace(request.UserMachine))
                return Error(400, "Machine ID or user machine is required.", "invalid_peer");
            var peer = FindPeer(state, account, request.PeerId, request.MachineId, request.UserMachine);
            if (peer == null)
            {
                peer = new SavedPeer { Id = state.Seed.Peers.Select(p => p.Id).DefaultIfEmpty(0).Max() + 1, UserId = account.Id };
                state.Seed.Peers.Add(peer);
            }
            var groupId = request.GroupId > 0 ? request.GroupId
                : state.Seed.Groups.FirstOrDefault(g => g.UserId == account.Id && g.Name.Equals(request.GroupName, StringComparison.OrdinalIgnoreCase))?.Id ?? 1;
            peer.MachineId = request.MachineId ?? "";
            peer.UserMachine = request.UserMachine ?? "";
            peer.OwnName = request.OwnName ?? "";
            peer.Merge = request.Merge;
            peer.GroupId = groupId;
            if (!string.IsNullOrEmpty(request.AccessPassword)) peer.AccessPassword = request.AccessPassword;
            return Results.Ok(new EViewApiPeerResponse { Ok = true, Peer = Peer(state, peer) });
        }));

        v1.MapPost("/peers/delete", (HttpContext http, EViewApiPeerDeleteRequest request) => Authenticated(http, state, (account, session) =>
        {
            var peer = FindPeer(state, account, request.PeerId, request.MachineId, request.UserMachine);
            return Results.Ok(new EViewApiDeletePeerResponse { Ok = true, Deleted = peer != null && state.Seed.Peers.Remove(peer) });
        }));

        v1.MapPost("/peers/favorite", (HttpContext http, EViewApiPeerFavoriteRequest request) => Authenticated(http, state, (account, session) =>
        {
            var peer = FindPeer(state, account, request.PeerId, request.MachineId, request.UserMachine);
            if (peer != null) peer.Fav = request.Fav != 0 ? 1 : 0;
            return Results.Ok(new EViewApiPeerFavoriteResponse { Ok = true, Saved = peer != null, PeerId = peer?.Id ?? 0, Fav = peer?.Fav ?? 0 });
        }));

        v1.MapGet("/admin/machines", (HttpContext http) => Authenticated(http, state, (account, session) =>
        {
            if (!account.Admin) return Error(403, "Administrator access is required.", "forbidden");
            var machines = state.Live.Values.Select(c => new EViewApiAdminMachineDto
            {
                MachineId = c.MachineId, Role = c.Role, Login = c.Login, Name = c.Name, UserMachine = c.Login, RemoteEndpoint = c.Remote,
                FirstSeenUtc = c.FirstSeenUtc, LastSeenUtc = c.LastSeenUtc, LastDbUpdateUtc = c.LastSeenUtc, ServerClientId = c.Id, ScreenW = c.ScreenW, ScreenH = c.ScreenH, Online = true
            }).ToList();
            return Results.Ok(new EViewApiAdminMachinesResponse { Ok = true, Total = machines.Count, Machines = machines });
        }));

        v1.MapGet("/admin/users", (HttpContext http) => Authenticated(http, state, (account, session) =>
        {
            if (!account.Admin) return Error(403, "Administrator access is required.", "forbidden");
            var users = state.Seed.Accounts.Select(a => new EViewApiAdminUserDto { Id = a.Id, Email = a.Email, DisplayName = a.DisplayName, Level = a.Level, LastLoginUtc = a.LastLoginUtc }).ToList();
            return Results.Ok(new EViewApiAdminUsersResponse { Ok = true, Total = users.Count, Users = users });
        }));

        v1.MapGet("/update/manifest", (string kind, int updateType) =>
        {
            updateType = eViewUpdatePreference.Normalize(updateType);
            var files = state.Seed.UpdateFiles.Where(f => f.AppKind.Equals(kind ?? "", StringComparison.OrdinalIgnoreCase) && f.UpdateType <= updateType).ToList();
            if (files.Count == 0) return Error(404, "No updates are published for " + kind + ".", "unknown_app");
            return Results.Ok(new EViewApiUpdateManifestResponse
            {
                Ok = true,
                UpdateType = updateType,
                NormalVersion = files.LastOrDefault(f => f.UpdateType == 0)?.Version ?? "",
                BetaVersion = files.LastOrDefault(f => f.UpdateType == 1)?.Version ?? "",
                Files = files.Select(UpdateFile).ToList(),
                ServerUtc = DateTime.UtcNow,
                GenerationUtc = DateTime.UtcNow
            });
        });

        v1.MapGet("/update/file/{id:long}", (long id) =>
        {
            var file = state.Seed.UpdateFiles.FirstOrDefault(f => f.Id == id);
            return file == null ? Error(404, "No update file has this id.", "file_not_found") : Results.Bytes(Encoding.UTF8.GetBytes(file.Content), "application/octet-stream", file.FileName);
        });
    }

    private static IResult Error(int status, string message, string code)
        => Results.Json(new EViewApiErrorResponse { Ok = false, Error = message, Code = code }, statusCode: status);

    /// <summary>Runs the handler for a valid, unexpired session presented with its own device ID.</summary>
    private static IResult Authenticated(HttpContext http, BackendState state, Func<Account, ApiSession, IResult> handler)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
        var device = http.Request.Headers[api.DeviceHeaderName].ToString();
        lock (state.Sync)
        {
            if (!state.Sessions.TryGetValue(token, out var session) || session.ExpiresAtUtc <= DateTime.UtcNow || session.DeviceId != device)
                return Error(401, "Your session has expired. Please sign in again.", "invalid_session");
            var account = state.Seed.Accounts.First(a => a.Id == session.UserId);
            return handler(account, session);
        }
    }

    private static EViewApiUserDto User(Account account)
        => new() { Id = account.Id, Email = account.Email, DisplayName = account.DisplayName, Level = account.Level };

    private static SavedPeer FindPeer(BackendState state, Account account, double peerId, string machineId, string userMachine)
        => state.Seed.Peers.FirstOrDefault(p => p.UserId == account.Id && (peerId > 0 ? p.Id == peerId
            : !string.IsNullOrWhiteSpace(machineId) ? p.MachineId.Equals(machineId, StringComparison.OrdinalIgnoreCase)
            : p.UserMachine.Equals(userMachine ?? "", StringComparison.OrdinalIgnoreCase)));

    private static EViewApiPeerDto Peer(BackendState state, SavedPeer p)
    {
        var group = state.Seed.Groups.FirstOrDefault(g => g.Id == p.GroupId && g.UserId == p.UserId);
        var live = state.LiveSender(p.MachineId);
        return new EViewApiPeerDto
        {
            Id = p.Id, MachineId = p.MachineId, UserMachine = p.UserMachine, OwnName = p.OwnName, Merge = p.Merge, GroupId = p.GroupId,
            GroupName = group?.Name ?? "All", Fav = p.Fav, AccessPassword = p.AccessPassword,
            HasMachineState = live != null, RemoteEndpoint = live?.Remote ?? "", FirstSeenUtc = live?.FirstSeenUtc, LastSeenUtc = live?.LastSeenUtc,
            ScreenW = live?.ScreenW ?? 0, ScreenH = live?.ScreenH ?? 0, Online = live != null
        };
    }

    private static EViewApiUpdateFileDto UpdateFile(UpdateFileSeed f)
    {
        var bytes = Encoding.UTF8.GetBytes(f.Content);
        return new EViewApiUpdateFileDto
        {
            Id = f.Id, Channel = f.Channel, UpdateType = f.UpdateType, AppKind = f.AppKind, FileName = f.FileName, Version = f.Version,
            SizeBytes = bytes.Length, Sha256 = UpdateIntegrity.Sha256Hex(bytes),
            // The publisher's signing key is not on this machine, so files carry no signature.
            Signature = ""
        };
    }
}
