/*
 * Picks a stream quality profile from periodic stream samples and keeps a per-device random
 * secret. The controller takes one sample per call and smooths throughput for display. It sorts
 * the window as severe, bad, good or neutral, counts windows in a row, and moves the profile one
 * step at a time behind warmup and cooldown timers, refreshing LastStatusText on every call. The
 * secret store hands out a cached 32-byte base64url value. Otherwise it loads one under a lock
 * from secure storage, falls back to preferences, and creates and saves a new value when none is
 * valid.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// Result of one evaluation; whenever ChangeProfile is false, ProfileId is the profile passed in,
/// and Severe is true only for results from the severe branch.
/// </summary>
internal sealed record AndroidAdaptiveStreamDecision(bool ChangeProfile, int ProfileId, bool Severe, string Reason, string StatusText);

/// <summary>
/// Holds the window counters and smoothed values between calls, so one instance should serve one
/// stream and be Reset when that stream restarts.
/// </summary>
internal sealed class AndroidAdaptiveStreamQualityController
{
    public const int StartProfileId = 3;
    /// <summary>
    /// Automatic floor: a lower current profile is pulled up at once, and downgrades never go below
    /// it.
    /// </summary>
    public const int MinimumAutomaticProfileId = 3;
    public const int EvaluationIntervalMilliseconds = 5000;
    /// <summary>
    /// Tick arguments are subtracted and compared directly with these values, so callers must pass
    /// milliseconds.
    /// </summary>
    private const int WarmupMilliseconds = 10000;
    private const int DowngradeCooldownMilliseconds = 15000;
    private const int UpgradeCooldownMilliseconds = 20000;
    private const int GoodWindowsRequiredForUpgrade = 3;
    private const int GoodWindowsRequiredForFloorRecovery = 2;
    private const int BadWindowsRequiredForDowngrade = 2;
    private const int SevereWindowsRequiredForDowngrade = 2;

    /// <summary>
    /// Zero or less means not started, which makes the next Evaluate call Reset itself.
    /// </summary>
    private long _startedTick;
    /// <summary>
    /// Zero means no change yet, which makes stateAge long.MaxValue so the first change skips the
    /// cooldown.
    /// </summary>
    private long _lastProfileChangeTick;
    private int _badWindows;
    private int _severeWindows;
    private int _goodWindows;
    /// <summary>
    /// Exponential averages where zero means no value yet, so the next sample is taken as is.
    /// </summary>
    private double _smoothedMegabitsPerSecond;
    private double _smoothedGapPercent;
    private double _smoothedAssemblyMilliseconds;

    public string LastStatusText { get; private set; } = "AUTO warming up";

    public void Reset(long nowTick)
    {
        _startedTick = nowTick;
        _lastProfileChangeTick = 0;
        _badWindows = 0;
        _severeWindows = 0;
        _goodWindows = 0;
        _smoothedMegabitsPerSecond = 0;
        _smoothedGapPercent = 0;
        _smoothedAssemblyMilliseconds = 0;
        LastStatusText = "AUTO warming up";
    }

    public AndroidAdaptiveStreamDecision Evaluate(AndroidAdaptiveStreamSample sample, int currentProfileId, long nowTick)
    {
        if (_startedTick <= 0)
            Reset(nowTick);

        // Smoothing runs before any early return, so the status text reflects this sample even
        // during warmup or floor recovery.
        UpdateSmoothedValues(sample);

        // Runs before the warmup check and ignores cooldown, but it stamps the change tick, so the
        // first upgrade afterwards waits the full upgrade cooldown.
        if (currentProfileId < MinimumAutomaticProfileId)
        {
            LastStatusText = BuildStatusText($"recover P{currentProfileId}->P{MinimumAutomaticProfileId}", sample);
            _lastProfileChangeTick = nowTick;
            ResetWindows();
            return new AndroidAdaptiveStreamDecision(true, MinimumAutomaticProfileId, false, "automatic floor is P3", LastStatusText);
        }

        // Frame age counts only when there was recent input: 1700 ms is a visible freeze and 3200
        // ms a severe one.
        bool inputFreezeVisible = sample.HasRecentInput && sample.MillisecondsSinceLastCompletedFrame >= 1700;
        bool inputFreezeSevere = sample.HasRecentInput && sample.MillisecondsSinceLastCompletedFrame >= 3200;
        bool noCompletedFrameUnderTraffic = sample.HasHeavyTraffic && sample.CompletedFrames == 0;
        bool multipleDrops = sample.DroppedAssemblies >= 3 && sample.MaximumAssemblyMilliseconds >= 1200;
        bool heavySevere = sample.HasHeavyTraffic && sample.LossPercent >= 15 && sample.MaximumAssemblyMilliseconds >= 1200;
        bool severe = inputFreezeSevere || noCompletedFrameUnderTraffic || multipleDrops || heavySevere;

        bool softDrops = sample.DroppedAssemblies >= 2 && sample.MaximumAssemblyMilliseconds >= 850;
        bool heavyLoss = sample.HasHeavyTraffic && sample.LossPercent >= 7 && sample.MaximumAssemblyMilliseconds >= 700;
        // Every severe window is also bad; good is reached only when a window is neither.
        bool bad = severe || inputFreezeVisible || softDrops || heavyLoss;
        // Good requires real traffic and at least one completed frame, so an idle stream is
        // neutral rather than good.
        bool good = sample.DroppedAssemblies <= 1
            && sample.LossPercent < 5
            && sample.MaximumAssemblyMilliseconds < 1400
            && (!sample.HasRecentInput || sample.MillisecondsSinceLastCompletedFrame < 1300)
            && sample.HasMeaningfulTraffic
            && sample.CompletedFrames >= 1;

        long runtime = nowTick - _startedTick;
        long stateAge = _lastProfileChangeTick <= 0 ? long.MaxValue : nowTick - _lastProfileChangeTick;

        // Clearing the counters here means no window from the first 10 s can count toward a
        // change.
        if (runtime < WarmupMilliseconds)
        {
            ResetWindows();
            LastStatusText = BuildStatusText("warming up", sample);
            return new AndroidAdaptiveStreamDecision(false, currentProfileId, false, "warmup", LastStatusText);
        }

        if (severe)
        {
            _severeWindows++;
            // Severe windows also feed the bad counter, so one severe window followed by one bad
            // window is enough for a downgrade.
            _badWindows++;
            _goodWindows = 0;

            // Example: at P5 with no earlier change, severe windows at 20 s and 25 s move to P4 at
            // 25 s. The next downgrade needs at least 15 s after that.
            if (_severeWindows >= SevereWindowsRequiredForDowngrade && currentProfileId > MinimumAutomaticProfileId && stateAge >= DowngradeCooldownMilliseconds)
            {
                int nextProfile = currentProfileId - 1;
                _lastProfileChangeTick = nowTick;
                ResetWindows();
                LastStatusText = BuildStatusText($"down P{currentProfileId}->P{nextProfile}", sample);
                return new AndroidAdaptiveStreamDecision(true, nextProfile, true, BuildReason(sample, true), LastStatusText);
            }

            // At the floor the counters keep growing, but the only result is a hold status.
            string severeState = currentProfileId <= MinimumAutomaticProfileId
                ? "P3 floor hold"
                : $"severe {_severeWindows}/{SevereWindowsRequiredForDowngrade}";
            LastStatusText = BuildStatusText(severeState, sample);
            return new AndroidAdaptiveStreamDecision(false, currentProfileId, true, BuildReason(sample, true), LastStatusText);
        }

        // A milder window lowers the severe count by one instead of clearing it. A streak held
        // back by cooldown therefore survives one milder window.
        _severeWindows = Math.Max(0, _severeWindows - 1);

        if (bad)
        {
            _badWindows++;
            _goodWindows = 0;

            if (_badWindows >= BadWindowsRequiredForDowngrade && currentProfileId > MinimumAutomaticProfileId && stateAge >= DowngradeCooldownMilliseconds)
            {
                int nextProfile = currentProfileId - 1;
                _lastProfileChangeTick = nowTick;
                ResetWindows();
                LastStatusText = BuildStatusText($"down P{currentProfileId}->P{nextProfile}", sample);
                return new AndroidAdaptiveStreamDecision(true, nextProfile, false, BuildReason(sample, false), LastStatusText);
            }

            string badState = currentProfileId <= MinimumAutomaticProfileId
                ? "P3 floor hold"
                : $"bad {_badWindows}/{BadWindowsRequiredForDowngrade}";
            LastStatusText = BuildStatusText(badState, sample);
            return new AndroidAdaptiveStreamDecision(false, currentProfileId, false, BuildReason(sample, false), LastStatusText);
        }

        // Decays like the severe count. A neutral window keeps the good count as it is.
        _badWindows = Math.Max(0, _badWindows - 1);

        if (good)
        {
            _goodWindows++;
            // Recovering from the floor takes two good windows; other profiles take three, and the
            // ceiling is P10.
            int requiredGoodWindows = currentProfileId == MinimumAutomaticProfileId
                ? GoodWindowsRequiredForFloorRecovery
                : GoodWindowsRequiredForUpgrade;

            // Example: after a downgrade at 30 s, no upgrade can happen before 50 s, however many
            // good windows pass.
            if (_goodWindows >= requiredGoodWindows && currentProfileId < 10 && stateAge >= UpgradeCooldownMilliseconds)
            {
                int nextProfile = currentProfileId + 1;
                _lastProfileChangeTick = nowTick;
                ResetWindows();
                LastStatusText = BuildStatusText($"up P{currentProfileId}->P{nextProfile}", sample);
                return new AndroidAdaptiveStreamDecision(true, nextProfile, false, "stable rendered stream", LastStatusText);
            }

            LastStatusText = BuildStatusText($"stable {_goodWindows}/{requiredGoodWindows}", sample);
            return new AndroidAdaptiveStreamDecision(false, currentProfileId, false, "stable rendered stream", LastStatusText);
        }

        LastStatusText = BuildStatusText(sample.HasMeaningfulTraffic ? "neutral" : "idle", sample);
        return new AndroidAdaptiveStreamDecision(false, currentProfileId, false, sample.HasMeaningfulTraffic ? "neutral stream" : "not enough screen traffic", LastStatusText);
    }

    private void ResetWindows()
    {
        _badWindows = 0;
        _severeWindows = 0;
        _goodWindows = 0;
    }

    private void UpdateSmoothedValues(AndroidAdaptiveStreamSample sample)
    {
        // Alpha 0.30: a smoothed 10 Mb/s with a new sample of 20 becomes 10 + 10 × 0.3 = 13.
        _smoothedMegabitsPerSecond = Smooth(_smoothedMegabitsPerSecond, sample.MegabitsPerSecond, 0.30);
        _smoothedGapPercent = Smooth(_smoothedGapPercent, sample.LossPercent, 0.30);
        _smoothedAssemblyMilliseconds = Smooth(_smoothedAssemblyMilliseconds, sample.AverageAssemblyMilliseconds, 0.30);
    }

    private static double Smooth(double current, double value, double alpha)
    {
        // A zero or negative current value restarts the average from the new sample.
        if (current <= 0)
            return value;

        return current + ((value - current) * alpha);
    }

    private string BuildStatusText(string state, AndroidAdaptiveStreamSample sample)
    {
        // The assembly and gap parts are added only when the sample has chunked frames or P2P
        // packets; otherwise they are omitted.
        string assemblyText = sample.ChunkedFrames > 0
            ? $", assembly {sample.AverageAssemblyMilliseconds:0} ms"
            : "";
        string gapText = sample.P2PReceivedPackets + sample.P2PMissingPackets > 0
            ? $", gap {sample.LossPercent:0.0}%"
            : "";
        return $"AUTO {state}: {_smoothedMegabitsPerSecond:0.0} Mb/s{gapText}{assemblyText}";
    }

    /// <summary>
    /// Lists the symptoms present, using looser thresholds than the classification. A generic
    /// phrase is used when none of them match.
    /// </summary>
    private static string BuildReason(AndroidAdaptiveStreamSample sample, bool severe)
    {
        List<string> reasons = new List<string>();

        if (sample.DroppedAssemblies > 0)
            reasons.Add($"dropped assemblies={sample.DroppedAssemblies}");

        if (sample.LossPercent >= 5)
            reasons.Add($"sequence gap={sample.LossPercent:0.0}%");

        if (sample.MaximumAssemblyMilliseconds >= 700)
            reasons.Add($"max assembly={sample.MaximumAssemblyMilliseconds:0}ms");

        if (sample.HasRecentInput && sample.MillisecondsSinceLastCompletedFrame >= 1300)
            reasons.Add($"input frame age={sample.MillisecondsSinceLastCompletedFrame}ms");

        if (sample.HasHeavyTraffic && sample.CompletedFrames == 0)
            reasons.Add("no completed frame under traffic");

        if (reasons.Count == 0)
            reasons.Add(severe ? "severe rendered stream degradation" : "rendered stream degradation");

        return string.Join(", ", reasons);
    }
}

internal static class AndroidMachineSecretStore
{
    private const string SecureStorageKey = "mydeskviewer_machine_auth_v1";
    /// <summary>
    /// Single permit, so only one caller at a time can read, generate or store the secret.
    /// </summary>
    private static readonly SemaphoreSlim Sync = new SemaphoreSlim(1, 1);
    private static string cachedSecret;

    public static async Task<string> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        // Lock-free fast path once a valid secret is cached.
        if (IsValidSecret(cachedSecret))
            return cachedSecret;

        await Sync.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the lock so that callers who waited do not create a second,
            // different secret.
            if (IsValidSecret(cachedSecret))
                return cachedSecret;

            string existing = null;
            try
            {
                // Any secure storage failure falls back to plain preferences under the same key.
                existing = await SecureStorage.Default.GetAsync(SecureStorageKey);
            }
            catch
            {
                existing = Preferences.Default.Get(SecureStorageKey, "");
            }

            if (IsValidSecret(existing))
            {
                // Trimmed because IsValidSecret accepts values with surrounding whitespace.
                cachedSecret = existing.Trim();
                return cachedSecret;
            }

            // 32 random bytes encode to 43 base64url characters without padding.
            string generated = ToBase64Url(RandomNumberGenerator.GetBytes(32));
            try
            {
                await SecureStorage.Default.SetAsync(SecureStorageKey, generated);
            }
            catch
            {
                // Used when secure storage cannot save the value; the value is still cached and
                // returned.
                Preferences.Default.Set(SecureStorageKey, generated);
            }

            cachedSecret = generated;
            return generated;
        }
        finally
        {
            Sync.Release();
        }
    }

    private static bool IsValidSecret(string value)
    {
        try
        {
            // Turns the URL-safe alphabet back into the standard one so Convert can decode it.
            string normalized = (value ?? "").Trim().Replace('-', '+').Replace('_', '/');
            // Restores padding: a length of 43 gives 43 % 4 = 3, so (4 - 3) % 4 = 1 '=' is added;
            // a length of 44 gets none.
            normalized += new string('=', (4 - normalized.Length % 4) % 4);
            // Null or empty input decodes to zero bytes and is rejected like any other wrong
            // length.
            return Convert.FromBase64String(normalized).Length == 32;
        }
        catch
        {
            // Malformed base64 ends here and counts as invalid instead of raising.
            return false;
        }
    }

    private static string ToBase64Url(byte[] data)
    {
        // Padding is stripped and '+' and '/' are swapped for '-' and '_', which is the form
        // IsValidSecret reverses.
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
