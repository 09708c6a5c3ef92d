using System;

namespace UtilsLib
{
  /// <summary>
  /// Exception helpers.
  /// </summary>
  public static class ExceptionUtils
  {
    /// <summary>
    /// Logs through Log every exception that no code of the process catches.
    /// </summary>
    public static void Exceptions_StartLog()
    {
      AppDomain.CurrentDomain.UnhandledException += (sender, e) => Log.Write("Unhandled exception: ", e.ExceptionObject as Exception);
    }
  }
}
