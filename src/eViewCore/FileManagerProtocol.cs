/*
 * Encodes and decodes the packets of a folder-browsing and file-transfer exchange, each a type
 * byte followed by big-endian integers, one-byte flags and length-prefixed UTF-8 strings. Each
 * Build method writes a whole packet with its type at offset 0, and the matching TryRead method
 * parses fields from a given offset, returning false rather than throwing on short or out-of-range
 * data. Transfer packets share a transfer ID, and entry, chunk and entry-end packets also carry a
 * file ID that ties chunks to their file. Packets can be wrapped in a small envelope, and wire
 * paths are normalized and combined under a root with a prefix check.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Dedicated side-channel contract for folder browsing and file transfer.
///
/// Choices baked into this contract:
/// - small bounded control packets and 32 KiB data chunks
/// - explicit transfer/file IDs so chunks can be matched to their file
/// - wire-supplied relative paths are normalized and resolved under a
///   selected root so they cannot escape it
/// </summary>
public static class FileManagerProtocol
{
    /// <summary>
    /// IsPacketType accepts exactly these nine codes, so a new code must be added there as well.
    /// </summary>
    public const byte BrowseRequest = 100;
    public const byte BrowseResponse = 101;
    public const byte DownloadRequest = 102;
    public const byte TransferStart = 103;
    public const byte EntryBegin = 104;
    public const byte Chunk = 105;
    public const byte EntryEnd = 106;
    public const byte TransferEnd = 107;
    public const byte Cancel = 108;

    // Transport envelope: its own type byte and a magic marker, followed by
    // the bare 100-108 file-manager packet.
    public const byte TransportEnvelopeType = 95; // '_'
    /// <summary>
    /// Three ASCII bytes placed right after the envelope type byte and compared byte by byte when
    /// unwrapping.
    /// </summary>
    private static readonly byte[] TransportEnvelopeMagic = [ (byte)'F', (byte)'M', (byte)'1' ];

    /// <summary>
    /// TryReadChunk rejects any chunk longer than this, so senders must split file data into pieces
    /// of at most 32768 bytes.
    /// </summary>
    public const int ChunkBytes = 32 * 1024;
    public const int BrowseChunkTargetBytes = 24 * 1024;
    public const int MaxTextBytes = 64 * 1024;
    /// <summary>
    /// A browse response declaring more entries than this fails before any entry is read.
    /// </summary>
    public const int MaxEntryCount = 100_000;
    /// <summary>
    /// 16 × 1024³ = 17,179,869,184 bytes, the largest size TryReadEntryBegin accepts.
    /// </summary>
    public const long MaxSingleFileBytes = 16L * 1024 * 1024 * 1024; // 16 GiB

    /// <summary>
    /// Only the first byte is checked, so the rest of the payload may still be malformed.
    /// </summary>
    public static bool IsPacket(byte[] payload) =>
        payload != null && payload.Length > 0 && IsPacketType(payload[0]);

    public static bool IsPacketType(byte type) => type is BrowseRequest
        or BrowseResponse
        or DownloadRequest
        or TransferStart
        or EntryBegin
        or Chunk
        or EntryEnd
        or TransferEnd
        or Cancel;

    /// <summary>
    /// Layout is envelope type, marker bytes, then the whole inner packet, so a 5-byte Cancel
    /// becomes 9 bytes.
    /// </summary>
    public static byte[] BuildTransportEnvelope(byte[] fileManagerPacket)
    {
        if (!IsPacket(fileManagerPacket))
            throw new ArgumentException("Not a file-manager packet.", nameof(fileManagerPacket));
        var buf = new byte[1 + TransportEnvelopeMagic.Length + fileManagerPacket.Length];
        buf[0] = TransportEnvelopeType;
        Buffer.BlockCopy(TransportEnvelopeMagic, 0, buf, 1, TransportEnvelopeMagic.Length);
        Buffer.BlockCopy(fileManagerPacket, 0, buf, 1 + TransportEnvelopeMagic.Length, fileManagerPacket.Length);
        return buf;
    }

    public static bool IsTransportEnvelope(byte[]? payload)
    {
        if (payload == null || payload.Length < 1 + TransportEnvelopeMagic.Length + 1 ||
            payload[0] != TransportEnvelopeType)
            return false;
        for (var i = 0; i < TransportEnvelopeMagic.Length; i++)
        {
            if (payload[1 + i] != TransportEnvelopeMagic[i])
                return false;
        }
        return IsPacketType(payload[1 + TransportEnvelopeMagic.Length]);
    }

    public static bool TryUnwrapTransportEnvelope(byte[] payload, out byte[] fileManagerPacket)
    {
        fileManagerPacket = Array.Empty<byte>();
        if (!IsTransportEnvelope(payload))
            return false;
        var inner = 1 + TransportEnvelopeMagic.Length;
        // The range copies the inner packet into a new array, so the result does not share memory
        // with payload.
        fileManagerPacket = payload[inner..];
        return IsPacket(fileManagerPacket);
    }

    /// <summary>
    /// The buffer is sized exactly for type, request ID, length prefix and path bytes; Utf8 throws
    /// for paths over MaxTextBytes.
    /// </summary>
    public static byte[] BuildBrowseRequest(int requestId, string path)
    {
        var text = Utf8(path);
        var buf = new byte[1 + 4 + 4 + text.Length];
        var idx = 0;
        buf[idx++] = BrowseRequest;
        WriteI32(buf, ref idx, requestId);
        WriteBytes(buf, ref idx, text);
        return buf;
    }

    /// <summary>
    /// Readers never look at the type byte: idx must point at the first field, which the builders
    /// place at offset 1. Each reader works on its own copy of idx.
    /// </summary>
    public static bool TryReadBrowseRequest(byte[] payload, int idx, out int requestId, out string path)
    {
        requestId = 0;
        path = "";
        return TryReadI32(payload, ref idx, out requestId) &&
               TryReadString(payload, ref idx, out path);
    }

    /// <summary>
    /// After a round trip, Size is -1 for directories, because the builder writes -1 and the reader
    /// forces it.
    /// </summary>
    public sealed class Entry
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// Each entry is a directory flag byte, an 8-byte size, then Name and FullPath strings; a
    /// negative file size goes out as 0.
    /// </summary>
    public static byte[] BuildBrowseResponse(int requestId, string currentPath, bool done, IReadOnlyList<Entry> entries)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(BrowseResponse);
        WriteI32(ms, requestId);
        ms.WriteByte(done ? (byte)1 : (byte)0);
        WriteString(ms, currentPath);
        WriteI32(ms, entries.Count);
        foreach (var e in entries)
        {
            ms.WriteByte(e.IsDirectory ? (byte)1 : (byte)0);
            WriteI64(ms, e.IsDirectory ? -1L : Math.Max(0L, e.Size));
            WriteString(ms, e.Name);
            WriteString(ms, e.FullPath);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Entries read before a failure stay in the list, but the method still returns false.
    /// </summary>
    public static bool TryReadBrowseResponse(
        byte[] payload,
        int idx,
        out int requestId,
        out string currentPath,
        out bool done,
        out List<Entry> entries)
    {
        requestId = 0;
        currentPath = "";
        done = false;
        entries = new List<Entry>();
        // The done flag is one raw byte, so its position is bounds-checked by hand before reading.
        if (!TryReadI32(payload, ref idx, out requestId) || idx >= payload.Length) return false;
        done = payload[idx++] != 0;
        if (!TryReadString(payload, ref idx, out currentPath)) return false;
        // Each entry needs at least 17 bytes (1 + 8 + 4 + 4), so a large count on a short payload
        // fails as soon as the bytes run out.
        if (!TryReadI32(payload, ref idx, out var count) || count < 0 || count > MaxEntryCount) return false;
        for (var i = 0; i < count; i++)
        {
            if (idx >= payload.Length) return false;
            var dir = payload[idx++] != 0;
            if (!TryReadI64(payload, ref idx, out var size)) return false;
            if (!TryReadString(payload, ref idx, out var name)) return false;
            if (!TryReadString(payload, ref idx, out var full)) return false;
            entries.Add(new Entry
            {
                Name = name,
                FullPath = full,
                IsDirectory = dir,
                Size = dir ? -1 : size
            });
        }
        return true;
    }

    /// <summary>
    /// Download request contains 1..N selected source paths. Server-side callers
    /// must validate every path is an existing directory/file under an allowed
    /// root before starting a transfer; all clients must reject escaping
    /// relative paths in TransferStart.
    /// </summary>
    public static byte[] BuildDownloadRequest(int transferId, IReadOnlyList<string> sourcePaths)
    {
        // The count is written as given, but the reader rejects zero and anything above 1024.
        using var ms = new MemoryStream();
        ms.WriteByte(DownloadRequest);
        WriteI32(ms, transferId);
        WriteI32(ms, sourcePaths.Count);
        foreach (var p in sourcePaths)
            WriteString(ms, p);
        return ms.ToArray();
    }

    public static bool TryReadDownloadRequest(byte[] payload, int idx, out int transferId, out List<string> sourcePaths)
    {
        transferId = 0;
        sourcePaths = new List<string>();
        if (!TryReadI32(payload, ref idx, out transferId)) return false;
        // Blank paths are still read, to keep the position in step, but are not kept.
        if (!TryReadI32(payload, ref idx, out var count) || count <= 0 || count > 1024) return false;
        for (var i = 0; i < count; i++)
        {
            if (!TryReadString(payload, ref idx, out var p)) return false;
            if (!string.IsNullOrWhiteSpace(p)) sourcePaths.Add(p);
        }
        // A request whose declared paths are all blank counts as invalid even though every byte
        // parsed.
        return sourcePaths.Count > 0;
    }

    public static byte[] BuildTransferStart(int transferId, long totalBytes, int rootCount, string targetDirectory)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(TransferStart);
        WriteI32(ms, transferId);
        WriteI64(ms, Math.Max(0, totalBytes));
        WriteI32(ms, Math.Max(0, rootCount));
        WriteString(ms, targetDirectory);
        return ms.ToArray();
    }

    public static bool TryReadTransferStart(
        byte[] payload,
        int idx,
        out int transferId,
        out long totalBytes,
        out int rootCount,
        out string targetDirectory)
    {
        transferId = 0;
        totalBytes = 0;
        rootCount = 0;
        targetDirectory = "";
        return TryReadI32(payload, ref idx, out transferId) &&
               TryReadI64(payload, ref idx, out totalBytes) &&
               totalBytes >= 0 &&
               TryReadI32(payload, ref idx, out rootCount) &&
               rootCount >= 0 &&
               TryReadString(payload, ref idx, out targetDirectory);
    }

    /// <summary>
    /// Directories always carry size 0; nothing here enforces the 16 GiB ceiling that the reader
    /// applies.
    /// </summary>
    public static byte[] BuildEntryBegin(int transferId, int fileId, bool isDirectory, long size, string relativePath)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(EntryBegin);
        WriteI32(ms, transferId);
        WriteI32(ms, fileId);
        ms.WriteByte(isDirectory ? (byte)1 : (byte)0);
        WriteI64(ms, isDirectory ? 0 : Math.Max(0, size));
        WriteString(ms, relativePath);
        return ms.ToArray();
    }

    public static bool TryReadEntryBegin(
        byte[] payload,
        int idx,
        out int transferId,
        out int fileId,
        out bool isDirectory,
        out long size,
        out string relativePath)
    {
        transferId = fileId = 0;
        isDirectory = false;
        size = 0;
        relativePath = "";
        if (!TryReadI32(payload, ref idx, out transferId) ||
            !TryReadI32(payload, ref idx, out fileId) ||
            idx >= payload.Length)
            return false;
        isDirectory = payload[idx++] != 0;
        // The relative path comes back exactly as sent and has to go through NormalizeRelativePath
        // or SafeCombine before it is used.
        return TryReadI64(payload, ref idx, out size) &&
               size >= 0 &&
               size <= MaxSingleFileBytes &&
               TryReadString(payload, ref idx, out relativePath);
    }

    public static byte[] BuildChunk(int transferId, int fileId, long offset, ReadOnlySpan<byte> data)
    {
        // The header is 21 bytes (1 + 4 + 4 + 8 + 4), so a full 32 KiB chunk makes a 32,789-byte
        // packet; data length is not checked against ChunkBytes here.
        var buf = new byte[1 + 4 + 4 + 8 + 4 + data.Length];
        var idx = 0;
        buf[idx++] = Chunk;
        WriteI32(buf, ref idx, transferId);
        WriteI32(buf, ref idx, fileId);
        WriteI64(buf, ref idx, offset);
        WriteI32(buf, ref idx, data.Length);
        data.CopyTo(buf.AsSpan(idx));
        return buf;
    }

    public static bool TryReadChunk(byte[] payload, int idx, out int transferId, out int fileId, out long offset, out ArraySegment<byte> data)
    {
        transferId = fileId = 0;
        offset = 0;
        data = default;
        // Rejects negative offsets, lengths outside 0..ChunkBytes and lengths running past the
        // payload; bytes after the data are ignored.
        if (!TryReadI32(payload, ref idx, out transferId) ||
            !TryReadI32(payload, ref idx, out fileId) ||
            !TryReadI64(payload, ref idx, out offset) ||
            offset < 0 ||
            !TryReadI32(payload, ref idx, out var len) ||
            len < 0 ||
            len > ChunkBytes ||
            idx + len > payload.Length)
            return false;
        // The segment points into payload without copying, so it stays valid only while that array
        // is left unchanged.
        data = new ArraySegment<byte>(payload, idx, len);
        return true;
    }

    public static byte[] BuildEntryEnd(int transferId, int fileId)
    {
        var buf = new byte[1 + 4 + 4];
        var idx = 0;
        buf[idx++] = EntryEnd;
        WriteI32(buf, ref idx, transferId);
        WriteI32(buf, ref idx, fileId);
        return buf;
    }

    public static bool TryReadEntryEnd(byte[] payload, int idx, out int transferId, out int fileId)
    {
        transferId = fileId = 0;
        return TryReadI32(payload, ref idx, out transferId) &&
               TryReadI32(payload, ref idx, out fileId);
    }

    /// <summary>
    /// Two independent flag bytes follow the ID, so all four combinations of acknowledgement and
    /// success can be encoded.
    /// </summary>
    public static byte[] BuildTransferEnd(int transferId, bool acknowledgement, bool success, string message)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(TransferEnd);
        WriteI32(ms, transferId);
        ms.WriteByte(acknowledgement ? (byte)1 : (byte)0);
        ms.WriteByte(success ? (byte)1 : (byte)0);
        WriteString(ms, message);
        return ms.ToArray();
    }

    public static bool TryReadTransferEnd(
        byte[] payload,
        int idx,
        out int transferId,
        out bool acknowledgement,
        out bool success,
        out string message)
    {
        transferId = 0;
        acknowledgement = success = false;
        message = "";
        // Both flag bytes are checked for presence at once; a packet ending after the first flag
        // fails.
        if (!TryReadI32(payload, ref idx, out transferId) || idx + 2 > payload.Length) return false;
        acknowledgement = payload[idx++] != 0;
        success = payload[idx++] != 0;
        return TryReadString(payload, ref idx, out message);
    }

    public static byte[] BuildCancel(int transferId)
    {
        var buf = new byte[1 + 4];
        var idx = 0;
        buf[idx++] = Cancel;
        WriteI32(buf, ref idx, transferId);
        return buf;
    }

    /// <summary>
    /// A transfer ID of 0 is rejected here, even though BuildCancel will write it.
    /// </summary>
    public static bool TryReadCancel(byte[] payload, int idx, out int transferId) =>
        TryReadI32(payload, ref idx, out transferId) && transferId != 0;

    /// <summary>
    /// Canonicalizes a wire-supplied relative path and rejects anything that can
    /// escape its owner directory. Implementations should call this before
    /// joining the path to a selected destination/root directory.
    /// </summary>
    public static string NormalizeRelativePath(string relativePath)
    {
        // Empty input yields an empty string, which SafeCombine resolves to the root itself.
        if (string.IsNullOrWhiteSpace(relativePath))
            return "";
        // Characters invalid in file names on the current platform become underscores, so results
        // differ by operating system. Leading slashes vanish in the split, so "/x//y\z" becomes
        // the segments x, y and z.
        var invalid = Path.GetInvalidFileNameChars();
        // Both slash kinds count as separators. "." and ".." segments are dropped after trimming,
        // so "a/../b" and "a/ .. /b" become "a" then "b", not "b" alone.
        var parts = relativePath.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => new string(x.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim())
            .Where(x => x != "." && x != "..")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();
        return string.Join(Path.DirectorySeparatorChar, parts);
    }

    public static string SafeCombine(string root, string relativePath)
    {
        // The root ends in exactly one separator, so the prefix check cannot match a sibling such
        // as "/data2" against root "/data".
        var fullRoot = Path.GetFullPath(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar);
        var safe = NormalizeRelativePath(relativePath);
        var full = Path.GetFullPath(Path.Combine(fullRoot, safe));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Unsafe transfer path.");
        return full;
    }

    static byte[] Utf8(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value ?? "");
        if (bytes.Length > MaxTextBytes)
            throw new IOException("File-manager text field is too long.");
        return bytes;
    }

    static void WriteString(Stream stream, string value)
    {
        var bytes = Utf8(value);
        WriteI32(stream, bytes.Length);
        stream.Write(bytes);
    }

    /// <summary>
    /// On failure idx may already sit past the length prefix; callers stop at the first false, so
    /// this does not matter.
    /// </summary>
    static bool TryReadString(byte[] data, ref int idx, out string value)
    {
        value = "";
        if (!TryReadI32(data, ref idx, out var len) || len < 0 || len > MaxTextBytes || idx + len > data.Length)
            return false;
        value = len == 0 ? "" : System.Text.Encoding.UTF8.GetString(data, idx, len);
        idx += len;
        return true;
    }

    static void WriteBytes(byte[] data, ref int idx, byte[] value)
    {
        WriteI32(data, ref idx, value.Length);
        Buffer.BlockCopy(value, 0, data, idx, value.Length);
        idx += value.Length;
    }

    static void WriteI32(Stream stream, int value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, value);
        stream.Write(b);
    }

    static void WriteI64(Stream stream, long value)
    {
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(b, value);
        stream.Write(b);
    }

    static void WriteI32(byte[] data, ref int idx, int value)
    {
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(idx, 4), value);
        idx += 4;
    }

    static void WriteI64(byte[] data, ref int idx, long value)
    {
        BinaryPrimitives.WriteInt64BigEndian(data.AsSpan(idx, 8), value);
        idx += 8;
    }

    /// <summary>
    /// Fails without moving idx when idx is negative or fewer than 4 bytes remain.
    /// </summary>
    static bool TryReadI32(byte[] data, ref int idx, out int value)
    {
        value = 0;
        if (idx < 0 || idx + 4 > data.Length) return false;
        value = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(idx, 4));
        idx += 4;
        return true;
    }

    static bool TryReadI64(byte[] data, ref int idx, out long value)
    {
        value = 0;
        if (idx < 0 || idx + 8 > data.Length) return false;
        value = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(idx, 8));
        idx += 8;
        return true;
    }
}
