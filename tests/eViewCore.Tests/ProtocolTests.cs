/*
 * Exercises the core library's wire formats and helpers through round trips and refusal cases. It
 * covers remote-admin action packets, file-manager browse and transfer packets with their
 * transport envelope and path containment, update-signature canonical text and verification, and
 * the normalizers that map unknown codes to defaults. Each packet test builds bytes with a Build
 * or Create method and feeds them to the matching TryRead method, most of them with 1 as the
 * second argument. Bad inputs come from cloning a good packet and overwriting one byte, or from
 * slicing it short. The tests share no state.
 */
using System.Security.Cryptography;
using System.Text;
using pl.elmetix.eViewCore;
using Xunit;

namespace eViewCore.Tests;

public class RemoteAdminProtocolTests
{
    [Fact]
    public void System_action_result_round_trips_and_caps_its_text()
    {
        // A result packet has to pass the reliable-control check, or it would not be relayed like
        // the other control packets.
        var packet = RemoteAdminProtocol.CreateSystemActionResultPacket(RemoteSystemAction.CleanTempAdmin, true, "Removed 3 files.");
        Assert.True(RemoteAdminProtocol.IsReliableControlPacket(packet));
        Assert.True(RemoteAdminProtocol.TryReadSystemActionResult(packet, 1, out var action, out var ok, out var text));
        Assert.Equal((RemoteSystemAction.CleanTempAdmin, true, "Removed 3 files."), (action, ok, text));

        var longPacket = RemoteAdminProtocol.CreateSystemActionResultPacket(RemoteSystemAction.RebootNow, false, new string('x', 900));
        // The 900-character text is cut to MaxSystemActionResultTextBytes, so the length is the
        // cap plus the 7 bytes that come before the text.
        Assert.Equal(7 + RemoteAdminProtocol.MaxSystemActionResultTextBytes, longPacket.Length);
    }

    [Fact]
    public void Malformed_action_packets_are_refused()
    {
        var packet = RemoteAdminProtocol.CreateSystemActionResultPacket(RemoteSystemAction.CmdC, true, "done");
        var unknownAction = (byte[])packet.Clone();
        // Byte 1 holds the action code, and 200 is not a defined action.
        unknownAction[1] = 200;
        var lengthPastEnd = (byte[])packet.Clone();
        // For the four-byte text "done", overwriting byte 6 makes the declared text length run
        // past the end of the 11-byte packet.
        lengthPastEnd[6] = 50;

        Assert.False(RemoteAdminProtocol.TryReadSystemActionResult(unknownAction, 1, out _, out _, out _));
        Assert.False(RemoteAdminProtocol.TryReadSystemActionResult(lengthPastEnd, 1, out _, out _, out var message));
        // On failure the text comes back as an empty string, not null.
        Assert.Equal("", message);
        // Five bytes do not reach the end of the 7-byte header.
        Assert.False(RemoteAdminProtocol.TryReadSystemActionResult(packet[..5], 1, out _, out _, out _));

        Assert.True(RemoteAdminProtocol.TryReadSystemAction(RemoteAdminProtocol.CreateSystemActionPacket(RemoteSystemAction.ExploreSys), 1, out var read));
        Assert.Equal(RemoteSystemAction.ExploreSys, read);
        // An action byte of 0 is refused, and so is a packet that stops after its first byte.
        Assert.False(RemoteAdminProtocol.TryReadSystemAction(new byte[] { 62, 0 }, 1, out _));
        Assert.False(RemoteAdminProtocol.TryReadSystemAction(new byte[] { 62 }, 1, out _));
    }

