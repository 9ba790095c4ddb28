/*
 * Checks how ResourcesManager reads its device pictures table. A fixed text replaces the compiled
 * resources and a capturing logger collects the log, and the test asserts the parsed pairs, the
 * logged error and the fallback path.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using LensControlService.Tests;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;
using ValviFen.Resources;
using Xunit;

namespace ValviFen.Tests;

public class ResourcesManagerTests
{
    /// <summary>
    /// A pictures table in place of the compiled one, which a test cannot vary otherwise.
    /// </summary>
    private sealed class Table(string text) : ResourceManager
    {
        /// <summary>
        /// Any name and culture gets the same text, so every lookup returns the test table.
        /// </summary>
        public override string? GetString(string name, CultureInfo? culture) => text;
    }

    [Fact]
    public void MalformedLinesAreSkippedADuplicatePidEndsTheTableAndAPictureNotThereGivesThePlaceholder()
    {
        // Setting the resource class's static cached manager makes it read Table instead of the
        // compiled resources.
        var cached = typeof(TextFilesResources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static)!;
        cached.SetValue(null, new Table("44072,first.png\n7\nx,x.png\n44073,lite.png\n44072,second.png\n5,after.png"));
        try
        {
            var log = new LogLines();
            var manager = new ResourcesManager(new LoggerFactory([log]).CreateLogger<ResourcesManager>(), new FileSystem());

            // "7" has no comma and "x" is no number, so both lines are skipped; the second 44072
            // stops reading, which leaves 5 out.
            Assert.Equal(new Dictionary<int, string> { [44072] = "first.png", [44073] = "lite.png" }, manager.DevicePidImageFileNamePairs);
            Assert.Contains(log.Lines, l => l.StartsWith("Error reading pidImagePairs"));
            Assert.Equal("images/Devices/placeholder.png", manager.GetDeviceImageFilePath("44072"));
        }
        finally
        {
            // Clearing the cache keeps Table from leaking into other tests.
            cached.SetValue(null, null);
        }
    }
}
