/*
 * Holds ten fixed streaming presets, each bundling capture, image quality, bitrate, payload-size,
 * compression and full-frame timing settings, and resolves any integer to one of them. Get clamps
 * the requested number into 1..10 and indexes the All list with id - 1, so the list order must
 * match the Id values: the entry at index n has Id n + 1. The presets are built once, when the
 * static class is first used, and are never changed afterwards. DefaultId selects preset 4, the
 * one whose description calls itself the default manual profile.
 */
using System;
using System.Collections.Generic;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// One preset as a positional record, so its properties are init-only and a variant is made with a
/// `with` copy rather than by editing the shared instance. Across the ten presets in the table,
/// Remote and Vpn binary payloads are always 1160 bytes and Local is always 16384. EcoDx caps
/// follow Vpn ≤ Remote &lt; Lan in each preset. When CompressionEnabled is false, both compression
/// thresholds are 0. DuplicateSmallEcoDxOnVpn is false with a 0-byte limit in every preset.
/// </summary>
internal sealed record AndroidStreamQualityProfile(
    int Id,
    string Name,
    string Description,
    int JpegQuality,
    int CaptureIntervalMs,
    int TargetBitrateKbps,
    int RemoteMaxBinaryPayloadBytes,
    int VpnMaxBinaryPayloadBytes,
    int LocalMaxBinaryPayloadBytes,
    int RemoteEcoDxMaxPayloadBytes,
    int VpnEcoDxMaxPayloadBytes,
    int LanEcoDxMaxPayloadBytes,
    bool CompressionEnabled,
    int CompressionMinBytes,
    int CompressionMinSavingPercent,
    int TransportBurstChunks,
    int ForcedFullFrameIntervalMs,
    int InitialFullFrameHoldMs,
    int InputFullRefreshCooldownMs,
    bool DuplicateSmallEcoDxOnVpn,
    int DuplicateSmallEcoDxMaxBytes);

/// <summary>
/// Static lookup with no mutable state, so concurrent callers share the same preset instances.
/// Callers get a preset either through Get, which tolerates any id, or by reading All directly,
/// which holds exactly ten entries.
/// </summary>
internal static class AndroidStreamQualityProfiles
{
    public const byte PacketType = 0x3F;
    /// <summary>
    /// Must stay within 1..10. Otherwise Get silently clamps it to the nearest end and returns
    /// Emergency or Ultra instead of raising an error. The value 4 resolves to All[3], "Fast
    /// balanced".
    /// </summary>
    public const int DefaultId = 4;

    /// <summary>
    /// Never throws for a bad id: every int maps to a preset. Out-of-range input falls back to the
    /// lowest or highest preset rather than to DefaultId.
    /// </summary>
    public static AndroidStreamQualityProfile Get(int id)
    {
        // Clamping keeps the later index inside the ten-entry list. For example, Get(0) and
        // Get(-5) become 1 and return Emergency. Get(42) becomes 10 and returns Ultra. Get(7) is
        // unchanged and returns Quality. The upper bound 10 is hard-coded, so adding an eleventh
        // preset leaves it unreachable here until this bound is raised.
        id = Math.Clamp(id, 1, 10);
        // Converts the one-based Id into a zero-based index, so id 4 reads All[3]. This relies on
        // the list being sorted by Id with no gaps. If a preset were removed or reordered, the
        // lookup would return the wrong record, or go out of range for the highest ids.
        return All[id - 1];
    }

