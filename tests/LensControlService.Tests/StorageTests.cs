/*
 * Checks the key-value program data database, the object database and protected storage against
 * the real file system, as their Use extension methods wire them. Key-value files go to a
 * "service" subfolder and objects to an "objects" subfolder of a temporary directory. xUnit
 * constructs the class anew for each test, so each test has its own directory and provider.
 */
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LensControlService.Tests;

public class StorageTests
{
    /// <summary>
    /// A fresh temporary directory for each test instance, so the tests share no files.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private readonly ServiceProvider services;

    public StorageTests()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            { "Constants:ServiceProgramDataPath", Path.Combine(directory, "service") },
            { "Constants:ProgramDataPath", Path.Combine(directory, "objects") },
        }).Build();
        services = new ServiceCollection().AddLogging().AddSingleton<IFileSystem, FileSystem>()
            .UseConstantsOptions(configuration).UseProgramDataDatabase().UseObjectDatabase().UseProtectedStorage()
            .BuildServiceProvider();
    }

    /// <summary>
    /// None is the enum's default, which Read&lt;Channel&gt; is expected to return for a missing
    /// key.
    /// </summary>
    public enum Channel { None, Beta }

    /// <summary>
    /// Its defaults, an empty Name and a Count of zero, are what the object database's fallback
    /// object shows.
    /// </summary>
    public class Settings
    {
        public string Name { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    [Fact]
    public async Task KeyValueDatabaseRoundTripsTextAndEnumsAndForgetsDeletedKeys()
    {
        var database = services.GetRequiredService<IKeyValueDatabase>();

        database.Save("SocketPortNumber", "5000");
        await database.SaveAsync("TenantId", "tenant");
        database.Save("ReleaseChannel", Channel.Beta);

        Assert.Equal("5000", await database.ReadAsync("SocketPortNumber"));
        Assert.Equal("tenant", database.Read("TenantId"));
        Assert.Equal(Channel.Beta, database.Read<Channel>("ReleaseChannel"));
        // Each key is stored as a file of that name directly in ServiceProgramDataPath.
        Assert.True(File.Exists(Path.Combine(directory, "service", "SocketPortNumber")));

        database.Delete("TenantId");
        // After Delete, Read returns string.Empty for the key.
        Assert.Equal(string.Empty, database.Read("TenantId"));
        Assert.Equal(Channel.None, database.Read<Channel>("Missing"));
    }

    [Fact]
    public async Task ObjectDatabaseRoundTripsAndFallsBackToANewObject()
    {
        var database = services.GetRequiredService<IObjectDatabase>();
        var objectsDirectory = Path.Combine(directory, "objects");

        database.Save(new Settings { Name = "saved", Count = 2 }, "settings");
        // Only SaveAsync is given the objects directory, yet both objects are read back from it,
        // so Save's default location is ProgramDataPath.
        await database.SaveAsync(new Settings { Name = "async" }, "async", CancellationToken.None, objectsDirectory);
        File.WriteAllText(Path.Combine(objectsDirectory, "broken"), "{ not json");

        Assert.Equal(2, database.Read<Settings>("settings", objectsDirectory).Count);
        Assert.Equal("async", (await database.ReadAsync<Settings>("async", CancellationToken.None, objectsDirectory)).Name);
        // Unparseable content and a missing file both yield a new Settings, with an empty Name and
        // a Count of zero.
        Assert.Equal(string.Empty, database.Read<Settings>("broken", objectsDirectory).Name);
        Assert.Equal(0, database.Read<Settings>("missing", objectsDirectory).Count);
    }

    [Fact]
    public async Task ProtectedStorageReadsNestedSecretsFromThePlainFileOffWindows()
    {
        // secrets.json beside the test binaries is the file TransferSecretsAsync reads; nested
        // JSON objects become colon-separated keys such as GraphQl:ClientSecret.
        var secretsPath = Path.Combine(AppContext.BaseDirectory, "secrets.json");
        File.WriteAllText(secretsPath, "{\"GraphQl\":{\"ClientSecret\":\"s3cret\"}}");
        var storage = services.GetRequiredService<IProtectedStorage>();

        await storage.TransferSecretsAsync(CancellationToken.None);

        Assert.Equal("s3cret", storage.GetValue("GraphQl:ClientSecret"));
        Assert.Equal(string.Empty, storage.GetValue("GraphQl:Missing"));
        // Off Windows the plain file still has content after the transfer.
        Assert.NotEqual(0, new FileInfo(secretsPath).Length);
    }
}
