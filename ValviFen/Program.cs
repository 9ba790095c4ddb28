using LensControlService.Database;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Encryption;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Encryption;
using LensControlService.Utilities.Messaging;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using ValviFen;
using ValviFen.Data;
using ValviFen.Resources;
using ValviFen.Shared;
using ValviFen.StandIns;

// The pairing window for one device: ValviFen.exe <mac> <device id> <pairing type>, started by the
// service on a pair request. It registers with the service and ends when the service goes.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Configuration["Constants:ServiceProgramDataPath"] ??= HpPairConstants.GetProgramDataServicePath();
builder.Services.Configure<ConstantsOptions>(builder.Configuration.GetSection("Constants"));
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddLocalization();
// The window ends soon after Exit, and doesn't wait for the open page's circuit.
builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(1));

builder.Services.AddSingleton<IFileSystem, FileSystem>();
builder.Services.AddSingleton<IEnvironment, ApplicationEnvironment>();
builder.Services.AddSingleton<IStaticProcess, StaticProcess>();
builder.Services.AddTransient<IProcess, Process>();
builder.Services.AddSingleton<IResourcesManager, ResourcesManager>();
builder.Services.AddSingleton<IAppLifetimeManager, AppLifetimeManager>();
builder.Services.AddSingleton<ILensDesktopOpener, LensDesktopOpener>();
builder.Services.AddSingleton<DataModel>();
builder.Services.AddSingleton<IKeyValueDatabase, ProgramDataDatabase>();
builder.Services.AddSingleton<IEncryptionService, EncryptionService>();
builder.Services.AddSingleton<IMessageClient<JsonMessage>, JsonSocketClient>();
builder.Services.AddSingleton<DataModelMessageClient>();
builder.Services.AddSingleton<IWindowVisibilityService, BrowserWindow>();
builder.Services.AddSingleton<IDevicePairingService, StandInDevicePairing>();

var app = builder.Build();

var model = app.Services.GetRequiredService<DataModel>();
if (args.Length >= 3)
{
    model.Device.MacAddress = args[0];
    model.Device.DeviceId = args[1];
    model.Device.PairingType = args[2];
    model.Device.PathToImage = app.Services.GetRequiredService<IResourcesManager>().GetDeviceImageFilePath(args[1]);
}

try
{
    app.Services.GetRequiredService<DataModelMessageClient>().InitializeCommunicationToLCS();
}
catch (Exception ex)
{
    app.Logger.LogError(ex, "Cannot connect to LCS, closing app");
    return 1;
}

app.MapStaticAssets();
app.UseAntiforgery();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
try
{
    app.Run();
}
catch (OperationCanceledException)
{
    // The service went, or the registration timed out, before the web server had started: the
    // app stopped before it ran, with the exit code already set.
}
return Environment.ExitCode;
