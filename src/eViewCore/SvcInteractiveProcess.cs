/*
 * Defines the protocol for requesting one of twelve numbered interactive actions: the pipe name, a
 * 64 KiB (65536-byte) message cap, a 3 s connect limit and a 190 s response limit.
 * IsExplorerAction picks Run, Utilities and BrowseSearch, and only the three CleanTemp actions
 * need an elevated user token.
 */
using System;

namespace pl.elmetix.eViewCore;

public enum SvcInteractiveProcessAction
{
    Run = 1,
    Utilities = 2,
    BrowseSearch = 3,
    BrowseSp = 4,
    TmpDir = 5,
    Revert = 6,
    InfoViewer = 7,
    Updates = 8,
    RunAdmin = 9,
    CleanTempAdmin = 10,
    CleanTempUser = 11,
    CleanTempEverything = 12,
}

public static class SvcInteractiveProcessProtocol
{
    public const string PipeName = "elmetix.MyDeskViewerSvc.Interactive.v1";

    public const int MaxMessageBytes = 64 * 1024;
    public const int ConnectTimeoutMs = 3000;

    public const int ResponseTimeoutMs = 190000;

    public static bool IsExplorerAction(SvcInteractiveProcessAction action)
        => action is SvcInteractiveProcessAction.Run
            or SvcInteractiveProcessAction.Utilities
            or SvcInteractiveProcessAction.BrowseSearch;

    public static bool RequiresElevatedUserToken(SvcInteractiveProcessAction action)
        => action is SvcInteractiveProcessAction.CleanTempAdmin
            or SvcInteractiveProcessAction.CleanTempUser
            or SvcInteractiveProcessAction.CleanTempEverything;
}

public sealed class SvcInteractiveProcessRequest
{
    /// <summary>
    /// A new RequestId is 32 hex digits in GUID "N" form; Action's default 0 matches no defined
    /// action.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public SvcInteractiveProcessAction Action { get; set; }

    public int ClientProcessId { get; set; }

    public string AuthorizationToken { get; set; } = "";
}
