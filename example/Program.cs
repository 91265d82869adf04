/*
 * Drives a task scanner through a full cycle so its job output and trace lines can be watched on
 * the console. Three printing jobs are registered, then scanning starts, stops, resumes, one job
 * is removed, an unregistered one is removed, and the scanner is disposed, with the sleeps setting
 * how long each phase lasts.
 */
using System;
using System.Diagnostics;
using System.Threading;

using TELVEVIO.LC.Device.Interfaces.Comm;
using TELVEVIO.LC.TaskScanner;

namespace TELVEVIO.LC.TaskScanner.Example
{
   /// <summary>
   /// A job that prints its name and the time whenever it runs.
   /// </summary>
   internal class PrintingTask : IScannableTask
   {
      public string FriendlyName { get; private set; }

      public PrintingTask(string friendlyName)
      {
         FriendlyName = friendlyName;
      }

      public void Execute()
      {
         Console.WriteLine(String.Format("{0} runs at {1:HH:mm:ss.fff}", FriendlyName, DateTime.Now));
      }
   }

   internal static class Program
   {
      private static void Main()
      {
         // Sends Trace output to the console, so logged lines such as an error for removing an
         // unknown job appear here.
         Trace.Listeners.Add(new ConsoleTraceListener());

         ITaskScanner scanner = new TasksScanner(50);
         var fast = new PrintingTask("Fast");
         scanner.AddTask(500, fast);
         scanner.AddTask(800, new PrintingTask("Slow"));
         // An interval of 0 registers a job that runs once, as the tests check.
         scanner.AddTask(0, new PrintingTask("Once"));

         scanner.Start();
         Thread.Sleep(1700);
         scanner.Stop();
         Thread.Sleep(500);
         scanner.Resume();
         Thread.Sleep(900);

         scanner.RemoveTask(fast);
         // This job was never added, so the tests expect an error log line rather than a removal.
         scanner.RemoveTask(new PrintingTask("Unregistered"));
         Thread.Sleep(900);

         ((IDisposable)scanner).Dispose();
      }
   }
}
