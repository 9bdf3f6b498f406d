/*
 * Tests TaskHandler's repeating job loop with a logger that only records entry levels. One test
 * lets the job run once, then cancels and expects the task from StartTask to finish successfully
 * rather than as canceled. The other makes the first run throw and checks that the failure is
 * logged as a warning and the loop keeps going, until the third run cancels from inside.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FensaZo.Common;
using Microsoft.Extensions.Logging;
using Xunit;

namespace FensaZo.Common.Tests
{
    public class TaskHandlerTests
    {
        /// <summary>
        /// Records the level of each entry written.
        /// </summary>
        private class ListLogger : ILogger
        {
            /// <summary>
            /// Entries can arrive from the handler's background work, so adding to Levels is
            /// locked.
            /// </summary>
            public List<LogLevel> Levels { get; } = new List<LogLevel>();

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                lock (Levels)
                {
                    Levels.Add(logLevel);
                }
            }
        }

        [Fact]
        public async Task ActionRunsThenWaitEndsOnCancel()
        {
            var cts = new CancellationTokenSource();
            var ran = new TaskCompletionSource();
            int runs = 0;
            // This action returns nothing, while the other test passes one that returns a Task, so
            // StartTask is exercised in both forms.
            var task = new TaskHandler(new ListLogger(), 1).StartTask(cts.Token, () =>
            {
                Interlocked.Increment(ref runs);
                ran.TrySetResult();
            });
            // Waiting for the first run before cancelling proves the job ran, and the timeouts
            // turn a hang into a failure.
            await ran.Task.WaitAsync(TimeSpan.FromSeconds(10));
            cts.Cancel();
            await task.WaitAsync(TimeSpan.FromSeconds(5));
            // Cancellation ends the task as completed successfully, not as canceled or faulted.
            Assert.True(task.IsCompletedSuccessfully);
            // Exactly one run happened between start and cancel.
            Assert.Equal(1, runs);
        }

        [Fact]
        public async Task FailedJobIsLoggedAndRunsAgainAtOnce()
        {
            var cts = new CancellationTokenSource();
            var logger = new ListLogger();
            int runs = 0;
            var task = new TaskHandler(logger, 0).StartTask(cts.Token, () =>
            {
                int run = Interlocked.Increment(ref runs);
                // The first run throws; the loop must catch it, log it and call the job again.
                if (run == 1) throw new InvalidOperationException();
                // Cancelling inside the third run stops the loop once that run returns, so runs
                // ends at exactly 3.
                if (run == 3) cts.Cancel();
                return Task.CompletedTask;
            });
            await task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(3, runs);
            // The exception from the first run is recorded at Warning level.
            Assert.Contains(LogLevel.Warning, logger.Levels);
        }
    }
}