    [Fact]
    public void Only_known_types_within_the_size_cap_are_reliable_control_packets()
    {
        // The input-block packet is type 50 followed by 1 for true.
        Assert.Equal(new byte[] { 50, 1 }, RemoteAdminProtocol.CreateInputBlockPacket(true));
        Assert.True(RemoteAdminProtocol.IsReliableControlPacket(new byte[] { RemoteAdminProtocol.KeyPacketType, 13 }));
        // Unknown type bytes and empty arrays are both refused.
        Assert.False(RemoteAdminProtocol.IsReliableControlPacket(new byte[] { 99 }));
        Assert.False(RemoteAdminProtocol.IsReliableControlPacket(Array.Empty<byte>()));
        // One byte over the cap fails even when the type is a known one.
        var tooLong = new byte[RemoteAdminProtocol.MaxReliableRelayPayloadBytes + 1];
        tooLong[0] = RemoteAdminProtocol.TextPacketType;
        Assert.False(RemoteAdminProtocol.IsReliableControlPacket(tooLong));
    }
}

public class FileManagerProtocolTests
{
    [Fact]
    public void Browse_request_and_response_round_trip()
    {
        var request = FileManagerProtocol.BuildBrowseRequest(4, "C:\\Users\\ann");
        Assert.True(FileManagerProtocol.TryReadBrowseRequest(request, 1, out var id, out var path));
        Assert.Equal((4, "C:\\Users\\ann"), (id, path));

        var entries = new[]
        {
            new FileManagerProtocol.Entry { Name = "docs", FullPath = "C:\\docs", IsDirectory = true, Size = 99 },
            new FileManagerProtocol.Entry { Name = "a.txt", FullPath = "C:\\a.txt", Size = -5 },
        };
        var response = FileManagerProtocol.BuildBrowseResponse(4, "C:\\", true, entries);
        Assert.True(FileManagerProtocol.TryReadBrowseResponse(response, 1, out id, out var current, out var done, out var read));
        Assert.Equal((4, "C:\\", true), (id, current, done));
        // The reader reports directory sizes as -1 and raises a negative file size to 0, so 99
        // becomes -1 and -5 becomes 0.
        Assert.Equal(new[] { ("docs", true, -1L), ("a.txt", false, 0L) }, read.Select(e => (e.Name, e.IsDirectory, e.Size)));

        // Dropping the last three bytes truncates the final entry, which fails the whole response
        // rather than returning a partial list.
        Assert.False(FileManagerProtocol.TryReadBrowseResponse(response[..^3], 1, out _, out _, out _, out _));
    }

    [Fact]
    public void Transfer_packets_round_trip()
    {
        // The whitespace-only path is dropped, so only C:\x survives.
        Assert.True(FileManagerProtocol.TryReadDownloadRequest(FileManagerProtocol.BuildDownloadRequest(9, new[] { " ", "C:\\x" }), 1, out var tid, out var paths));
        Assert.Equal((9, "C:\\x"), (tid, Assert.Single(paths)));
        // A request whose paths are all blank is refused.
        Assert.False(FileManagerProtocol.TryReadDownloadRequest(FileManagerProtocol.BuildDownloadRequest(9, new[] { " " }), 1, out _, out _));

        // A negative total of -1 is read back as 0.
        Assert.True(FileManagerProtocol.TryReadTransferStart(FileManagerProtocol.BuildTransferStart(9, -1, 2, "D:\\in"), 1, out tid, out var total, out var roots, out var target));
        Assert.Equal((9, 0L, 2, "D:\\in"), (tid, total, roots, target));

        Assert.True(FileManagerProtocol.TryReadEntryBegin(FileManagerProtocol.BuildEntryBegin(9, 3, false, 1234, "sub/a.bin"), 1, out tid, out var fid, out var isDir, out var size, out var rel));
        Assert.Equal((9, 3, false, 1234L, "sub/a.bin"), (tid, fid, isDir, size, rel));
        // A single file one byte over MaxSingleFileBytes is refused when its entry header is read.
        Assert.False(FileManagerProtocol.TryReadEntryBegin(FileManagerProtocol.BuildEntryBegin(9, 3, false, FileManagerProtocol.MaxSingleFileBytes + 1, "big"), 1, out _, out _, out _, out _, out _));

        var chunk = FileManagerProtocol.BuildChunk(9, 3, 32768, new byte[] { 1, 2, 3 });
        Assert.True(FileManagerProtocol.TryReadChunk(chunk, 1, out tid, out fid, out var offset, out var data));
        Assert.Equal((9, 3, 32768L), (tid, fid, offset));
        Assert.Equal(new byte[] { 1, 2, 3 }, data.ToArray());
        // A chunk with its last byte missing is refused.
        Assert.False(FileManagerProtocol.TryReadChunk(chunk[..^1], 1, out _, out _, out _, out _));

        Assert.True(FileManagerProtocol.TryReadEntryEnd(FileManagerProtocol.BuildEntryEnd(9, 3), 1, out tid, out fid));
        // The end packet carries the acknowledgement and success flags separately, together with a
        // message.
        Assert.True(FileManagerProtocol.TryReadTransferEnd(FileManagerProtocol.BuildTransferEnd(9, true, false, "disk full"), 1, out tid, out var ack, out var success, out var message));
        Assert.Equal((9, true, false, "disk full"), (tid, ack, success, message));

        Assert.True(FileManagerProtocol.TryReadCancel(FileManagerProtocol.BuildCancel(9), 1, out tid));
        // Transfer id 0 is refused.
        Assert.False(FileManagerProtocol.TryReadCancel(FileManagerProtocol.BuildCancel(0), 1, out _));
    }

