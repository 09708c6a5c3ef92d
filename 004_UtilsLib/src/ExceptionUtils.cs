using System;
using System.Threading.Tasks;

namespace UtilsLib
{
  /// <summary>
  /// Exception helpers.
  /// </summary>
  public static class ExceptionUtils
  {
    static bool started = false;

    /// <summary>
    /// Logs through Log every exception that no code of the process catches, unobserved task
    /// exceptions included. Later calls do nothing.
    /// </summary>
    public static void Exceptions_StartLog()
    {
      if (started) return;
      started = true;
      AppDomain.CurrentDomain.UnhandledException += (sender, e) => Log.Write("Unhandled exception: ", e.ExceptionObject as Exception);
      TaskScheduler.UnobservedTaskException += (sender, e) => Log.Write("Unobserved task exception: ", e.Exception);
    }
  }
}
