/*
 * Keeps one small text value per file. Read returns null when the file is missing or unreadable.
 * Write creates the folder, writes a .tmp sibling and moves it over the target. Delete removes the
 * file. Each method logs its failures and swallows them.
 */
namespace DocumentToImage.Services;

/// <summary>
/// 每个路径保存一小段文本（激活码、票据、凭据）。写入先落临时文件再替换，断电也不会留下半截内容。
/// </summary>
public static class SecureLocalStore
{
    /// <summary>读出文本；文件不存在或读取失败返回 null。</summary>
    public static string? Read(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex)
        {
            DebugLog.Write("[存储] 读取失败 " + Path.GetFileName(path) + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>写入文本，成功返回 true。</summary>
    public static bool Write(string path, string value)
    {
        try
        {
            // The path needs a directory part; a bare file name leaves CreateDirectory with an
            // empty string, which throws, so Write returns false.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, value);
            // The move overwrites the target, so an earlier value is replaced. A .tmp file left by
            // a failed write is rewritten on the next attempt.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.Write("[存储] 写入失败 " + Path.GetFileName(path) + ": " + ex.Message);
            return false;
        }
    }

    public static void Delete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so a missing file is not logged.
            File.Delete(path);
        }
        catch (Exception ex)
        {
            DebugLog.Write("[存储] 删除失败 " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }
}
