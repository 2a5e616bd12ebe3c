namespace DocumentToImage.Services;

/// <summary>
/// Runs a delegate on a dedicated STA thread and marshals the exception back to the caller.
/// Office Interop objects must always be created/touched on an STA thread.
/// </summary>
public static class OfficeStaRunner
{
    /// <summary>
    /// 单次 Office COM 调用的最长等待时间。COM 调用一旦因 Office 弹窗、文件被锁定、
    /// 或 COM 消息泵等待而卡死，会无限期阻塞调用线程并把进度条永久冻住 —— 这是
    /// "转换完成 100% 仍显示「正在转换」" 的根因。超时后结果被丢弃；原文件不会被
    /// 损坏（本工具本就以只读副本打开），下一次处理仍可正常重试。
    /// </summary>
    public static TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Runs func on a fresh STA thread and waits up to timeout, or DefaultTimeout when null. The
    /// exception from func is rethrown on the caller's thread, which loses its original stack
    /// trace.
    /// </summary>
    public static T Run<T>(Func<T> func, TimeSpan? timeout = null)
    {
        T result = default!;
        Exception? caught = null;
        var thread = new Thread(() =>
        {
            try { result = func(); }
            catch (Exception ex) { caught = ex; }
        }) { IsBackground = true, Name = "OfficeStaThread-oneshot" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        var wait = timeout ?? DefaultTimeout;
        // The start time is captured after the thread starts, so the cleanup only targets Office
        // processes launched during this call.
        var startedAt = DateTime.UtcNow;
        if (!thread.Join(wait))
        {
            // Interrupt only takes effect if the thread enters a managed wait, so a thread stuck
            // in a COM call usually ignores it. Hence the short second join.
            try { thread.Interrupt(); } catch { }
            if (!thread.Join(TimeSpan.FromSeconds(2)))
            {
                DebugLog.Write("[OfficeStaRunner] STA 线程超时仍未退出（疑似 COM 模态阻塞），" +
                    "converter 进程清理无法执行，执行兜底清理本次转换拉起的无窗口 Office 进程");
                // The stuck thread is background, so it will not keep the app alive. Its Office
                // process is still killed so the file lock and the modal dialog go away.
                KillBackgroundOfficeProcesses(startedAt);
            }
            throw new TimeoutException(
                $"Office 转换超时（{(int)wait.TotalSeconds} 秒）。常见原因：" +
                "PowerPoint/Word 弹出了需要人工处理的模态对话框（例如含“受限/只读嵌入字体”的演示文稿" +
                "会弹出“以只读方式打开 / 删除受限字体”窗口、或文件被其它进程占用），" +
                "该对话框阻塞了转换线程。原文件不会被损坏（本工具以只读副本打开）。" +
                "请关闭对应对话框或解除占用后重试该文件。");
        }
        // Reached only when the thread finished in time. The result is then whatever func
        // returned, or default when it threw.
        if (caught is not null) throw caught;
        return result;
    }

    public static void Run(Action action, TimeSpan? timeout = null)
    {
        Run<object?>(() => { action(); return null; }, timeout);
    }

    /// <summary>
    /// 转换结束/超时后兜底清理本次拉起的无窗口 Office 残留进程。
    /// 按进程名 + 启动时间过滤，只杀"无可见主窗口"且启动于本次转换开始之后的进程（即我们
    /// converter 拉起的 Visible=false 后台实例），不会误杀用户自己打开的 Word/PowerPoint。
    /// </summary>
    private static void KillBackgroundOfficeProcesses(DateTime startedAtUtc)
    {
        string[] names = ["WINWORD", "POWERPNT", "WPP", "WPS"];
        foreach (var name in names)
        {
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName(name))
            {
                try
                {
                    // A process with a visible main window is treated as user-opened and left
                    // alone.
                    if (proc.MainWindowHandle != IntPtr.Zero) continue;
                    // StartTime can throw for processes without access rights. The empty catch
                    // skips them.
                    if (proc.StartTime.ToUniversalTime() < startedAtUtc) continue;
                    proc.Kill();
                    proc.WaitForExit(2000);
                    DebugLog.Write($"[OfficeStaRunner] 已清理超时残留后台进程 {name} PID={proc.Id}");
                }
                catch { }
            }
        }
    }
}
