/*
 * Runs the room settings against a JSON file that JsonRegistryTool reads and writes as the machine
 * hive. Each test writes the plugin's policy key and builds the settings manager through
 * UseMtrSettings. It then checks the values read back, the file's text after an update, and which
 * requests throw. The plugin flag's stored form decides the outcome, so the tests vary it between
 * a number and a string.
 */
using LensControlService.Interfaces.Database;
using LensControlService.MtrSettings;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.DependencyInjection;
using WindowsHosts;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The room settings (023) as UseMtrSettings composes them, on the registry stand-in. Their bus
/// handler answers MtrSettingsRequested with GetMtrSettings, an update with ProcessMtrSettingsRequest's
/// outcome (an exception is Status false) and then GetMtrSetting; it can't be built here, as its
/// app monitor is Windows-only.
/// </summary>
public class MtrSettingsTests
{
    private const string PluginKey = "SOFTWARE\\Policies\\IXVEVO\\IXVEVO Console Control Plugin";
    /// <summary>
    /// Each test class instance makes a fresh temporary folder, and xunit makes a new instance per
    /// test, so each test gets its own file.
    /// </summary>
    private readonly string keyFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "HKLM.json");

    private ISettingsManager Settings(string pluginValue)
    {
        // Backslashes in the key path are doubled for JSON, and pluginValue goes in unquoted, so
        // "1" stores a number and "\"1\"" stores a string.
        File.WriteAllText(keyFile, $"{{ \"{PluginKey.Replace("\\", "\\\\")}\": {{ \"EnableRoomControlPlugin\": {pluginValue}, \"InstallLocation\": \"{Path.GetDirectoryName(keyFile)}\" }} }}");
        return new ServiceCollection().AddLogging().AddSingleton<IFileSystem, FileSystem>().UseMtrSettings()
            .AddSingleton<IWindowsRegistryTool>(new JsonRegistryTool(keyFile))
            .BuildServiceProvider().GetRequiredService<ISettingsManager>();
    }

    [Fact]
    public void SettingsAreReadAndThePluginIsSwitchedOffButTheInstalledVersionIsReadOnly()
    {
        var settings = Settings("1");

        var read = settings.GetMtrSettings().ToDictionary(s => s.Name);
        Assert.True(read["RoomControlPlugin"].ValueBool);
        Assert.False(read["RoomControlPlugin"].Meta!.ReadOnly);
        Assert.True(read["HPCCInstalledVersion"].Meta!.ReadOnly);
        Assert.Equal(string.Empty, read["MTRUserDisplayName"].ValueString);

        Assert.True(settings.ProcessMtrSettingsRequest("RoomControlPlugin", "false"));
        // The update is written back as the number 0, not the text "false".
        Assert.Contains("\"EnableRoomControlPlugin\": 0", File.ReadAllText(keyFile));
        Assert.False(settings.GetMtrSetting("RoomControlPlugin").ValueBool);

        Assert.Throws<ArgumentException>(() => settings.ProcessMtrSettingsRequest("HPCCInstalledVersion", "2.0"));
    }

    [Fact]
    public void OnlyTrueOrFalseSwitchesThePluginAndOnlyDword1ReadsAsEnabled()
    {
        var settings = Settings("\"1\"");
        Assert.False(settings.GetMtrSetting("RoomControlPlugin").ValueBool);
        // A request other than true or false throws and, as the next assert shows, leaves the
        // stored string untouched.
        Assert.Throws<ArgumentException>(() => settings.ProcessMtrSettingsRequest("RoomControlPlugin", "1"));
        Assert.Contains("\"EnableRoomControlPlugin\": \"1\"", File.ReadAllText(keyFile));

        // With the number 2 the flag still reads as off: only the number 1 enables it.
        Assert.False(Settings("2").GetMtrSetting("RoomControlPlugin").ValueBool);
    }
}
