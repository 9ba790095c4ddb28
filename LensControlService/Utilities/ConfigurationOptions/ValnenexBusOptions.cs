/*
 * Lists library names to exclude, empty by default, with ValnenexBus as a fixed section name.
 */
namespace LensControlService.Utilities.ConfigurationOptions
{
    public class ValnenexBusOptions
    {
        public const string OptionsSection = "ValnenexBus";

        public string[] ExcludeLibraries { get; set; } = [];
    }
}
