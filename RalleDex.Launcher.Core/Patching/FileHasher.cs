/*
 * Computes a file's SHA-256 as lower-case hex, reading it in chunks and reporting the bytes hashed
 * so far.
 */
using System.Security.Cryptography;

namespace RalleDex.Launcher.Core.Patching;

public static class FileHasher
{
    public static async Task<string> Sha256Async(string path, IProgress<long>? progress, CancellationToken token)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[64 * 1024];
        long done = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            done += read;
            progress?.Report(done);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
