using System.Text.Json;
using DocumentToImage.Models;

namespace DocumentToImage.Services;

/// <summary>用户设置：DataRoot\config.json 的读写，以及开机自启动（当前用户 Run 键）。</summary>
public sealed class ConfigService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Page2Image";

    private static readonly Lazy<ConfigService> LazyInstance = new(() => new ConfigService());
    public static ConfigService Instance => LazyInstance.Value;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string ConfigPath => Path.Combine(AppPaths.DataRoot, "config.json");

    public AppConfig Config { get; }

    private ConfigService()
    {
        Config = Load();
    }

    private static AppConfig Load()
    {
        try
        {
            var json = SecureLocalStore.Read(ConfigPath);
            if (json is not null)
                return JsonSerializer.Deserialize<AppConfig>(json, Json) ?? new AppConfig();
        }
        catch (Exception ex)
        {
            DebugLog.Write("[配置] 读取 config.json 失败，使用默认设置: " + ex.Message);
        }
        return new AppConfig();
    }

    /// <summary>写入 config.json（经 SecureLocalStore：先写临时文件再替换，失败记日志）。</summary>
    public void Save() => SecureLocalStore.Write(ConfigPath, JsonSerializer.Serialize(Config, Json));

    /// <summary>上次保存的窗口位置；从未保存过返回 null。</summary>
    public (double Left, double Top, double Width, double Height, bool Maximized)? GetWindowPosition()
    {
        var w = Config.Window;
        if (w is null) return null;
        return (w.Left, w.Top, w.Width, w.Height, w.Maximized);
    }

    public void SaveWindowPosition(double left, double top, double width, double height, bool maximized = false)
    {
        Config.Window = new WindowPlacement { Left = left, Top = top, Width = width, Height = height, Maximized = maximized };
        Save();
    }

    /// <summary>已激活（含宽限期）。</summary>
    public bool IsRegistered() => LicenseService.Instance.IsLicensed;

    public bool ShouldAddWatermark() => LicenseGate.AllowWatermark && Config.Watermark.Enabled;

    public bool IsStartWithWindowsEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(RunValueName) is string;
        }
        catch (Exception ex)
        {
            DebugLog.Write("[配置] 读取开机自启动失败: " + ex.Message);
            return false;
        }
    }

    public void SetStartWithWindows(bool enabled)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled)
                key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
            else
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            DebugLog.Write("[配置] 设置开机自启动失败: " + ex.Message);
        }
    }
}
