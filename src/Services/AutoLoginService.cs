/*
 * Provides an auto-login entry point that completes immediately with false and ignores its
 * process, credentials, path and token.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace FennoTo.Services;

public static class AutoLoginService
{
    public static Task<bool> TryAutoLoginAsync(Process process, string login, string password, string? expectedExecutablePath = null, CancellationToken cancellationToken = default) => Task.FromResult(false);
}
