/*
 * Builds the third-party notice text by putting a Chinese or English heading in front of one fixed
 * component list, and gives a matching version heading line.
 */
namespace DocumentToImage.Services;

/// <summary>随程序分发的第三方组件及其许可。</summary>
public static class OpenSourceNoticesText
{
    /// <summary>
    /// Only the exact string zh-CN selects Chinese; null, en-US or any other value gets the English
    /// heading.
    /// </summary>
    public static string Get(string? lang) => (lang == "zh-CN" ? "本软件使用了以下开源组件：\n\n" : "This software uses the following open-source components:\n\n") + Components;

    public static string VersionLine(bool isChinese) => isChinese ? "Page2Image v2.4.0 · 第三方组件清单" : "Page2Image v2.4.0 · third-party components";

    private const string Components =
        "PDFium (bblanchon.PDFium.Win32 binaries)\n  Copyright The PDFium Authors. BSD-3-Clause; package Apache-2.0.\n\n" +
        "CommunityToolkit.Mvvm\n  Copyright .NET Foundation and Contributors. MIT License.\n\n" +
        "System.Management\n  Copyright .NET Foundation and Contributors. MIT License.\n\n" +
        ".NET Runtime, WPF and Windows Forms\n  Copyright .NET Foundation and Contributors. MIT License.";
}
