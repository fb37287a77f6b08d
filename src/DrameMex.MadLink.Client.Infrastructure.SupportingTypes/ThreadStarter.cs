/*
 * StartThreadWithRetries returns at once. Its thread runs the action, waits RetryDelay after each
 * throw, and logs only the last throw with failureMessage, so earlier exceptions go unrecorded.
 */
using System;
using System.Threading;

namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes
{
    /// <summary>
    /// Runs an action on a background thread, trying it again a few times when it throws.
    /// </summary>
    public class ThreadStarter
    {
        private const int MaxTries = 3;
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
        private readonly Logger _logger;

        public ThreadStarter(Logger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void StartThreadWithRetries(Action action, string failureMessage)
        {
            var thread = new Thread(() =>
            {
                for (var i = 1; i <= MaxTries; i++)
                {
                    try
                    {
                        action();
                        return;
                    }
                    catch (Exception ex)
                    {
                        // With MaxTries 3, a throw on try 1 or 2 sleeps 30 seconds before the next
                        // try, and a third throw is logged and ends the thread.
                        if (i == MaxTries)
                        {
                            _logger.WriteEvent(failureMessage, ex);
                            return;
                        }
                    }

                    Thread.Sleep(RetryDelay);
                }
            })
            {
                // A background thread doesn't keep the process alive, so pending retries end when
                // the process exits.
                IsBackground = true
            };
            thread.Start();
        }
    }
}
