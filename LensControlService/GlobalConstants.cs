using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace LensControlService
{
    public class GlobalConstants
    {
        public const string ExecutableName = "LensService.exe";

        private const string ValnenexParentFolder = "Valnenex";

        /// <summary>
        /// Evaluated once during static initialization of GlobalConstants, so the OS checks hold
        /// for the life of the process.
        /// </summary>
        public static bool IsWindowsOS = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static bool IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        // There isn't a really good .NET enum for this, so we use this as the next best option. There is a
        //  MacOSX = 12 enum, but it is obsolete and has been deprecated so it cannot be used.
        //See more information here: https://learn.microsoft.com/en-us/dotnet/api/system.environment.specialfolder
        private static readonly string macOSLibraryApplicationSupportPath = Path.Combine("Library", "Application Support");

        public static readonly string MacOSLibraryApplicationSupportLegacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "oz-client");

        /// <summary>
        /// Static readonly fields initialize in textual order, so anything computed from IsMacOS
        /// must come after IsWindowsOS and IsMacOS.
        /// </summary>
        public static readonly string LocalDataPath = GetLocalDataPath();

        public static readonly string ProgramDataPath = GetProgramDataPath();

        /// <summary>
        /// Every ProgramData subfolder below hangs off ProgramDataPath, so on macOS they all land
        /// under the user's Library/Application Support/Valnenex rather than a machine-wide folder.
        /// </summary>
        public static readonly string ServiceProgramDataPath = Path.Combine(ProgramDataPath, "Lens Control Service");

        public static readonly string DfuProgramDataPath = Path.Combine(ProgramDataPath, "DFU");

        public static readonly string ProgramDataLogsPath = Path.Combine(ProgramDataPath, "Logs");

        /// <summary>
        /// Each component's logs go in their own folder under ProgramDataLogsPath, for example
        /// Logs/Valnenex Lens Room.
        /// </summary>
        public static readonly string ValnenexLensRoomLogsProgramDataPath = Path.Combine(ProgramDataLogsPath, "Valnenex Lens Room");

        public static readonly string HpPairLogsProgramDataPath = Path.Combine(ProgramDataLogsPath, "Ixvevo Pair");

        public static readonly string HpPairDriverLogsProgramDataPath = Path.Combine(ProgramDataLogsPath, "HpPairDriver");

        public static readonly string ServiceLogsProgramDataPath = Path.Combine(ProgramDataLogsPath, "Lens Control Service");

        public static readonly string MtrPluginLogsProgramDataPath = Path.Combine(ProgramDataLogsPath, "Mtr Plugin");

        public static readonly string ClockworkLogsProgramDataPath = Path.Combine(ProgramDataLogsPath, "Clockwork");

        public static readonly string ProgramFilesValnenexPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Valnenex");

        public static readonly string ProgramFilesValnenexNotificationsPath = Path.Combine(ProgramFilesValnenexPath, "Notification UI");

        public static readonly string ProgramFilesValnenexLensDesktopPath = Path.Combine(ProgramFilesValnenexPath, "Valnenex Lens Desktop");

        public static readonly string ProgramFilesValnenexLcsPath = Path.Combine(ProgramFilesValnenexPath, "Lens Control Service");

        /// <summary>
        /// This folder sits inside the Lens Desktop install folder, not directly under the Valnenex
        /// Program Files folder.
        /// </summary>
        public static readonly string ProgramFilesValnenexHpPairPath = Path.Combine(ProgramFilesValnenexLensDesktopPath, "Ixvevo Pair");

        public static readonly string NotificationAppExecutable = "ValnenexLensControlServiceNotifications.exe";

        public static readonly string HpPairAppExecutable = "ValviFen.exe";

        public static readonly string HpPairAppUserDataDir = Path.Combine(LocalDataPath, "ValviFen");

        public static readonly string LensDesktopAppExecutable = "lens-desktop.exe";
        public static readonly string LensDesktopProcessName = "lens-desktop";
        /// <summary>
        /// A fixed absolute Windows path that does not follow the current user profile or the
        /// platform checks.
        /// </summary>
        public static readonly string OobeClientLogsPath = @"C:\Users\Skype\AppData\Roaming\Valnenex";
        public static readonly string StandaloneDFUConfiguartionFileName = "appsettings-StandaloneDFU.json";
        public static readonly string LensRoomConfigurationFileName = "appsettings-LensRoom.json";
        public static readonly string LensDesktopConfigurationFileName = "appsettings-LensDesktop.json";

        public static readonly string BluetoothSettingsLink = "bthprops.cpl";

        public static readonly string HpPairRegistrationAppPrefix = "ValviFen"; // Can't include .exe due to dotnet ipc limitations

        public static readonly string LensDesktopMainWindowTitle = "Lens Desktop";

        public static readonly string HPBIOSManufacturerName = "HP";

        public static readonly string ExecutablePathLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;

        // These configuration files are present when Lens Control Service is running as a Lens Room system (LensRoomConfigurationFileName) or a standalone DFU (StandaloneDFUConfiguartionFileName).
        // For standalone dfu: the service auto-starts when it can detect this configuration file and runs connected to a Coordinator LCS. It also launches a root API server.
        // For lensDesktop: the LCS doesn't start up as a service and doesn't start a root API server.
        public static readonly string LensDesktopConfigurationFilePath = Path.Combine(AppContext.BaseDirectory, LensDesktopConfigurationFileName);
        /// <summary>
        /// These file checks run against AppContext.BaseDirectory, the folder the app was started
        /// from, not the working directory.
        /// </summary>
        public static readonly string LensRoomConfigurationFilePath = Path.Combine(AppContext.BaseDirectory, LensRoomConfigurationFileName);
        public static readonly string StandaloneDFUConfiguartionFilePath = Path.Combine(AppContext.BaseDirectory, StandaloneDFUConfiguartionFileName);
        public static readonly string TelemetryMessageType = "telemetry";
        public static readonly string LocalProductCatalogFirmwareFileName = "dfu.zip";
        public static readonly string LocalProductCatalogRulesJsonFileName = "rules.json";
        public static readonly string LensDesktopUIRegisteredName = "Lens Desktop UI";
        public static readonly string BtNeoDfuExecutorName = "btNeoDfu";
        public static readonly string DfuAutomaticUpdateSettingsFileName = "dfuAutomaticUpdateSettings";
        public static readonly string DeviceIdDatabaseKey = "DeviceId";
        public static readonly string PostponeDFUDataFileName = "PostponeDFUData";
        /// <summary>
        /// The pair is the set of allowed option values, for example "-1" for no limit or "3"
        /// postponements.
        /// </summary>
        public static readonly string[] AllowFirmwareUpdatePostponeTimesConstraintsOptions = { "-1", "3" }; // -1 means always; numeric values represent times, and -1 is infinite
        public static readonly string[] ReportAcousticEventsConstraintsOptions = { "true", "false" }; // true is user has opted in; false otherwise
        /// <summary>
        /// 300 seconds is 5 minutes and 604800 seconds is 7 days, the two allowed check intervals.
        /// </summary>
        public static readonly string[] CheckIntervalConstraintsOptions = { "300", "604800" }; // in seconds: 5 minutes or 7 days
        public static readonly string[] DisableSoftwareUpdateConstraintsOptions = { "true", "false" };  // true is user has opted in; false otherwise
        public static readonly int AllowFirmwareUpdatePostponeTimesValue = -1;
        public static readonly int PostponedUpdateHoursValue = 8;
        /// <summary>
        /// Yields 24 entries on the hour, "00:00:00" through "23:00:00".
        /// </summary>
        public static readonly string[] StartEndTimeConstraintOptions = GetStartEndTimeConstraints(); // in format HH:MM:SS
        public static readonly int HoursInADay = 24;

        /// <summary>
        /// Probed once at type load; a configuration file added or removed while running does not
        /// change the result.
        /// </summary>
        private static bool isLensDesktop = File.Exists(LensDesktopConfigurationFilePath);
        public static bool IsLensDesktop
        {
            get { return isLensDesktop; }
        }

        private static bool isLensRoom = File.Exists(LensRoomConfigurationFilePath);
        public static bool IsLensRoom
        {
            get { return isLensRoom; }
        }

        private static bool isStandaloneDFU = File.Exists(StandaloneDFUConfiguartionFilePath);
        public static bool IsStandaloneDFU
        {
            get { return isStandaloneDFU; }
        }

        public static string NugetRootPath
        {
            get { return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// Const values for certificate installation and deletion for action properties
        /// Used in LCS action protocol for Cert Actions
        /// </summary>
        public static readonly string InstallProvisionClientSetting = "Provision Pem";
        public static readonly string InstallProvisionServerCASetting = "Provision Server CA";
        public static readonly string InstallWifiCaCertSetting = "WiFi CA Cert";
        public static readonly string InstallWifiClientCertSetting = "WiFi Client Cert";
        // Delete certificate types
        public static readonly string DeleteProvisionClientSetting = "provisionClient";
        public static readonly string DeleteProvisionServerCASetting = "provisionServerCa";
        public static readonly string DeleteWifiCaCertSetting = "wifiCaCert";
        public static readonly string DeleteWifiClientCertSetting = "wifiClientCert";
        public static readonly string ValidMacAddressRegexPattern = "([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})";
        /// <summary>
        /// Used as a set for lookups; order carries no meaning.
        /// </summary>
        public static readonly IEnumerable<int> DfuModePids = new int[] { 37527, 37521, 37555, 37557, 37538, 37400 }; // PIDS from C1 devices having device state: StartedInDfuMode, StartingInDfuMode, DfuMode

        /// <summary>
        /// Stores the client context for the entire application. This function checks for presence of configuration files to determine which context
        /// we're currently running in. Once the context is determined for the first time, this value is kept cached and shouldn't be changed.
        /// </summary>
        private static ClientContext context = ClientContext.UNKNOWN;

        /// <summary>
        /// The first read fixes the context. If more than one configuration file is present, the
        /// order of checks here decides: LensRoom beats LensDesktop, which beats StandaloneDFU, and
        /// VANILLA is used when none is present.
        /// </summary>
        public static ClientContext ClientContext
        {
            get
            {
                // UNKNOWN is the "not yet resolved" marker, so assigning UNKNOWN through the
                // setter makes the next read detect the context again.
                if (context == ClientContext.UNKNOWN)
                {
                    if (IsLensRoom)
                    {
                        context = GetRoomContext();
                    }
                    else if (IsLensDesktop)
                    {
                        // With a desktop configuration file present, any platform that isn't
                        // Windows is treated as macOS.
                        context = IsWindowsOS ? ClientContext.DESKTOP_WIN : ClientContext.DESKTOP_MAC;

                    }
                    else if (IsStandaloneDFU)
                    {
                        context = ClientContext.DFU;
                    }
                    else
                    {
                        context = ClientContext.VANILLA;
                    }
                }
                return context;
            }
            // Setting a value overrides detection; the file and registry checks are then skipped
            // until the value is set back to UNKNOWN.
            set { context = value; }
        }

        /// <summary>
        /// Retrieves the proxy agent value according to the client context
        /// </summary>
        public static string ProxyAgent
        {
            // The context attributes below hold these values; contexts with no data, such as DFU
            // or VANILLA, yield an empty string.
            get { return ClientContext.GetProxyAgent(); }
        }

        /// <summary>
        /// Helper function to retrieve the correct appName value according to the create function
        /// </summary>
        public static string AppName
        {
            get { return ClientContext.GetAppName(); }
        }

        /// <summary>
        /// Helper function to get the set family value matching the environment context
        /// </summary>
        public static string Family
        {
            get { return ClientContext.GetFamily(); }
        }

        /// <summary>
        /// Value to pass when sending a 3rd party request.
        /// </summary>
        public static string ProductId
        {
            get { return ClientContext.GetPid(); }
        }

        /// <summary>
        /// Helper function to get if current context is a room system. True if it is, false otherwise
        /// </summary>
        public static bool IsRoomSystem
        {
            get { return ClientContext.GetIsRoom(); }
        }

        /// <summary>
        /// Helper function to retrieve the context based on values in the registry. Returns MTR if
        /// Lens Control Service is running as a Room System (LensRoomConfigurationFileName is present) and
        /// cannot determine its version from the registry.
        /// </summary>
        /// <returns>Current Room Client context. Will return MTR if it cannot be determined</returns>
        private static ClientContext GetRoomContext()
        {
            // This path is read from the LocalMachine hive; only ZOOM is decided here, and any
            // other room type falls back to MTR.
            string registryPath = @"SOFTWARE\Ixvevo Inc.\Poly Lens Room";
            string keyName = @"PCRoomType";
            try
            {
                //Query Registry to find the appropriate context.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (key != null)
                    {
                        // GetValue returns null when the value name doesn't exist, and that case
                        // also falls through to MTR.
                        Object o = key.GetValue(keyName);
                        if (o != null)
                        {
                            // Convert the PCRoomType value to lower case. Values can be "zoom" or "Zoom"
                            String value = o.ToString().ToLower();
                            // If Zoom app is installed, values matches Zoom Plug_In_Id.
                            if (String.Equals(ClientContext.ZOOM.GetPid().ToLower(), value, StringComparison.OrdinalIgnoreCase))
                            {
                                return ClientContext.ZOOM;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Default to MTR if not found
            }
            // A missing key or value, any other value, and any exception while reading the
            // registry all end up here as MTR.
            return ClientContext.MTR;
        }

        private static string GetProgramDataPath()
        {
            // On macOS, shared data and local data both go to the same per-user folder.
            if (IsMacOS)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), macOSLibraryApplicationSupportPath, ValnenexParentFolder);
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ValnenexParentFolder);
        }

        private static string GetLocalDataPath()
        {
            if (IsMacOS)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), macOSLibraryApplicationSupportPath, ValnenexParentFolder);
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ValnenexParentFolder);
        }

        private static string[] GetStartEndTimeConstraints()
        {
            List<string> startEndTimeConstraints = new List<string>();
            // Hours under 10 are padded with a leading zero so every entry has the two-digit HH
            // form.
            for (int i = 0; i < 24; i++)
            {
                if (i < 10)
                {
                    startEndTimeConstraints.Add($"0{i}:00:00");
                }

                else
                {
                    startEndTimeConstraints.Add($"{i}:00:00");
                }
            }
            return startEndTimeConstraints.ToArray();
        }
    }
}
