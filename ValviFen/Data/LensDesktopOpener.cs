/*
 * Launches the Lens Desktop executable from its Program Files folder. OpenLensDesktop wraps
 * StartNewLensDesktop, so any failure while resolving or starting the process is logged at error
 * level instead of reaching the caller.
 */
using ValviFen.Shared;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;

namespace ValviFen.Data
{
    public class LensDesktopOpener : ILensDesktopOpener
    {
        public ILogger<LensDesktopOpener> Logger { get; }
        public IStaticProcess StaticProcess { get; }
        public IServiceProvider ServiceProvider { get; }

        public LensDesktopOpener(
            ILogger<LensDesktopOpener> logger,
            IStaticProcess staticProcess,
            IServiceProvider serviceProvider)
        {
            Logger = logger;
            StaticProcess = staticProcess;
            ServiceProvider = serviceProvider;
        }

        public void OpenLensDesktop()
        {
            try
            {
                StartNewLensDesktop();
            }
            catch (Exception ex)
            {
                // The interpolated message, including the exception text, is only built when error
                // logging is enabled.
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError($"Error trying to open lens desktop {ex}");
                }
            }
        }

        private void StartNewLensDesktop()
        {
            var programFilesValnenexPath = HpPairConstants.GetProgramFilesValnenexLensDesktopPath();
            var exeName = HpPairConstants.LensDesktopAppExecutable;
            var path = Path.Combine(programFilesValnenexPath, exeName);
            // GetRequiredService throws if no IProcess is registered; the catch in OpenLensDesktop
            // logs that.
            var process = ServiceProvider.GetRequiredService<IProcess>();
            process.StartInfo.FileName = path;
            // The working directory is the install folder itself, e.g.
            // <ProgramFiles>\Valnenex\Valnenex Lens Desktop, next to lens-desktop.exe.
            process.StartInfo.WorkingDirectory = programFilesValnenexPath;
            process.Start();
        }
    }
}
