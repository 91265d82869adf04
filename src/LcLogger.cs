using System;
using System.Diagnostics;

namespace TELVEVIO.LC.Logger
{
   /// <summary>
   /// Writes one line a message through Trace. A caller sees the log by adding a trace listener.
   /// </summary>
   public static class LcLogger
   {
      public static void Debug(string source, string message)
      {
         Write("DEBUG", source, message);
      }

      public static void DebugFormat(string source, string format, params object[] args)
      {
         Write("DEBUG", source, String.Format(format, args));
      }

      public static void ErrorFormat(string source, string format, params object[] args)
      {
         Write("ERROR", source, String.Format(format, args));
      }

      private static void Write(string level, string source, string message)
      {
         Trace.WriteLine(String.Format("{0:HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, source, message));
      }
   }
}
