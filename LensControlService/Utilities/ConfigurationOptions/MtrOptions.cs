/*
 * Holds a pipe name setting, with Mtr as a fixed key string.
 */
namespace LensControlService.Utilities.ConfigurationOptions
{
    public class MtrOptions
    {
        public const string Mtr = "Mtr";
        public string PipeName { get; set; }
    }
}
