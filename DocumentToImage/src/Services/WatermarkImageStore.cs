/*
 * Copies a user-chosen watermark image into a fixed folder under AppPaths.DataRoot, naming it
 * "watermark" plus the source's lowercased extension. It then deletes every other file in that
 * folder, so only the new image is meant to remain. Import logs failures and returns null, while
 * CleanupExcept and Clear swallow errors silently. A separate result class carries the outcome of
 * validating an image, with Reject as a shortcut for a refused one.
 */
using System.Drawing.Imaging;
using System.IO;

namespace DocumentToImage.Services;

/// <summary>
/// 自定义水印图片的本地落盘。
/// 用户选完图片后复制到 <c>AppPaths.DataRoot\watermark\watermark.&lt;ext&gt;</c>，
/// 后续转换直接读这一份绝对路径。
/// </summary>
public static class WatermarkImageStore
{
    private const string FileStem = "watermark";

    /// <summary>水印图片所在目录（位于 <see cref="AppPaths.DataRoot"/> 下）。</summary>
    public static string RootDirectory => Path.Combine(AppPaths.DataRoot, FileStem);

    /// <summary>复制 <paramref name="sourcePath"/> 到本地水印目录，并清掉可能残留的其它文件。</summary>
    /// <returns>落盘后的绝对路径；失败返回 null（同时记 <see cref="DebugLog"/>）。</returns>
    public static string? Import(string sourcePath)
    {
        try
        {
            Directory.CreateDirectory(RootDirectory);
            var ext = Path.GetExtension(sourcePath);
            // A source without an extension is stored with ".png"; only the name changes, not the
            // file content. Example: "Logo.JPG" is stored as "watermark.jpg".
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
            var targetPath = Path.Combine(RootDirectory, FileStem + ext.ToLowerInvariant());

            // Copying before cleanup means the new file already exists when older files, such as
            // watermark.png after switching to a .jpg, are deleted. overwrite replaces a previous
            // file that has the same extension.
            File.Copy(sourcePath, targetPath, overwrite: true);
            CleanupExcept(targetPath);
            return targetPath;
        }
        catch (Exception ex)
        {
            DebugLog.Write("[水印] 复制水印图片失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>只保留 <paramref name="keepPath"/> 这一份，目录里其它文件全删（切扩展名时不留残余）。</summary>
    public static void CleanupExcept(string? keepPath)
    {
        try
        {
            if (!Directory.Exists(RootDirectory)) return;
            foreach (var f in Directory.EnumerateFiles(RootDirectory))
            {
                // The case-insensitive match compares full paths, so keepPath must be built as
                // RootDirectory combined with the file name to match an enumerated entry. A null
                // or empty keepPath deletes every file.
                if (!string.IsNullOrEmpty(keepPath)
                    && string.Equals(f, keepPath, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(f); } catch { /* 单文件清理失败不致命，跳过继续 */ }
            }
        }
        catch { /* 枚举也可能报错（目录被外部删了），吞掉 */ }
    }

    /// <summary>删掉本地水印目录的所有文件。best-effort，不抛异常。</summary>
    public static void Clear() => CleanupExcept(null);
}

/// <summary>
/// 水印图片校验结果。
/// </summary>
public class WatermarkImageValidationResult
{
    public bool Accepted { get; init; }
    public string? ErrorMessage { get; init; }
    public string? WarningMessage { get; init; }
    public WatermarkImageFormat Format { get; init; }
    public bool HasAlpha { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public long FileBytes { get; init; }

    /// <summary>
    /// Sets only Accepted, ErrorMessage and Format; size, dimensions and alpha keep their default
    /// values.
    /// </summary>
    public static WatermarkImageValidationResult Reject(string message, WatermarkImageFormat format = WatermarkImageFormat.Unknown)
        => new() { Accepted = false, ErrorMessage = message, Format = format };
}
