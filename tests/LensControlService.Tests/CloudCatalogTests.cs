/*
 * Starts the whole service with a recorded cloud endpoint and checks catalog data, firmware
 * matching, the Bluetooth remote image cache and call usage. Input goes through the base class's
 * control file and client socket, and results are awaited with Next. Many checks look for text in
 * the Variables of the recorded requests. A restart check counts the requests made so far, then
 * examines only those that come after.
 */
using System.Diagnostics;
using LensControlService.Events;
using LensControlService.Utilities;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The catalog jobs of the service from its start, with the cloud stand-in answering.
/// </summary>
[Collection("PolyBus stand-in")]
public class CloudCatalogTests : ServiceClientTests, IClassFixture<RunningCloudService>
{
    /// <summary>
    /// Kept with its own type so the tests can reach CloudRequests, DataPath and StartAsync.
    /// </summary>
    private readonly RunningCloudService service;

    public CloudCatalogTests(RunningCloudService service) : base(service)
    {
        this.service = service;
    }

    /// <summary>
    /// Looks only at requests recorded from index after onward; with after = 12, for example, the
    /// first twelve are skipped.
    /// </summary>
    private bool CloudWasAsked(string variables, int after = 0) =>
        service.CloudRequests.Requests.Skip(after).Any(r => r.Variables.Contains(variables));

    [Fact]
    public void AnAttachedHeadsetTakesItsNameLinksImagesAndSupportStateFromTheCatalog()
    {
        Control("attach usb-headset-2");
        // Waits for the update that carries the catalog name, so the properties checked are those
        // set after the catalog answered.
        var device = Next<DeviceUpdated>(e => e.Properties.ProductName == "Catalog Headset AC29").Properties;
        Assert.EndsWith("/docs/AC29/quick-start.pdf", device.ProductQuickStartUrl);
        Assert.Contains(device.ProductImages.Edges, e => e.Node.Url.EndsWith("/images/AC29-black.png"));
        // A missing launch date throws at .Value instead of failing an assertion.
        Assert.Equal(2099, device.HardwareModel.LaunchDate!.Value.Year);
        Assert.Equal(DeviceSupportState.Prerelease, device.SupportData.State);

        client.Send(new DeviceSettingValueRequested { DeviceId = device.DeviceId, SettingName = "Quick Start URL" });
        // A single-setting read must return the same URL as the device properties, compared as
        // text.
        Assert.Equal(device.ProductQuickStartUrl, Next<DeviceSettingValueRead>(e => e.Setting.Name == "Quick Start URL").Setting.Value?.ToString());
        client.Send(new DeviceSettingsRequested { DeviceId = device.DeviceId });
        // The attach made a read of its own (036) before the catalog answered; the one asked for has the image.
        Next<DeviceSettingsRead>(e => e.DeviceId == device.DeviceId
            && e.Settings.Single(s => s.Name == "Product Images").Value?.ToString()?.Contains("AC29-black.png") == true);

        // Detaching leaves the shared fixture without usb-headset-2 for the next test.
        Control("detach usb-headset-2");
        Next<DeviceDetached>(e => e.Properties.DeviceId == device.DeviceId);
    }

    [Fact]
    public void TheCloudMatchesTheFirmwareVersionAndListsItsLanguages()
    {
        Assert.True(SpinWait.SpinUntil(() => Device("SI2H0001").FirmwareVersion == "1.4.2.142", Wait));
        Assert.True(SpinWait.SpinUntil(() => CloudWasAsked("\"version\":\"1.4.2.142\""), Wait));

        // German is among the languages listed for that firmware and Thai is not, so only the
        // first update reports success.
        Assert.True(Update(Headset, "Language Selection", "German").Status);
        Assert.False(Update(Headset, "Language Selection", "Thai").Status);
    }

