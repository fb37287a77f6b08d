/*
 * Sends a snapshot of this machine's system information to the program update service once a day
 * by timer, and on demand through SaveCustomerSystemInformation. A lock-guarded flag makes a call
 * that overlaps a running save return immediately, and Dispose stops the timer.
 */
using System;
using System.Diagnostics.Tracing;
using System.ServiceModel;
using System.Timers;
using DrameMex.MadLink.Client.Infrastructure.Services;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.SystemChecker;

namespace MadLinkDataUpdater
{
	class SystemInformationUpdater: IDisposable
	{
		private bool _isSavingSystemInfo;
		private readonly object _isSavingSystemInfoLock = new object();
		private readonly Logger _logger;
		private readonly Timer _systemInfoUpdateTimer;
		
		
		public SystemInformationUpdater(Logger logger)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			// The interval is 86,400,000 ms. System.Timers.Timer repeats by default, so the first
			// timed save comes one day after construction.
			_systemInfoUpdateTimer = new Timer(TimeSpan.FromDays(1).TotalMilliseconds);
			_systemInfoUpdateTimer.Elapsed += SystemInfoUpdateTimerElapsed;
			_systemInfoUpdateTimer.Start();
		}

		public void Dispose()
		{
			_systemInfoUpdateTimer.Stop();
			_systemInfoUpdateTimer.Dispose();
		}
		
		public void SaveCustomerSystemInformation()
		{
			// Keeps a timer callback and a manual call from overlapping. The flag is tested and set
			// under the lock, so only one thread passes.
			lock (_isSavingSystemInfoLock)
			{
				if (_isSavingSystemInfo)
				{
					return;
				}
				_isSavingSystemInfo = true;
			}
			
			_logger.WriteEvent("Gathering system information.");
			try
			{
				CustomerSystemInformation systemInformation = new SystemInformationSnooper(_logger).GetSystemInformation();
				using (var proxy = new ProgramUpdateServiceProxy())
				{
					proxy.ClientChannel.SaveCustomerSystemInformation(systemInformation);
					_logger.WriteEvent("Saved system information.");
				}
			}
			catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
			{
				_logger.WriteEvent("Failed to save local system information.", ex, EventLevel.Informational);
			}
			catch (Exception ex)
			{
				_logger.WriteEvent("Failed to save local system information.", ex, EventLevel.Error);
			}

			// Cleared after each attempt, whether it succeeded or failed, so the next call or tick
			// can save again.
			_isSavingSystemInfo = false;
		}
		
		/// <summary>
		/// Elapsed fires on a thread-pool thread, so this can run at the same time as a manual
		/// call; the flag handles that overlap.
		/// </summary>
		private void SystemInfoUpdateTimerElapsed(object sender, ElapsedEventArgs e)
		{
			SaveCustomerSystemInformation();
		}
	}
}
