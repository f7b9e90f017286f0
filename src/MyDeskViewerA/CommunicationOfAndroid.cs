/*
 * Keeps the Android sender connection and the geometry used to map stream coordinates onto the
 * device screen. SetGeometry stores four sizes with volatile writes, and MapToScreen reads them
 * back without a lock. EnsureStartedAsync and StopAsync both wait on one semaphore, and they
 * replace or tear down the client, its cancellation source and its background task as a set.
 * SendFrameAsync, SetStreamSize and HasRelaySession read the current client without taking the
 * semaphore. Every stream size passes through NormalizeStreamSize, which caps the long edge at
 * 1280 and makes both sides even.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using static elmetix.elog;

namespace pl.elmetix.MyDeskViewerA
{
    internal static class PhoneRemoteRuntime
    {
        private static int actualWidth;
        private static int actualHeight;
        private static int captureWidth;
        private static int captureHeight;

        /// <summary>
        /// Each size is floored at 1 so MapToScreen never divides by zero; a 0 width is stored as
        /// 1.
        /// </summary>
        public static void SetGeometry(int screenWidth, int screenHeight, int streamWidth, int streamHeight)
        {
            Volatile.Write(ref actualWidth, Math.Max(1, screenWidth));
            Volatile.Write(ref actualHeight, Math.Max(1, screenHeight));
            Volatile.Write(ref captureWidth, Math.Max(1, streamWidth));
            Volatile.Write(ref captureHeight, Math.Max(1, streamHeight));
        }

        /// <summary>
        /// Scales a point from stream pixels to screen pixels and clamps it onto the screen. For a
        /// 720x1280 stream on a 1080x1920 screen, x=360 gives 360*1080/720 = 540, and x=720 gives
        /// 1080, which is clamped to 1079.
        /// </summary>
        public static (int X, int Y) MapToScreen(int x, int y)
        {
            // The Max(1, …) guards still matter before SetGeometry has ever run, while the fields
            // are 0.
            int screenWidth = Math.Max(1, Volatile.Read(ref actualWidth));
            int screenHeight = Math.Max(1, Volatile.Read(ref actualHeight));
            int streamWidth = Math.Max(1, Volatile.Read(ref captureWidth));
            int streamHeight = Math.Max(1, Volatile.Read(ref captureHeight));
            // Dividing by a double keeps the fraction until Math.Round picks the nearest pixel.
            int mappedX = (int)Math.Round(x * screenWidth / (double)streamWidth);
            int mappedY = (int)Math.Round(y * screenHeight / (double)streamHeight);

            return (
                Math.Clamp(mappedX, 0, screenWidth - 1),
                Math.Clamp(mappedY, 0, screenHeight - 1));
        }
    }

    internal static class PhoneRemoteSenderHost
    {
        private const string LogPrefix = "PhoneRemoteSenderHost.cs";
        private const int MaxLongEdge = 1280;
        /// <summary>
        /// Serializes start and stop so two callers never build or dispose clients at the same
        /// time.
        /// </summary>
        private static readonly SemaphoreSlim Sync = new(1, 1);
        /// <summary>
        /// client, clientCts and clientTask are replaced together under Sync, and readers outside
        /// the lock use Volatile.Read.
        /// </summary>
        private static PhoneRemoteProtocolClient? client;
        private static CancellationTokenSource? clientCts;
        private static Task? clientTask;

        /// <summary>
        /// True only while the background task exists and has not finished. A task that has ended
        /// reads as stopped, so EnsureStartedAsync builds a new client.
        /// </summary>
        public static bool IsStarted
        {
            get
            {
                Task? task = Volatile.Read(ref clientTask);
                return task != null && !task.IsCompleted;
            }
        }
        public static bool HasRelaySession => Volatile.Read(ref client)?.HasRelaySession == true;
        /// <summary>
        /// A call with zero width or height means the device display size is used. A client that is
        /// already running is not restarted, and only a given size updates its stream size.
        /// </summary>
        public static async Task EnsureStartedAsync(string from, int width = 0, int height = 0)
        {
            await Sync.WaitAsync();
            try
            {
                var normalized = NormalizeStreamSize(width, height);
                int streamWidth = normalized.Width;
                int streamHeight = normalized.Height;
                // A client counts as running only while its task is unfinished. In that case it is
                // kept and only an explicit size is forwarded, so a default (0,0) call never
                // overrides a size set earlier.
                if (client != null && clientTask != null && !clientTask.IsCompleted)
                {
                    if (width > 0 && height > 0) client.SetStreamSize(streamWidth, streamHeight);
                    return;
                }

                // Clears a finished or half-set client before the new one takes its place.
                await DisposeCurrentLockedAsync();

                PhoneRemoteProtocolClient newClient = new();
                // The size is set before the client is published or its task started.
                newClient.SetStreamSize(streamWidth, streamHeight);
                CancellationTokenSource newCts = new();
                client = newClient;
                clientCts = newCts;
                // RunClientAsync catches its own exceptions, so the stored task completes rather
                // than faults. CancellationToken.None means Task.Run never skips starting it.
                clientTask = Task.Run(
                    () => RunClientAsync(newClient, newCts.Token),
                    CancellationToken.None);
                await log(LogPrefix, from,
                    $"Sender host started. machineId={PhoneMachineId.GetOrCreate()}, screen={streamWidth}x{streamHeight}");
            }
            finally
            {
                Sync.Release();
            }
        }

        /// <summary>
        /// Starts the sender if needed and sets the password through the client. It stops the
        /// sender again only if it was not running when this call began. Returns whether a password
        /// is set afterwards.
        /// </summary>
        public static async Task<bool> SetMachinePasswordAsync(string password, string from)
        {
            bool wasStarted = IsStarted;
            try
            {
                await EnsureStartedAsync(from);
                PhoneRemoteProtocolClient? current = Volatile.Read(ref client)
                    ?? throw new InvalidOperationException("Android sender is not available.");
                PhoneRemoteProtocolClient.MachineSettingsSnapshot snapshot =
                    await current.SetMachinePasswordAsync(password);
                await log(LogPrefix, from, $"Machine password updated. enabled={snapshot.MachinePasswordSet}");
                return snapshot.MachinePasswordSet;
            }
            finally
            {
                // Errors from stopping are dropped so they cannot replace the result or the
                // exception from the password call.
                if (!wasStarted)
                {
                    try
                    {
                        await StopAsync(from + "_settings_done");
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Has no effect while no client exists; the size is not kept for a later start.
        /// </summary>
        public static void SetStreamSize(int width, int height)
        {
            var normalized = NormalizeStreamSize(width, height);
            int streamWidth = normalized.Width;
            int streamHeight = normalized.Height;
            Volatile.Read(ref client)?.SetStreamSize(streamWidth, streamHeight);
        }

        /// <summary>
        /// Frames are dropped silently while no client exists.
        /// </summary>
        public static async Task SendFrameAsync(byte[] jpeg, CancellationToken cancellationToken)
        {
            PhoneRemoteProtocolClient? current = Volatile.Read(ref client);
            if (current == null) return;
            await current.SendFrameAsync(jpeg, cancellationToken);
        }

        public static async Task StopAsync(string from)
        {
            await Sync.WaitAsync();
            try
            {
                await DisposeCurrentLockedAsync();
                await log(LogPrefix, from, "Sender host stopped.");
            }
            finally
            {
                Sync.Release();
            }
        }

        /// <summary>
        /// Cancellation is the normal stop path and is not logged; any other exception ends the
        /// task with a log entry.
        /// </summary>
        private static async Task RunClientAsync(
            PhoneRemoteProtocolClient current,
            CancellationToken cancellationToken)
        {
            try
            {
                await current.RunAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                await log(LogPrefix, nameof(RunClientAsync), "Sender host terminated: " + ex);
            }
        }

        /// <summary>
        /// Must run while holding Sync. The fields are cleared first so readers see no client
        /// during teardown. Then the token is cancelled and the old task gets up to two seconds.
        /// The client is disposed next, and the token source last because the task may still
        /// observe it. Each step swallows its own errors so teardown runs to the end.
        /// </summary>
        private static async Task DisposeCurrentLockedAsync()
        {
            CancellationTokenSource? oldCts = clientCts;
            Task? oldTask = clientTask;
            PhoneRemoteProtocolClient? oldClient = client;
            client = null;
            clientTask = null;
            clientCts = null;

            try { oldCts?.Cancel(); } catch { }
            if (oldTask != null)
            {
                try { await oldTask.WaitAsync(TimeSpan.FromSeconds(2)); }
                catch { }
            }
            if (oldClient != null)
            {
                try { await oldClient.DisposeAsync(); }
                catch { }
            }
            try { oldCts?.Dispose(); } catch { }
        }

        /// <summary>
        /// Zero or negative input falls back to the display metrics, or to 1080x1920 if they cannot
        /// be read. Example: 1080x2400 gives scale 1280/2400 = 0.5333, so the result is 576x1280. A
        /// 1081x1081 input keeps scale 1, and each odd side drops to 1080.
        /// </summary>
        private static (int Width, int Height) NormalizeStreamSize(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                try
                {
                    var metrics = global::Android.App.Application.Context.Resources?.DisplayMetrics;
                    width = Math.Max(1, metrics?.WidthPixels ?? 1080);
                    height = Math.Max(1, metrics?.HeightPixels ?? 1920);
                }
                catch
                {
                    width = 1080;
                    height = 1920;
                }
            }

            // Sides below 2 are raised to 2 so the even rounding below cannot reach 0.
            width = Math.Max(2, width);
            height = Math.Max(2, height);

            double scale = Math.Min(
                1.0,
                MaxLongEdge / (double)Math.Max(width, height));

            int outWidth = Math.Max(2, (int)Math.Round(width * scale));
            int outHeight = Math.Max(2, (int)Math.Round(height * scale));

            // Odd sides are rounded down to even; because each side is at least 2 here, the result
            // stays at least 2.
            if ((outWidth & 1) != 0) outWidth--;
            if ((outHeight & 1) != 0) outHeight--;

            return (outWidth, outHeight);
        }
    }
}
