namespace DocumentToImage.Services;

/// <summary>最终用户许可协议正文（简体中文 / English）。</summary>
public static class EulaText
{
    /// <summary>
    /// Only the exact string "zh-CN" selects Chinese. Null, "zh-cn" and every other code get
    /// English, the same rule LanguageService.IsChinese applies.
    /// </summary>
    public static string Get(string? lang) => lang == "zh-CN" ? Chinese : English;

    /// <summary>
    /// The trial limits of 5 pages and 5 files are literal text in both versions, not read from
    /// LicenseGate, so they must be edited by hand here if the limits change.
    /// </summary>
    private const string Chinese =
        "1. 授权：本软件按\"试用 + 激活\"方式提供。未激活时为试用版，每个文件最多转换 5 页、单次最多 5 个文件、不支持按目录导入；激活后解除这些限制。\n\n" +
        "2. 激活码：激活码仅供购买者本人使用，每个授权可登记的设备数有上限。不得转售、公开传播或绕过授权校验。\n\n" +
        "3. 联网：激活与检查更新时，本软件会把激活码、机器码（硬件序列号的摘要）和版本号发送到出品方服务器。转换全程在本地完成，文档内容不会上传。\n\n" +
        "4. Office：转换 Word、PowerPoint 文件需要本机已安装 Microsoft Office 或 WPS。\n\n" +
        "5. 免责：本软件按\"现状\"提供。因使用本软件造成的数据丢失或其它损失，出品方在法律允许的范围内不承担责任。\n\n" +
        "6. 终止：违反本协议时授权自动终止，出品方可撤销相应激活码。";

    private const string English =
        "1. License: the software is offered as a trial plus activation. Until activated it runs as a trial: at most 5 pages per file, at most 5 files per batch, and no folder import. Activation removes these limits.\n\n" +
        "2. License keys: a key is for the purchaser's own use, and each license may register a limited number of devices. Do not resell or publish a key or bypass the license check.\n\n" +
        "3. Network: when activating and checking for updates, the software sends the license key, a machine code (a digest of hardware serials) and its version to the vendor's server. Conversion runs entirely on this computer; document contents are never uploaded.\n\n" +
        "4. Office: converting Word and PowerPoint files requires Microsoft Office or WPS on this computer.\n\n" +
        "5. Disclaimer: the software is provided \"as is\". To the extent the law allows, the vendor is not liable for data loss or other damage caused by its use.\n\n" +
        "6. Termination: the license ends automatically if this agreement is breached, and the vendor may revoke the key.";
}