    [Fact]
    public void Transport_envelope_wraps_only_file_manager_packets()
    {
        var cancel = FileManagerProtocol.BuildCancel(5);
        var envelope = FileManagerProtocol.BuildTransportEnvelope(cancel);
        // The envelope starts with byte 95 followed by the ASCII characters F, M and 1.
        Assert.Equal(new byte[] { 95, (byte)'F', (byte)'M', (byte)'1' }, envelope[..4]);
        Assert.True(FileManagerProtocol.TryUnwrapTransportEnvelope(envelope, out var inner));
        Assert.Equal(cancel, inner);

        var wrongMagic = (byte[])envelope.Clone();
        wrongMagic[3] = (byte)'2';
        Assert.False(FileManagerProtocol.TryUnwrapTransportEnvelope(wrongMagic, out inner));
        // On failure the inner packet is an empty array, not null.
        Assert.Empty(inner);
        // The magic is correct here, but type 42 is not a file-manager packet, so the bytes are
        // not taken as an envelope.
        Assert.False(FileManagerProtocol.IsTransportEnvelope(new byte[] { 95, (byte)'F', (byte)'M', (byte)'1', 42 }));
        // Wrapping a packet that is not a file-manager packet throws rather than returning bytes.
        Assert.Throws<ArgumentException>(() => FileManagerProtocol.BuildTransportEnvelope(new byte[] { 42 }));
    }

    [Fact]
    public void Wire_paths_cannot_leave_their_root()
    {
        var root = Path.Combine(Path.GetTempPath(), "fm-root");
        // The leading .. is dropped at the root and . is skipped, so "../a/./b.txt" lands at
        // root/a/b.txt.
        Assert.Equal(Path.Combine(root, "a", "b.txt"), FileManagerProtocol.SafeCombine(root, "../a/./b.txt"));
        // A leading slash and repeated .. are not applied either, and a trailing separator on the
        // root is tolerated.
        Assert.Equal(Path.Combine(root, "etc", "passwd"), FileManagerProtocol.SafeCombine(root + "/", "/../../etc/passwd"));
        // A whitespace-only relative path yields the full root with its trailing separator.
        Assert.Equal(Path.GetFullPath(root + "/"), FileManagerProtocol.SafeCombine(root, "  "));
        // Backslashes split segments, and .. is dropped rather than removing the segment before
        // it, so "a\b\.." gives a/b.
        Assert.Equal(Path.Combine("a", "b"), FileManagerProtocol.NormalizeRelativePath("a\\b\\.."));
        // Segments are trimmed before they are checked, so " .. " counts as .. and is dropped.
        Assert.Equal(Path.Combine("a", "b"), FileManagerProtocol.NormalizeRelativePath("a/ .. /b"));
    }
}

