/*
 * Checks the timing behaviour of TasksScanner with a job that records each start time and the most
 * calls it saw under way at once. Each test starts a scanner built with 20 through StartWith and
 * polls with WaitFor until the expected runs appear. It then checks counts, start times, or,
 * through AssertNoMoreRuns, that no runs follow Stop, RemoveTask or Dispose. Timing checks compare
 * DateTime.Now taken in the test against start times recorded by the job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using TELVEVIO.LC.Device.Interfaces.Comm;
using TELVEVIO.LC.TaskScanner;
using Xunit;

namespace TELVEVIO.LC.TaskScanner.Tests
{
   public class TasksScannerTests
   {
      private class CountingTask : IScannableTask
      {
         /// <summary>
         /// The list doubles as the lock for MaxRunning, because Execute runs on scanner threads
         /// while the test reads Count and Run.
         /// </summary>
         private readonly List<DateTime> runs_ = new List<DateTime>();
         private int running_;

         public string FriendlyName { get; set; }
         public int RunTime { get; set; }
         public bool Throws { get; set; }
         public int MaxRunning { get; private set; }

         public void Execute()
         {
            // The counter is raised before the lock, so a call that starts while another is still
            // sleeping sees 2, and MaxRunning above 1 reveals overlap.
            int running = Interlocked.Increment(ref running_);
            lock (runs_)
            {
               MaxRunning = Math.Max(MaxRunning, running);
               runs_.Add(DateTime.Now);
            }
            Thread.Sleep(RunTime);
            // The counter is lowered before throwing, so a failing run is not counted as still
            // under way.
            Interlocked.Decrement(ref running_);
            if (Throws)
            {
               throw new InvalidOperationException("Job failed.");
            }
         }

         public int Count
         {
            get { lock (runs_) { return runs_.Count; } }
         }

         public DateTime Run(int index)
         {
            lock (runs_) { return runs_[index]; }
         }
      }

      /// <summary>
      /// Checks every 10 ms, and fails the test by assertion after 5 s instead of hanging.
      /// </summary>
      private static void WaitFor(Func<bool> condition)
      {
         var watch = Stopwatch.StartNew();
         while (!condition())
         {
            Assert.True(watch.ElapsedMilliseconds < 5000, "Timed out waiting.");
            Thread.Sleep(10);
         }
      }

      // Lets a run already under way finish, then checks that no further run comes.
      private static void AssertNoMoreRuns(CountingTask task)
      {
         Thread.Sleep(300);
         int count = task.Count;
         // 700 ms spans several of the 200 ms intervals the callers use, so a job still scheduled
         // would add runs here.
         Thread.Sleep(700);
         Assert.Equal(count, task.Count);
      }

      private static ITaskScanner StartWith(long interval, CountingTask task)
      {
         ITaskScanner scanner = new TasksScanner(20);
         scanner.AddTask(interval, task);
         scanner.Start();
         return scanner;
      }

      [Fact]
      public void PeriodicTaskRunsRepeatedlyAfterItsFirstInterval()
      {
         var task = new CountingTask();
         var added = DateTime.Now;
         var scanner = StartWith(300, task);
         // A job that throws neither ends the process nor stays busy.
         var failing = new CountingTask { Throws = true };
         scanner.AddTask(300, failing);
         WaitFor(() => task.Count >= 3 && failing.Count >= 2);
         // The first run must start at least 300 ms after AddTask, so a periodic job is not run at
         // once.
         Assert.True(task.Run(0) - added >= TimeSpan.FromMilliseconds(300));
         ((IDisposable)scanner).Dispose();
      }

      [Fact]
      public void RunOnceTaskRunsOnlyOnce()
      {
         var task = new CountingTask();
         var scanner = StartWith(0, task);
         WaitFor(() => task.Count == 1);
         // 500 ms spans many 20 ms scans, in which a second run of the job would show up.
         Thread.Sleep(500);
         Assert.Equal(1, task.Count);
         ((IDisposable)scanner).Dispose();
      }

      [Fact]
      public void StopEndsTheRuns()
      {
         var task = new CountingTask();
         var scanner = StartWith(200, task);
         WaitFor(() => task.Count >= 1);
         scanner.Stop();
         AssertNoMoreRuns(task);
         ((IDisposable)scanner).Dispose();
      }

      [Fact]
      public void ResumeRunsPeriodicTaskAFullIntervalLater()
      {
         var task = new CountingTask();
         var scanner = StartWith(300, task);
         WaitFor(() => task.Count >= 1);
         scanner.Stop();
         // Pausing longer than the 300 ms interval means a due run fired right at Resume would
         // fail the check below.
         Thread.Sleep(500);
         int count = task.Count;
         var resumed = DateTime.Now;
         scanner.Resume();
         WaitFor(() => task.Count > count);
         // Run(count) is the first run after Resume; if Resume was called at time t, that run must
         // start at t plus 300 ms or later.
         Assert.True(task.Run(count) - resumed >= TimeSpan.FromMilliseconds(300));
         ((IDisposable)scanner).Dispose();
      }

      [Fact]
      public void RemoveTaskEndsItsRunsAndLogsAnUnknownTask()
      {
         var task = new CountingTask();
         var scanner = StartWith(200, task);
         WaitFor(() => task.Count >= 1);
         scanner.RemoveTask(task);
         AssertNoMoreRuns(task);

         var log = new StringWriter();
         var listener = new TextWriterTraceListener(log);
         // Trace.Listeners is shared by the whole process, so the listener is removed in finally,
         // even if RemoveTask throws.
         Trace.Listeners.Add(listener);
         try
         {
            scanner.RemoveTask(new CountingTask { FriendlyName = "Unregistered" });
         }
         finally
         {
            Trace.Listeners.Remove(listener);
         }
         // The pattern requires the ERROR level to appear before the job's friendly name in the
         // captured text.
         Assert.Matches("ERROR.*Unregistered", log.ToString());
         Assert.Throws<ArgumentNullException>(() => scanner.RemoveTask(null));
         ((IDisposable)scanner).Dispose();
      }

      [Fact]
      public void DisposeEndsTheRuns()
      {
         var task = new CountingTask();
         var scanner = StartWith(200, task);
         WaitFor(() => task.Count >= 1);
         ((IDisposable)scanner).Dispose();
         AssertNoMoreRuns(task);
      }

      [Fact]
      public void ScannerWithZeroIntervalNeverScans()
      {
         ITaskScanner scanner = new TasksScanner(0);
         var task = new CountingTask();
         scanner.AddTask(0, task);
         scanner.Start();
         // A scanner with a positive interval shows that timers fire meanwhile.
         var witness = new CountingTask();
         // The witness is a run-once job on a scanner built with 20, so its single run proves
         // timers fire during this test.
         var running = StartWith(0, witness);
         WaitFor(() => witness.Count == 1);
         Thread.Sleep(300);
         // During the same span, the scanner built with 0 never ran its job.
         Assert.Equal(0, task.Count);
         ((IDisposable)scanner).Dispose();
         ((IDisposable)running).Dispose();
      }

      [Fact]
      public void BusyTaskIsNotRunTwiceAtOnce()
      {
         // A run of 500 ms with a 100 ms interval keeps the job busy across several due times.
         var task = new CountingTask { RunTime = 500 };
         var scanner = StartWith(100, task);
         WaitFor(() => task.Count >= 2);
         // A value of 1 means no call began while another was still under way.
         Assert.Equal(1, task.MaxRunning);
         ((IDisposable)scanner).Dispose();
      }
   }
}
