/*
 * Exposes the host's environment name, as reported by the injected IHostEnvironment, as the
 * Application property of IEnvironmentProvider.
 */
using LensControlService.Utilities;
using Microsoft.Extensions.Hosting;

namespace LensControlService
{
    public class EnvironmentProvider : IEnvironmentProvider
    {
        private readonly IHostEnvironment hostEnvironment;

        public EnvironmentProvider(IHostEnvironment hostEnvironment)
        {
            this.hostEnvironment = hostEnvironment;
        }

        public string Application => hostEnvironment.EnvironmentName;
    }
}
