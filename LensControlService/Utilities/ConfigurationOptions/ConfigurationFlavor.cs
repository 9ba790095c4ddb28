/*
 * Names four configuration flavors as public static string fields that any code can read through
 * the class.
 */
namespace LensControlService.Utilities.ConfigurationOptions;
public class ConfigurationFlavor
{
    public static string LensDesktop = "Lens Desktop";
    public static string LensRoom = "Lens Room";
    public static string Vanilla = "Vanilla";
    public static string StandaloneDFU = "Standalone DFU";
}
