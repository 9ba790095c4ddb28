/*
 * A plain settable container that UiAppStarter passes to
 * IProcessServices.StartProcessAsCurrentUser; all four properties start as null and none is
 * checked here.
 */
using System.Diagnostics;

namespace LensControlService.Utilities.Impersonation
{
    public class StartProcessAsCurrentUserArgs
    {
        public string ProcessCommandLine { get; set; }
        public string ProcessWorkingDirectory { get; set; }
        public string[] Parameters { get; set; }
        public Process UserProcess { get; set; }

        public StartProcessAsCurrentUserArgs()
        {

        }
    }
}
