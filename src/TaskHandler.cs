using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace FensaZo.Common
{
    /// <summary>
    /// Runs a job repeatedly, with a fixed pause in minutes between runs, until the token is
    /// cancelled.
    /// </summary>
    public class TaskHandler
    {
        protected readonly ILogger logger;
        private readonly int interval;
        protected CancellationToken CancellationToken { get; private set; }

        public TaskHandler(ILogger logger, int intervalMinute = 1)
        {
            this.logger = logger;
            this.interval = intervalMinute;
        }

        public async Task StartTask(CancellationToken cancellationToken, Action action)
        {
            await StartTask(cancellationToken, () =>
              {
                  // The action runs on the thread pool, and its exceptions reach the loop through
                  // the returned task.
                  return Task.Factory.StartNew(action);
              });

        }

        public async Task StartTask(CancellationToken cancellationToken, Func<Task> func)
        {
            CancellationToken = cancellationToken;
            try
            {
                do
                {
                    try
                    {
                        await func();
                    }
                    catch (Exception ex)
                    {
                        logger?.LogWarning(ex.ToString());
                        // After a failure the loop waits 5 seconds before the normal interval, so
                        // a failing job runs at most once per interval plus 5 seconds.
                        await Task.Delay(5000, cancellationToken); //休息下
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    // With intervalMinute 1 this waits 60000 ms. Values above 35791 overflow the
                    // int product.
                    await Task.Delay(60000 * interval, cancellationToken);
                }
                while (!cancellationToken.IsCancellationRequested);
            }
            catch (Exception ex)
            {
                // Cancellation during a delay throws TaskCanceledException, which lands here, so
                // the returned task completes normally instead of cancelled.
                logger?.LogError(ex.ToString());
                return;
            }
        }

        private async Task Delay(int interval)
        {
            do
            {
                await Task.Delay(1000, CancellationToken);
            }
            while (interval-- > 0 && !CancellationToken.IsCancellationRequested);
        }
    }
}