    /// <summary>
    /// Ordered by Id from 1 to 10, which Get depends on. Moving up the list, JpegQuality rises from
    /// 8 to 95 and TargetBitrateKbps from 2500 to 60000. ForcedFullFrameIntervalMs falls from 60000
    /// to 18000 and InputFullRefreshCooldownMs from 15000 to 2000. CaptureIntervalMs is not
    /// monotonic: it is lowest at preset 3 (30) and rises again to 110 at preset 10.
    /// LanEcoDxMaxPayloadBytes stops growing at 12582912 (12 MiB) from preset 7 onward. Compression
    /// is turned off only in presets 9 and 10.
    /// </summary>
    public static IReadOnlyList<AndroidStreamQualityProfile> All { get; } =
    [
        new AndroidStreamQualityProfile(
            Id: 1,
            Name: "Emergency",
            Description: "Emergency low-bandwidth mode. Low frame rate and small deltas for a seriously overloaded link.",
            JpegQuality: 8,
            CaptureIntervalMs: 140,
            TargetBitrateKbps: 2500,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 262144,
            VpnEcoDxMaxPayloadBytes: 262144,
            LanEcoDxMaxPayloadBytes: 2097152,
            CompressionEnabled: true,
            CompressionMinBytes: 32768,
            CompressionMinSavingPercent: 8,
            TransportBurstChunks: 16,
            ForcedFullFrameIntervalMs: 60000,
            InitialFullFrameHoldMs: 250,
            InputFullRefreshCooldownMs: 15000,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0),

        new AndroidStreamQualityProfile(
            Id: 2,
            Name: "Low bandwidth",
            Description: "Low-bandwidth mode with reduced frame rate and aggressive compression.",
            JpegQuality: 12,
            CaptureIntervalMs: 80,
            TargetBitrateKbps: 6000,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 524288,
            VpnEcoDxMaxPayloadBytes: 458752,
            LanEcoDxMaxPayloadBytes: 4194304,
            CompressionEnabled: true,
            CompressionMinBytes: 65536,
            CompressionMinSavingPercent: 10,
            TransportBurstChunks: 24,
            ForcedFullFrameIntervalMs: 50000,
            InitialFullFrameHoldMs: 260,
            InputFullRefreshCooldownMs: 12000,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0),

        new AndroidStreamQualityProfile(
            Id: 3,
            Name: "Fast",
            Description: "Fast response with reduced image quality and moderate compression.",
            JpegQuality: 18,
            CaptureIntervalMs: 30,
            TargetBitrateKbps: 16000,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 786432,
            VpnEcoDxMaxPayloadBytes: 655360,
            LanEcoDxMaxPayloadBytes: 5242880,
            CompressionEnabled: true,
            CompressionMinBytes: 98304,
            CompressionMinSavingPercent: 12,
            TransportBurstChunks: 48,
            ForcedFullFrameIntervalMs: 45000,
            InitialFullFrameHoldMs: 260,
            InputFullRefreshCooldownMs: 9000,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0),

        new AndroidStreamQualityProfile(
            Id: 4,
            Name: "Fast balanced",
            Description: "Default manual profile. Fast response with moderate image quality.",
            JpegQuality: 24,
            CaptureIntervalMs: 38,
            TargetBitrateKbps: 18000,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 1048576,
            VpnEcoDxMaxPayloadBytes: 917504,
            LanEcoDxMaxPayloadBytes: 6291456,
            CompressionEnabled: true,
            CompressionMinBytes: 98304,
            CompressionMinSavingPercent: 10,
            TransportBurstChunks: 48,
            ForcedFullFrameIntervalMs: 35000,
            InitialFullFrameHoldMs: 320,
            InputFullRefreshCooldownMs: 7000,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0),

        new AndroidStreamQualityProfile(
            Id: 5,
            Name: "Balanced",
            Description: "Balanced response, quality and bandwidth usage.",
            JpegQuality: 32,
            CaptureIntervalMs: 48,
            TargetBitrateKbps: 22000,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 1572864,
            VpnEcoDxMaxPayloadBytes: 1310720,
            LanEcoDxMaxPayloadBytes: 8388608,
            CompressionEnabled: true,
            CompressionMinBytes: 98304,
            CompressionMinSavingPercent: 10,
            TransportBurstChunks: 56,
            ForcedFullFrameIntervalMs: 30000,
            InitialFullFrameHoldMs: 380,
            InputFullRefreshCooldownMs: 6000,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0),

        new AndroidStreamQualityProfile(
            Id: 6,
            Name: "Enhanced",
            Description: "More detail with a slightly slower response.",
            JpegQuality: 42,
            CaptureIntervalMs: 58,
            TargetBitrateKbps: 26000,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 2097152,
            VpnEcoDxMaxPayloadBytes: 1835008,
            LanEcoDxMaxPayloadBytes: 10485760,
            CompressionEnabled: true,
            CompressionMinBytes: 131072,
            CompressionMinSavingPercent: 10,
            TransportBurstChunks: 64,
            ForcedFullFrameIntervalMs: 28000,
            InitialFullFrameHoldMs: 450,
            InputFullRefreshCooldownMs: 5000,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0),

        new AndroidStreamQualityProfile(
            Id: 7,
            Name: "Quality",
            Description: "High detail and larger EcoDX frames.",
            JpegQuality: 55,
            CaptureIntervalMs: 68,
            TargetBitrateKbps: 32000,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 3145728,
            VpnEcoDxMaxPayloadBytes: 2621440,
            LanEcoDxMaxPayloadBytes: 12582912,
            CompressionEnabled: true,
            CompressionMinBytes: 196608,
            CompressionMinSavingPercent: 12,
            TransportBurstChunks: 64,
            ForcedFullFrameIntervalMs: 25000,
            InitialFullFrameHoldMs: 550,
            InputFullRefreshCooldownMs: 4000,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0),

        new AndroidStreamQualityProfile(
            Id: 8,
            Name: "High quality",
            Description: "High image quality for a strong Internet connection.",
            JpegQuality: 68,
            CaptureIntervalMs: 78,
            TargetBitrateKbps: 40000,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 4194304,
            VpnEcoDxMaxPayloadBytes: 3145728,
            LanEcoDxMaxPayloadBytes: 12582912,
            CompressionEnabled: true,
            CompressionMinBytes: 262144,
            CompressionMinSavingPercent: 15,
            TransportBurstChunks: 72,
            ForcedFullFrameIntervalMs: 22000,
            InitialFullFrameHoldMs: 650,
            InputFullRefreshCooldownMs: 3000,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0),

        new AndroidStreamQualityProfile(
            Id: 9,
            Name: "Very high",
            Description: "Very high quality with minimal compression latency.",
            JpegQuality: 82,
            CaptureIntervalMs: 90,
            TargetBitrateKbps: 50000,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 6291456,
            VpnEcoDxMaxPayloadBytes: 4194304,
            LanEcoDxMaxPayloadBytes: 12582912,
            CompressionEnabled: false,
            CompressionMinBytes: 0,
            CompressionMinSavingPercent: 0,
            TransportBurstChunks: 80,
            ForcedFullFrameIntervalMs: 20000,
            InitialFullFrameHoldMs: 800,
            InputFullRefreshCooldownMs: 2500,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0),

        new AndroidStreamQualityProfile(
            Id: 10,
            Name: "Ultra",
            Description: "Maximum test quality. Large frames and the highest bandwidth target.",
            JpegQuality: 95,
            CaptureIntervalMs: 110,
            TargetBitrateKbps: 60000,
            RemoteMaxBinaryPayloadBytes: 1160,
            VpnMaxBinaryPayloadBytes: 1160,
            LocalMaxBinaryPayloadBytes: 16384,
            RemoteEcoDxMaxPayloadBytes: 8388608,
            VpnEcoDxMaxPayloadBytes: 6291456,
            LanEcoDxMaxPayloadBytes: 12582912,
            CompressionEnabled: false,
            CompressionMinBytes: 0,
            CompressionMinSavingPercent: 0,
            TransportBurstChunks: 96,
            ForcedFullFrameIntervalMs: 18000,
            InitialFullFrameHoldMs: 1000,
            InputFullRefreshCooldownMs: 2000,
            DuplicateSmallEcoDxOnVpn: false,
            DuplicateSmallEcoDxMaxBytes: 0)
    ];
}
