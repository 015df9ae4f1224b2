/*
 * Streams a file through SHA-256 in 1 MB chunks to produce a lowercase hex digest, then compares
 * it against an expected digest. The same file also declares two message-only exception types.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRen.Services;

public static class Sha256Verifier
{
    public static async Task<string> ComputeAsync(string filePath, CancellationToken ct = default)
    {
        using var sha = SHA256.Create();
        const int bufferSize = 1024 * 1024; // 1 MB
        // FileShare.Read lets other readers open the file while it is being hashed.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, useAsync: true);
        var buffer = new byte[bufferSize];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // Cancellation is also checked between chunks, including after a read that has already
            // completed.
            ct.ThrowIfCancellationRequested();
            sha.TransformBlock(buffer, 0, read, null, 0);
        }
        // The empty final block finalizes the digest; Hash is populated only after this call.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    public static async Task<bool> VerifyAsync(string filePath, string expectedSha256, CancellationToken ct = default)
    {
        var actual = await ComputeAsync(filePath, ct).ConfigureAwait(false);
        // The comparison ignores case, so an upper-case expected digest still matches the
        // lowercase output.
        return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class IntegrityException : Exception
{
    public IntegrityException(string message) : base(message) { }
}

public sealed class InsufficientDiskSpaceException : Exception
{
    public InsufficientDiskSpaceException(string message) : base(message) { }
}
