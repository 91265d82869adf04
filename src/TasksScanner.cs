/*
 * Drives a set of scheduled tasks from one timer: each tick copies the task list, calls Evaluate
 * on every task, then re-arms the timer. The timer fires once per arming, so ticks never overlap,
 * and the spacing is Interval plus the time the evaluations take. listLock_ guards the list, and
 * timerLock_ serialises arming, disarming and the stopped check. Start arms the timer and Stop
 * disarms it. Resume first pushes every recurring task's due time to one interval from now, then
 * arms the timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using TELVEVIO.LC.Device.Interfaces.Comm;
using TELVEVIO.LC.Logger;

namespace TELVEVIO.LC.TaskScanner
{
   public class TasksScanner : ITaskScanner, IDisposable
   {
      private Timer timer_;

      private bool IsTimerStopped { get; set; }
      private bool IsDisposed { get; set; }
      private long Interval { get; set; }

      private List<ScheduledTask> scanList_ = new List<ScheduledTask>();
      private readonly object listLock_ = new object();
      private readonly object timerLock_ = new object();
      private readonly object disposeLock_ = new object();

      public TasksScanner(long interval)
      {
         Interval = interval;
         IsTimerStopped = true;
         // Created disarmed; nothing fires until Start or Resume arms it.
         timer_ = new Timer(Scan, null, Timeout.Infinite, Timeout.Infinite);
      }

      ~TasksScanner()
      {
         DisposeInternal(false);
      }

      public void AddTask(long timerInterval, IScannableTask task)
      {
         lock (listLock_)
         {
            scanList_.Add(new ScheduledTask(timerInterval, task));
         }
      }

      public void RemoveTask(IScannableTask task)
      {
         if (task == null)
         {
            throw new ArgumentNullException("task");
         }
         ScheduledTask remTask;
         lock (listLock_)
         {
            // Matches by reference and removes only the first scheduled entry for the task; the
            // not-found log is written outside the lock.
            remTask = scanList_.Find(x => x.Task == task);
            if (remTask != null)
            {
               scanList_.Remove(remTask);
            }
         }
         if (remTask == null)
         {
            LcLogger.ErrorFormat(ToString(), "Cannot find the task '{0}'", task.FriendlyName);
         }
      }

      public void Start()
      {
         LcLogger.Debug(ToString(), "Start the scan.");
         StartTimer();
      }

      public void Resume()
      {
         LcLogger.Debug(ToString(), "Resume the scan.");
         lock (listLock_)
         {
            foreach (var task in scanList_)
            {
               LcLogger.DebugFormat(ToString(), "Resume the scan before, next time={0}.", task.NextTriggeredTime);
               task.ResumeNextTriggeredTime();
               LcLogger.DebugFormat(ToString(), "Resume the scan after, next time={0}.", task.NextTriggeredTime);
            }
         }
         StartTimer();
      }

      public void Stop()
      {
         LcLogger.Debug(ToString(), "Stop the scan.");
         StopTimer();
      }

      #region IDisposable members

      public void Dispose()
      {
         DisposeInternal(true);
         GC.SuppressFinalize(this);
      }

      #endregion

      #region Methods

      private void Scan(object state)
      {
         ScheduledTask[] copy;
         lock (listLock_)
         {
            // Evaluating a snapshot lets AddTask and RemoveTask proceed during a scan; a task
            // removed mid-scan may still be evaluated once more.
            copy = scanList_.ToArray();
         }
         lock (timerLock_)
         {
            // Bails out when a callback fires after Stop or Dispose, so the timer is not re-armed.
            // The check is under the timer lock, so a Stop cannot slip in after it.
            if (IsTimerStopped)
            {
               return;
            }
            foreach (var task in copy)
            {
               task.Evaluate();
            }
            // Re-arms as a one-shot only after all evaluations return; the tasks themselves run on
            // their own threads, so this wait covers only the scheduling checks.
            timer_.Change(Interval, Timeout.Infinite);
         }
      }

      private void DisposeInternal(bool disposeManagedRes)
      {
         if (IsDisposed)
         {
            return;
         }
         // The finalizer path (false) only marks the object disposed; Stop, list clearing and
         // timer disposal happen only through Dispose.
         lock (disposeLock_)
         {
            if (disposeManagedRes)
            {
               // dispose managed resources
               Stop();
               Clearup();

               if (timer_ != null)
               {
                  timer_.Dispose();
               }
            }

            IsDisposed = true;
         }
      }

      private void Clearup()
      {
         lock (listLock_)
         {
            scanList_.Clear();
         }
      }

      private void StartTimer()
      {
         lock (timerLock_)
         {
            // Does nothing when the timer is already running, and a zero or negative Interval
            // leaves the scan permanently stopped.
            if (IsTimerStopped && Interval > 0)
            {
               IsTimerStopped = false;
               timer_.Change(Interval, Timeout.Infinite);
            }
         }
      }

      private void StopTimer()
      {
         lock (timerLock_)
         {
            IsTimerStopped = true;
            this.timer_.Change(Timeout.Infinite, Timeout.Infinite);
         }
      }

      #endregion
   }
}
