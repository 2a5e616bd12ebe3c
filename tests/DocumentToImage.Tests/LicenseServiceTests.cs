using DocumentToImage.Services;
using Xunit;

namespace DocumentToImage.Tests;

public class LicenseServiceTests
{
    private static string KeyFile => Path.Combine(AppPaths.DataRoot, "license.key");

    [Fact]
    public void Fresh_install_is_trial_with_the_trial_limits()
    {
        var license = LicenseService.Instance;
        Assert.False(license.IsLicensed);
        Assert.Equal(LicenseStatus.NotActivated, license.Status);
        Assert.True(LicenseGate.IsTrial);
        Assert.False(LicenseGate.IsDirectoryImportAllowed);
        Assert.Equal(5, LicenseGate.MaxFilesPerBatch);
        Assert.Equal(5, LicenseGate.MaxPagesPerFile);
        Assert.Equal(SyncOutcome.Unreachable, license.RefreshAsync().Result);
    }

    [Theory]
    [InlineData("", LicenseStatus.NotActivated, null)]
    [InlineData("   ", LicenseStatus.NotActivated, null)]
    [InlineData("P2I1.bm90LWpzb24.c2ln", LicenseStatus.Invalid, null)]
    [InlineData("hello world", LicenseStatus.Invalid, null)]
    [InlineData("INV-7H2K-9QXM", LicenseStatus.Invalid, SyncOutcome.InviteNotLicense)]
    [InlineData("ABCD-EFGH-JKMN-PQRS", LicenseStatus.Invalid, SyncOutcome.InviteNotLicense)]
    public async Task Activating_a_key_that_fails_local_checks_stores_nothing(string key, LicenseStatus expected, SyncOutcome? outcome)
    {
        var status = await LicenseService.Instance.ActivateAsync(key);

        Assert.Equal(expected, status);
        Assert.Equal(outcome, LicenseService.Instance.LastSyncOutcome);
        Assert.False(LicenseService.Instance.IsLicensed);
        Assert.False(File.Exists(KeyFile));
    }
}
