/*
 * Starts a single-instance Windows Forms app. It first waits out any earlier copy, then sets up
 * crash handling, logging, a generic host and its dependency injection, and runs
 * CallControlAppContext as the message loop. A hidden MessageForm lets the app be closed with
 * WM_CLOSE. Serilog is flushed however the run ends, and an unhandled exception restarts the
 * executable.
 */
using System.Diagnostics;
using CallControl.CallControlProvider;
using CallControl.CallManager;
using CallControl.LcsDevices;
using CallControl.PluginLoader;
using CallControl.Plugins;
using CallControl.Softphones;
using CallControl.Utilities;
using CalveBex.Logging;
using LensControlService.Database;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Encryption;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Encryption;
using LensControlService.Utilities.Messaging;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace CallControl.CallControlApp
{
	static class Program
	{
		private static readonly string appDefaultLogFileName = "CallControlApp";
		[STAThread]
		static void Main(string[] args)
		{
			// A second check after five seconds lets a copy started by the crash handler proceed
			// while the old process is still shutting down; if both checks find another copy, this
			// one quits.
			if (IsAppAlreadyRunning())
			{
				Thread.Sleep(5000);
				//if the app still running terminate new instance
				if (IsAppAlreadyRunning())
				{
					return;
				}
			}
			// Must run before any control or window is created, or WinForms throws; it sends
			// UI-thread exceptions to Application.ThreadException rather than the AppDomain
			// handler below.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			// Assembly.Load throws if "Messages" cannot be found, and that happens before the host
			// is built.
			System.Reflection.Assembly.Load("Messages");
			var workingPath = GetAppWorkingDirectory(); //for Testing
			var logsDir = GetAppLogsDirectory();
			var logManager = new LogManager(appDefaultLogFileName);
			logManager.Configure(logsDir, true);

			try
			{
				// The in-memory constants are added during configuration, so ConfigureServices can
				// bind the Constants section from them.
				IHost host = Host.CreateDefaultBuilder()
					.ConfigureAppConfiguration((context, configurationBuilder) => InjectConstantsConfiguration(configurationBuilder))
					.UseSerilog()
					.ConfigureServices((context, services) =>
					{
						ConfigureServices(context.Configuration, services);
					}).Build();

				// A due time of zero clears logs at startup and then every seven days; the using
				// disposes the timer once Application.Run returns.
				using var timer = new System.Threading.Timer(
				(object? state) => logManager.ClearLogs(logsDir),
				null,
				TimeSpan.Zero, //Start Immediately
				TimeSpan.FromDays(7)); //Every 7 days
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				// Resolving the singleton context also builds every registered dependency it
				// needs.
				CallControlAppContext callControlAppContext = host.Services.GetRequiredService<CallControlAppContext>();
				// The constructor reads Handle, which creates the hidden window that receives
				// WM_CLOSE.
				Form messageForm = new MessageForm();
				Application.Run(callControlAppContext);
			}
			finally
			{
				// Runs even when the host build or the message loop throws, so buffered log events
				// are written out.
				Log.CloseAndFlush();
			}
		}

		private static bool IsAppAlreadyRunning()
		{
			var thisProcessName = Process.GetCurrentProcess().ProcessName;
			// The count includes this process, so a result above one means another process with
			// the same name exists.
			return Process.GetProcesses().Count(p =>
			{
				// A process that has ended since the list was taken is not this app.
				try { return p.ProcessName == thisProcessName; }
				catch (InvalidOperationException) { return false; }
			}) > 1;
		}

		//In Debug working dir is projectpath/bin/Debug
		private static string GetAppWorkingDirectory()
		{
			var result = string.Empty;
			// Used only if the executable's directory is empty or null.
			result = Directory.GetCurrentDirectory();
			var executablePath = Path.GetDirectoryName(Environment.ProcessPath);
			if (!string.IsNullOrEmpty(executablePath))
			{
				result = executablePath;
			}
			return result;

		}

		private static string GetAppLogsDirectory()
		{
			// Gives LocalApplicationData\Valnenex\Call Control App\Logs; if an exception occurs
			// first, it returns the current directory or an empty string.
			var result = string.Empty;
			try
			{
				result = Directory.GetCurrentDirectory();
				var saLocalAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex");
				var saCmdTool = Path.Combine(saLocalAppDataPath, "Call Control App");
				//need to find a config independent local app path so using below api
				var localAppPath = Application.LocalUserAppDataPath;
				result = Path.Combine(saCmdTool, "Logs");
			}
			catch { }
			return result;

		}
		private static void ConfigureServices(IConfiguration configuration, IServiceCollection services)
		{
			// Binds the values that InjectConstantsConfiguration adds under the "Constants:"
			// prefix.
			services.Configure<ConstantsOptions>(configuration.GetSection("Constants"));
			services.AddSingleton<IBus, ConcurrentBus>();

			services.AddSingleton<CallControlAppContext>();
			services.AddSingleton<IMessageClient<JsonMessage>, JsonSocketClient>();
			services.AddSingleton<ISoftphonePluginManager, SoftphoneAppManager>();
			services.AddSingleton<ILcsDeviceRepository, LcsDeviceRepository>();
			services.AddSingleton<IKeyValueDatabase, ProgramDataDatabase>();
			services.AddSingleton<ICallManager, WinCallManager>();
			services.AddSingleton<LensControlService.Utilities.Wrappers.IFileSystem, FileSystem>();
			services.AddSingleton<IPluginLoader, SoftphonePluginLoader>();
			services.AddSingleton<IEncryptionService, EncryptionService>();
			services.AddSingleton<ISoftphoneProcessWatcher, SoftphoneProcessWatcher>();
			services.AddSingleton<IProcessProvider, ProcessProvider>();
			services.AddSingleton<ITeamsApi, TeamsApi>();
			services.AddSingleton<IAudioDeviceWatcher, AudioDeviceWatcher>();
		}
		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// The new copy is started before this one exits, and the startup wait in Main lets it
			// outlast this process.
			Process.Start(Application.ExecutablePath);
			Application.Exit();
		}
		private static void InjectConstantsConfiguration(IConfigurationBuilder configurationBuilder)
		{
			var programFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Valnenex");
			var programDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex");
			var localDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex");
			var serviceProgramDataPath = Path.Combine(programDataPath, "Lens Control Service");
			var serviceProgramFilesPath = Path.Combine(programFilesPath, "Lens Control Service");

			// The colon in each key puts the entries under the Constants section; for example
			// ServiceProgramDataPath becomes CommonApplicationData\Valnenex\Lens Control Service.
			var configurationValues = new Dictionary<string, string>{
					{"Constants:ValnenexParentFolder", "Valnenex"},
					{"Constants:ProgramFilesValnenexPath", programFilesPath},
					{"Constants:ProgramDataPath", programDataPath},
					{"Constants:LocalDataPath", localDataPath},
					{"Constants:ServiceProgramDataPath",serviceProgramDataPath},
					{"Constants:ProgramFilesValnenexLcsPath",serviceProgramFilesPath},
					};

			configurationBuilder.AddInMemoryCollection(configurationValues);
		}

		public class MessageForm : Form
		{
			public MessageForm()
			{
				this.Text = "CCMW";
				hwnd = this.Handle;
			}
			/// <summary>
			/// Because the field is static, it holds the handle of the most recently built
			/// MessageForm.
			/// </summary>
			private static volatile nint hwnd;

			protected override void WndProc(ref Message m)
			{
				// WM_CLOSE ends the whole application's message loop, not only this form, and the
				// message is still passed on to the base handler.
				if (m.Msg == WM_CLOSE)
				{
					Application.Exit();
				}
				base.WndProc(ref m);
			}

			/// <summary>
			/// Always passes false, so the form stays hidden even when WinForms asks to show it.
			/// </summary>
			protected override void SetVisibleCore(bool value)
			{
				base.SetVisibleCore(false);
			}

			private const int WM_CLOSE = 0x0010;
		}
	}
}
