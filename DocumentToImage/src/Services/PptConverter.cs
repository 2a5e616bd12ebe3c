/*
 * Converts a PowerPoint or WPS presentation into one image file per slide through COM automation.
 * Convert first scans a .pptx package for embedded fonts. It then starts the dialog responder and
 * creates the application instance while a background prober records which Office processes
 * appeared during creation. That set of process IDs decides whether the instance is later quit and
 * which processes may be killed. Slides are exported at a width of Dpi * 10 pixels, with the
 * height taken from the slide's aspect ratio, optionally watermarked, and their paths collected
 * for GetGeneratedImages. The finally path stops the responder, closes the presentation and, for
 * an owned instance, quits it and kills leftover windowless owned processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DocumentToImage.Models;

namespace DocumentToImage.Services;

public class PptConverter : IDisposable
{
    private const int msoTrue = -1;
    private const int msoFalse = 0;
    private const int ppAlertsNone = 2;
    private const int SW_HIDE = 0;
    private readonly ConversionOptions _options;
    private readonly List<string> _generatedImages = [];
    /// <summary>
    /// ProgIDs are tried in this order by CreatePptApp, and the first one that yields an instance
    /// is used.
    /// </summary>
    internal static readonly string[] PptProgIds = ["PowerPoint.Application", "WPP.Application"];

    // Office 进程名；CreateInstance 期间新出现的这些进程视为本程序拉起，只有它们才会被 Kill。
    private readonly string[] _pptProcessNames = ["POWERPNT", "wpp"];
    /// <summary>
    /// Written from a background task during creation, so writes and snapshots lock on the set
    /// itself.
    /// </summary>
    private readonly HashSet<int> _ownedProcessIds = [];
    /// <summary>
    /// Late-bound COM application object; Convert sets it and it is reset to null after quitting or
    /// when a pre-existing instance is left running.
    /// </summary>
    private dynamic? _pptApp;
    private bool _disposed;
    private readonly OfficeDialogAutoResponder _dialogResponder;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// 当前文档是否检测到嵌入字体。仅供调用方给出提示，不影响转换行为本身。
    /// </summary>
    public bool HasEmbeddedFonts => EmbeddedFonts.Count > 0;
    public List<string> EmbeddedFonts { get; } = [];

    /// <summary>
    /// 文档声明了嵌入字体，且包内 ppt/embeddings/ 下存在 .ttf/.otf 字体文件。
    /// </summary>
    public bool HasRestrictedFonts { get; private set; }

    public PptConverter(ConversionOptions options)
    {
        _options = options;
        // The callback takes a fresh snapshot under the lock each time it is invoked, so the
        // responder sees processes added after construction.
        _dialogResponder = new OfficeDialogAutoResponder(() =>
        {
            lock (_ownedProcessIds) return _ownedProcessIds.ToArray();
        });
    }

    /// <summary>
    ///   生成不与已有文件冲突的输出路径。
    ///   冲突时在文件名（不含扩展名）后依次追加 _1、_2、_3…直到找到空闲名，避免覆盖已有文件。
    /// </summary>
    private string GetUniqueFilePath(string directory, string fileName)
    {
        var filePath = Path.Combine(directory, fileName);
        if (!File.Exists(filePath))
            return filePath;

        var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // Example: if deck_slide_001.png exists, deck_slide_001_1.png is tried, then
        // deck_slide_001_2.png, until a free name is found.
        var counter = 1;
        string newName;
        do
        {
            newName = $"{nameWithoutExt}_{counter}{ext}";
            counter++;
        } while (File.Exists(Path.Combine(directory, newName)));

        return Path.Combine(directory, newName);
    }

    /// <summary>
    /// 从 .pptx (OOXML) ZIP 包的 ppt/presentation.xml 里解析 &lt;p:embeddedFont&gt; 条目。
    /// </summary>
    private void DetectEmbeddedFonts(string inputPath)
    {
        try
        {
            if (!inputPath.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
                return; // .ppt (OLE2) 没有 presentation.xml 这种解析方式

            using var zip = System.IO.Compression.ZipFile.OpenRead(inputPath);
            var entry = zip.GetEntry("ppt/presentation.xml");
            if (entry is null)
                return;

            // DTDs are ignored and no resolver is set, so external references in the XML are not
            // followed.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using var stream = entry.Open();
            using var reader = XmlReader.Create(stream, settings);

            const string mainNs = "http://schemas.openxmlformats.org/presentationml/2006/main";
            while (reader.Read())
            {
                // Only elements in the PresentationML main namespace count, and the namespace
                // comparison ignores case.
                if (reader.NodeType == XmlNodeType.Element
                    && reader.LocalName == "embeddedFont"
                    && string.Equals(reader.NamespaceURI, mainNs, StringComparison.OrdinalIgnoreCase))
                {
                    var typeface = reader.GetAttribute("typeface");
                    // The typeface is trimmed both for the duplicate check and when stored.
                    if (!string.IsNullOrWhiteSpace(typeface) && !EmbeddedFonts.Contains(typeface.Trim()))
                    {
                        EmbeddedFonts.Add(typeface.Trim());
                    }
                }
            }

            // 检测包内 ppt/embeddings/ 下是否存在 .ttf/.otf 字体文件。
            var hasRestricted = zip.Entries.Any(e => e.FullName.StartsWith("ppt/embeddings/", StringComparison.OrdinalIgnoreCase)
                && (e.FullName.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || e.FullName.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)));
            // The flag needs both a font file under ppt/embeddings/ and at least one declared
            // embedded font, so stray font files alone do not set it.
            HasRestrictedFonts = hasRestricted && EmbeddedFonts.Count > 0;

            if (HasEmbeddedFonts)
            {
                // 这里只留诊断日志。
                DebugLog.Write(
                    $"[PPT嵌入字体] 检测到 {EmbeddedFonts.Count} 个嵌入字体：{string.Join("、", EmbeddedFonts)}。" +
                    "（含嵌入字体的 PPT 在打开时可能弹出\u201c只读方式打开/删除受限字体\u201d对话框；" +
                    "本工具以只读副本打开，不会损坏原文件。若弹窗阻塞，将触发超时保护）");
            }
        }
        catch (Exception ex)
        {
            // Any failure here, such as a corrupt ZIP, is only logged, so detection never stops
            // the conversion.
            DebugLog.Write("[PPT嵌入字体检测失败] " + ex.Message);
        }
    }

    /// <summary>
    ///   依次尝试 PowerPoint / WPS 演示的 ProgID，通过 CreateInstance 拉起实例；
    ///   全部失败时返回 null。
    /// </summary>
    private object? CreatePptApp()
    {
        // This snapshot, taken before any attempt, is the baseline; only PIDs absent from it are
        // claimed as owned.
        var before = SnapshotOfficeProcesses();
        foreach (var progId in PptProgIds)
        {
            try
            {
                var type = Type.GetTypeFromProgID(progId);
                if (type is null) continue;

                // CreateInstance 期间后台轮询进程快照，把新出现的 Office 进程
                // 登记进 _ownedProcessIds，视为本程序拉起的进程。
                var proberDone = new ManualResetEventSlim(false);
                // The prober polls every 300 ms until CreateInstance returns, and once more after
                // it, so a process that appears after the previous poll is still recorded.
                var proberTask = Task.Run(() =>
                {
                    bool done;
                    do
                    {
                        done = proberDone.Wait(300);
                        foreach (var pid in SnapshotOfficeProcesses())
                        {
                            // A process that was running before creation is never added, even if
                            // creation reused it.
                            if (!before.Contains(pid)) { lock (_ownedProcessIds) _ownedProcessIds.Add(pid); }
                        }
                    } while (!done);
                });
                // The instance is returned inside the try, so the finally signals and joins the
                // prober before the caller reads the owned set; the join waits at most 2 seconds.
                try { return Activator.CreateInstance(type); }
                finally { proberDone.Set(); try { proberTask.Wait(2000); } catch { /* 探针本身不致死 */ } }
            }
            catch { /* 某些机型下 GetTypeFromProgID 会失败，继续尝试其它 ProgID */ }
        }
        // Reached when every ProgID was missing or its creation threw.
        return null;
    }

    /// <summary>
    /// 返回当前系统里已存在的 PowerPoint / WPS(wpp) 进程 ID 快照。
    /// 用于区分「CreateInstance 前已有的进程」和「CreateInstance 之后出现的进程」。
    /// </summary>
    private HashSet<int> SnapshotOfficeProcesses()
    {
        var pids = new HashSet<int>();
        try
        {
            foreach (var name in _pptProcessNames)
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    // Reading Id can throw if the process exited after enumeration; that entry is
                    // then skipped.
                    try { pids.Add(p.Id); }
                    catch { /* 进程可能已退出 */ }
                }
            }
        }
        catch { /* 枚举失败时按空集处理 */ }
        return pids;
    }

    /// <summary>
    /// 对本程序拉起的 Office 进程的主窗口调用 ShowWindow(SW_HIDE)。
    /// </summary>
    private void HidePptWindow()
    {
        // Only owned processes are touched, so windows of sessions that existed before creation
        // stay visible.
        foreach (var pid in _ownedProcessIds)
        {
            try
            {
                var proc = Process.GetProcessById(pid);
                if (proc is null) continue;
                if (proc.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindow(proc.MainWindowHandle, SW_HIDE);
                }
            }
            catch { /* 进程可能已退出 */ }
        }
    }

    private void StartDialogWatcher()
    {
        _dialogResponder.Start();
    }

    private void StopDialogWatcher()
    {
        _dialogResponder.Stop();
    }

    /// <summary>
    ///   核心转换方法
    /// </summary>
    public bool Convert(string inputPath)
    {
        if (!File.Exists(inputPath))
            return false;
        DebugLog.Write($"[PPT转换器] AddWatermark = {_options.AddWatermark}");

        // The list is cleared on each call, so GetGeneratedImages reports only this conversion's
        // files.
        _generatedImages.Clear();
        DetectEmbeddedFonts(inputPath);

        dynamic? presentation = null;
        // 本次 CreateInstance 期间是否观察到新拉起的 Office 进程
        var ownsAppInstance = false;
        try
        {
            Directory.CreateDirectory(_options.OutputPath);
            // The responder runs before creation and opening, the steps that may block;
            // StopDialogWatcher in the finally block stops it on every exit path.
            _dialogResponder.Start();

            // 创建 PowerPoint 或 WPS 演示的 COM 实例。
            _pptApp = CreatePptApp();
            if (_pptApp is null)
                throw new InvalidOperationException("未安装 PowerPoint 或 WPS 演示软件");

            // _ownedProcessIds 非空 = 实例由本调用拉起，结束时才 Quit。
            ownsAppInstance = _ownedProcessIds.Count > 0;
            // If no new process appeared during creation, ownsAppInstance stays false and the
            // finally block only drops the reference instead of quitting that application.
            DebugLog.Write($"[PPT转换器] ownsAppInstance={ownsAppInstance}（Count={_ownedProcessIds.Count}）");

            // Visible 先于 DisplayAlerts 写入。
            try { _pptApp.Visible = msoFalse; } catch { /* 提前隐藏失败不致命 */ }
            try { _pptApp.DisplayAlerts = ppAlertsNone; }
            catch (Exception ex) { DebugLog.Write("[PPT DisplayAlerts失败] " + ex.Message); }

            // 隐藏本程序拉起的进程的主窗口
            try { HidePptWindow(); } catch { /* 不影响主流程 */ }

            var presentations = _pptApp.Presentations;

            // 打开 PPT/PPTX 文件
            // PowerPoint Open 参数: FileName, ReadOnly, Untitled, WithWindow
            // msoTrue = -1, msoFalse = 0
            presentation = presentations.Open(inputPath, msoTrue, msoFalse, msoFalse);

            // 打开后再设一次 Visible = 0
            try { _pptApp.Visible = msoFalse; } catch { /* 隐藏失败不致命 */ }

            // Convert slides to images
            var slideCount = (int)presentation.Slides.Count;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(inputPath);

            int maximum = LicenseGate.ClampPages(_options.MaxPages);
            // A clamped value of 0 means no limit; for example, a limit of 5 on a 12-slide deck
            // exports slides 1 to 5, while a limit of 20 exports all 12.
            var pagesToExport = maximum == 0 ? slideCount : Math.Min(maximum, slideCount);
            // 导出高度按幻灯片实际宽高比计算（4:3、16:9 等），宽度仍为 Dpi * 10
            var pageSetup = presentation.PageSetup;
            // Example: Dpi 96 gives a width of 960; a 16:9 slide has aspect 0.5625, so the height
            // is 540, and a 4:3 slide gives 720.
            var slideAspect = (double)pageSetup.SlideHeight / (double)pageSetup.SlideWidth;
            // The COM Slides collection is indexed from 1, so the loop runs from 1 to
            // pagesToExport inclusive.
            for (var i = 1; i <= pagesToExport; i++)
            {
                var slide = presentation.Slides[i];
                // D3 zero-pads the index (slide 7 becomes _slide_007), so names for the same
                // source sort in slide order up to 999 slides.
                var outputFileName = $"{fileNameWithoutExt}_slide_{i:D3}.{_options.Format}";
                var outputPath = GetUniqueFilePath(_options.OutputPath, outputFileName);
                // 导出参数: FileName, Filter, ScaleWidth, ScaleHeight
                slide.Export(outputPath, _options.Format.ToUpperInvariant(),
                    _options.Dpi * 10, // width in pixels
                    (int)Math.Round(_options.Dpi * 10 * slideAspect) // height, same aspect as the slide
                );

                // 仅在不拼图时才对单图施加水印。
                if (_options.AddWatermark && _options.Stitch?.Enabled != true)
                {
                    // PageIndex is zero-based while the loop index is one-based, hence i - 1.
                    WatermarkService.Instance.ApplyWatermark(outputPath, _options.Watermark,
                        new WatermarkContext { PageIndex = i - 1, PageCount = pagesToExport, SourceFileName = fileNameWithoutExt });
                }

                _generatedImages.Add(outputPath);

                // 逐页释放 slide 的 COM 引用。
                System.Runtime.InteropServices.Marshal.ReleaseComObject(slide);
            }

            return true;
        }
        catch (Exception ex)
        {
            DebugLog.Write("[PPT转换错误] " + ex.GetType().Name + ": " + ex.Message);
            // Any exception, including the missing-application case thrown above, is logged and
            // reported as false; images already exported stay on disk and in the list.
            return false;
        }
        finally
        {
            StopDialogWatcher();
            if (presentation is not null)
            {
                try { presentation.Close(); }
                catch { /* Close 抛 COMException 时，Release 仍能兜底 */ }
                // ReleaseComObject runs whether or not Close succeeded, so the presentation
                // reference is dropped either way.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(presentation);
            }

            if (ownsAppInstance)
            {
                QuitPowerPoint();
            }
            else
            {
                DebugLog.Write("[PPT转换器] 复用用户已存在的实例，跳过 QuitPowerPoint");
                // Only the reference is dropped, and the running application and its presentations
                // are left alone.
                _pptApp = null;
            }
        }
    }

    /// <summary>
    ///   获取所有生成的图片文件
    /// </summary>
    public List<string> GetGeneratedImages()
    {
        // Returns a sorted copy, so callers cannot change the internal list.
        return _generatedImages.OrderBy(f => f).ToList();
    }

    /// <summary>
    /// 关闭残留演示文稿并退出 PowerPoint 实例，最后清理本程序拉起的进程。
    /// 本次拉起的进程均已退出时跳过 COM 调用。
    /// </summary>
    private void QuitPowerPoint()
    {
        try
        {
            if (_pptApp is null) return;

            // If every owned process has already exited, there is nothing to quit, so the COM
            // calls are skipped; the finally block still resets the reference and clears the owned
            // set.
            if (!OwnedProcessesAlive())
            {
                DebugLog.Write("[PPT转换器] 本次拉起的 Office 进程均已退出，跳过 Quit 的 COM 调用");
                return;
            }

            // 先关闭残留的演示文稿。
            try
            {
                var leftover = _pptApp!.Presentations;
                var leftoverCount = (int)leftover.Count;
                // Closing runs from the highest index down, so removing an item does not shift the
                // indices still to be visited.
                for (var j = leftoverCount; j >= 1; j--)
                {
                    object doc = leftover[j];
                    ((dynamic)doc).Close();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(doc);
                }
            }
            catch (Exception cleanupEx)
            {
                DebugLog.Write("[PPT转换器] 关闭残留演示文稿失败（忽略）: " + cleanupEx.Message);
            }

            try { _pptApp!.Quit(); }
            catch (Exception quitEx) { DebugLog.Write("[PPT转换器] Quit 调用异常（忽略，由进程清理兜底）: " + quitEx.Message); }

            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(_pptApp); }
            catch { /* 释放失败忽略 */ }
        }
        finally
        {
            _pptApp = null;
            // The kill pass runs even when the checks above returned early or Quit threw, as the
            // backstop for an instance that did not exit.
            KillPowerPointProcesses();
        }
    }

    // 本次拉起的 Office 进程是否仍有存活的
    private bool OwnedProcessesAlive()
    {
        int[] pids;
        lock (_ownedProcessIds) pids = _ownedProcessIds.ToArray();
        foreach (var pid in pids)
        {
            try { if (!Process.GetProcessById(pid).HasExited) return true; }
            catch { /* 进程已经没了 */ }
        }
        return false;
    }

    private void KillPowerPointProcesses()
    {
        int[] pids;
        lock (_ownedProcessIds) pids = _ownedProcessIds.ToArray();
        foreach (var pid in pids)
        {
            try
            {
                var proc = Process.GetProcessById(pid);
                if (proc is null) continue;

                // 有主窗口的进程可能是用户自己打开的文档，跳过不杀。
                if (proc.MainWindowHandle != IntPtr.Zero)
                {
                    DebugLog.Write($"[PPT清理] 跳过有窗口进程 PID={pid}（疑似用户文档）");
                    continue;
                }
                // After Kill there is a bounded wait of up to 2 seconds; failures such as access
                // denied are swallowed for each process.
                proc.Kill();
                proc.WaitForExit(2000);
            }
            catch { /* 进程可能已退出或无权限杀 */ }
        }
        // The set is cleared afterwards even for skipped or surviving processes, so a later
        // conversion starts with no ownership.
        lock (_ownedProcessIds) _ownedProcessIds.Clear();
    }

    /// <summary>
    /// 退出 PowerPoint 实例、释放 COM 对象并清理本程序拉起的进程。
    /// </summary>
    public void Dispose()
    {
        // The flag makes repeated Dispose calls quit at most once, and QuitPowerPoint also returns
        // early when Convert already released the instance.
        if (!_disposed)
        {
            QuitPowerPoint();
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}