public class UpdateIntegrityTests
{
    [Fact]
    public void Canonical_metadata_strips_line_breaks_and_lowercases_the_hash()
    {
        var text = Encoding.UTF8.GetString(UpdateIntegrity.CanonicalMetadata(" beta ", 1, "app\r\n", "a.apk", "2.0", 42, "ABCD"));
        // The channel is trimmed, a line with updateType=1 follows it, CR and LF are stripped from
        // fields, the hash is lowercased, and the fields are joined with \n.
        Assert.Equal("beta\nupdateType=1\napp\na.apk\n2.0\n42\nabcd", text);
        // The second line of the publisher request is the path, given a leading slash: "api/x"
        // becomes "/api/x".
        Assert.Equal("/api/x", Encoding.UTF8.GetString(UpdateIntegrity.CanonicalPublisherRequest("get", "api/x", 1, "N", "H")).Split('\n')[1]);
    }

    [Fact]
    public void Signatures_from_another_key_fail_against_the_fixed_public_key()
    {
        // A fresh P-256 key that has nothing to do with the verifier.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = UpdateIntegrity.SignMetadataBase64(key, "normal", 0, "app", "a.apk", "1.0", 10, "aa");

        // Type 0 is signed in the older form, which the signer's own key accepts.
        Assert.True(key.VerifyData(UpdateIntegrity.CanonicalMetadata("normal", "app", "a.apk", "1.0", 10, "aa"),
            Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // VerifySignatureBase64 takes no key argument, so it checks against a key of its own and
        // rejects the fresh key's signature.
        Assert.False(UpdateIntegrity.VerifySignatureBase64(signature, "normal", 0, "app", "a.apk", "1.0", 10, "aa"));
        // Input that is not Base64 returns false instead of throwing.
        Assert.False(UpdateIntegrity.VerifySignatureBase64("not base64!", "normal", "app", "a.apk", "1.0", 10, "aa"));
        // A null signature returns false.
        Assert.False(UpdateIntegrity.VerifyPublisherRequestBase64(null, "GET", "/", 0, "n", "h"));
    }

    /// <summary>
    /// Hex is compared after decoding, so case does not matter, but a length mismatch, odd-length
    /// text or non-hex digits all give false, even when the two strings are identical.
    /// </summary>
    [Theory]
    [InlineData("abcd", "ABCD", true)]
    [InlineData("abcd", "abce", false)]
    [InlineData("abcd", "abcdef", false)]
    [InlineData("abc", "abc", false)]
    [InlineData("zz", "zz", false)]
    public void FixedTimeEqualsHex_compares_decoded_bytes(string expected, string actual, bool equal)
        => Assert.Equal(equal, UpdateIntegrity.FixedTimeEqualsHex(expected, actual));
}

public class NormalizerTests
{
    [Fact]
    public void Unknown_codes_fall_back_to_the_defaults()
    {
        // Levels 0 to 2 are kept, while 3 and -1 fall back to 0.
        Assert.Equal(new[] { 0, 1, 2, 0, 0 }, new[] { 0, 1, 2, 3, -1 }.Select(EViewUserLevel.Normalize));
        Assert.True(EViewUserLevel.AllowsMultipleSessions(1));
        Assert.True(EViewUserLevel.IsTestUser(2));
        // Timeouts 2 and 30 are kept, while 1 and 45 both become 5.
        Assert.Equal(new[] { 2, 30, 5, 5 }, new[] { 2, 30, 1, 45 }.Select(EViewSessionTimeout.Normalize));
        // Preference 2 is unknown and becomes 0.
        Assert.Equal(new[] { 0, 1, 0 }, new[] { 0, 1, 2 }.Select(eViewUpdatePreference.Normalize));
        Assert.Equal("beta", eViewUpdatePreference.Name(eViewUpdatePreference.FromAllowBeta(true)));
        // An out-of-range preference is named "normal".
        Assert.Equal("normal", eViewUpdatePreference.Name(-3));
        // RunAdmin does not need the elevated user token, but CleanTempUser does.
        Assert.False(SvcInteractiveProcessProtocol.RequiresElevatedUserToken(SvcInteractiveProcessAction.RunAdmin));
        Assert.True(SvcInteractiveProcessProtocol.RequiresElevatedUserToken(SvcInteractiveProcessAction.CleanTempUser));
    }
}
