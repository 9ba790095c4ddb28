/*
 * Runs the service end to end in this process, against a cloud server built by CloudServer.Build
 * on a loopback port. CloudMessagingService starts that server, builds the service host through
 * ServiceStart with every path inside its own temporary folder and every endpoint on the server,
 * records bus events, and then publishes what the machine reports. The tests drive the service in
 * three ways: by publishing events and waiting for recorded ones, by appending lines to the
 * control file that the device side reads, and by posting cloud-to-device messages and polling the
 * server's /test endpoints for what the app sent. Each test class shares one fixture across all of
 * its tests, so each test starts by registering again or by calling Forget. The two classes share
 * the "cloud messaging" collection, and RoomMessagingService changes only the client context.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cloud;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The service as its start composes it, in this process, so that a test can publish in place of
/// what 024 collects of this machine; with the cloud stand-in, and the device stand-in on files of its own.
/// One runs at a time (the collection), as the device stand-in and the client context are the
/// process's.
/// </summary>
public class CloudMessagingService : IAsyncLifetime
{
    /// <summary>
    /// Used as the hub device id in every /test/devices path, in each registration request, and as
    /// the ApplicationId in the system information published at start.
    /// </summary>
    public const string ApplicationId = "app-1";
    /// <summary>
    /// A new temporary directory for each fixture instance; the control and action files, the
    /// shutdown script and all the configured data and log paths live in it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    public string ControlFile => Path.Combine(Folder, "PolyBus.control");
    public string ShutdownLog => Path.Combine(Folder, "shutdown.log");
    /// <summary>
    /// Replaced in InitializeAsync by a client whose base address is the started cloud server.
    /// </summary>
    public HttpClient Cloud { get; private set; } = new();
    public RequestLog CloudRequests => cloud!.Services.GetRequiredService<RequestLog>();
    /// <summary>
    /// Read in InitializeAsync before the host is built, and restored to VANILLA in DisposeAsync,
    /// because ClientContext is process-wide.
    /// </summary>
    protected virtual ClientContext Context => ClientContext.VANILLA;
    public IServiceProvider Services => host!.Services;
    private WebApplication? cloud;
    private IHost? host;
    private RecordedEvents? events;

    public async Task InitializeAsync()
    {
        // What the start detects here (no room or desktop file); set, so that the room file another
        // test writes for a moment can't make this process a room.
        GlobalConstants.ClientContext = Context;
        // Port 0 lets the system pick a free port, so the real address is known only after
        // StartAsync, from cloud.Urls.
        cloud = CloudServer.Build(["--urls", "http://127.0.0.1:0", "--TokenLifetimeSeconds", "62"]);
        await cloud.StartAsync();
        string url = cloud.Urls.Single();
        Cloud = new HttpClient { BaseAddress = new Uri(url) };
        // The device stand-in reads them from the process's own environment.
        setenv("POLYBUS_CONTROL_FILE", ControlFile, 1);
        // libc's setenv changes the native environment of the process; the third argument, 1,
        // replaces a value left by an earlier fixture.
        setenv("POLYBUS_ACTIONS_FILE", Path.Combine(Folder, "PolyBus.actions.log"), 1);
        // The script appends its arguments to ShutdownLog; Shutdown:Command points at it, so a
        // restart of this computer leaves a line such as "-r now" in that log instead of
        // restarting the machine.
        File.WriteAllText(Path.Combine(Folder, "shutdown.sh"), $"#!/bin/sh\necho \"$@\" >> '{ShutdownLog}'\n");
        // 0b111_101_101 is mode 0755: the owner can read, write and execute, everyone else can
        // read and execute, which lets the service run the script.
        File.SetUnixFileMode(Path.Combine(Folder, "shutdown.sh"), (UnixFileMode)0b111_101_101);
        // Composed as the service's start composes it, with overrides on top: every path is inside
        // Folder, every endpoint is on the cloud server, and the intervals are short (GraphQL
        // retry window 0.002 h = 7.2 s, registration retry 1 s, policy loop 1 s, policy response
        // timeout 3 s). The secondary telemetry endpoint is filtered to
        // DeviceInfo.deviceInfoUpdate.
        host = Host.CreateDefaultBuilder()
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureHostConfiguration(configuration => configuration.AddInMemoryCollection(ServiceStart.Constants))
            .ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Constants:ProgramDataPath"] = Folder,
                ["Constants:ServiceProgramDataPath"] = Path.Combine(Folder, "data"),
                ["Constants:ServiceLogsProgramDataPath"] = Path.Combine(Folder, "logs"),
                ["Constants:ValnenexLensRoomLogsProgramDataPath"] = Path.Combine(Folder, "room-logs"),
                ["Constants:DevicesDataLogsPath"] = Path.Combine(Folder, "devices"),
                ["Constants:DfuProgramDataPath"] = Path.Combine(Folder, "dfu"),
                ["Lens:GraphQlEndpoint"] = url + "/graphql",
                ["Lens:GraphQlRetryWindowInHours"] = "0.002",
                ["Lens:GlobalDeviceEndpoint"] = url,
                ["Lens:AuthTokenEndpoint"] = url + "/oauth/token",
                ["Lens:DeviceRegistrationRetryIntervalInSeconds"] = "1",
                ["Lens:PolicyRegistration:LoopIntervalInSeconds"] = "1",
                ["Lens:PolicyRegistration:ResponseTimeoutInSeconds"] = "3",
                ["TelemetryForwarder:Enabled"] = "true",
                ["TelemetryForwarder:SecondaryEndpoint"] = url + "/telemetry/secondary",
                ["TelemetryForwarder:MessageTypeFilters:0"] = "DeviceInfo.deviceInfoUpdate",
                ["Shutdown:Command"] = Path.Combine(Folder, "shutdown.sh"),
                ["Dfu:SilentUpdateInitialDelayInSeconds"] = "3600",
                ["ImageDownloader:RetryDownloadImageDelayInMinutes"] = "0.001",
            }))
            .ConfigureLogging(logging => logging.ClearProviders())
            .ConfigureServices(ServiceStart.ConfigureServices)
            .Build();
        // These are the event types handed to RecordedEvents; every type that these tests wait for
        // with Next or check with Any is in this list, so a newly awaited type has to be added
        // here.
        events = new RecordedEvents(host.Services.GetRequiredService<IBus>(), new[] { typeof(LensCloudRegistrationComplete), typeof(LensCloudRegistrationTerminated), typeof(UserLoggedIn), typeof(ErrorOccurred),
                     typeof(DeviceRebootRequested), typeof(DeviceResetRequested), typeof(MtrOnboardingStatusChanged), typeof(DevicePolicyUpdateReceived),
                     typeof(ScheduleDfuRequested), typeof(ClientLogFilesNeeded), typeof(DeviceSettingUpdateRequested),
                     typeof(MtrSettingUpdateRequested), typeof(TelemetryConfigurationRequested), typeof(TelemetryZooEntityUpdateRequested),
                     typeof(GetJWTForTenantTokenResponse), typeof(CurrentUserCredentialsUpdated), typeof(UserLoggedOut), typeof(DeviceSettingsRead), typeof(MtrSettingValueRequested), typeof(NetworkInformationCollected) });
        await host.StartAsync();
        events.Start(CancellationToken.None);
        // Once 024 has reported this machine (its last report), a machine with the ids and addresses the tests name.
        Next<NetworkInformationCollected>();
        // BiosSerialNumber "BIOS-1" is the linkedDeviceId that later tests use to address this
        // computer itself.
        Publish(new SystemInformationCollected { SystemInformation = new SystemInformationData { ApplicationId = ApplicationId, SystemName = "desk-1", DeviceName = "desk-1", BiosSerialNumber = "BIOS-1" } });
        // The tests expect this address back in the DeviceInfo.networkInfo message.
        Publish(new NetworkInformationCollected { Interfaces = [new NetworkInterfaceData { Ipv4Address = "192.0.2.10", ConnectionType = "Ethernet" }] });
        // The tests expect this address back as "pip" in the hub device's twin.
        Publish(new PublicIpAddressCollected { PublicIp = "198.51.100.7" });
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public void Publish<T>(T e) where T : IEvent => events!.Publish(e);

    public T Next<T>(Func<T, bool>? match = null) where T : IEvent => events!.Next(match);

    public bool Any<T>(Func<T, bool> match) where T : IEvent => events!.Any(match);

    public void Forget() => events!.Forget();

    /// <summary>
    /// A client-credentials grant posted as a form to the server's /oauth/token; it returns the
    /// access_token field and throws if the answer lacks it.
    /// </summary>
    public async Task<string> JwtAsync() =>
        (await (await Cloud.PostAsync("/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = "lens-desktop-alice", ["client_secret"] = "alice-secret-7f3a9c"
        }))).Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!.GetValue<string>();

    /// <summary>
    /// Registers the desktop app for the user and waits until its hub link is up.
    /// </summary>
    public async Task RegisterAsync()
    {
        Forget();
        // RegisterAsync calls Forget before publishing, so the registration it waits for is a new
        // one and not one recorded by an earlier test sharing the fixture.
        Publish(new RegisterEndUserApplicationRequested { JWT = await JwtAsync(), ApplicationId = ApplicationId, ProxyAgentVersion = "1.0.0" });
        Next<LensCloudRegistrationComplete>();
    }

    /// <summary>
    /// The device-to-cloud messages of the app's hub device that match, waiting for one.
    /// </summary>
    public JsonNode Sent(Func<JsonNode, bool> match)
    {
        // Polls the app's device-to-cloud list every 100 ms for up to 15 s; entries that are not
        // JSON objects are skipped before match sees them, and if nothing matches the assertion
        // message shows the last list read.
        JsonNode? found = null;
        JsonArray sent = [];
        Assert.True(SpinWait.SpinUntil(() =>
        {
            Thread.Sleep(100);
            sent = Cloud.GetFromJsonAsync<JsonArray>($"/test/devices/{ApplicationId}/d2c").Result!;
            found = sent.FirstOrDefault(m => m is JsonObject && match(m!));
            return found != null;
        }, TimeSpan.FromSeconds(15)), "no such message to the cloud in " + sent.ToJsonString());
        return found!;
    }

    /// <summary>
    /// Sends a cloud message to the app and returns the answer it sent with the same frame id.
    /// </summary>
    public async Task<JsonNode> AskAsync(string name, object? payload = null)
    {
        // A new frame id lets the answer be found in the device-to-cloud list, which also holds
        // earlier tests' messages.
        string frameId = Guid.NewGuid().ToString();
        await SendToDeviceAsync(new { name, frameId, status = new { code = 200 }, payload });
        return Sent(m => (string?)m["frameId"] == frameId);
    }

    public string ActionLog => File.ReadAllText(Path.Combine(Folder, "PolyBus.actions.log"));

    /// <summary>
    /// EnsureSuccessStatusCode throws if the server refuses to queue the message, so a test never
    /// waits on a message that was not delivered.
    /// </summary>
    public async Task SendToDeviceAsync(object message) =>
        (await Cloud.PostAsJsonAsync($"/test/devices/{ApplicationId}/c2d", message)).EnsureSuccessStatusCode();

    /// <summary>
    /// Stops the service host before the cloud server goes away, then restores the process-wide
    /// ClientContext, which RoomMessagingService sets to MTR.
    /// </summary>
    public async Task DisposeAsync()
    {
        await host!.StopAsync();
        host.Dispose();
        await cloud!.DisposeAsync();
        GlobalConstants.ClientContext = ClientContext.VANILLA;
    }
}

/// <summary>
/// The same as a room system.
/// </summary>
public sealed class RoomMessagingService : CloudMessagingService
{
    /// <summary>
    /// Read before the host is built, so the service starts as a room system.
    /// </summary>
    protected override ClientContext Context => ClientContext.MTR;
}

/// <summary>
/// The shared collection keeps xUnit from running this class in parallel with RoomMessagingTests;
/// the class fixture is one service for all of this class's tests, whose order is not fixed.
/// </summary>
[Collection("cloud messaging")]
public class CloudMessagingTests(CloudMessagingService service) : IClassFixture<CloudMessagingService>
{
    [Fact]
    public async Task TheDesktopAppRegistersConnectsAndReportsItselfAndItsDevices()
    {
        await service.RegisterAsync();
        Assert.Equal("7a1d5c2e-4b1f-4e0a-9c3d-000000000a01", service.Next<UserLoggedIn>().TenantId);
        service.Sent(m => (string?)m["type"] == "DeviceInfo.primaryDeviceInfo");
        // This is the address published in InitializeAsync, read back from the first interface of
        // the networkInfo payload.
        Assert.Equal("192.0.2.10", (string?)service.Sent(m => (string?)m["type"] == "DeviceInfo.networkInfo")["payload"]!["interfaces"]![0]!["ipv4Address"]);
        var state = service.Sent(m => (string?)m["type"] == "DeviceInfo.deviceInfoState");
        // Device ids are compared without case, since the service may report them in another case.
        Assert.Contains(state["payload"]!["entities"]!.AsArray(), e => string.Equals((string?)e!["deviceId"], "si2h0001", StringComparison.OrdinalIgnoreCase));
        var twin = await service.Cloud.GetFromJsonAsync<JsonObject>($"/test/devices/{CloudMessagingService.ApplicationId}/twin");
        // The public IP that InitializeAsync published, written into the hub device's twin.
        Assert.Equal("198.51.100.7", (string?)twin!["pip"]);
        // The secondary endpoint gets only the message types it filters for.
        var forwarded = (await service.Cloud.GetFromJsonAsync<JsonArray>("/test/telemetry"))!.Where(t => (string?)t!["path"] == "secondary").ToList();
        Assert.NotEmpty(forwarded);
        Assert.All(forwarded, t => Assert.Equal("DeviceInfo.deviceInfoUpdate", (string?)t!["body"]!["type"]));
    }

    [Fact]
    public async Task ARegistrationTheCloudRefusesIsReportedAndTheServiceRunsOn()
    {
        service.Forget();
        // A token that another issuer signed.
        static string Part(string json) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string forged = Part("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Part("{\"sub\":\"mallory\",\"tid\":\"t\",\"exp\":4102444800}") + ".c2lnbmF0dXJl";
        service.Publish(new RegisterEndUserApplicationRequested { JWT = forged, ApplicationId = CloudMessagingService.ApplicationId, ProxyAgentVersion = "1.0.0" });
        // Other parts' errors, such as a device's firmware lookup, may come first.
        service.Next<ErrorOccurred>(e => e.Code == ErrorCode.RegisterRoomFailed);
        // A normal registration still completes after the refused one, so the service keeps
        // running.
        await service.RegisterAsync();
    }

    [Fact]
    public async Task TheAppRegistersForATenantTokenWithTheUsersInformationEncrypted()
    {
        service.Forget();
        service.Publish(new RegisterEndUserApplicationWithTenantTokenRequested
        {
            TenantToken = "tenant-token-fabrikam-7a1d5c2e4b1f4e0b", ApplicationId = CloudMessagingService.ApplicationId,
            ProxyAgentVersion = "1.0.0", Mail = "bob@example.org", UserName = "bob", FullName = "Bob Example"
        });
        service.Next<LensCloudRegistrationComplete>();
        Assert.Equal("7a1d5c2e-4b1f-4e0a-9c3d-000000000b02", service.Next<UserLoggedIn>().TenantId);
        // Finds the first connection that has a mail field in any entity of a deviceInfoState
        // message, and null for every other message.
        static JsonNode? UserOf(JsonNode m) => (string?)m["type"] == "DeviceInfo.deviceInfoState"
            ? m["payload"]!["entities"]!.AsArray().SelectMany(e => e!["connections"]!.AsArray()).FirstOrDefault(c => c?["mail"] != null) : null;
        var user = UserOf(service.Sent(m => UserOf(m) != null))!;
        var key = (await service.Cloud.GetFromJsonAsync<JsonArray>("/test/keys"))!.Last()!;
        // The server decrypts the sent mail with the newest key's userOID; getting the address
        // back shows that the message carried it encrypted.
        var plain = await (await service.Cloud.PostAsJsonAsync("/test/decrypt", new { userOID = (string?)key["userOID"], cipherText = (string?)user["mail"] })).Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal("bob@example.org", (string?)plain!["plainText"]);
    }

    [Fact]
    public async Task AttachedAndDetachedDevicesAreReportedToTheCloud()
    {
        await service.RegisterAsync();
        // Each appended control-file line is one command to the device side; attaching
        // usb-headset-2 is expected to be reported as deviceId si2h0002 with productId AC29.
        File.AppendAllText(service.ControlFile, "attach usb-headset-2\n");
        var update = service.Sent(m => (string?)m["type"] == "DeviceInfo.deviceInfoUpdate" && (string?)m["payload"]!["deviceId"] == "si2h0002" && (bool?)m["payload"]!["connected"] == true);
        Assert.Equal("AC29", (string?)update["payload"]!["productId"]);
        File.AppendAllText(service.ControlFile, "detach usb-headset-2\n");
        service.Sent(m => (string?)m["type"] == "DeviceInfo.deviceInfoUpdate" && (string?)m["payload"]!["deviceId"] == "si2h0002" && (bool?)m["payload"]!["connected"] == false);
    }

    [Fact]
    public async Task TheCloudRestartsAndResetsDevicesAndThisComputerButNotDuringACall()
    {
        await service.RegisterAsync();
        var answer = await service.AskAsync("DO_REBOOT", new { linkedDeviceId = "si2h0001" });
        Assert.True((bool)answer["payload"]!["success"]!);
        Assert.Equal("PLT_0XAC28_SI2H0001", service.Next<DeviceRebootRequested>().DeviceId);
        // The reboot reaches the device side, which logs it as a restart of usb-headset-1 in the
        // actions file.
        Assert.True(SpinWait.SpinUntil(() => service.ActionLog.Contains("restart usb-headset-1"), TimeSpan.FromSeconds(15)));

        // BIOS-1 names this computer, so DO_REBOOT runs the shutdown script with "-r now".
        answer = await service.AskAsync("DO_REBOOT", new { linkedDeviceId = "BIOS-1" });
        Assert.True((bool)answer["payload"]!["success"]!);
        Assert.True(SpinWait.SpinUntil(() => File.Exists(service.ShutdownLog) && File.ReadAllText(service.ShutdownLog).Contains("-r now"), TimeSpan.FromSeconds(15)));

        answer = await service.AskAsync("DO_RESET", new { linkedDeviceId = "BIOS-1" });
        // Resetting this computer is refused, unlike rebooting it.
        Assert.False((bool)answer["payload"]!["success"]!);
        answer = await service.AskAsync("DO_RESET", new { linkedDeviceId = "unknown-1" });
        Assert.Equal("Device not present or detached", (string?)answer["payload"]!["error"]);

        // While a call is active, a reset of the headset is refused; once the call ends, the same
        // request succeeds and is published.
        service.Publish(new InCallUpdated { IsInCall = true });
        answer = await service.AskAsync("DO_RESET", new { linkedDeviceId = "si2h0001" });
        Assert.Equal("Intended device is in an active call.", (string?)answer["payload"]!["error"]);
        service.Publish(new InCallUpdated { IsInCall = false });
        answer = await service.AskAsync("DO_RESET", new { linkedDeviceId = "si2h0001" });
        Assert.True((bool)answer["payload"]!["success"]!);
        Assert.Equal("PLT_0XAC28_SI2H0001", service.Next<DeviceResetRequested>().DeviceId);
    }

    [Fact]
    public async Task APolicyFromTheCloudSetsTheDevicesAndTheTelemetryAndIsAcknowledged()
    {
        await service.RegisterAsync();
        // BaseAddress already ends in '/', so this concatenation gives the server's
        // /telemetry/reports URL.
        string reports = service.Cloud.BaseAddress + "telemetry/reports";
        // The policy targets the headset and the app. Each input group is expected to become its
        // own request: anc_mode becomes an "ANC Mode" setting of "Advanced", restore_defaults a
        // reset, and management a telemetry configuration with reports_server as its URL.
        string policy = JsonSerializer.Serialize(new
        {
            deviceIds = new[] { "si2h0001", CloudMessagingService.ApplicationId },
            input = new { com = new { valnenex = new
            {
                audio = new { anc_mode = "advanced" },
                general_settings = new { restore_defaults = "true" },
                management = new { reports_enabled = true, reports_server = reports }
            } } }
        });
        // The policy goes out as a JSON string payload, and the published event must carry exactly
        // that string.
        var answer = await service.AskAsync("com.poly.lens.command.c10", policy);
        Assert.Equal(200, (int?)answer["status"]!["code"]);
        Assert.Equal(policy, service.Next<DevicePolicyUpdateReceived>().Policy);
        Assert.Equal("Advanced", service.Next<DeviceSettingUpdateRequested>(e => e.SettingName == "ANC Mode" && e.DeviceId == "PLT_0XAC28_SI2H0001").SettingValue?.ToString());
        service.Next<DeviceResetRequested>(e => e.DeviceId == "PLT_0XAC28_SI2H0001");
        // The headset's new setting goes back to the cloud as its entity's property.
        service.Sent(m => (string?)m["type"] == "DeviceInfo.zooEntityUpdate" && (string?)m["payload"]!["data"]!["com"]!["valnenex"]!["settings"]?["ANC Mode"] == "Advanced");
        Assert.Equal(reports, service.Next<TelemetryConfigurationRequested>().ServerUrl);
        service.Next<TelemetryZooEntityUpdateRequested>(e => e.DeviceId == "si2h0001" && e.ReportsEnabled);
        // From now on the app's messages go to the reports server too.
        File.AppendAllText(service.ControlFile, "update usb-headset-1 deviceName \"Policy headset\"\n");
        // "reports" is how the server's telemetry list names requests to the reports path; the
        // device-name change gives the app a message to send there.
        Assert.True(SpinWait.SpinUntil(() => service.Cloud.GetStringAsync("/test/telemetry").Result.Contains("\"reports\""), TimeSpan.FromSeconds(15)));
    }

    [Fact]
    public async Task DevicePolicyCapabilitiesAreRegisteredAndADeviceWithoutPolicyIsScheduledForUpdate()
    {
        await service.RegisterAsync();
        var request = service.Sent(m => (string?)m["type"] == "push-device-policy-capabilities" && string.Equals((string?)m["payload"]!["deviceId"], "si2h0001", StringComparison.OrdinalIgnoreCase));
        // The capability registration is answered with 204, which the service takes as the headset
        // having no policy and schedules a firmware update for it; contrast the 200 answer given
        // to the camera in another test.
        await service.SendToDeviceAsync(new { name = "push-device-policy-capabilities", frameId = (string?)request["frameId"], status = new { code = 204 } });
        Assert.Equal("PLT_0XAC28_SI2H0001", service.Next<ScheduleDfuRequested>().DeviceId);
    }

    [Fact]
    public async Task TheCloudGetsTheAppsAndADevicesLogs()
    {
        await service.RegisterAsync();
        string frameId = Guid.NewGuid().ToString();
        await service.SendToDeviceAsync(new { name = "UPLOAD_DIAGNOSTICS", frameId, status = new { code = 200 } });
        // The service asks for the client logs, naming a directory and a request id; the test
        // writes a zip there and answers with the same RequestId, and only then does the frame get
        // its 200.
        var needed = service.Next<ClientLogFilesNeeded>();
        string file = Path.Combine(needed.DirectoryPath, "client-logs.zip");
        File.WriteAllText(file, "client log");
        service.Publish(new ClientLogFileReady { RequestId = needed.RequestId, FilePath = file });
        Assert.Equal(200, (int?)service.Sent(m => (string?)m["frameId"] == frameId)["status"]!["code"]);

        var answer = await service.AskAsync("UPLOAD_FILE", new { deviceId = "si2h0001" });
        Assert.Equal(200, (int?)answer["status"]!["code"]);
        var blobs = (await service.Cloud.GetFromJsonAsync<JsonArray>("/test/blobs"))!.Select(b => (string)b!["name"]!).ToList();
        Assert.Contains(blobs, b => b.EndsWith("client-logs.zip"));
        // The device log blob is named after the headset's device id and ends in -deviceLogs.gz.
        Assert.Contains(blobs, b => b.Contains("PLT_0XAC28_SI2H0001") && b.EndsWith("-deviceLogs.gz"));
        // A device that is not present gives status 500 instead of 200.
        Assert.Equal(500, (int?)(await service.AskAsync("UPLOAD_FILE", new { deviceId = "unknown-1" }))["status"]!["code"]);
    }

    [Fact]
    public async Task WhenTheHubGoesDownTheDeviceIsLostAndRegistersAgain()
    {
        await service.RegisterAsync();
        // Taking the hub offline makes the service report DeviceLost; once the hub is back online
        // it registers again by itself.
        await service.Cloud.PostAsync("/test/hub/offline", null);
        Assert.Equal(ErrorCode.DeviceLost, service.Next<ErrorOccurred>(e => e.Code == ErrorCode.DeviceLost).Code);
        await service.Cloud.PostAsync("/test/hub/online", null);
        service.Next<LensCloudRegistrationComplete>();
    }

    [Fact]
    public void AClientGetsAJwtForItsTenantToken()
    {
        service.Publish(new GetJWTForTenantTokenRequested { TenantToken = "tenant-token-contoso-7a1d5c2e4b1f4e0a" });
        string jwt = service.Next<GetJWTForTenantTokenResponse>().JWT;
        // A JWT has three dot-separated parts: header, payload and signature.
        Assert.Equal(3, jwt.Split('.').Length);
        // A token that is still valid for more than a minute is reused.
        service.Publish(new GetJWTForTenantTokenRequested { TenantToken = "tenant-token-contoso-7a1d5c2e4b1f4e0a" });
        Assert.Equal(jwt, service.Next<GetJWTForTenantTokenResponse>().JWT);
        service.Publish(new GetJWTForTenantTokenRequested { TenantToken = "" });
        // An empty tenant token gets a response with an error message and no JWT.
        Assert.NotEmpty(service.Next<GetJWTForTenantTokenResponse>().ErrorMessage);
    }

    [Fact]
    public void TheUsersCredentialsAreRefreshedBeforeTheyExpireUntilTheUserLogsOut()
    {
        const string tenant = "7a1d5c2e-4b1f-4e0a-9c3d-000000000a01", other = "7a1d5c2e-4b1f-4e0a-9c3d-000000000a02";
        // A user who signed in with a JWT, which has no refresh, logs out.
        service.Publish(new CurrentUserCredentialsReceivedFromClient { TenantId = other, JwtToken = "jwt-of-other" });
        service.Next<CurrentUserCredentialsUpdated>(e => e.TenantId == other);
        service.Publish(new UserLoggedOutInClient { TenantId = other });
        service.Next<UserLoggedOut>();

        // The first message carries both a tenant token and a JWT, and the second only the tenant
        // token; the test takes the first update published and expects a different token at the
        // next refresh.
        service.Publish(new CurrentUserCredentialsReceivedFromClient { TenantId = tenant, TenantToken = "tenant-token-contoso-7a1d5c2e4b1f4e0a", JwtToken = "both" });
        service.Publish(new CurrentUserCredentialsReceivedFromClient { TenantId = tenant, TenantToken = "tenant-token-contoso-7a1d5c2e4b1f4e0a" });
        string first = service.Next<CurrentUserCredentialsUpdated>().JwtToken;
        // The stand-in's tokens live 62 s, so the next one is fetched two seconds later.
        Assert.NotEqual(first, service.Next<CurrentUserCredentialsUpdated>().JwtToken);

        // Another user signs in without a logout: the first user's refresh publishes nothing more.
        service.Publish(new CurrentUserCredentialsReceivedFromClient { TenantId = other, JwtToken = "jwt-of-other" });
        service.Next<CurrentUserCredentialsUpdated>(e => e.TenantId == other);
        // Three seconds is longer than the two-second refresh interval, so at least one refresh of
        // the first user would have fallen inside this wait.
        Assert.False(SpinWait.SpinUntil(() => service.Any<CurrentUserCredentialsUpdated>(e => e.TenantId == tenant), TimeSpan.FromSeconds(3)));
        service.Publish(new UserLoggedOutInClient { TenantId = other });
        service.Next<UserLoggedOut>();
    }

    [Fact]
    public void AnAttachedDevicesSettingsAreReadUnasked()
    {
        service.Forget();
        File.AppendAllText(service.ControlFile, "attach usb-headset-2\n");
        // The attach alone, with no request, makes the service read and publish the new headset's
        // settings.
        service.Next<DeviceSettingsRead>(e => e.DeviceId == "PLT_0XAC29_SI2H0002");
        // Detaches the headset again, so other tests sharing the fixture see the same device list.
        File.AppendAllText(service.ControlFile, "detach usb-headset-2\n");
    }

    [Fact]
    public async Task CloudMessagesWithoutAKnownNameOrWithABadPayloadAreSkipped()
    {
        await service.RegisterAsync();
        string[] skipped = [Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString()];
        await service.SendToDeviceAsync(new { name = "", frameId = skipped[0] });
        await service.SendToDeviceAsync(new { name = "NOT_A_COMMAND", frameId = skipped[1] });
        // A known name with a number where an object payload belongs.
        await service.SendToDeviceAsync(new { name = "DO_REBOOT", frameId = skipped[2], payload = 5 });
        // A command the app does answer is sent after the three; then none of the three frame ids
        // may appear among the app's messages to the cloud.
        Assert.False((bool)(await service.AskAsync("DO_RESET", new { linkedDeviceId = "unknown-2" }))["payload"]!["success"]!);
        Assert.DoesNotContain(skipped, f => service.Cloud.GetStringAsync($"/test/devices/{CloudMessagingService.ApplicationId}/d2c").Result.Contains(f));
    }

    [Fact]
    public async Task ADeviceWithAPolicyIsNotScheduledAndAnUnansweredRegistrationIsSentAgain()
    {
        await service.RegisterAsync();
        var camera = service.Sent(m => (string?)m["type"] == "push-device-policy-capabilities" && string.Equals((string?)m["payload"]!["deviceId"], "si2c0001", StringComparison.OrdinalIgnoreCase));
        // The camera's capability registration is answered with 200, so unlike the 204 case it
        // must not be scheduled for an update.
        await service.SendToDeviceAsync(new { name = "push-device-policy-capabilities", frameId = (string?)camera["frameId"], status = new { code = 200 } });
        // The app's own registration is left unanswered; with a 3 s response timeout its frame id
        // must appear more than once within 15 s.
        string app = (string)service.Sent(m => (string?)m["type"] == "push-device-policy-capabilities" && (string?)m["payload"]!["deviceId"] == CloudMessagingService.ApplicationId)["frameId"]!;
        // The response timeout is 3 s in these tests.
        Assert.True(SpinWait.SpinUntil(() => service.Cloud.GetFromJsonAsync<JsonArray>($"/test/devices/{CloudMessagingService.ApplicationId}/d2c").Result!
            .Count(m => m is JsonObject o && (string?)o["frameId"] == app) > 1, TimeSpan.FromSeconds(15)));
        Assert.False(service.Any<ScheduleDfuRequested>(e => e.DeviceId == "PLT_0X92F0_SI2C0001"));
    }
}

[Collection("cloud messaging")]
public class RoomMessagingTests(RoomMessagingService service) : IClassFixture<RoomMessagingService>
{
    [Fact]
    public async Task ARoomIsOnboardedByPinAndUploadsItsLogs()
    {
        // What the room settings (023) read of the room.
        service.Next<MtrSettingValueRequested>();
        service.Publish(new MtrSettingValueRead { Setting = new Setting { Name = "MTRUserDisplayName", ValueString = "Room 1" } });
        service.Publish(new RegisterEndUserApplicationWithTenantTokenRequested
        {
            TenantToken = "tenant-token-contoso-7a1d5c2e4b1f4e0a", ApplicationId = CloudMessagingService.ApplicationId, ProxyAgentVersion = "1.0.0"
        });
        service.Next<MtrOnboardingStatusChanged>(e => e.Status == MtrOnboarding.Onboarded);
        var init = service.Sent(m => (string?)m["type"] == "INIT");
        // The INIT message is answered under its own frame id; isOnboarded true completes the
        // registration.
        await service.SendToDeviceAsync(new { name = "INIT", frameId = (string?)init["frameId"], status = new { code = 200 }, payload = new { isOnboarded = true } });
        service.Next<LensCloudRegistrationComplete>();

        // Onboarding by PIN: the cloud gives the PIN, then tells that the room is provisioned.
        service.Publish(new MtrOnboardingMethodSelected { SelectedOnboardingMethod = MtrOnboarding.Known });
        // Picking an onboarding method sends a second INIT, told apart from the first by its frame
        // id; its answer carries the PIN and its links.
        init = service.Sent(m => (string?)m["type"] == "INIT" && (string?)m["frameId"] != (string?)init["frameId"]);
        await service.SendToDeviceAsync(new
        {
            name = "INIT", frameId = (string?)init["frameId"], status = new { code = 200 },
            payload = new { isOnboarded = false, onboardingCode = "4321", onboardingCodeExpiration = 600, onboardingUrl = "http://127.0.0.1/onboard", onboardingQrUrl = "http://127.0.0.1/qr" }
        });
        Assert.Equal("4321", service.Next<MtrOnboardingStatusChanged>(e => e.Status == MtrOnboarding.Pending).Pin);
        // An unasked cloud message with attr DeviceProvisioned moves the room from pending to
        // onboarded.
        await service.SendToDeviceAsync(new { name = "CLOUD_MESSAGE", frameId = Guid.NewGuid().ToString(), status = new { code = 200 }, payload = new { attr = "DeviceProvisioned", tenantId = "7a1d5c2e-4b1f-4e0a-9c3d-000000000a01" } });
        service.Next<MtrOnboardingStatusChanged>(e => e.Status == MtrOnboarding.Onboarded);

        // A room uploads its newest logs itself.
        Directory.CreateDirectory(Path.Combine(service.Folder, "room-logs", "app"));
        File.WriteAllText(Path.Combine(service.Folder, "room-logs", "app", "room.log"), "room log");
        Directory.CreateDirectory(Path.Combine(service.Folder, "logs"));
        File.WriteAllText(Path.Combine(service.Folder, "logs", "LensControlService.log"), "service log");
        Assert.Equal(200, (int?)(await service.AskAsync("UPLOAD_DIAGNOSTICS"))["status"]!["code"]);
        Assert.Contains((await service.Cloud.GetFromJsonAsync<JsonArray>("/test/blobs"))!, b => ((string)b!["name"]!).Contains("RoomLogs_"));
    }
}
