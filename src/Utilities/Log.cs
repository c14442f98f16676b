using System;
using System.Diagnostics;

namespace Calbevex.BELVIZA.Utilities
{
  /// <summary>
  /// Writes the application log through System.Diagnostics.Trace; the listeners (a log file beside
  /// the program) come from the configuration file.
  /// </summary>
  internal static class Log
  {
    public static void WriteError(string message)
    {
      Trace.TraceError(message);
    }

    public static void WriteError(Exception ex)
    {
      Trace.TraceError(ex.ToString());
    }

    public static void WriteWarning(string message)
    {
      Trace.TraceWarning(message);
    }

    public static void WriteInformation(string message)
    {
      Trace.TraceInformation(message);
    }
  }
}
