/*
 * Tests the licence service and gate on a fresh install. No activation means the trial, with 5
 * files per batch, 5 pages per file and no folder import. Keys that fail local checks leave no key
 * file behind. The gate gives the converter a capped copy of the options and leaves the caller's
 * object untouched.
 */
using DocumentToImage.Models;
using DocumentToImage.Services;
using Xunit;

namespace DocumentToImage.Tests;

public class LicenseServiceTests
{
    /// <summary>
    /// If this file does not exist after activation, nothing was stored.
    /// </summary>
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
        // In this test setup a refresh is expected to report Unreachable.
        Assert.Equal(SyncOutcome.Unreachable, license.RefreshAsync().Result);
    }

    /// <summary>
    /// Blank keys stay NotActivated. Malformed text and a P2I1 code whose parts do not verify
    /// become Invalid without any sync outcome. The two dash-grouped forms are taken as invite
    /// codes, so the status is Invalid and LastSyncOutcome is InviteNotLicense.
    /// </summary>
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

    [Fact]
    public void Trial_gate_caps_pages_and_hands_the_converter_a_copy_of_the_options()
    {
        // Under the trial, 0 maps to the cap of 5, 3 stays 3 and 12 is cut to 5.
        Assert.Equal(5, LicenseGate.ClampPages(0));
        Assert.Equal(3, LicenseGate.ClampPages(3));
        Assert.Equal(5, LicenseGate.ClampPages(12));

        var watermark = new WatermarkOptions { Enabled = false };
        var stitch = new StitchOptions { Enabled = true };
        var options = new ConversionOptions { OutputPath = "out", MaxPages = 50, AddWatermark = true, Watermark = watermark, Stitch = stitch };
        var gated = LicenseGate.Apply(options);

        Assert.Equal(5, gated.MaxPages);
        // AddWatermark is requested but comes back false, because the watermark options themselves
        // are disabled.
        Assert.False(gated.AddWatermark);
        // The nested watermark and stitch objects are copied, and the caller's MaxPages stays at
        // 50.
        Assert.NotSame(watermark, gated.Watermark);
        Assert.NotSame(stitch, gated.Stitch);
        Assert.True(gated.Stitch!.Enabled);
        Assert.Equal(50, options.MaxPages);

        watermark.Enabled = true;
        // Once the caller's watermark options are enabled, a fresh Apply lets AddWatermark
        // through.
        Assert.True(LicenseGate.Apply(options).AddWatermark);
    }
}
