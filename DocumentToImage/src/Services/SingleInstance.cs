/*
 * Checks at startup whether another copy runs in this session by creating and owning a named mutex
 * that the static field keeps referenced.
 */
namespace DocumentToImage.Services;

/// <summary>单实例：用命名互斥体判断本机是否已有一个在运行。</summary>
public static class SingleInstance
{
    private static Mutex? _mutex;

    /// <summary>取得互斥体返回 true；已有实例在运行返回 false。互斥体随进程存活。</summary>
    public static bool TryAcquire()
    {
        _mutex = new Mutex(true, @"Local\Page2Image.SingleInstance", out var createdNew);
        if (!createdNew) DebugLog.Write("[启动] 已有实例在运行，本次退出");
        return createdNew;
    }
}
