/*
 * Handles temporary PDFs from the Word step. New ones get GUID names under a DocumentToImage
 * folder in the user temp path. Files marked Hidden plus System are treated as leftovers when an
 * output folder is swept. Delete also removes page images for the stitcher. Each method logs
 * errors and swallows them.
 */
namespace DocumentToImage.Services;

/// <summary>Word 两步法的临时 PDF：生成、隐藏、删除与残留清理。全部 best-effort，不抛异常。</summary>
public static class TempFileCleaner
{
    /// <summary>
    /// Both bits must be set for a PDF to count as a leftover, so a PDF that is only hidden is
    /// kept.
    /// </summary>
    private const FileAttributes TempMark = FileAttributes.Hidden | FileAttributes.System;

    private static string TempDirectory => Path.Combine(Path.GetTempPath(), "DocumentToImage");

    /// <summary>程序临时目录下一个新的唯一 .pdf 路径（目录已建好，文件未创建）。</summary>
    public static string CreateTempPdfPath()
    {
        Directory.CreateDirectory(TempDirectory);
        // The N format gives 32 hex digits without dashes, so the names never collide in practice.
        return Path.Combine(TempDirectory, $"p2i_{Guid.NewGuid():N}.pdf");
    }

    public static void Delete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (!File.Exists(path)) return;
            // Resetting to Normal clears any read-only bit first, because File.Delete fails on
            // read-only files.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        catch (Exception ex)
        {
            DebugLog.Write("[临时文件] 删除失败 " + path + ": " + ex.Message);
        }
    }

    /// <summary>设为系统 + 隐藏。</summary>
    public static void MarkHidden(string path)
    {
        try
        {
            File.SetAttributes(path, File.GetAttributes(path) | TempMark);
        }
        catch (Exception ex)
        {
            DebugLog.Write("[临时文件] 设置隐藏失败 " + path + ": " + ex.Message);
        }
    }

    /// <summary>删掉 dir 中上次中断留下的、带系统 + 隐藏标记的临时 PDF。</summary>
    public static void SweepOutputDirectory(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var pdf in Directory.EnumerateFiles(dir, "*.pdf"))
            {
                // The file is deleted only if both attribute bits are present.
                if ((File.GetAttributes(pdf) & TempMark) == TempMark) Delete(pdf);
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write("[临时文件] 清理输出目录失败: " + ex.Message);
        }
    }

    /// <summary>清空程序临时目录里的残留文件。</summary>
    public static void SweepWordTemp()
    {
        try
        {
            if (!Directory.Exists(TempDirectory)) return;
            // Removes every file in the temp folder, not only PDFs. Subfolders are left alone.
            foreach (var file in Directory.EnumerateFiles(TempDirectory)) Delete(file);
        }
        catch (Exception ex)
        {
            DebugLog.Write("[临时文件] 清理临时目录失败: " + ex.Message);
        }
    }
}
