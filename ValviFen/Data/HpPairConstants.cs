using System;
using System.IO;

namespace ValviFen.Data
{
    /// <summary>
    /// Keys and folder names shared by the path helpers below; the helpers only compose paths and
    /// never check that the folders exist.
    /// </summary>
    public class HpPairConstants
    {
        // Indicates Valnenex folder prefix for drawing path.
        public const string Valnenex = "Valnenex";

        // Indicates Parent Valnenex folder of ValnenexLens and Service.
        public const string ValnenexParentFolder = "ValnenexParentFolder";

        // Indicates ValnenexPath for ProgramFilesPath
        public const string ProgramFilesValnenexPath = "ProgramFilesValnenexPath";

        // Indicates ValnenexPath for ProgramDataFilesPath
        public const string ProgramDataValnenexPath = "ProgramDataPath";

        // Indicates ValnenexPath for LocalData
        public const string LocalDataValnenexPath = "LocalDataPath";

        // Indicates Service folder prefix for Service ProgramData Path
        public const string ServiceProgramDataPath = "ServiceProgramDataPath";

        // Indicates Lens Control Service folder name for drawing path.
        public const string LensControlService = "Lens Control Service";

        // Indicates ValnenexPath for Lens Control Service path in ProgramFiles
        public const string ProgramFilesValnenexLcsPath = "ProgramFilesValnenexLcsPath";

        // Indicates Logs.
        public const string Logs = "Logs";

        // Indicates HpPair folder name in last for Path joining purpose.
        public const string HpPair = "HpPair";

        // Indicates HpPairLogsLocalDataPath
        public const string HpPairLogsLocalDataPath = "HpPairLogsLocalDataPath";

        // Lens Desktop Process Name
        public const string LensDesktopProcessName = "lens-desktop";

        // Lens Desktop App Exectuable
        public const string LensDesktopAppExecutable = "lens-desktop.exe";

        // Lens Desktop Main Window Title
        public const string LensDesktopMainWindowTitle = "Lens Desktop";

        // Indicates Valnenex Lens Desktop folder name in last for path joining purpose.
        public const string ValnenexLensDesktop = "Valnenex Lens Desktop";

        /// <summary>
        /// Composes and returns the Valnenex folder path in ProgramFiles
        /// </summary>
        /// <returns>Composed Valnenex folder path in ProgramFiles</returns>
        public static string GetProgramFilesValnenexPath()
        {
            // On a 64-bit process this resolves to the 64-bit Program Files folder; a 32-bit
            // process gets the x86 folder instead.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Valnenex);
        }

        /// <summary>
        /// Composes and returns the Valnenex folder path in ProgramData
        /// </summary>
        /// <returns>Composed Valnenex folder path in ProgramData</returns>
        public static string GetProgramDataValnenexPath()
        {
             // CommonApplicationData is the machine-wide ProgramData folder, shared by all users.
             return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Valnenex);   
        }

        /// <summary>
        /// Composes and returns the Valnenex folder path in LocalData
        /// </summary>
        /// <returns>Composed Valnenex folder path in LocalData</returns>
        public static string GetLocalDataValnenexPath()
        {
             // LocalApplicationData is per user and not roaming, so logs stay on this machine.
             return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Valnenex);   
        }

        /// <summary>
        /// Composes and returns the ValnenexLens service folder path in ProgramData path
        /// </summary>
        /// <returns>ProgramData path for LensService</returns>
        public static string GetProgramDataServicePath()
        {
            // Gives <ProgramData>\Valnenex\Lens Control Service.
            return Path.Combine(GetProgramDataValnenexPath(), HpPairConstants.LensControlService);
        }

        /// <summary>
        /// Composes and returns the ValnenexLens service folder path in ProgramFiles path
        /// </summary>
        /// <returns>Programfiles path for LensService</returns>
        public static string GetProgramFilesServicePath()
        {
            return Path.Combine(GetProgramFilesValnenexPath(), HpPairConstants.LensControlService);
        }

        /// <summary>
        /// Composes and returns the HPPair Logs folder path in LocalData path
        /// </summary>
        /// <returns>HPPair Logs folder path in LocalData path</returns>
        public static string GetLocalDataHpPairLogsPath()
        {
            // Gives <LocalAppData>\Valnenex\HpPair\Logs.
            return Path.Combine(GetLocalDataValnenexPath(), HpPair, Logs);   
        }

        /// <summary>
        /// Composes and returns the Valnenex Lens Desktop folder path in ProgramFiles
        /// </summary>
        /// <returns>Valnenex Lens Desktop folder path in ProgramFiles</returns>
        public static string GetProgramFilesValnenexLensDesktopPath()
        {
            // The desktop executable is expected directly inside this folder.
            return Path.Combine(GetProgramFilesValnenexPath(), ValnenexLensDesktop);   
        }
    }
}
