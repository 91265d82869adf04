/*
 * Tracks one task's schedule and runs the task on a new thread when it is due, driven by repeated
 * calls to Evaluate. A positive interval makes the task recurring, with the first run due one
 * interval after construction. A zero or negative interval makes it a one-shot that runs at the
 * first Evaluate. A busy flag, set before the worker thread starts and cleared by that thread,
 * drops a run while the previous one is still working.
 */
using System;
using System.Threading;

using TELVEVIO.LC.Base;
using TELVEVIO.LC.Device.Interfaces.Comm;
using TELVEVIO.LC.Logger;

namespace TELVEVIO.LC.TaskScanner
{
   internal class ScheduledTask
   {
      /// <summary>
      /// ExecuteOnce marks a one-shot task still to run and AlreadyExecuted marks one that has run;
      /// neither is positive, so Evaluate's recurring branch skips both and a one-shot runs at most
      /// once.
      /// </summary>
      private static readonly TimeSpan ExecuteOnce = TimeSpan.Zero;
      private static readonly TimeSpan AlreadyExecuted = TimeSpan.MinValue;

      private BoolRefType isBusy_ = new BoolRefType();

      public IScannableTask Task { get; private set; }
      public TimeSpan ExecutionInterval { get; private set; }
      public DateTime NextTriggeredTime { get; private set; }

      public ScheduledTask(long executionInterval, IScannableTask task)
      {
         Task = task;
         InitScheduleSettings(executionInterval);
      }

      private void InitScheduleSettings(long executionInterval)
      {
         if (executionInterval > 0)
         {
            ExecutionInterval = TimeSpan.FromMilliseconds(executionInterval);
            NextTriggeredTime = DateTime.Now + ExecutionInterval;
         }
         else
         {
            ExecutionInterval = ExecuteOnce;
         }
      }

      public void Evaluate()
      {
         if (ExecutionInterval == ExecuteOnce)
         {
            Execute();
            ExecutionInterval = AlreadyExecuted;
         }
         else if (ExecutionInterval > TimeSpan.Zero)
         {
            var time = DateTime.Now;
            if (time >= NextTriggeredTime)
            {
               Execute();

               // Schedule the next call
               while (NextTriggeredTime <= time)
               {
                  NextTriggeredTime += ExecutionInterval;
               }
            }
         }
      }

      public void ResumeNextTriggeredTime()
      {
         if (ExecutionInterval > TimeSpan.Zero)
         {
            NextTriggeredTime = DateTime.Now + ExecutionInterval;
         }
      }

      #region Private methods

      private void Execute()
      {
         LcLogger.Debug(ToString(), "Execute Begin");
         BoolRefType firstBusy = new BoolRefType();
         Interlocked.Exchange(ref firstBusy, isBusy_);
         // If the previous run's thread has not cleared the busy flag yet, this run is dropped
         // rather than queued.
         if (firstBusy.Value)
         {
            return;
         }
         Interlocked.Exchange(ref isBusy_, BoolRefType.True);

         Thread thread = new Thread(delegate(object x)
         {
            try
            {
               if(Task != null)
                  Task.Execute();
            }
            catch (Exception ex)
            {
               // A failing job is logged, so it neither ends the process nor stays busy.
               LcLogger.ErrorFormat(ToString(), "Execute failed: {0}", ex);
            }

            // Clears the busy flag only after the job returns or fails, which allows the next run.
            Interlocked.Exchange(ref isBusy_, BoolRefType.False);
         });

         LcLogger.Debug(ToString(), "thread.Start");
         thread.Start();
         LcLogger.Debug(ToString(), "Execute End");
      }

      #endregion

      public override string ToString()
      {
         return String.Format("ScheduledTask: Interval={0}, Next triggered time={1}, task={2}",
            ExecutionInterval.TotalMilliseconds,
            NextTriggeredTime.TimeOfDay, Task.FriendlyName);
      }
   }
}
