/*
 * Converts a Word-format document to images in two steps: a Word or WPS automation instance opens
 * the file read-only and saves it as a temporary PDF, then PdfConverter renders that PDF. Callers
 * are expected to call Convert, then GetGeneratedImages, then Dispose, with the temporary PDF path
 * carrying state between them. Office processes that appear while the COM instance is being
 * activated are recorded in a PID set. That set is shared by the activation prober,
 * OfficeDialogAutoResponder and the shutdown code, and the shutdown code quits or kills only those
 * PIDs. The responder is started before the Word calls and stopped after them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DocumentToImage.Models;

namespace DocumentToImage.Services
{
    /// <summary>
    /// Word文档转换器 - 先转换为PDF再渲染为图片
    /// </summary>
    public class WordConverter : IDisposable
    {
        private readonly ConversionOptions _options;
        /// <summary>Office 办公套件进程名，用于隔离式转换前后的快照对比。</summary>
        private readonly string[] _officeProcessNames = { "WINWORD", "wps", "et" };
        /// <summary>本次转换拉起的进程 PID 集合；创建实例时记录，转换结束时只关闭它们，绝不碰用户自己开的实例。</summary>
        private readonly HashSet<int> _ownedProcessIds = new();
        private readonly OfficeDialogAutoResponder _dialogResponder;

        /// <summary>
        /// Set by Convert and cleared on every exit from Convert, either by QuitWord or directly,
        /// so Dispose normally finds it null.
        /// </summary>
        private object? _wordApp;
        private bool _disposed;
        private string? _originalBaseName;
        /// <summary>
        /// Holds the temporary PDF between Convert and GetGeneratedImages; it becomes null once the
        /// failure path, GetGeneratedImages or Dispose deletes the file.
        /// </summary>
        private string? _tempPdfPath;

        // 检测是否使用WPS
        private bool _isWps;

        /// <summary>
        /// 依次尝试创建Word/WPS应用实例所用的 ProgId
        /// </summary>
        internal static readonly string[] WordProgIds =
        {
            "Word.Application",
            "WPS.Application",
            "KWPS.Application"
        };

        public WordConverter(ConversionOptions options)
        {
            _options = options;
            _dialogResponder = new OfficeDialogAutoResponder(() =>
            {
                // The responder gets a copy taken under the lock, so it sees PIDs the prober adds
                // after construction without racing the prober's writes.
                lock (_ownedProcessIds)
                    return _ownedProcessIds.ToArray();
            });
        }

        private object? CreateWordApp()
        {
            // 隔离式转换的核心：转换前快照 WINWORD/wps/et 进程 PID 集合，
            // 用于在转换过程中识别本次拉起的"自有实例"，关闭时绝不碰用户已有的实例。
            HashSet<int> before = SnapshotOfficeProcesses();

            // ProgIds are tried in order and the first one whose type resolves and activates wins;
            // if all fail the method returns null and Convert throws.
            foreach (string progId in WordProgIds)
            {
                try
                {
                    Type? type = Type.GetTypeFromProgID(progId);
                    if (type == null) continue;

                    // COM 激活期间的后台探测线程：记录激活前不存在、激活期间新出现的 Office 进程 ID，
                    // 作为本次自己拉起的实例。
                    var proberDone = new System.Threading.ManualResetEventSlim(false);
                    // A PID that shows up in any 300 ms poll while the activation runs is recorded
                    // as owned, so an Office process the user starts in that window is counted
                    // too. One last poll runs after proberDone is set, so a process that appears
                    // after the previous poll, or an activation shorter than 300 ms, is recorded.
                    var prober = System.Threading.Tasks.Task.Run(() =>
                    {
                        bool done;
                        do
                        {
                            // Wait returns true once proberDone is set, so the loop ends after
                            // that final poll; otherwise it times out after 300 ms and polls
                            // again.
                            done = proberDone.Wait(300);
                            foreach (int pid in SnapshotOfficeProcesses())
                            {
                                if (before.Contains(pid)) continue; // 激活前已经存在，跳过
                                lock (_ownedProcessIds)
                                    _ownedProcessIds.Add(pid);
                            }
                        } while (!done);
                    });

                    object? app;
                    // If activation throws, the finally still stops the prober before the outer
                    // catch moves on to the next ProgId; PIDs recorded during the failed attempt
                    // stay in the set.
                    try { app = Activator.CreateInstance(type); }
                    finally
                    {
                        proberDone.Set();
                        try { prober.Wait(2000); } catch { /* 探测线程超时/异常忽略，不影响返回 */ }
                    }

                    // Any ProgId other than the first is treated as WPS, which is why the order of
                    // WordProgIds matters.
                    _isWps = progId != "Word.Application";
                    DebugLog.Write($"[Word转换器] 使用引擎: {(_isWps ? "WPS" : "Microsoft Word")}（ProgId={progId}）");
                    return app;
                }
                catch
                {
                    // 当前ProgId不可用，继续尝试下一个
                }
            }
            return null;
        }

        /// <summary>
        /// 获取当前正在运行的 WINWORD / wps / et 进程 PID 集合（快照）。
        /// </summary>
        private HashSet<int> SnapshotOfficeProcesses()
        {
            // Failures are swallowed per process and for the whole scan, so the result can be
            // partial instead of an exception.
            var ids = new HashSet<int>();
            try
            {
                foreach (string name in _officeProcessNames)
                {
                    foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(name))
                    {
                        try { ids.Add(p.Id); } catch { /* 已退出的进程忽略 */ }
                    }
                }
            }
            catch { /* 扫描失败忽略，返回已收集部分 */ }
            return ids;
        }

        /// <summary>
        /// 转换Word文档为图片（两步法：Word/WPS -> PDF -> 图片）
        /// </summary>
        public bool Convert(string inputPath)
        {
            // A missing input returns false without throwing; every other failure surfaces as
            // InvalidOperationException from the catch below.
            if (!File.Exists(inputPath))
                return false;

            DebugLog.Write($"[Word转换器] AddWatermark = {_options.AddWatermark}");

            object? doc = null;
            bool ownsAppInstance = false;
            bool pdfSucceeded = false;

            try
            {
                // Kept so GetGeneratedImages can name the images after the input document rather
                // than after the temporary PDF.
                _originalBaseName = Path.GetFileNameWithoutExtension(inputPath);

                // 确保临时PDF的输出目录存在（Word导出PDF时需要目标目录已存在）
                Directory.CreateDirectory(_options.OutputPath);
                // 进程启动时先清理上次运行残留：孤儿PDF + Word/WPS自动保存临时文件。
                TempFileCleaner.SweepOutputDirectory(_options.OutputPath);
                TempFileCleaner.SweepWordTemp();

                // 创建临时PDF路径
                _tempPdfPath = TempFileCleaner.CreateTempPdfPath();

                // 启动弹窗自动应答线程
                _dialogResponder.Start();

                // 尝试调用Word/WPS
                _wordApp = CreateWordApp();
                if (_wordApp == null)
                {
                    throw new InvalidOperationException("未安装 Word 或 WPS 办公软件");
                }

                // 转换前快照已记录在 _ownedProcessIds，判断是否真的拉起了本次自有实例：
                // 若转换前后快照集合无差异，说明复用了用户已存在的实例，退出时绝不关闭它。
                ownsAppInstance = _ownedProcessIds.Count > 0;
                DebugLog.Write($"[Word转换器] ownsAppInstance={ownsAppInstance}（Count={_ownedProcessIds.Count}）");

                // 设置为不可见模式
                try { ((dynamic)_wordApp).Visible = false; }
                catch { }

                // 禁用警告对话框
                try { ((dynamic)_wordApp).DisplayAlerts = 0; /* wdAlertsNone */ }
                catch { }

                // 打开Word文档（只读）- 使用反射调用COM方法
                dynamic documents = ((dynamic)_wordApp).Documents;
                // Positional arguments follow the Documents.Open parameter order, and Type.Missing
                // leaves a parameter at its default.
                doc = documents.Open(
                    inputPath,
                    false,           // ConfirmConversions
                    true,            // ReadOnly
                    false,           // AddToRecentFiles
                    System.Type.Missing,      // PasswordDocument
                    System.Type.Missing,     // PasswordTemplate
                    System.Type.Missing,     // Revert
                    System.Type.Missing,     // WritePasswordDocument
                    System.Type.Missing,     // WritePasswordTemplate
                    System.Type.Missing,     // Format
                    System.Type.Missing,      // Encoding
                    false,           // Visible
                    System.Type.Missing,      // OpenAndRepair
                    System.Type.Missing,        // DocumentDirection
                    System.Type.Missing,      // NoEncodingDialog
                    System.Type.Missing          // XMLTransform
                );

                // 另存为PDF (wdFormatPDF = 17)
                // 17 is the wdFormatPDF value from the Word object model, which the comment above
                // records.
                ((dynamic)doc).SaveAs(_tempPdfPath, 17);

                // Success is judged by the PDF existing on disk, not by anything SaveAs returns.
                pdfSucceeded = File.Exists(_tempPdfPath);
                if (pdfSucceeded)
                {
                    // 将原始 PDF 文件设为系统+隐藏（内部临时文件不希望用户看到）
                    TempFileCleaner.MarkHidden(_tempPdfPath);
                }
                return pdfSucceeded;
            }
            catch (Exception ex)
            {
                // This also wraps the not-installed exception thrown above, so callers see that
                // text after the "Word conversion failed: " prefix.
                throw new InvalidOperationException("Word conversion failed: " + ex.Message, ex);
            }
            finally
            {
                // 先停止弹窗自动应答线程
                _dialogResponder.Stop();

                // 关闭已打开的文档（使用反射调用）
                if (doc != null)
                {
                    // Close(false) discards changes; the COM release below runs even if Close
                    // throws.
                    try
                    {
                        ((dynamic)doc).Close(false);
                    }
                    catch { }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(doc);
                }

                // 隔离式退出：只关闭本次转换拉起的自有实例。
                // 务必不能“关闭用户自己正开着的 Word 窗口”——因此只有 ownsAppInstance 时才 Quit。
                if (ownsAppInstance)
                {
                    QuitWord();
                }
                else
                {
                    DebugLog.Write("[Word转换器] 复用用户已存在的实例，跳过 QuitWord");
                    _wordApp = null;
                }

                // On success the path is left set for GetGeneratedImages; any exception leaves
                // pdfSucceeded false, so a partial file is removed here.
                if (!pdfSucceeded && _tempPdfPath != null)
                {
                    // PDF 未成功生成时才清理（失败路径兜底），成功时由 GetGeneratedImages 统一清理
                    TempFileCleaner.Delete(_tempPdfPath);
                    _tempPdfPath = null;
                }
            }
        }

        /// <summary>
        /// 获取生成的PDF文件路径
        /// </summary>
        public List<string> GetGeneratedImages()
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(_tempPdfPath) || !File.Exists(_tempPdfPath))
                return result;

            // A fresh options object copies the rendering settings and swaps in the input's base
            // name; any setting not copied here takes the ConversionOptions default.
            var pdfConverter = new PdfConverter(new ConversionOptions
            {
                OutputPath = _options.OutputPath,
                Dpi = _options.Dpi,
                Format = _options.Format,
                MaxPages = _options.MaxPages,
                BaseFileName = _originalBaseName,
                AddWatermark = _options.AddWatermark,
                Watermark = _options.Watermark,
                Stitch = _options.Stitch
            });

            if (pdfConverter.Convert(_tempPdfPath))
            {
                result.AddRange(pdfConverter.GetGeneratedImages());
            }

            // 两步法中间产物：PdfConverter 已把 PDF 渲染为目标图片，临时 PDF 不再需要，
            // 在此统一删除并将引用置空，避免转换器被释放时重复 Delete / 文件句柄锁住临时文件删不掉。
            TempFileCleaner.Delete(_tempPdfPath);
            // Nulling the path makes a second call return an empty list and keeps Dispose from
            // deleting the file again.
            _tempPdfPath = null;

            return result;
        }

        /// <summary>
        /// 退出Word/WPS应用。
        /// 只关闭本次转换拉起的自有进程（_ownedProcessIds），绝不碰用户已有的 Word/WPS。
        /// 即使无 Office 依赖环境，COM 调用失败也仍需走到进程兜底清理，避免泄漏。
        /// </summary>
        private void QuitWord()
        {
            try
            {
                // Returning from inside try still runs the finally, so KillWordProcesses runs on
                // every call, including from Dispose after Convert has already cleared _wordApp.
                if (_wordApp == null)
                    return;

                // 本次拉起的进程若已全部退出，COM 代理已失效，无需再调用 Quit。
                if (!OwnedProcessesAlive())
                {
                    DebugLog.Write("[Word转换器] 本次拉起的 Office 进程均已退出，跳过 Quit 的 COM 调用");
                    return;
                }

                // 先关闭残留打开的文档：转换已用 SaveAs 完成，仍开着的副本会让 Quit 弹保存提示+卡死。
                try
                {
                    dynamic docs = ((dynamic)_wordApp).Documents;
                    int cnt = (int)docs.Count;
                    // Walks from the last index down because the collection is 1-based and shrinks
                    // as documents close; with 3 documents it closes 3, then 2, then 1.
                    for (int i = cnt; i >= 1; i--)
                    {
                        dynamic d = docs[i];
                        d.Close(false);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(d);
                    }
                }
                catch (Exception exClose)
                {
                    DebugLog.Write($"[Word转换器] 关闭残留文档失败（忽略）: {exClose.Message}");
                }

                try
                {
                    ((dynamic)_wordApp).Quit();
                }
                catch (Exception exQuit)
                {
                    // COM 代理可能已失联（进程被外部关闭等），留待进程兜底清理，避免泄漏。
                    DebugLog.Write($"[Word转换器] Quit 调用异常（忽略，由进程清理兜底）: {exQuit.Message}");
                }

                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(_wordApp); }
                catch { }
            }
            finally
            {
                _wordApp = null;

                KillWordProcesses();
            }
        }

        /// <summary>
        /// 判断本次转换记录的自有进程（_ownedProcessIds）中是否仍有存活的进程。
        /// </summary>
        private bool OwnedProcessesAlive()
        {
            // A PID that GetProcessById cannot find throws and counts as exited; the method
            // returns true as soon as one recorded process is still running.
            foreach (int pid in _ownedProcessIds)
            {
                try
                {
                    var p = System.Diagnostics.Process.GetProcessById(pid);
                    if (!p.HasExited) return true;
                }
                catch { /* 进程已不存在，视为已退出 */ }
            }
            return false;
        }

        /// <summary>
        /// 隔离式关闭：只杀本次转换记录的自有进程（_ownedProcessIds），绝不碰用户已有实例。
        /// 若进程已退出（COM Quit 成功）则此处无需二次终止。
        /// </summary>
        private void KillWordProcesses()
        {
            // 快照后逐个关闭，避免遍历集合时被探测线程同时修改。
            int[] toKill;
            lock (_ownedProcessIds)
                toKill = _ownedProcessIds.ToArray();

            foreach (int pid in toKill)
            {
                try
                {
                    var p = System.Diagnostics.Process.GetProcessById(pid);
                    if (p == null) continue;
                    // 仅当该进程“无有头窗口”时，才判定为本次 COM 实例内部残留（本工具可见性恒为 false），安全关闭；
                    // 若进程仍有主窗口（MainWindowHandle != 0），则判定为用户实例（卡顿/误判），绝不强杀，保留其窗口不崩溃。
                    if (p.MainWindowHandle != System.IntPtr.Zero)
                    {
                        DebugLog.Write($"[Word清理] 跳过有窗口进程 PID={pid}（疑似用户文档）");
                        continue;
                    }
                    p.Kill();
                    // Waits at most 2 seconds for exit; a process still running after that is not
                    // retried.
                    p.WaitForExit(2000);
                }
                catch { /* 已退出的自有进程忽略 */ }
            }

            // Clearing the set means a later call, such as the one from Dispose, has nothing left
            // to kill from this conversion.
            lock (_ownedProcessIds)
                _ownedProcessIds.Clear();
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // Called even if Convert already quit Word; with _wordApp null it only runs the
                // PID cleanup.
                QuitWord();
                if (_tempPdfPath != null)
                {
                    TempFileCleaner.Delete(_tempPdfPath);
                    _tempPdfPath = null;
                }
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }
    }
}
