using DocumentToImage.Services;

namespace DocumentToImage.Models;

/// <summary>记录用户同意过的协议版本（DataRoot\eula.accepted）。</summary>
public static class EulaService
{
    private static string AcceptedPath => Path.Combine(AppPaths.DataRoot, "eula.accepted");

    /// <summary>同意过的是当前版本的协议。</summary>
    public static bool IsAccepted => SecureLocalStore.Read(AcceptedPath)?.Trim() == LicenseService.CurrentEulaVersion;

    public static void MarkAccepted() => SecureLocalStore.Write(AcceptedPath, LicenseService.CurrentEulaVersion);
}
