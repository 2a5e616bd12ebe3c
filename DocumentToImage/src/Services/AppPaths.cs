namespace DocumentToImage.Services;

/// <summary>程序数据目录：当前用户的本地应用数据下的 DocumentToImage 文件夹。</summary>
public static class AppPaths
{
    public static string DataRoot
    {
        get
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DocumentToImage");
            Directory.CreateDirectory(root);
            return root;
        }
    }
}
