using System.Text.Json;
using LensControlService.DeviceImages;
using LensControlService.DeviceImages.Data;
using LensControlService.Events;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.DeviceStructures;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The pictures of the devices, from the running service with the cloud stand-in.
/// </summary>
[Collection("PolyBus stand-in")]
public class DeviceImagesTests : ServiceClientTests, IClassFixture<RunningCloudService>
{
    private const string HeadsetLite = "PLT_0XAC29_SI2H0002";
    private readonly RunningCloudService service;

    public DeviceImagesTests(RunningCloudService service) : base(service)
    {
        this.service = service;
    }

    public static ProductImageData[] Images(DeviceSettingValueRead read) =>
        JsonSerializer.Deserialize<ProductImageData[]>(read.Setting.Value!.ToString()!)!;

    private DeviceSettingValueRead NextImages(string deviceId, string contains) =>
        Next<DeviceSettingValueRead>(e => e.DeviceId == deviceId && e.Setting.Name == "Product Images" && e.Setting.Value!.ToString()!.Contains(contains));

    private int ImageDownloads => service.CloudRequests.Downloads.Count(d => d.StartsWith("images/"));

    /// <summary>
    /// Another client, of the service as it runs now.
    /// </summary>
    private sealed class Client(RunningService service) : ServiceClientTests(service)
    {
        public DeviceSettingValueRead Images(string deviceId)
        {
            client.Send(new DeviceSettingValueRequested { DeviceId = deviceId, SettingName = "Product Images" });
            return Next<DeviceSettingValueRead>(e => e.DeviceId == deviceId && e.Setting.Name == "Product Images");
        }
    }

    [Fact]
    public async Task AnAttachedHeadsetsPicturesAreDownloadedOnePerFormFactorAndKeptAcrossARestart()
    {
        Control("attach usb-headset-2");
        var read = NextImages(HeadsetLite, "AC29-black-side.png");
        Assert.Equal(new[] { "HEADSET", "SIDE" }, Images(read).Select(i => i.Key).Order());
        Assert.All(Images(read), i => Assert.True(File.Exists(i.Url.Replace("media:///", "")), i.Url));
        Control("detach usb-headset-2");

        var downloads = ImageDownloads;
        await service.RestartAsync();
        using var restarted = new Client(service);
        Assert.Equal(read.Setting.Value!.ToString(), restarted.Images(HeadsetLite).Setting.Value!.ToString());
        Assert.Equal(downloads, ImageDownloads);

        // A picture that went missing is downloaded again when the headset comes back.
        var side = Images(read).Single(i => i.Key == "SIDE").Url.Replace("media:///", "");
        File.Delete(side);
        Control("attach usb-headset-2");
        Assert.True(SpinWait.SpinUntil(() => ImageDownloads == downloads + 1, TimeSpan.FromSeconds(15)));
        Assert.True(File.Exists(side), side);
        Control("detach usb-headset-2");
    }

    [Fact]
    public void TheEarCushionTypeTheHeadsetReportsChoosesItsPictures()
    {
        Control("attach usb-headset-2");
        // Pictures already on disk are not downloaded again, so they are asked for.
        client.Send(new DeviceSettingValueRequested { DeviceId = HeadsetLite, SettingName = "Product Images" });
        NextImages(HeadsetLite, "AC29-black-side.png");
        Control("setting usb-headset-2 Ear Cushion Type = \"ONEAR\"");
        Assert.EndsWith("AC29-black-onear.png", Assert.Single(Images(NextImages(HeadsetLite, "onear"))).Url);
        Control("detach usb-headset-2");
    }
}

/// <summary>
/// Without the cloud every device gets the placeholder picture.
/// </summary>
[Collection("PolyBus stand-in")]
public class CloudlessDeviceImagesTests(RunningService service) : ServiceClientTests(service), IClassFixture<RunningService>
{
    [Fact]
    public void AHeadsetGetsThePlaceholderPicture()
    {
        client.Send(new DeviceSettingValueRequested { DeviceId = Headset, SettingName = "Product Images" });
        var image = Assert.Single(DeviceImagesTests.Images(Next<DeviceSettingValueRead>(e => e.Setting.Name == "Product Images")));
        Assert.Equal(("HIGHEST_PRIORITY", "assets/no-device-image.svg"), (image.Key, image.Url));
    }
}

