/*
 * Checks the session's file panel by scripting a phone run that opens a folder on the simulated
 * computer and the phone's Download folder, then sends and receives files. The computer's drives
 * are folders named by letter under its Root, and the phone's internal storage is
 * storage/emulated/0 inside the data folder. Test files are written on both sides before the run.
 * After the run the results are compared byte for byte, and the computer's log is polled for the
 * cancel.
 */
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>The session's file panel moving files between the phone's storage and the computer's drives.</summary>
[Collection("backend")]
public class FileTransferTests(BackendFixture backend)
{
    /// <summary>
    /// Walks to C:\Users\Public\Documents on the remote side. Each folder is selected, then opened,
    /// and the script waits for a known child before going deeper.
    /// </summary>
    private static readonly string[] OpenRemoteDocuments =
    [
        "tap Files", "waitfor item(s)", "tap C:", "tap Open", "waitfor Users", "tap Users", "tap Open", "waitfor Public",
        "tap Public", "tap Open", "waitfor Documents", "tap Documents", "tap Open", "waitfor readme.txt"
    ];

    /// <summary>
    /// Opens the phone-side Download folder. These are the same files PhoneFolder creates inside
    /// the data folder.
    /// </summary>
    private static readonly string[] OpenPhoneDownload =
    [
        "tap Phone", "waitfor Internal storage", "tap Internal storage", "tap Open", "waitfor Download", "tap Download", "tap Open"
    ];

    /// <summary>
    /// Creates the folder under the emulated internal storage if it is missing and returns its full
    /// path.
    /// </summary>
    private static string PhoneFolder(string data, string name)
        => Directory.CreateDirectory(Path.Combine(data, "storage", "emulated", "0", name)).FullName;

    [Fact]
    public void A_phone_file_is_sent_to_a_remote_folder_and_a_remote_folder_is_received_whole()
    {
        var computer = backend.Computer("5e1f0a2b3c4d");
        var documents = Path.Combine(computer.Root, "C", "Users", "Public", "Documents");
        Directory.CreateDirectory(Path.Combine(documents, "nested"));
        // A 70,000-byte file in a subfolder, so receiving the whole folder must keep its nested
        // structure and its content.
        File.WriteAllBytes(Path.Combine(documents, "nested", "data.bin"), Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());
        var data = PhoneRun.NewDataDir();
        // 100,000 bytes cycling through 0 to 250, a pattern that does not line up with 256-byte
        // boundaries.
        var photo = Enumerable.Range(0, 100_000).Select(i => (byte)(i % 251)).ToArray();
        File.WriteAllBytes(Path.Combine(PhoneFolder(data, "Download"), "photo.jpg"), photo);

        // After the upload the script goes Up to Public, selects Documents and receives that whole
        // folder to the phone.
        var output = PhoneRun.Run(data, [.. SessionTests.SignIn("ann@example.test", "ann-pass-1"),
            "tap Connect#4", "waitfor DX |", .. OpenRemoteDocuments, .. OpenPhoneDownload, "waitfor photo.jpg",
            "tap photo.jpg", "tap Send to Remote", "waitfor Transfer completed",
            "tap Remote", "waitfor photo.jpg", "tap Up", "wait 1500", "tap Documents", "tap Receive to Phone", "waitfor Transfer completed",
            "screen"]);

        Assert.DoesNotContain("timeout waiting", output);
        Assert.Equal(photo, File.ReadAllBytes(Path.Combine(documents, "photo.jpg")));
        // A received folder is written under the phone's Download folder with its own name,
        // Documents.
        var received = Path.Combine(data, "storage", "emulated", "0", "Download", "Documents");
        Assert.Equal(File.ReadAllBytes(Path.Combine(documents, "nested", "data.bin")), File.ReadAllBytes(Path.Combine(received, "nested", "data.bin")));
        Assert.Equal(File.ReadAllText(Path.Combine(documents, "readme.txt")), File.ReadAllText(Path.Combine(received, "readme.txt")));
    }

    [Fact]
    public void Sending_needs_a_remote_folder_and_cancel_stops_a_running_transfer_on_both_sides()
    {
        var computer = backend.Computer("5e1f0a2b3c4d");
        var big = Path.Combine(computer.Root, "D", "big.iso");
        // SetLength makes a 256 MiB file without writing data, large enough that the cancel
        // arrives while the transfer is still running.
        using (var file = File.Create(big)) file.SetLength(256L * 1024 * 1024);
        var data = PhoneRun.NewDataDir();
        File.WriteAllText(Path.Combine(PhoneFolder(data, "Download"), "note.txt"), "note");

        var output = PhoneRun.Run(data, [.. SessionTests.SignIn("ann@example.test", "ann-pass-1"),
            "tap Connect#4", "waitfor DX |", "tap Files", "waitfor item(s)", .. OpenPhoneDownload, "waitfor note.txt",
            "tap note.txt", "tap Send to Remote", "screen",
            "tap Remote", "waitfor item(s)", "tap D:", "tap Open", "waitfor big.iso", "tap big.iso", "tap Receive to Phone",
            "waitfor Receiving", "tap Cancel", "waitfor Transfer cancelled", "screen"]);

        Assert.DoesNotContain("timeout waiting", output);
        Assert.Contains("Choose a destination folder on Remote first.", output);
        // The cancel must also reach the computer. Wait.Logged polls because the computer's log
        // may lag behind the phone.
        Assert.True(Wait.Logged(computer, "cancelled by the viewer"));
        // A received file shorter than the full 256 MiB shows that the transfer stopped part way.
        Assert.True(new FileInfo(Path.Combine(data, "storage", "emulated", "0", "Download", "big.iso")).Length < 256L * 1024 * 1024);
    }
}
