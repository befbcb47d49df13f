/*
 * Gives each test its own folder for fixture files, plus seeded random bytes and lowercase SHA-256
 * hex for building expected hashes.
 */
namespace FennoTo.Tests;

// A temporary folder for one test, removed when the test ends.
public sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("fennoto-").FullName;

    public string Write(string relative, byte[] data)
    {
        var path = Path.Combine(Root, relative);
        // Any missing parent folders are created first, so nested relative paths can be written in
        // one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    public static byte[] Random(int length, int seed)
    {
        var data = new byte[length];
        // The same seed always yields the same bytes, so runs are repeatable.
        new Random(seed).NextBytes(data);
        return data;
    }

    public static string Sha256(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();

    public void Dispose() => Directory.Delete(Root, true);
}
