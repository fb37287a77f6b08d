/*
 * Starts the updater as a single-instance WinForms app. It sets up rendering, builds a logger, and
 * points the WCF message header callbacks at the app version and machine id. It then either
 * handles a command-line verb or runs the MadLinkUpdater form inside a SingleInstance callback.
 * CreateLogger may relaunch this executable elevated with the CreateEventSource verb, so the same
 * Main also acts as the elevated helper that creates or deletes the event log source.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using Torridex.CustomConfiguration;
using DrameMex.Answer.Logging.Client.Submission;
using DrameMex.Answer.Logging.Submission;
using DrameMex.ClickOnce.SingleInstance;
using DrameMex.MadLink.Client.Infrastructure.Repository;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.Wcf.Common;
using DrameMex.Wcf.Client;
using DrameMex.WindowsControls;

namespace MadLinkDataUpdater
{
	internal static class Program
	{
		/// <summary>
		/// Read by the exception handlers, TryKillPreviousVersion and the machine-id header
		/// callback. It is assigned in Main before any of them can run and replaced by
		/// RecreateLogger.
		/// </summary>
		private static Logger _logger;
		

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// These rendering settings come first because CreateLogger may show message boxes, and
			// SetCompatibleTextRenderingDefault throws once any window has been created.
			DpiScaler.SetProcessDPIAware();
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// Creating the logger can end this process, either by relaunching elevated or when the
			// machine id lookup fails, so it runs before the verb and single-instance checks.
			_logger = CreateLogger();
			// Both callbacks are lambdas evaluated each time a header is built, so the machine id
			// comes from whichever logger _logger holds at that moment, including one set by
			// RecreateLogger.
			DrameMexWcfMessageHeader.GetApplicationVersionCallback = () => AssemblyMetadata.EntryAssemblyMetadata.AssemblyVersion;
			DrameMexWcfMessageHeader.GetMachineIdCallback = () => { return _logger.MachineId; };
			
			// Only the first argument is examined, and an unknown verb falls through to a normal
			// start. "newinstall" logs and kills an older copy, then continues into the normal
			// start, while the two event source verbs return without showing the form.
			if (args.Length > 0)
			{
				if (args[0].Equals("newinstall", StringComparison.OrdinalIgnoreCase))
				{
					_logger.WriteEvent("Installed " + Application.ProductName + " " + Application.ProductVersion + ".");
					TryKillPreviousVersion();
				}
				else if (args[0].Equals("CreateEventSource", StringComparison.OrdinalIgnoreCase))
				{
					CreateEventSource();
					return;
				}
				else if (args[0].Equals("DeleteEventSource", StringComparison.OrdinalIgnoreCase))
				{
					DeleteEventSource();
					return;
				}
			}

			// Everything in this lambda runs only if SingleInstance invokes it. Application.Run
			// blocks until the MadLinkUpdater form closes.
			var singleInstance = new SingleInstance(() =>
			{
				Application.ThreadException += Application_ThreadException;
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

				// ADO.NET resolves |DataDirectory| in connection strings from this AppDomain key,
				// so the MadLinkConnection database lives in a MADLink.NET folder under the
				// company's common application data path.
				AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(AssemblyMetadata.EntryAssemblyMetadata.CompanyCommonApplicationDataPath, "MADLink.NET"));
				BaseRepository.SetConnectionStringName("MadLinkConnection");
				Application.Run(new MadLinkUpdater(_logger));
			});
			singleInstance.Run();
		}

		/// <summary>
		/// Runs in the elevated copy started by CreateLogger. Every outcome is shown in a message
		/// box rather than logged, and any exception, including missing rights, is displayed
		/// instead of thrown.
		/// </summary>
		private static void CreateEventSource()
		{
			try
			{
				if (EventLog.SourceExists(Application.ProductName))
				{
					MessageBox.Show(string.Format("Event source already exists: \"{0}\"", Application.ProductName), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				// Registers the source under the "Application" log, the same log name CreateLogger
				// passes to the Logger constructor.
				EventLog.CreateEventSource(Application.ProductName, "Application");
				MessageBox.Show(string.Format("Created event source: \"{0}\"", Application.ProductName), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch(Exception ex)
			{
				MessageBox.Show(string.Format("Failed to create event source: \"{1}\".{0}{0}{2}", Environment.NewLine, Application.ProductName, ex.Message), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		/// <summary>
		/// Builds the logger in two phases. First, if event log writing is enabled and the source
		/// is missing, a non-admin process explains, relaunches itself with runas and
		/// CreateEventSource, and exits. Then a logger is created at once, and a new thread later
		/// adjusts its IsEnabled and EventLevel from the server's client log configuration.
		/// </summary>
		private static Logger CreateLogger()
		{
			if (MadLinkDataUpdater.Properties.Settings.Default.IsEventLogWriteEnabled)
			{
				var doesEventSourceExist = false;
				try
				{
					// SourceExists can throw when the process lacks rights to search every log;
					// that failure is treated as a missing source, which leads into the elevation
					// path.
					doesEventSourceExist = EventLog.SourceExists(Application.ProductName);
				}
				catch
				{
					// Ignore.
				}

				if (doesEventSourceExist == false)
				{
					// See if we are running under administrator privileges.
					var isRunningAsAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
					if (isRunningAsAdministrator == false)
					{
						MessageBox.Show(Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null, string.Format("{0} will restart elevated to create the Logging Event Source.", Application.ProductName), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);

						// Start ourself as a new process in elevated mode.
						using (var process = new Process())
						{
							process.StartInfo.Verb = "runas";
							process.StartInfo.FileName = Application.ExecutablePath;
							process.StartInfo.Arguments = "CreateEventSource";
							try
							{
								process.Start();
								// Exit is reached only if Start succeeds. If the user cancels
								// elevation, the catch disables event log writing and startup
								// continues, while any other Win32Exception propagates out of
								// CreateLogger.
								Environment.Exit(0);
							}
							catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
							{
								// Ignore elevation cancel; probably a network deployment.
								MadLinkDataUpdater.Properties.Settings.Default.IsEventLogWriteEnabled = false;
								MadLinkDataUpdater.Properties.Settings.Default.Save();
								MessageBox.Show("Unable to create the Logging Event Source.\r\n\r\n" + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
						}
					}
				}
			}

			// Create a default logger for very early logging purposes.
			Logger logger = MadLinkDataUpdater.Properties.Settings.Default.IsEventLogWriteEnabled
				? new Logger("Application", Application.ProductName)
				: new Logger();
			// GetMachineId exits the process if the id lookup throws, so an exception there never
			// reaches the return below.
			logger.MachineId = GetMachineId();
			
			// Update the logger using properties from the application server in the background.
			new Thread(() =>
			{
				// The caller already holds the logger, which keeps its constructed IsEnabled and
				// EventLevel until this call completes.
				try
				{
					using (var proxy = new LogSubmissionServiceProxy())
					{
						ClientLogConfiguration clientLogConfiguration =
							proxy.ClientChannel.GetClientLogConfiguration(logger.MachineId);
						// A null configuration leaves the logger's settings unchanged.
						if (clientLogConfiguration != null)
						{
							logger.IsEnabled = clientLogConfiguration.IsLoggingEnabled;
							logger.EventLevel = clientLogConfiguration.EventLevel;
						}
					}
				}
				catch (Exception ex)
				{
					// An unreachable server is expected, so communication and timeout failures are
					// logged as warnings and anything else as an error. Because everything is
					// caught, no failure here reaches the unhandled exception handler.
					EventLevel level = ex is CommunicationException || ex is TimeoutException
						? EventLevel.Warning
						: EventLevel.Error;
					logger.WriteEvent("Failed to get logging configuration.", ex, level);
				}
			}).Start();

			return logger;
		}
		
		/// <summary>
		/// Uses the same elevation pattern as CreateLogger. A non-admin call disables and saves
		/// event log writing, starts an elevated copy with the DeleteEventSource verb and returns
		/// without waiting. The admin copy deletes the source and shows a message only on failure.
		/// </summary>
		private static void DeleteEventSource()
		{
			var isRunningAsAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			if (isRunningAsAdministrator == false)
			{
				using (var process = new Process())
				{
					// Saved before relaunching, so the setting stays off even if elevation is
					// cancelled, and the next CreateLogger will not try to recreate the source.
					MadLinkDataUpdater.Properties.Settings.Default.IsEventLogWriteEnabled = false;
					MadLinkDataUpdater.Properties.Settings.Default.Save();
					process.StartInfo.Verb = "runas";
					process.StartInfo.FileName = Application.ExecutablePath;
					process.StartInfo.Arguments = "DeleteEventSource";
					try
					{
						process.Start();
					}
					catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
					{
						//Ignore elevation cancel; probably a network deployment.
						MessageBox.Show("Unable to delete the Logging Event Source.\r\n\r\n" + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
				return;
			}

			try
			{
				EventLog.DeleteEventSource(Application.ProductName);
			}
			catch (Exception ex)
			{
				MessageBox.Show(string.Format("Failed to delete event source: \"{1}\".{0}{0}{2}", Environment.NewLine, Application.ProductName, ex.Message), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		

		/// <summary>
		/// On any failure it shows the message plus the inner exception's message, then ends the
		/// process with exit code 0. When InnerException is null, the "Error detail:" text is
		/// followed by nothing.
		/// </summary>
		private static Guid? GetMachineId()
		{
			try
			{
				return new MachineIdHandler().GetMachineId();
			}
			catch (Exception ex)
			{
				MessageBox.Show(string.Format("{1}{0}{0}Error detail: {2}", Environment.NewLine, ex.Message, ex.InnerException?.Message), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				Environment.Exit(0);
			}
			return null;
		}

		/// <summary>
		/// Runs the whole CreateLogger sequence again, including a possible elevation prompt and a
		/// new configuration thread, and replaces the shared logger.
		/// </summary>
		public static void RecreateLogger() => _logger = CreateLogger();

		/// <summary>
		/// Called only for a "newinstall" start. It looks for same-named processes in this session,
		/// kills one other than itself and waits for it to exit. Failures are logged, not rethrown,
		/// so startup continues.
		/// </summary>
		private static void TryKillPreviousVersion()
		{
			// We do this by finding all old processes and killing them.
			// This also stops static variables from sharing data.
			try
			{
				using (var currentProcess = Process.GetCurrentProcess())
				{
					foreach (var process in ProcessHelper.GetSessionProcessesByName(currentProcess.ProcessName))
					{
						using (process)
						{
							// The current process always matches its own name, so it is skipped by
							// id.
							if (process.Id == currentProcess.Id)
							{
								// Don't kill ourselves as we just started.
								continue;
							}
							process.Kill();

							// Polls every 100 ms; once 3 seconds pass it stops waiting without
							// raising an error.
							var start = DateTime.Now;
							while (process.HasExited == false && DateTime.Now.Subtract(start) < TimeSpan.FromSeconds(3))
							{
								// Assume something went wrong if process not killed within 3 seconds.
								Thread.Sleep(100);
							}
							process.Dispose();
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.WriteEvent("Failed to kill previous version process.", ex);
			}
		}

		/// <summary>
		/// Only logs at Error level; it neither shows UI nor stops the process.
		/// </summary>
		public static void HandleException(Exception ex)
		{
			_logger.WriteEvent("Unhandled exception", ex, EventLevel.Error);
		}

		/// <summary>
		/// Receives exceptions thrown on the UI thread's message loop.
		/// </summary>
		private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			HandleException(e.Exception);
		}

		/// <summary>
		/// Receives exceptions from other threads; ExceptionObject is typed as object, hence the
		/// cast.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			HandleException((Exception)e.ExceptionObject);
		}
	}
}