    [Fact]
    public void TheBluetoothRemoteImageIsAskedOnceThenComesFromTheMemoryCache()
    {
        for (var read = 0; read < 2; read++)
        {
            client.Send(new DeviceSettingValueRequested { DeviceId = Headset, SettingName = "Bluetooth Remote Device Image" });
            Assert.EndsWith("/images/bluetooth-remote.png", Next<DeviceSettingValueRead>(e => e.Setting.Name == "Bluetooth Remote Device Image").Setting.ValueString);
        }

        // Exactly one matching request across both reads, so the second read is answered without
        // asking the cloud.
        Assert.Single(service.CloudRequests.Requests, r => r.Variables.Contains("\"hardwareProductId\":\"Bluetooth Remote\""));
    }

    [Fact]
    public async Task TheCatalogDataIsKeptAcrossARestart()
    {
        Assert.True(SpinWait.SpinUntil(() => Device("SI2H0001").ProductName == "Catalog Headset AC28", Wait));
        // A fresh temp folder receives a copy of the stored data, so the second service starts
        // from it without sharing files with the first.
        var dataPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data");
        Directory.CreateDirectory(dataPath);
        foreach (var file in Directory.GetFiles(service.DataPath))
        {
            File.Copy(file, Path.Combine(dataPath, Path.GetFileName(file)));
        }

        // Requests recorded before the restart are skipped by the checks below.
        var asked = service.CloudRequests.Requests.Count;
        var restarted = await service.StartAsync(dataPath);
        try
        {
            // The firmware is matched anew at each start, and its languages asked once the catalog step is done.
            Assert.True(SpinWait.SpinUntil(() => CloudWasAsked("\"id\":\"AC28\",\"version\":\"1.4.2.142\"", asked), Wait));
            // The device's pictures (038) are asked again, its catalog data is not.
            Assert.False(service.CloudRequests.Requests.Skip(asked).Any(r => r.Variables.Contains("\"hardwareProductId\":\"AC28\"") && r.Query.Contains("metadata")));
        }
        finally
        {
            // Stopping in finally ends the second service even when an assertion fails.
            await RunningService.StopAsync(restarted);
        }
    }

    [Fact]
    public void CallUsageOfATenantTokenCoversTheSevenWholeDaysBeforeToday()
    {
        client.Send(new GetCallUsageRequested { TenantToken = "tenant-token-contoso-7a1d5c2e4b1f4e0a", TenantId = "7a1d5c2e-4b1f-4e0a-9c3d-000000000a01" });
        var usage = Next<CallUsageRetrieved>();
        Assert.True(usage.IsSuccess);
        var teams = usage.CallDurationByApp.Single(a => a.AppName == "Microsoft Teams");
        // 7 days × 1800 s gives 12600 s.
        Assert.Equal(7 * 1800, teams.TotalSeconds);
        // If the UTC date is D, the series runs from D−7 at midnight to D−1, and the request's end
        // is D−1 23:59:59Z.
        Assert.Equal(DateTime.UtcNow.Date.AddDays(-7), teams.TimeSeries[0].DateTime.ToUniversalTime());
        Assert.Equal(DateTime.UtcNow.Date.AddDays(-1), teams.TimeSeries[^1].DateTime.ToUniversalTime());
        Assert.Contains(service.CloudRequests.Requests, r => r.Fields == "tenant" && r.Authorization!.StartsWith("Bearer ")
            && r.Variables.Contains($"\"end\":\"{DateTime.UtcNow.Date.AddSeconds(-1):yyyy-MM-ddTHH:mm:ss}Z\""));
    }

    [Fact]
    public void CallUsageWithoutACredentialOrTenantFails()
    {
        // Both a missing token and a whitespace-only tenant id must fail.
        client.Send(new GetCallUsageRequested { TenantId = "7a1d5c2e-4b1f-4e0a-9c3d-000000000a01" });
        Assert.False(Next<CallUsageRetrieved>().IsSuccess);
        client.Send(new GetCallUsageRequested { TenantToken = "tenant-token-contoso-7a1d5c2e4b1f4e0a", TenantId = " " });
        Assert.False(Next<CallUsageRetrieved>().IsSuccess);
    }
}
