namespace License.Core;

/// <summary>授权策略：一个授权可激活的设备数量上限。</summary>
public static class LicensePolicy
{
    /// <summary>每个授权的设备上限。</summary>
    public const int MaxDevicesPerLicense = 5;
}
