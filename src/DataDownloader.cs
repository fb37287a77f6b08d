using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using DrameMex.MadLink.Client.Infrastructure;
using DrameMex.MadLink.Client.Infrastructure.Interfaces;
using DrameMex.MadLink.Client.Infrastructure.Services;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Client.Infrastructure.Repository;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.Wcf.Common;
using Timer = System.Timers.Timer;

namespace MadLinkDataUpdater
{
  /// <summary>
  /// Owns two timers and handlers on the static SystemEvents events, which keep this instance
  /// referenced until Dispose detaches them, so the owner must dispose it to stop downloads.
  /// </summary>
  internal class DataDownloader : IDisposable
  {
    /// <summary>
    /// Steady period of the configuration timer; its first tick fires after 10 seconds, and the
    /// handler then switches the timer to this value.
    /// </summary>
    private static readonly TimeSpan ConfigurationUpdateTimerInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// Gap between download passes. Because the timer does not auto-reset, the gap is measured from
    /// the end of one pass to the start of the next.
    /// </summary>
    private static readonly TimeSpan DataDownloadTimerInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Fixed period of the local database action; it is not read from the service configuration,
    /// and SetTimedActionInterval reapplies it on every pass.
    /// </summary>
    private static readonly TimeSpan LocalDatabaseUpdateInterval = TimeSpan.FromHours(1);

    private readonly Timer _configurationUpdateTimer;
    private readonly Timer _dataDownloadTimer;
    /// <summary>
    /// Set after the first tick that passes the session check, even when compression failed, so
    /// compression is tried once per instance.
    /// </summary>
    private bool _hasCompressedDatabase;
    /// <summary>
    /// Written by the session-switch handler on the SystemEvents thread and read by the download
    /// timer's thread.
    /// </summary>
    private bool _isActiveUserSession;
    private bool _isDisposed;
    /// <summary>
    /// True while a timer pass, a forced update or a session-triggered update runs; the public
    /// UpdateLocalDatabase and the session handler skip their own update while it is set.
    /// </summary>
    private bool _isDownloading;
    private readonly Logger _logger;
    /// <summary>
    /// Built once in the constructor; GetTimedAction and SetTimedActionInterval identify entries by
    /// comparing callback delegates.
    /// </summary>
    private readonly List<TimedAction> _timedActions;
    private readonly IUserRepository _userRepository;
    /// <summary>
    /// GetRecentUsers passes DateTime.Today minus this many days as the cutoff, so on day 10 the
    /// cutoff is midnight at the start of day 3.
    /// </summary>
    private const int UserLoginMaxDays = 7;
    /// <summary>
    /// Taken only by the ServiceConfiguration setter, which the configuration timer uses to publish
    /// a freshly fetched configuration.
    /// </summary>
    private readonly object _serviceConfigurationLock = new object();
    /// <summary>
    /// Null until the property is first read or set; readers go through the property, which creates
    /// a default instance on demand.
    /// </summary>
    private MadLinkUpdaterServiceConfiguration _serviceConfiguration;

    public DataDownloader(Logger logger, IUserRepository userRepository)
    {
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));

      // The result is ignored here: a failure is logged and construction continues, and every
      // later UpdateLocalDatabase call tries again.
      EnsureDatabase();
      // At this point the configuration timer has not fired, so the intervals come from the
      // default configuration; each download pass replaces them through SetTimedActionInterval.
      _timedActions = CreateTimedActions();

      // start configuration updater
      _configurationUpdateTimer = new Timer(TimeSpan.FromSeconds(10).TotalMilliseconds);
      // The timer auto-resets, so it keeps firing; its handler changes the 10-second first delay
      // to the 4-hour interval.
      _configurationUpdateTimer.Elapsed += ConfigurationUpdateTimer_Elapsed;
      _configurationUpdateTimer.Start();

      // Created stopped; nothing downloads until StartDataDownloadTimer is called. With AutoReset
      // off, passes cannot overlap, and each handler restarts the timer when it finishes.
      _dataDownloadTimer = new Timer(DataDownloadTimerInterval.TotalMilliseconds)
      {
        AutoReset = false,
      };
      _dataDownloadTimer.Elapsed += DataDownloadTimer_Elapsed;

