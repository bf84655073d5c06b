/*
 * Runs a caller-supplied action on a long-running background task, passing the worker itself so
 * the action can read Interval, TaskCts and LastRun. The constructor starts the task only for a
 * positive interval; Stop cancels and disposes the current token source, and Restart replaces it
 * and starts the action again. Cancelling ends a running action only if the action checks TaskCts
 * itself.
 */
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SecondScreen.Services
{
    class TaskWorker
    {        
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        TaskScheduler scheduler = TaskScheduler.Default; 

        public string Name { get; private set; } 
        public DateTime LastRun { get; set; }
        public TimeSpan Interval { get; private set; }
        public CancellationTokenSource TaskCts { get; private set; }
        Action<TaskWorker> action;

        public TaskWorker(string name, int interval, Action<TaskWorker> action)
        {
            this.action = action;
            Name = name;

            LastRun = DateTime.MinValue;
            
            TaskCts = new CancellationTokenSource();
            // With an interval of 0 or less, Interval stays TimeSpan.Zero and no task starts, but
            // a later Restart still starts one.
            if (interval > 0)
            {                
                // Whole seconds only, so 90 becomes 00:01:30.
                Interval = new TimeSpan(0,0,interval);
                logger.Info($"Starting {name} Worker - Interval set to {interval} Seconds");

                // LongRunning asks the default scheduler for a dedicated thread rather than a pool
                // thread.
                Task.Factory.StartNew(
                    () => { action(this); },
                    TaskCts.Token,
                    TaskCreationOptions.LongRunning,
                    scheduler);
            }
            else
                logger.Warn($"Disabling {name} Worker - Interval set to 0 Seconds");
        }

        public void Restart()
        {
            // The old source is cancelled and disposed first, unless Stop already did, so an
            // action still holding it must not read its WaitHandle afterwards.
            Stop();
            TaskCts = new CancellationTokenSource();                        
            Task.Factory.StartNew(
                    () => { action(this); },
                    TaskCts.Token,
                    TaskCreationOptions.LongRunning,
                    scheduler);
        }

        public void Stop()
        {
            // A source that is already cancelled was disposed by an earlier Stop.
            if (!TaskCts.IsCancellationRequested)
            {
                TaskCts.Cancel();
                TaskCts.Dispose();
            }
        }
    }
}
