/*
 * Saves settings through the shared config service, then reads config.json back directly and
 * checks that the values, the window position and the per-kind watermark opacities persisted. It
 * also checks that a language change switches the texts and raises LanguageChanged once per real
 * change.
 */
using System.Text.Json;
using DocumentToImage.Models;
using DocumentToImage.Services;
using Xunit;

namespace DocumentToImage.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_are_saved_to_config_json_and_read_back()
    {
        var service = ConfigService.Instance;
        var cfg = service.Config;
        cfg.SelectedDpi = 300;
        cfg.SelectedFormat = "jpg";
        cfg.Language = "en-US";
        cfg.Stitch.Enabled = true;
        cfg.Stitch.Layout = StitchLayout.Custom;
        // Active follows Kind, so the opacity set next lands in ImageSettings while TextSettings
        // keeps 0.35.
        cfg.Watermark.Kind = WatermarkKind.Image;
        cfg.Watermark.Active.Opacity = 0.8;
        service.SaveWindowPosition(10, 20, 800, 600, maximized: true);
        service.SetStartWithWindows(true);   // no registry here: fails quietly

        var saved = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(Path.Combine(AppPaths.DataRoot, "config.json")))!;

        Assert.Equal(300, saved.SelectedDpi);
        Assert.Equal("jpg", saved.SelectedFormat);
        Assert.Equal("en-US", saved.Language);
        Assert.Equal(StitchLayout.Custom, saved.Stitch.Layout);
        Assert.Equal(0.8, saved.Watermark.ImageSettings.Opacity);
        Assert.Equal(0.35, saved.Watermark.TextSettings.Opacity);
        // The tuple compares all five window values, including the maximized flag, in one
        // assertion.
        Assert.Equal((10d, 20d, 800d, 600d, true), service.GetWindowPosition());
        Assert.False(service.IsStartWithWindowsEnabled());
    }

    [Fact]
    public void Switching_language_changes_the_texts_and_raises_LanguageChanged()
    {
        var lang = LanguageService.Instance;
        // Setting zh-CN before subscribing makes the later switch to en-US a real change that is
        // counted exactly once.
        lang.CurrentLanguage = "zh-CN";
        int raised = 0;
        EventHandler handler = (_, _) => raised++;
        lang.LanguageChanged += handler;
        try
        {
            lang.CurrentLanguage = "en-US";
            Assert.Equal(1, raised);
            Assert.Equal("Start Conversion", lang.StartConvert);
            Assert.Contains("max 5 pages per file", lang.TrialNotice);

            // Setting the current language again is expected not to raise the event.
            lang.CurrentLanguage = "en-US";
            Assert.Equal(1, raised);

            lang.CurrentLanguage = "zh-CN";
            Assert.Equal("开始转换", lang.StartConvert);
            Assert.Equal(2, raised);
        }
        finally
        {
            // The service is shared by all tests, so the handler is removed even when an assertion
            // fails.
            lang.LanguageChanged -= handler;
        }
    }
}