      _isActiveUserSession = true; // an application or service cannot start without an active session
      // When the SystemEvents thread shuts down, this handler detaches the session-switch handler.
      SystemEvents.EventsThreadShutdown += SystemEvents_EventsThreadShutdown;
      SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
    }

    private MadLinkUpdaterServiceConfiguration ServiceConfiguration
    {
      // A failed or empty configuration fetch returns this property, so readers always get a
      // non-null object: the last fetched configuration or the default one.
      get { return _serviceConfiguration ?? (_serviceConfiguration = new MadLinkUpdaterServiceConfiguration()); }
      set { lock (_serviceConfigurationLock) { _serviceConfiguration = value; } }
    }

    /// <summary>
    /// Returns false on any failure after logging it, so callers simply skip their download. A
    /// MessageSecurityException can also delete the local user. downloadTypeLogDisplay is used only
    /// in the log text.
    /// </summary>
    private bool CanDownloadData(UserAccount user, string downloadTypeLogDisplay)
    {
      try
      {
        // A new proxy is created for each check and disposed when the using block ends.
        using (var dataDownloadClient = new DataUpdaterServiceProxy(user.LoginEmailAddress, user.PasswordHash,
          CreateProxyHeaderMessageCallback(user)))
        {
          // The service decides from the logger's machine id; a refusal is logged with the
          // caller's table label.
          var isDownloadAllowed = dataDownloadClient.ClientChannel.CanDownloadData(_logger.MachineId);

          if (!isDownloadAllowed)
          {
            _logger.WriteEvent($"{downloadTypeLogDisplay} download is not allowed at this time.");
          }

          return isDownloadAllowed;
        }
      }
      catch (MessageSecurityException securityException)
      {
        // A rejected logon may delete the local user (see TryDeleteInvalidUser); downloading is
        // then reported as not allowed.
        TryDeleteInvalidUser(user, securityException);
        return false;
      }
      catch (Exception e) when (e is CommunicationException || e is TimeoutException)
      {
        // Communication and timeout failures go to the shared communication logger rather than
        // being logged as generic errors.
        MadLinkUpdater.LogCommunicationException(_logger, "Failed to check if data download is allowed.", e);
        return false;
      }
      catch (Exception e)
      {
        _logger.WriteEvent("Failed to check if data download is allowed.", e);
        return false;
      }
    }

    /// <summary>
    /// Failures are logged and swallowed. The caller marks compression as done either way, so it is
    /// not retried during this instance's lifetime.
    /// </summary>
    private void CompressDatabase()
    {
      try
      {
        // Vacuums through a newly created UserRepository instead of the injected _userRepository.
        var userRepository = new UserRepository();
        userRepository.VacuumDatabase();
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to compress local database.", exception);
      }
    }

    /// <summary>
    /// Returns a delegate rather than a header: each invocation builds a new default header stamped
    /// with the user's id and login address.
    /// </summary>
    private static Func<DrameMexWcfMessageHeader> CreateProxyHeaderMessageCallback(UserAccount user)
    {
      return () =>
      {
        var header = DrameMexWcfMessageHeader.CreateDefaultHeader();
        header.UserId = user.UserId;
        header.UserName = user.LoginEmailAddress;
        return header;
      };
    }

    /// <summary>
    /// Staggers the first runs so the actions do not all start on the same pass. Intervals may be
    /// null here; SetTimedActionInterval fills them with defaults on each pass.
    /// </summary>
    private List<TimedAction> CreateTimedActions()
    {
      var tasks = new List<TimedAction>();

      // Offsets in minutes: local database 2, user items 3, web portal costs 5, drug restrictions
      // 7, quantity on hand 9 and WeCare items 11.
      double currentActionOffset = 2;

      // update local database every hour
      var updateLocalDatabaseTimedAction = new TimedAction
      {
        ActionCallback = UpdateLocalDatabaseFromTimer,
        FirstRunInterval = TimeSpan.FromMinutes(currentActionOffset),
        Interval = LocalDatabaseUpdateInterval
      };

      tasks.Add(updateLocalDatabaseTimedAction);
      currentActionOffset++;

      var updateUserItemTimedAction = new TimedAction
      {
        ActionCallback = UpdateUserItems,
        FirstRunInterval = TimeSpan.FromMinutes(currentActionOffset),
        Interval = ServiceConfiguration.UserItemUpdateInterval
      };

      tasks.Add(updateUserItemTimedAction);
      currentActionOffset = currentActionOffset + 2;

      var updateCostsAction = new TimedAction
      {
        ActionCallback = UpdateWebPortalCostsInternal,
        FirstRunInterval = TimeSpan.FromMinutes(currentActionOffset),
        Interval = ServiceConfiguration.WebPortalCostUpdateInterval
      };

      tasks.Add(updateCostsAction);
      currentActionOffset = currentActionOffset + 2;

      var updateDrugRestrictionTimedAction = new TimedAction
      {
        ActionCallback = UpdateDrugRestrictionListInternal,
        FirstRunInterval = TimeSpan.FromMinutes(currentActionOffset),
        Interval = ServiceConfiguration.DrugRestrictionUpdateInterval
      };

      tasks.Add(updateDrugRestrictionTimedAction);
      currentActionOffset = currentActionOffset + 2;

      var updateQuantityOnHandTimedAction = new TimedAction
      {
        ActionCallback = UpdateQuantityOnHandInternal,
        FirstRunInterval = TimeSpan.FromMinutes(currentActionOffset),
        Interval = ServiceConfiguration.QuantityOnHandUpdateInterval
      };

      tasks.Add(updateQuantityOnHandTimedAction);
      currentActionOffset = currentActionOffset + 2;

      var updateWeCareTimedAction = new TimedAction
      {
        ActionCallback = UpdateWeCareItems,
        FirstRunInterval = TimeSpan.FromMinutes(currentActionOffset),
        Interval = ServiceConfiguration.WeCareItemUpdateInterval
      };

      tasks.Add(updateWeCareTimedAction);

      return tasks;
    }

    /// <summary>
    /// Repeated calls return early because of _isDisposed. Stops and disposes both timers and
    /// detaches both SystemEvents handlers.
    /// </summary>
    public void Dispose()
    {
      if (_isDisposed)
      {
        return;
      }

      _dataDownloadTimer.Stop();
      _dataDownloadTimer.Dispose();
      _configurationUpdateTimer.Stop();
      _configurationUpdateTimer.Dispose();
      SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
      SystemEvents.EventsThreadShutdown -= SystemEvents_EventsThreadShutdown;
      _isDisposed = true;
    }

    /// <summary>
    /// Public so the owner can check the database too. Returns false instead of throwing and logs
    /// the cause; UpdateLocalDatabase stops early on false.
    /// </summary>
    public bool EnsureDatabase()
    {
      try
      {
        new LocalDatabaseBuilder(BaseRepository.ConnectionStringName, _logger).EnsureDatabase();
        return true;
      }
      catch (Exception ex)
      {
        _logger.WriteEvent("Failed to initialize the local database.", ex);
        return false;
      }
    }

    /// <summary>
    /// Uses a separate service proxy per call. Accounts without a number are skipped, and
    /// exceptions propagate to the caller, whose per-user catch handles only security failures.
    /// </summary>
    private List<int> GetAccountList(UserAccount user)
    {
      using (var serviceClient = new MadLinkServiceProxy(user.LoginEmailAddress, user.PasswordHash,
        CreateProxyHeaderMessageCallback(user)))
      {
        var accounts = serviceClient.ClientChannel.GetAccountList(user.UserId);

        var result = new List<int>();
        foreach (var account in accounts)
        {
          if (account.AccountNumber.HasValue)
          {
            result.Add(account.AccountNumber.Value);
          }
        }

        return result;
      }
    }

    /// <summary>
    /// Tries up to five times and sleeps 5 seconds after each of the first four failures, so a
    /// fully failing fetch blocks the configuration timer thread for about 20 seconds plus call
    /// time. Only the final failure is logged: communication and timeout errors at Informational
    /// level, anything else at Error. Both a null reply and total failure return the current
    /// configuration, so the previous settings stay in effect.
    /// </summary>
    private MadLinkUpdaterServiceConfiguration GetDataUpdaterConfiguration(Guid? machineId)
    {
      const int maxTries = 5;
      for (var i = 0; i < maxTries; i++)
      {
        try
        {
          using (var programUpdateClient = new ProgramUpdateServiceProxy())
          {
            return programUpdateClient.ClientChannel.GetMadLinkUpdaterServiceConfiguration(machineId) ?? ServiceConfiguration;
          }
        }
        catch (Exception e)
        {
          if (i == maxTries - 1)
          {
            var eventLevel = e is CommunicationException || e is TimeoutException ? EventLevel.Informational : EventLevel.Error;
            _logger.WriteEvent($"Failed to get database updater configuration after {maxTries} attempts.", e, eventLevel);
          }
          else
          {
            Thread.Sleep(5000);
          }
        }
      }

      return ServiceConfiguration;
    }

    /// <summary>
    /// Null when no user logged in within the window or the repository read failed; callers check
    /// for null before using the result.
    /// </summary>
    private UserAccount GetMostRecentUser()
    {
      return GetRecentUsers().OrderByDescending(user => user.LastLogonDate).FirstOrDefault();
    }

    /// <summary>
    /// A repository failure is logged and becomes an empty list, which makes every caller return
    /// without downloading.
    /// </summary>
    private List<UserAccount> GetRecentUsers()
    {
      try
      {
        return _userRepository.SelectUsersByLoginDate(DateTime.Today.AddDays(-UserLoginMaxDays));
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to load users from local database.", exception);
        return new List<UserAccount>();
      }
    }

    /// <summary>
    /// Delegate equality compares target and method, so a fresh method-group delegate matches the
    /// one stored in CreateTimedActions. Returns null when nothing matches.
    /// </summary>
    private TimedAction GetTimedAction(Action callback)
    {
      return _timedActions.FirstOrDefault(timedAction => timedAction.ActionCallback == callback);
    }

    /// <summary>
    /// Decides from the table's download-log entry whether a non-forced download is due. A missing
    /// entry means the table was never downloaded.
    /// </summary>
    private static bool IsTableDownloadRequired(DownloadLogInfo logInfo, MadLinkUpdaterServiceConfiguration serviceConfiguration)
    {
      if (logInfo == null)
      {
        // no downloads have been done
        return true;
      }

      // get the download interval for the table
      TimeSpan? downloadInterval = null;
      // Tables not listed here, along with the two that have their own timed actions, leave the
      // interval null and are reported as not due.
      switch (logInfo.Table)
      {
        case ClientMasterTable.Cost:
        case ClientMasterTable.HistoryPurchaseSummary:
          downloadInterval = serviceConfiguration.CostQohUpdateInterval ?? MadLinkUpdaterServiceConfiguration.CostQohUpdateIntervalDefault;
          break;
        case ClientMasterTable.UserItem:
          downloadInterval = serviceConfiguration.UserItemUpdateInterval ?? MadLinkUpdaterServiceConfiguration.UserItemUpdateIntervalDefault;
          break;
        case ClientMasterTable.Item:
        case ClientMasterTable.ScanCode:
        case ClientMasterTable.DrugFamily:
          downloadInterval = serviceConfiguration.MasterTableUpdateInterval ?? MadLinkUpdaterServiceConfiguration.MasterTableUpdateIntervalDefault;
          break;
        case ClientMasterTable.DrugFamilyRestriction:
          break; // this gets updated on it's own timer
        case ClientMasterTable.QuantityOnHand:
          break; // this gets updated on it's own timer
      }

      if (!downloadInterval.HasValue)
      {
        // downloading on this table is disabled
        return false;
      }

      // download the table if it's been longer then what the downloadInterval is set to
      return (logInfo.DateChanged ?? DateTime.MinValue) <= DateTime.Now.Subtract(downloadInterval.Value);
    }

    /// <summary>
    /// Called for every action at the start of each pass, so a configuration fetched by the other
    /// timer takes effect within one pass. Null configured values fall back to the class defaults,
    /// and a callback not listed here keeps its interval.
    /// </summary>
    private void SetTimedActionInterval(TimedAction timedAction)
    {
      if (timedAction.ActionCallback == UpdateLocalDatabaseFromTimer)
      {
        timedAction.Interval = LocalDatabaseUpdateInterval;
      }
      else if (timedAction.ActionCallback == UpdateDrugRestrictionListInternal)
      {
        timedAction.Interval = ServiceConfiguration.DrugRestrictionUpdateInterval ?? MadLinkUpdaterServiceConfiguration.DrugRestrictionUpdateIntervalDefault;
      }
      else if (timedAction.ActionCallback == UpdateQuantityOnHandInternal)
      {
        timedAction.Interval = ServiceConfiguration.QuantityOnHandUpdateInterval ?? MadLinkUpdaterServiceConfiguration.QuantityOnHandUpdateIntervalDefault;
      }
      else if (timedAction.ActionCallback == UpdateUserItems)
      {
        timedAction.Interval = ServiceConfiguration.UserItemUpdateInterval ?? MadLinkUpdaterServiceConfiguration.UserItemUpdateIntervalDefault;
      }
      else if (timedAction.ActionCallback == UpdateWebPortalCostsInternal)
      {
        timedAction.Interval = ServiceConfiguration.WebPortalCostUpdateInterval ?? MadLinkUpdaterServiceConfiguration.WebPortalCostUpdateIntervalDefault;
      }
      else if (timedAction.ActionCallback == UpdateWeCareItems)
      {
        timedAction.Interval = ServiceConfiguration.WeCareItemUpdateInterval ?? MadLinkUpdaterServiceConfiguration.WeCareItemUpdateIntervalDefault;
      }
    }

    /// <summary>
    /// Starts the timer even without an active session; the tick then re-arms itself every 15
    /// seconds until a session appears. The forced and session-triggered updates also restart the
    /// timer through this method.
    /// </summary>
    public void StartDataDownloadTimer()
    {
      _dataDownloadTimer.Start();

      if (!_isActiveUserSession)
      {
        _logger.WriteEvent("Data downloads will resume when there is an active Windows user.", EventLevel.Warning);
      }
    }

    /// <summary>
    /// Deletes only when the security exception wraps a FaultException whose code name is
    /// "InvalidLogonCredentials". The null-conditional chain yields null for any other shape, so
    /// the local user is kept and the failure is only logged.
    /// </summary>
    private void TryDeleteInvalidUser(UserAccount user, Exception logonException)
    {
      bool deleteUser = ((logonException as MessageSecurityException)?.InnerException as FaultException)?.Code.Name == "InvalidLogonCredentials";
      _logger.WriteEvent($"Failed to log on {user}." + (deleteUser ? " Local user will be deleted." : null), logonException);
      if (!deleteUser)
      {
        return;
      }

      try
      {
        // A failed delete is logged and not retried here; the next rejected logon for the same
        // user tries again.
        _userRepository.DeleteAllUserData(user, null);
      }
      catch (Exception exception)
      {
        _logger.WriteEvent($"Failed to delete local user: {user}", exception);
      }
    }

    /// <summary>
    /// Refreshes costs per account. Permission is checked once with the most recent user, and then
    /// every recent user's accounts are visited with that user's own credentials. Example: if user
    /// A lists accounts 1 and 2 and user B lists 2 and 3, A downloads 1 and 2 and B downloads only
    /// 3. A security failure skips just that user; any other exception ends the whole loop in the
    /// outer catch.
    /// </summary>
    private void UpdateCosts(IProgress<string> progress, bool isForceDownload)
    {
      try
      {
        // get the most recent user. this is just used to make the initial connection to the service
        var users = GetRecentUsers();
        if (users.Count == 0)
        {
          return;
        }

        // The empty case returned above, so First always finds a user here.
        var queryUser = users.OrderByDescending(user => user.LastLogonDate).First();

        // check if downloading is allowed
        if (!CanDownloadData(queryUser, "Cost"))
        {
          return;
        }

        // go through each user and query their accounts to update costs based on
        var accountNumbersUpdated = new List<int>();
        var downloadLogRepository = new DownloadLogRepository();
        foreach (UserAccount user in users)
        {
          try
          {
            progress.Report($"Downloading accounts for {user.LoginEmailAddress} to get costs...");

            foreach (var accountNumber in GetAccountList(user))
            {
              // Only accounts actually downloaded are recorded, so an account skipped as up to
              // date is checked against the log again for the next user who lists it.
              if (!accountNumbersUpdated.Contains(accountNumber))
              {
                if (!isForceDownload)
                {
                  var downloadLogInfo = downloadLogRepository.SelectDownloadLogInfo(ClientMasterTable.Cost, accountNumber, null);
                  if (!IsTableDownloadRequired(downloadLogInfo, ServiceConfiguration))
                  {
                    // D5 pads the account number to five digits, so 42 is reported as 00042.
                    progress.Report($"Cost table for {accountNumber:D5} already up to date ({downloadLogInfo.DateChanged}).");
                    continue;
                  }
                }

                var dataService = new DataDownloaderService(user);
                dataService.UpdateCosts(accountNumber, progress);
                accountNumbersUpdated.Add(accountNumber);
              }
            }
          }
          catch (MessageSecurityException securityException)
          {
            TryDeleteInvalidUser(user, securityException);
          }
        }
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update the Cost table.", exception);
      }
    }

    /// <summary>
    /// The log check runs before any user lookup, so an up-to-date table needs no service call.
    /// DrugFamily is one shared table, queried with a null account and a null group.
    /// </summary>
    private void UpdateDrugFamilyList(IProgress<string> progress, bool isForceDownload)
    {
      try
      {
        if (!isForceDownload)
        {
          var downloadLogInfo = new DownloadLogRepository().SelectDownloadLogInfo(ClientMasterTable.DrugFamily, null, null);
          if (!IsTableDownloadRequired(downloadLogInfo, ServiceConfiguration))
          {
            progress.Report($"DrugFamily table already up to date ({downloadLogInfo.DateChanged}).");
            return;
          }
        }

        var user = GetMostRecentUser();
        if (user == null || !CanDownloadData(user, "DrugFamily"))
        {
          return;
        }

        try
        {
          var dataService = new DataDownloaderService(user);
          dataService.UpdateDrugFamilyList(progress);
        }
        catch (MessageSecurityException securityException)
        {
          TryDeleteInvalidUser(user, securityException);
        }
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update the DrugFamily table.", exception);
      }
    }

    private void UpdateDrugRestrictionListInternal()
    {
      // Progress<T> posts each report to the SynchronizationContext captured when it is created,
      // or to the thread pool on the timer thread, so log writes can complete after the call that
      // reported them.
      var updateDrugRestrictionProgress = new Progress<string>(s =>
      {
        _logger.WriteEvent(s);
      });
      UpdateDrugRestrictionList(updateDrugRestrictionProgress);
    }

    /// <summary>
    /// Has no download-log check and runs whenever its timed action is due. A security failure here
    /// is only logged by the outer catch; it does not go through TryDeleteInvalidUser.
    /// </summary>
    private void UpdateDrugRestrictionList(IProgress<string> progress)
    {
      try
      {
        var user = GetMostRecentUser();
        if (user == null || !CanDownloadData(user, "DrugFamilyRestriction"))
        {
          return;
        }

        var dataService = new DataDownloaderService(user);
        dataService.UpdateDrugRestrictionList(progress);
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update the DrugFamilyRestriction table.", exception);
      }
    }

    /// <summary>
    /// Follows the same per-user, per-account pattern as UpdateCosts. HistoryPurchaseSummary shares
    /// the cost interval in IsTableDownloadRequired.
    /// </summary>
    private void UpdateHistoryPurchaseSummaryItems(IProgress<string> progress, bool isForceDownload)
    {
      try
      {
        // get the most recent user. this is just used to make the initial connection to the service
        var users = GetRecentUsers();
        if (users.Count == 0)
        {
          return;
        }

        var queryUser = users.OrderByDescending(user => user.LastLogonDate).First();

        // check if downloading is allowed
        if (!CanDownloadData(queryUser, "HistoryPurchaseSummary"))
        {
          return;
        }

        // go through each user and query their accounts to update history purchase summary items based on
        var accountNumbersUpdated = new List<int>();
        var downloadLogRepository = new DownloadLogRepository();
        foreach (UserAccount user in users)
        {
          try
          {
            progress.Report($"Downloading accounts for {user.LoginEmailAddress} to get history purchase summary items...");

            foreach (var accountNumber in GetAccountList(user))
            {
              if (!accountNumbersUpdated.Contains(accountNumber))
              {
                if (!isForceDownload)
                {
                  var downloadLogInfo = downloadLogRepository.SelectDownloadLogInfo(ClientMasterTable.HistoryPurchaseSummary, accountNumber, null);
                  if (!IsTableDownloadRequired(downloadLogInfo, ServiceConfiguration))
                  {
                    progress.Report($"HistoryPurchaseSummary table for {accountNumber:D5} already up to date ({downloadLogInfo.DateChanged}).");
                    continue;
                  }
                }

                var dataService = new DataDownloaderService(user);
                dataService.UpdateHistoryPurchaseSummaryItems(accountNumber, progress);
                accountNumbersUpdated.Add(accountNumber);
              }
            }
          }
          catch (MessageSecurityException securityException)
          {
            TryDeleteInvalidUser(user, securityException);
          }
        }
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update the HistoryPurchaseSummary table.", exception);
      }
    }

    /// <summary>
    /// Item is one shared table governed by the master-table interval. Forcing skips the log check
    /// but still requires a recent user and download permission.
    /// </summary>
    private void UpdateItems(IProgress<string> progress, bool isForceDownload)
    {
      try
      {
        if (!isForceDownload)
        {
          var downloadLogInfo = new DownloadLogRepository().SelectDownloadLogInfo(ClientMasterTable.Item, null, null);
          if (!IsTableDownloadRequired(downloadLogInfo, ServiceConfiguration))
          {
            progress.Report($"Item table already up to date ({downloadLogInfo.DateChanged}).");
            return;
          }
        }

        var user = GetMostRecentUser();
        if (user == null || !CanDownloadData(user, "Item"))
        {
          return;
        }

        try
        {
          var dataService = new DataDownloaderService(user);
          dataService.UpdateItems(progress);
        }
        catch (MessageSecurityException securityException)
        {
          TryDeleteInvalidUser(user, securityException);
        }
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update the Item table.", exception);
      }
    }

    /// <summary>
    /// Forced refresh for the owner. It returns false at once, without waiting, if any update is
    /// running. Stopping the timer keeps a new pass from starting during the refresh, and
    /// restarting it afterwards gives a full 15-second gap before the next pass.
    /// </summary>
    public bool UpdateLocalDatabase()
    {
      if (_isDownloading)
      {
        _logger.WriteEvent("Wait for current download to finish.");
        return false;
      }

      _isDownloading = true;
      _dataDownloadTimer.Stop();
      UpdateLocalDatabase(true);
      _isDownloading = false;
      StartDataDownloadTimer();
      return true;
    }

    /// <summary>
    /// Each table step catches and logs its own failures, so one failing table does not stop the
    /// tables after it. Items and scan codes come before the search data, and costs and purchase
    /// summaries come last.
    /// </summary>
    private void UpdateLocalDatabase(bool isForceDownload)
    {
      if (!EnsureDatabase())
      {
        return;
      }

      var downloadProgress = new Progress<string>(s =>
      {
        _logger.WriteEvent(s);
      });

      UpdateItems(downloadProgress, isForceDownload);
      UpdateScanCodes(downloadProgress, isForceDownload);

      try
      {
        // Uses the parameterless service and runs on every call, forced or not and with or without
        // a recent user.
        var dataService = new DataDownloaderService();
        dataService.UpdateItemSearchData(downloadProgress);
      }
      catch (Exception ex)
      {
        _logger.WriteEvent("Failed to update item search data.", ex);
      }

      UpdateDrugFamilyList(downloadProgress, isForceDownload);
      UpdateCosts(downloadProgress, isForceDownload);
      UpdateHistoryPurchaseSummaryItems(downloadProgress, isForceDownload);
    }

    /// <summary>
    /// Runs hourly, but because it is non-forced, each table downloads only when its own configured
    /// interval has passed.
    /// </summary>
    private void UpdateLocalDatabaseFromTimer()
    {
      UpdateLocalDatabase(false);
    }

    /// <summary>
    /// Account quantities are downloaded before item quantities; if the first call throws, the
    /// second is skipped for this run. QuantityOnHand has no download-log check because
    /// IsTableDownloadRequired leaves it to this action.
    /// </summary>
    private void UpdateQuantityOnHandInternal()
    {
      try
      {
        var user = GetMostRecentUser();
        if (user == null || !CanDownloadData(user, "Quantity on Hand"))
        {
          return;
        }

        var updateQuantityOnHandProgress = new Progress<string>(s =>
        {
          _logger.WriteEvent(s);
        });

        try
        {
          // create user specific service client
          DataDownloaderService dataService = new DataDownloaderService(user);
          dataService.UpdateAccountQuantityOnHand(updateQuantityOnHandProgress);
          dataService.UpdateItemQuantityOnHand(updateQuantityOnHandProgress);
        }
        catch (MessageSecurityException securityException)
        {
          TryDeleteInvalidUser(user, securityException);
        }
        catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
        {
          MadLinkUpdater.LogCommunicationException(_logger, "Failed to get QOH data.", ex);
          return;
        }
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update QOH values.", exception);
      }
    }

    /// <summary>
    /// Same shape as UpdateItems, for the shared ScanCode table.
    /// </summary>
    private void UpdateScanCodes(IProgress<string> progress, bool isForceDownload)
    {
      try
      {
        if (!isForceDownload)
        {
          var downloadLogInfo = new DownloadLogRepository().SelectDownloadLogInfo(ClientMasterTable.ScanCode, null, null);
          if (!IsTableDownloadRequired(downloadLogInfo, ServiceConfiguration))
          {
            progress.Report($"ScanCode table already up to date ({downloadLogInfo.DateChanged}).");
            return;
          }
        }

        var user = GetMostRecentUser();
        if (user == null || !CanDownloadData(user, "Scan Code"))
        {
          return;
        }

        try
        {
          var dataService = new DataDownloaderService(user);
          dataService.UpdateScanCodes(progress);
        }
        catch (MessageSecurityException securityException)
        {
          TryDeleteInvalidUser(user, securityException);
        }
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update the ScanCode table.", exception);
      }
    }

    /// <summary>
    /// Downloads user items once per item group, using the credentials of the first user in that
    /// group whose download succeeds. Users without a group are skipped. There is no forced mode,
    /// so the download log is always checked.
    /// </summary>
    private void UpdateUserItems()
    {
      try
      {
        // get the most recent user. this is just used to make the initial connection to the service
        var users = GetRecentUsers();
        if (users.Count == 0)
        {
          return;
        }

        var queryUser = users.OrderByDescending(user => user.LastLogonDate).First();

        // check if downloading is allowed
        if (!CanDownloadData(queryUser, "User Item"))
        {
          return;
        }

        // go through each user and update the user items of their user item group
        var updateProgress = new Progress<string>(s =>
        {
          _logger.WriteEvent(s);
        });

        // A group is recorded only after a successful download, so after a security failure the
        // next user in the same group retries it.
        var userItemGroupsUpdated = new List<string>(users.Count);
        var downloadLogRepository = new DownloadLogRepository();
        foreach (UserAccount user in users)
        {
          if (string.IsNullOrEmpty(user.UserItemGroup) || userItemGroupsUpdated.Contains(user.UserItemGroup))
          {
            continue;
          }

          // Entries for this table are keyed by the item group, with no account number.
          var downloadLogInfo = downloadLogRepository.SelectDownloadLogInfo(ClientMasterTable.UserItem, null, user.UserItemGroup);
          if (!IsTableDownloadRequired(downloadLogInfo, ServiceConfiguration))
          {
            ((IProgress<string>)updateProgress).Report($"UserItem table for {user.UserItemGroup} already up to date ({downloadLogInfo.DateChanged}).");
            continue;
          }

          try
          {
            var dataService = new DataDownloaderService(user);
            dataService.UpdateUserItems(user.UserItemGroup, updateProgress);
            userItemGroupsUpdated.Add(user.UserItemGroup);
          }
          catch (MessageSecurityException securityException)
          {
            TryDeleteInvalidUser(user, securityException);
          }
        }
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update the UserItem table.", exception);
      }
    }

    /// <summary>
    /// Fetches web-portal cost changes since this action last ran, for all recent users at once, in
    /// a single call made with the most recent user's credentials.
    /// </summary>
    private void UpdateWebPortalCostsInternal()
    {
      try
      {
        // get all of the most recent users
        var users = GetRecentUsers();
        if (users.Count == 0)
        {
          return;
        }

        var updateCostsTimedAction = GetTimedAction(UpdateWebPortalCostsInternal);
        if (updateCostsTimedAction == null)
        {
          return;
        }

        var updateCostsProgress = new Progress<string>(s =>
        {
          _logger.WriteEvent(s);
        });

        // The most recent user both checks permission and makes the download call; the ids of all
        // recent users are sent with it.
        var queryUser = users.OrderByDescending(user => user.LastLogonDate).First();

        // check if downloading is allowed
        if (!CanDownloadData(queryUser, "Web Portal Cost"))
        {
          return;
        }

        // query for all of the users accounts
        var userIdList = users.Select(user => user.UserId).Cast<int>().ToList();

        // get cost data since the last run time
        var lastRunDate = updateCostsTimedAction.LastRunTime ?? DateTime.Now.AddDays(-1);
        try
        {
          // LastRunTime falls back to 24 hours before now when the action has no recorded run.
          var dataService = new DataDownloaderService(queryUser);
          dataService.UpdateWebPortalCosts(userIdList, lastRunDate, updateCostsProgress);
        }
        catch (MessageSecurityException securityException)
        {
          TryDeleteInvalidUser(queryUser, securityException);
          return;
        }
        catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
        {
          MadLinkUpdater.LogCommunicationException(_logger, "Failed to get Web Portal Cost data.", ex);
          return;
        }
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update Web Portal costs.", exception);
      }
    }

    /// <summary>
    /// Has no download-log check; it runs whenever its timed action is due, using the most recent
    /// user.
    /// </summary>
    private void UpdateWeCareItems()
    {
      try
      {
        var updateProgress = new Progress<string>(s =>
        {
          _logger.WriteEvent(s);
        });

        var user = GetMostRecentUser();
        if (user == null || !CanDownloadData(user, "WeCare Item"))
        {
          return;
        }

        try
        {
          var dataService = new DataDownloaderService(user);
          dataService.UpdateWeCareSearchItems(updateProgress);
        }
        catch (MessageSecurityException securityException)
        {
          TryDeleteInvalidUser(user, securityException);
        }
      }
      catch (Exception exception)
      {
        _logger.WriteEvent("Failed to update WeCare Items.", exception);
      }
    }

    /// <summary>
    /// Runs on a thread-pool thread. The interval is switched to the 4-hour value only when it
    /// differs, which happens on the first tick.
    /// </summary>
    private void ConfigurationUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      var configurationUpdateTimer = (Timer)sender;

      if (TimeSpan.FromMilliseconds(configurationUpdateTimer.Interval) != ConfigurationUpdateTimerInterval)
      {
        configurationUpdateTimer.Interval = ConfigurationUpdateTimerInterval.TotalMilliseconds;
      }

      // Published through the locked setter; download passes pick it up in SetTimedActionInterval.
      ServiceConfiguration = GetDataUpdaterConfiguration(_logger.MachineId);
    }

    /// <summary>
    /// Without an active session the pass re-arms the timer and returns, so it checks again in 15
    /// seconds.
    /// </summary>
    private void DataDownloadTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      if (!_isActiveUserSession)
      {
        // only download data when there is a session user; the timer keeps ticking so downloads
        // resume with the session
        ((Timer)sender).Start();
        return;
      }

      if (!_hasCompressedDatabase)
      {
        CompressDatabase();
        _hasCompressedDatabase = true;
      }

      // Actions run one after another in list order, so a slow action delays the ones after it
      // until the next pass.
      _isDownloading = true;
      foreach (var timedAction in _timedActions)
      {
        SetTimedActionInterval(timedAction);

        if (timedAction.IsTimeToRun)
        {
          timedAction.RunActionCallback();
        }
      }
      // The timer restarts only after the whole pass, so the next pass begins 15 seconds after
      // this one ends.
      _isDownloading = false;

      ((Timer)sender).Start();
    }

    /// <summary>
    /// Detaches only the session-switch handler; this handler stays attached until Dispose.
    /// </summary>
    private void SystemEvents_EventsThreadShutdown(object sender, EventArgs e)
    {
      SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
    }

    /// <summary>
    /// Reasons not listed below leave _isActiveUserSession unchanged.
    /// </summary>
    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
      var oldIsActiveUserSession = _isActiveUserSession;
      switch (e.Reason)
      {
        case SessionSwitchReason.ConsoleConnect:
        case SessionSwitchReason.RemoteConnect:
        case SessionSwitchReason.SessionLogon:
        case SessionSwitchReason.SessionUnlock:
          _isActiveUserSession = true;
          break;
        case SessionSwitchReason.ConsoleDisconnect:
        case SessionSwitchReason.RemoteDisconnect:
        case SessionSwitchReason.SessionLogoff:
        case SessionSwitchReason.SessionLock:
          _isActiveUserSession = false;
          break;
      }

      // "continue" means the session was already active, "resume" that it just became active, and
      // "stop" that it is now inactive. Example: locking logs "stop", and the following unlock
      // logs "resume".
      var stopContinueResume = _isActiveUserSession ? oldIsActiveUserSession == _isActiveUserSession ? "continue" : "resume" : "stop";
      _logger.WriteEvent($"Session switch: {e.Reason}. Data downloads will {stopContinueResume}.");

      if (_isActiveUserSession && !_isDownloading)
      {
        // Every switch that leaves the session active starts a non-forced update on the event
        // thread, including reasons not listed above, unless a timer pass or forced download is
        // running. Like a forced download, it sets the busy flag and stops the timer meanwhile.
        _isDownloading = true;
        _dataDownloadTimer.Stop();
        UpdateLocalDatabase(false);
        _isDownloading = false;
        StartDataDownloadTimer();
      }
    }
  }
}
