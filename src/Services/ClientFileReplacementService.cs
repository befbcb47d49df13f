namespace FennoTo.Services;

// Puts a downloaded file in place of the installed one once it has been verified.
public static class ClientFileReplacementService
{
    /// <summary>
    /// Moves the verified file over the installed one; the caller checks size and SHA-256 first.
    /// </summary>
    public static void InstallVerified(string verifiedPath, string destinationPath) => File.Move(verifiedPath, destinationPath, overwrite: true);
}
