using System.Reflection;
using LensControlService.Interfaces.Version;

namespace LensControlService
{
    /// <summary>
    /// The service assembly's version: major.minor.patch, and the fourth number as the build.
    /// </summary>
    public class LensControlServiceVersion : ILensControlServiceVersion
    {
        private static readonly System.Version assemblyVersion = typeof(LensControlServiceVersion).Assembly.GetName().Version!;

        public string Version => assemblyVersion.ToString(3);
        public string Build => Math.Max(assemblyVersion.Revision, 0).ToString();
    }
}