/// <summary>
/// The download's failure path, on the bus of the service composed in this process.
/// </summary>
[Collection("cloud messaging")]
public class DeviceImagesBusTests(CloudMessagingService service) : IClassFixture<CloudMessagingService>
{
    [Fact]
    public void APictureTheCloudLacksIsTriedAgainAsConfiguredThenReportedAsFailed()
    {
        var events = new RecordedEvents(service.Services.GetRequiredService<IBus>(), typeof(DownloadedImages));
        events.Start(CancellationToken.None);
        // A white headset, whose picture the cloud stand-in names but does not have.
        service.Publish(new DeviceAttached { Properties = new DeviceData { DeviceId = "PLT_0XAC28_WHITE1", Pid = "AC28", ColorCode = "white", DeviceType = DeviceType.Headset } });
        Assert.Empty(events.Next<DownloadedImages>(e => e.DeviceId == "PLT_0XAC28_WHITE1" && !e.Success).ProductImageData);
        // The first try and the three retries of appsettings.json.
        Assert.Equal(4, service.CloudRequests.Downloads.Count(d => d == "images/AC28-white.png"));
    }
}

public class ProductImageRulesTests
{
    private static ProductImageEdge Edge(string url, params string[] tags) => new()
    {
        Node = new ProductImageNode { Url = url, Tags = tags.Length == 0 ? null : tags.Select(t => t.Split('=')).Select(t => new ProductImageTag { Key = t[0], Value = t[1] }).ToList() }
    };

    private static ProductImages Catalog(params ProductImageEdge[] edges) => new() { Edges = [.. edges] };

    private static Dictionary<string, string> Chosen(ProductImages images, Color? color = null, EarCushionType? cushion = null) =>
        ProductImageServiceHelper.GetImagesWithTags(new ProductImageParam { ProductImages = images, ColorCode = color, EarCushionType = cushion })
            .ToDictionary(i => i.Key, i => i.Url);

    [Fact]
    public void PicturesAreChosenByCushionThenColourThenPriorityOnePerFormFactor()
    {
        var catalog = Catalog(
            Edge("front-2", "COLOR=black", "FORM_FACTOR=FRONT", "priority=2"),
            Edge("front-1", "COLOR=black", "FORM_FACTOR=front", "priority=1"),
            Edge("side-silver", "COLOR=silver", "FORM_FACTOR=SIDE"),
            Edge("front-onear", "COLOR=black", "FORM_FACTOR=FRONT", "EAR_CUSHION_TYPE=ONEAR", "priority=3"));

        // The lowest priority number wins each form factor.
        Assert.Equal(new Dictionary<string, string> { ["FRONT"] = "front-1" }, Chosen(catalog, Color.Black));
        // Grey takes silver before black.
        Assert.Equal(new Dictionary<string, string> { ["SIDE"] = "side-silver" }, Chosen(catalog, Color.Grey));
        // Only the pictures of the device's cushion, when it has any.
        Assert.Equal(new Dictionary<string, string> { ["FRONT"] = "front-onear" }, Chosen(catalog, Color.Black, EarCushionType.OnEar));
        Assert.Equal(new Dictionary<string, string> { ["FRONT"] = "front-1" }, Chosen(catalog, Color.Black, EarCushionType.OverEar));
        // A picture without a form factor is the one of highest priority; no colour takes all of them.
        Assert.Equal(new Dictionary<string, string> { ["HIGHEST_PRIORITY"] = "plain", ["SIDE"] = "side-silver" },
            Chosen(Catalog(Edge("plain"), Edge("side-silver", "COLOR=silver", "FORM_FACTOR=SIDE"))));
    }
}
