/*
 * Holds one window of receiver counters and derives throughput, an estimated packet-loss rate and
 * threshold flags for traffic volume and recent input.
 */
using System;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// One conservative sample of what the Android receiver has observed.
/// </summary>
internal sealed record AndroidAdaptiveStreamSample(
    long WindowMilliseconds,
    long BytesReceived,
    int CompletedFrames,
    int ChunkedFrames,
    int DroppedAssemblies,
    double AverageAssemblyMilliseconds,
    double MaximumAssemblyMilliseconds,
    long P2PReceivedPackets,
    long P2PMissingPackets,
    long P2POutOfOrderPackets,
    long MillisecondsSinceLastCompletedFrame,
    long MillisecondsSinceLastInput)
{
    /// <summary>
    /// Bytes times 8 per millisecond, divided by 1000, gives Mbit/s: 1,250,000 bytes over 1000 ms
    /// yields 10.
    /// </summary>
    public double MegabitsPerSecond => WindowMilliseconds > 0
        ? BytesReceived * 8d / WindowMilliseconds / 1000d
        : 0;

    /// <summary>
    /// Missing packets minus those counted out of order: 10 missing with 4 out of order gives 6
    /// lost.
    /// </summary>
    public long EstimatedLostPackets => Math.Max(
        0,
        P2PMissingPackets - Math.Min(P2PMissingPackets, P2POutOfOrderPackets));

    public double LossPercent => P2PReceivedPackets + EstimatedLostPackets > 0
        ? EstimatedLostPackets * 100d / (P2PReceivedPackets + EstimatedLostPackets)
        : 0;

    public bool HasMeaningfulTraffic => BytesReceived >= 192 * 1024 ||
                                        CompletedFrames >= 2;
    public bool HasHeavyTraffic => BytesReceived >= 768 * 1024 ||
                                   CompletedFrames >= 6;
    /// <summary>
    /// Negative values make this false.
    /// </summary>
    public bool HasRecentInput => MillisecondsSinceLastInput >= 0 &&
                                  MillisecondsSinceLastInput <= 7000;
}
