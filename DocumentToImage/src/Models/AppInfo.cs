namespace DocumentToImage.Models;

/// <summary>产品站点地址。环境变量 PAGE2IMAGE_SERVER_URL 可改指别的服务器（如本机的替身服务）。</summary>
public static class AppInfo
{
    private const string DefaultServerBaseUrl = "https://www.docimage.example";

    public static string ServerBaseUrl
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("PAGE2IMAGE_SERVER_URL");
            return string.IsNullOrWhiteSpace(overridden) ? DefaultServerBaseUrl : overridden.Trim();
        }
    }

    public static string PurchaseUrl => $"{ServerBaseUrl.TrimEnd('/')}/purchase";
}
