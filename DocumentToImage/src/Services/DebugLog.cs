namespace DocumentToImage.Services;

/// <summary>诊断日志：追加到 DataRoot\logs\debug.log，任何失败都吞掉。</summary>
public static class DebugLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            var dir = Path.Combine(AppPaths.DataRoot, "logs");
            Directory.CreateDirectory(dir);
            // Gate orders appends only among threads of this process; CreateDirectory runs outside
            // it, since an existing folder is left unchanged.
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(dir, "debug.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // 日志绝不影响主流程
        }
    }
}
