/*
 * Plain settable classes describing the API's request and response bodies and the records nested
 * inside them. Most responses carry an Ok flag beside their payload, and EViewApiErrorResponse
 * adds Error and Code texts. Most string members start as an empty string and lists as an empty
 * list, while nested objects such as User, Peer or Settings stay nullable in most responses.
 * Records such as EViewApiUserDto, EViewApiPeerDto and EViewApiGroupDto are reused across several
 * responses, and update files carry the fields that UpdateIntegrity signs and verifies.
 */
using System;
using System.Collections.Generic;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Returned after a password login with the Token and DeviceId, the user when present, and
/// ExpiresAtUtc as a UTC time.
/// </summary>
public sealed class EViewApiPasswordLoginResponse
{
    public bool Ok { get; set; }
    public string Token { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public EViewApiUserDto? User { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

public sealed class EViewApiAccountUpsertResponse
{
    public bool Ok { get; set; }
    public long UserId { get; set; }
}

public sealed class EViewApiSessionValidateRequest
{
    public long StoredUserId { get; set; }
    public string Email { get; set; } = "";
}

public sealed class EViewApiSessionResponse
{
    public bool Ok { get; set; }
    public EViewApiUserDto? User { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

public sealed class EViewApiMeResponse
{
    public bool Ok { get; set; }
    public EViewApiUserDto? User { get; set; }
}

/// <summary>
/// Gathers groups, peers, settings and machine states in one reply; all four start initialized, so
/// a reply missing them still yields empty lists and default settings with a 5-minute timeout.
/// </summary>
public sealed class EViewApiBootstrapResponse
{
    public bool Ok { get; set; }
    public List<EViewApiGroupDto> Groups { get; set; } = [];
    public List<EViewApiPeerDto> Peers { get; set; } = [];
    public EViewApiSettingsDto Settings { get; set; } = new();
    public List<EViewApiMachineStateDto> MachineStates { get; set; } = [];
}

public sealed class EViewApiSettingsDto
{
    public string Lang { get; set; }
    /// <summary>
    /// Starts at EViewSessionTimeout.DefaultMinutes (5); a value such as 45 is kept as given here,
    /// and EViewSessionTimeout.Normalize maps it to 5 where called.
    /// </summary>
    public int SessionTimeoutMinutes { get; set; } = EViewSessionTimeout.DefaultMinutes;
    public bool MachinePasswordSet { get; set; }
    public bool AllowBetaUpdates { get; set; }
}

/// <summary>
/// Each value is paired with a Specified flag, letting a receiver tell an omitted field from one
/// set to its default, e.g. AllowBetaUpdates false with AllowBetaUpdatesSpecified true versus both
/// false.
/// </summary>
public sealed class EViewApiSettingsUpdateRequest
{
    public bool LangSpecified { get; set; }
    public string? Lang { get; set; }
    public bool SessionTimeoutMinutesSpecified { get; set; }
    public int SessionTimeoutMinutes { get; set; } = EViewSessionTimeout.DefaultMinutes;
    public bool MachinePasswordSpecified { get; set; }
    public string? MachinePassword { get; set; }
    public bool AllowBetaUpdatesSpecified { get; set; }
    public bool AllowBetaUpdates { get; set; }
}

public sealed class EViewApiSettingsResponse
{
    public bool Ok { get; set; }
    public EViewApiSettingsDto? Settings { get; set; }
}

/// <summary>
/// Echoes the request's Action code and MachineId; Ok and Granted are separate flags, so a reply
/// can be Ok yet not granted.
/// </summary>
public sealed class EViewApiServiceActionConsumeResponse
{
    public bool Ok { get; set; }
    public bool Granted { get; set; }
    public int Action { get; set; }
    public string MachineId { get; set; } = "";
}

public sealed class EViewApiMachinePasswordVerifyRequest
{
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public int SourceServerId { get; set; }
    public int TargetServerId { get; set; }
    public string Password { get; set; } = "";
}

public sealed class EViewApiMachinePasswordVerifyResponse
{
    public bool Ok { get; set; }
    public bool Granted { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

/// <summary>
/// Timestamps are nullable here and in EViewApiPeerDto, so an unknown time stays null;
/// EViewApiAdminMachineDto uses plain DateTime, which reads as DateTime.MinValue when unset.
/// </summary>
public sealed class EViewApiMachineStateDto
{
    public string MachineId { get; set; } = "";
    public string Login { get; set; } = "";
    public string Name { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string RemoteEndpoint { get; set; } = "";
    public string VersionText { get; set; } = "";
    public DateTime? FirstSeenUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public DateTime? LastDbUpdateUtc { get; set; }
    public int ScreenW { get; set; }
    public int ScreenH { get; set; }
    public bool Online { get; set; }
}

/// <summary>
/// Ids are doubles here and in the peer classes (Id, GroupId, PeerId), so these keys are compared
/// as floating-point values.
/// </summary>
public sealed class EViewApiGroupDto
{
    public double Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class EViewApiPeerDto
{
    public double Id { get; set; }
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string OwnName { get; set; } = "";
    public int Merge { get; set; }
    public double GroupId { get; set; }
    /// <summary>
    /// Defaults to "All", unlike the empty GroupName of EViewApiPeerUpsertRequest.
    /// </summary>
    public string GroupName { get; set; } = "All";
    public int Fav { get; set; }
    public string AccessPassword { get; set; } = "";
    /// <summary>
    /// The endpoint, version, timestamp, screen and Online fields after this flag repeat those of
    /// EViewApiMachineStateDto.
    /// </summary>
    public bool HasMachineState { get; set; }
    public string RemoteEndpoint { get; set; } = "";
    public string VersionText { get; set; } = "";
    public DateTime? FirstSeenUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public DateTime? LastDbUpdateUtc { get; set; }
    public int ScreenW { get; set; }
    public int ScreenH { get; set; }
    public bool Online { get; set; }
}

public sealed class EViewApiPeerAccessPasswordRequest
{
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class EViewApiEnsureGroupRequest
{
    public string Name { get; set; } = "";
}

public sealed class EViewApiGroupResponse
{
    public bool Ok { get; set; }
    public EViewApiGroupDto? Group { get; set; }
}

/// <summary>
/// MachineId and UserMachine appear in every peer request (upsert, delete, favorite, access
/// password) beside the double PeerId.
/// </summary>
public sealed class EViewApiPeerUpsertRequest
{
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string OwnName { get; set; } = "";
    public double PeerId { get; set; }
    public int Merge { get; set; }
    public double GroupId { get; set; }
    public string GroupName { get; set; } = "";
    public string AccessPassword { get; set; } = "";
}

public sealed class EViewApiPeerResponse
{
    public bool Ok { get; set; }
    public EViewApiPeerDto? Peer { get; set; }
}

public sealed class EViewApiPeerDeleteRequest
{
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public double PeerId { get; set; }
}

public sealed class EViewApiDeletePeerResponse
{
    public bool Ok { get; set; }
    public bool Deleted { get; set; }
}

public sealed class EViewApiPeerFavoriteRequest
{
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public double PeerId { get; set; }
    /// <summary>
    /// Fav is an int, not a bool; the favorite reply echoes PeerId and Fav next to Saved.
    /// </summary>
    public int Fav { get; set; }
}

public sealed class EViewApiPeerFavoriteResponse
{
    public bool Ok { get; set; }
    public bool Saved { get; set; }
    public double PeerId { get; set; }
    public int Fav { get; set; }
}

public sealed class EViewApiAdminUsersResponse
{
    public bool Ok { get; set; }
    /// <summary>
    /// Total is sent separately from Users, so it need not equal Users.Count.
    /// </summary>
    public int Total { get; set; }
    public List<EViewApiAdminUserDto> Users { get; set; } = [];
}

public sealed class EViewApiAdminMachineDto
{
    public string MachineId { get; set; } = "";
    public string Role { get; set; } = "";
    public string Login { get; set; } = "";
    public string Name { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string RemoteEndpoint { get; set; } = "";
    public string VersionText { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public DateTime LastDbUpdateUtc { get; set; }
    public int ServerClientId { get; set; }
    public int ScreenW { get; set; }
    public int ScreenH { get; set; }
    public bool Online { get; set; }
}

public sealed class EViewApiUpdateManifestResponse
{
    public bool Ok { get; set; }
    /// <summary>
    /// Each entry in Files also has its own UpdateType, which UpdateIntegrity's typed overloads
    /// fold into the signed text.
    /// </summary>
    public int UpdateType { get; set; }
    public string NormalVersion { get; set; } = "";
    public string BetaVersion { get; set; } = "";
    public List<EViewApiUpdateFileDto> Files { get; set; } = [];
    public DateTime ServerUtc { get; set; }
    public DateTime GenerationUtc { get; set; }
}

public sealed class EViewApiOkResponse
{
    public bool Ok { get; set; }
}

public sealed class EViewApiUserDto
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// One of the EViewUserLevel codes.
    /// </summary>
    public int Level { get; set; }
}

public sealed class EViewApiAdminUserDto
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Level is a raw code; EViewUserLevel.Normalize turns any unknown value into SingleSession.
    /// </summary>
    public int Level { get; set; }
    public DateTime? LastLoginUtc { get; set; }
}

public sealed class EViewApiAdminMachinesResponse
{
    public bool Ok { get; set; }
    public int Total { get; set; }
    public List<EViewApiAdminMachineDto> Machines { get; set; } = [];
}

/// <summary>
/// What an update file carries: the fields UpdateIntegrity signs, plus its download id.
/// </summary>
public sealed class EViewApiUpdateFileDto
{
    /// <summary>
    /// Id is not among the signed fields, so it can change without invalidating Signature.
    /// </summary>
    public long Id { get; set; }
    public string Channel { get; set; } = "";
    public int UpdateType { get; set; }
    public string AppKind { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Version { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// Sha256 is lowercased when the canonical string is built, so hex case does not affect the
    /// signature; Signature is base64 of a fixed-width P1363 ECDSA value.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class EViewApiHealthResponse
{
    public bool Ok { get; set; }
    public string Version { get; set; } = "";
    public DateTime ServerUtc { get; set; }
}

public sealed class EViewApiPasswordLoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

public sealed class EViewApiServiceActionConsumeRequest
{
    public string Token { get; set; } = "";
    public string MachineId { get; set; } = "";
    public int Action { get; set; }
}

public sealed class EViewApiErrorResponse
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public string Code { get; set; } = "";
}
