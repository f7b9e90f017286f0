/*
 * Signs and verifies update-file metadata and publisher requests with ECDSA over SHA-256, using
 * the fixed-width IEEE P1363 signature format and, for verification, the built-in SPKI public key.
 * Every operation first builds canonical bytes: fields pass through Normalize, are joined with
 * newlines and UTF-8 encoded, so signer and verifier must pass identical values in the same order.
 * Metadata has an untyped shape and a typed shape with an updateType line; the typed overloads
 * sign Normal updates in the untyped shape and verify Normal against both. Verifiers turn any
 * exception into false, while signers throw on a null key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace pl.elmetix.eViewCore;

public static class UpdateIntegrity
{
    public const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7pXXMDkrcQfO3XQu5p4q0m6YOHLetvNANja+z0fvr6G+ilEbpjqzb+7EMm0nCm8o9AF6bsK2msOb4Ve8uAK7zw==";

    // Per-request publisher signature (ECDSA-P256 SHA256, detached IEEE P1363).
    // Canonical string:
    //   METHOD "\n" /path-and-query "\n" unixSeconds "\n" nonce "\n" sha256(body)
    public const string PublisherTimestampHeaderName = "X-EView-Publisher-Timestamp";
    public const string PublisherNonceHeaderName = "X-EView-Publisher-Nonce";
    public const string PublisherBodySha256HeaderName = "X-EView-Publisher-Body-Sha256";
    public const string PublisherSignatureHeaderName = "X-EView-Publisher-Signature";

    /// <summary>
    /// Lowercase hex of the SHA-256 digest, always 64 characters.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string Sha256HexFile(string path)
    {
        // Hashes the file as a stream rather than reading it whole into memory; a missing file
        // throws here.
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Example: ("beta", "app", "a.zip", "1.2", 10, "AB") yields six lines beta, app, a.zip, 1.2,
    /// 10, ab; the size uses invariant formatting, so no culture adds separators.
    /// </summary>
    public static byte[] CanonicalMetadata(string channel, string appKind, string fileName, string version, long sizeBytes, string sha256)
    {
        var canonical = string.Join("\n", Normalize(channel), Normalize(appKind), Normalize(fileName),
            Normalize(version), sizeBytes.ToString(CultureInfo.InvariantCulture), Normalize(sha256).ToLowerInvariant());
        return Encoding.UTF8.GetBytes(canonical);
    }

    public static byte[] CanonicalMetadata(string channel, int updateType, string appKind, string fileName, string version, long sizeBytes, string sha256)
    {
        // Adds "updateType=N" as the second line, with N taken after
        // eViewUpdatePreference.Normalize, so typed and untyped bytes differ for the same fields
        // and a signature over one fails against the other.
        var canonical = string.Join("\n",
            Normalize(channel),
            "updateType=" + eViewUpdatePreference.Normalize(updateType).ToString(CultureInfo.InvariantCulture),
            Normalize(appKind),
            Normalize(fileName),
            Normalize(version),
            sizeBytes.ToString(CultureInfo.InvariantCulture),
            Normalize(sha256).ToLowerInvariant());
        return Encoding.UTF8.GetBytes(canonical);
    }

    public static bool VerifySignatureBase64(string signatureBase64, string channel, string appKind, string fileName, string version, long sizeBytes, string sha256)
    {
        try
        {
            // Null becomes empty and surrounding whitespace is dropped; malformed base64 throws
            // and is caught as false.
            var signature = Convert.FromBase64String((signatureBase64 ?? "").Trim());
            var publicKey = Convert.FromBase64String(PublicKeySpkiBase64);
            using var ecdsa = ECDsa.Create();
            // The key is parsed anew on every call and disposed when the method returns.
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ecdsa.VerifyData(
                CanonicalMetadata(channel, appKind, fileName, version, sizeBytes, sha256),
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            return false;
        }
    }

    public static bool VerifySignatureBase64(string signatureBase64, string channel, int updateType, string appKind, string fileName, string version, long sizeBytes, string sha256)
    {
        // Normalized once, so the typed string and the Normal check below see the same value.
        updateType = eViewUpdatePreference.Normalize(updateType);
        try
        {
            var signature = Convert.FromBase64String((signatureBase64 ?? "").Trim());
            var publicKey = Convert.FromBase64String(PublicKeySpkiBase64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            if (ecdsa.VerifyData(CanonicalMetadata(channel, updateType, appKind, fileName, version, sizeBytes, sha256), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return true;

            // Fallback for Normal only: accepts a signature over the untyped shape, which is what
            // the typed SignMetadataBase64 emits for Normal; other types must match the typed
            // shape.
            return updateType == eViewUpdatePreference.Normal
                && ecdsa.VerifyData(CanonicalMetadata(channel, appKind, fileName, version, sizeBytes, sha256), signature,
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            return false;
        }
    }

    public static string SignMetadataBase64(ECDsa privateKey, string channel, string appKind, string fileName, string version, long sizeBytes, string sha256)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        return Convert.ToBase64String(privateKey.SignData(
            CanonicalMetadata(channel, appKind, fileName, version, sizeBytes, sha256),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public static string SignMetadataBase64(ECDsa privateKey, string channel, int updateType, string appKind, string fileName, string version, long sizeBytes, string sha256)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        updateType = eViewUpdatePreference.Normalize(updateType);
        // Normal goes to the untyped shape, keeping its signatures verifiable by the untyped
        // VerifySignatureBase64 as well.
        if (updateType == eViewUpdatePreference.Normal)
            return SignMetadataBase64(privateKey, channel, appKind, fileName, version, sizeBytes, sha256);

        return Convert.ToBase64String(privateKey.SignData(
            CanonicalMetadata(channel, updateType, appKind, fileName, version, sizeBytes, sha256),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public static byte[] CanonicalPublisherRequest(string method, string pathAndQuery, long unixSeconds, string nonce, string bodySha256)
    {
        // Example: ("post", "api/x?a=1", 100, "AB", "CD") gives POST, /api/x?a=1, 100, ab, cd on
        // five lines; the path keeps its case, so it must match the request exactly as sent.
        var canonical = string.Join("\n",
            Normalize(method).ToUpperInvariant(),
            NormalizePathAndQuery(pathAndQuery),
            unixSeconds.ToString(CultureInfo.InvariantCulture),
            Normalize(nonce).ToLowerInvariant(),
            Normalize(bodySha256).ToLowerInvariant());
        return Encoding.UTF8.GetBytes(canonical);
    }

    public static string SignPublisherRequestBase64(ECDsa privateKey, string method, string pathAndQuery, long unixSeconds, string nonce, string bodySha256)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        return Convert.ToBase64String(privateKey.SignData(
            CanonicalPublisherRequest(method, pathAndQuery, unixSeconds, nonce, bodySha256),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public static bool VerifyPublisherRequestBase64(string signatureBase64, string method, string pathAndQuery, long unixSeconds, string nonce, string bodySha256)
    {
        try
        {
            var signature = Convert.FromBase64String((signatureBase64 ?? "").Trim());
            var publicKey = Convert.FromBase64String(PublicKeySpkiBase64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ecdsa.VerifyData(
                CanonicalPublisherRequest(method, pathAndQuery, unixSeconds, nonce, bodySha256),
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts PEM text, detected by the BEGIN marker, or bare base64 PKCS#8; the file text is
    /// trimmed first, and the caller owns and must dispose the returned key.
    /// </summary>
    public static ECDsa LoadPrivateSigningKey()
    {
        const string path = @"C:\SYS\Projects\eViewProject\KEYS\eview-update-signing-private.pem";
        if (!File.Exists(path))
            throw new InvalidOperationException("Update private signing key is missing: " + path);

        var secret = File.ReadAllText(path).Trim();
        if (secret.Length == 0)
            throw new InvalidOperationException("Update private signing key is empty: " + path);

        var ecdsa = ECDsa.Create();
        try
        {
            if (secret.Contains("BEGIN", StringComparison.Ordinal))
                ecdsa.ImportFromPem(secret);
            else
                ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(secret), out _);
            return ecdsa;
        }
        catch
        {
            // The half-built key is disposed before the generic error replaces the parse
            // exception.
            ecdsa.Dispose();
            throw new InvalidOperationException("Update private signing key is not a valid ECDSA PKCS#8/PEM key.");
        }
    }

    public static bool FixedTimeEqualsHex(string expected, string actual)
    {
        try
        {
            // Decoding both sides makes hex case irrelevant; odd-length or non-hex input throws
            // and returns false.
            var expectedBytes = Convert.FromHexString(expected ?? "");
            var actualBytes = Convert.FromHexString(actual ?? "");
            // Lengths are compared first; the byte comparison then takes time by length only, not
            // by where the bytes differ.
            return expectedBytes.Length == actualBytes.Length
                   && CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
        }
        catch
        {
            return false;
        }
    }

    private static string NormalizePathAndQuery(string? value)
    {
        var normalized = Normalize(value);
        // Empty or whitespace-only input becomes "/" and "api/x" becomes "/api/x", so both forms
        // sign alike.
        if (normalized.Length == 0)
            return "/";
        return normalized.StartsWith('/')
            ? normalized
            : "/" + normalized;
    }

    /// <summary>
    /// Null becomes empty; after trimming, CR and LF are removed everywhere, not just at the ends,
    /// so a field cannot add a line and shift the fields after it.
    /// </summary>
    private static string Normalize(string? value) => (value ?? "")
        .Trim()
        .Replace("\r", "")
        .Replace("\n", "");
}
