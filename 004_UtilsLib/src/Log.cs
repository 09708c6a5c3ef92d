using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace UtilsLib
{
  /// <summary>
  /// Global class used for logging
  /// </summary>
  /// <remarks>
  /// Log provider can be added to LogProviders collection. Custom log providers can be used via LogInterface interface<br/>
  /// LogToTrace, LogToConsole and LogToFile are provided.<br/>
  /// LogToTrace : Write is redirected to System.Diagnostics.Trace.WriteLine, this can be used for further process and dispacth<br/>
  /// LogToConsole : Write is wire to System.Console.WriteLine, for console applicaiotns<br/>
  /// LogToFile : Write is appended (using lock) to specified file. Path can be set in constructor.<br/>
  /// </remarks>
  public static class Log
  {
    static readonly object Lock = new object();

    private const int LOCK_TIMEOUT = 1000;

    /// <summary>
    /// Log objects log types (bitmask). File and Trace is supported types for both. Special is only for Assert return whether and type.
    /// </summary>
    public static LogType LogMode = LogType.Level_None;
    
    /// <summary>
    /// Actively associated log interfaces for main LogMode 
    /// </summary>
    public static List<LogInterface> LogProvider = new List<LogInterface>();

    /// <summary>
    /// Log mode for special use for example log into FTP, Socket, USB thumb drive...
    /// </summary>
    public static LogType SpecialLogMode = LogType.Level_None;
    /// <summary>
    /// Log Provider for special use in association with special log mode.
    /// </summary>
    public static List<LogInterface> SpecialLogProvider = new List<LogInterface>();


    /// <summary>
    /// When exceptio is loggged to concise is stack trace logged as well? If false only the first position of stack trace is logged. 
    /// </summary>
    static public bool LogShortStackTrace = true;

    static Log()
    {
      // These settings are read once, in the static constructor. Anything other than file, console
      // or nolog falls back to trace.
      switch (Config.Setting("Log.To", "trace"))
      {
        case "file":
          string default_name = Path.Combine(GlobalString.ExeDir, "Log.txt");
          // A relative Log.File is resolved against the current directory, not ExeDir.
          string file_name = Path.GetFullPath(Config.Setting("Log.File", default_name));
          LogProvider.Add(new LogToFile(file_name));
          break;
        case "console":
          LogProvider.Add(new LogToConsole());
          break;
        case "nolog":
          break;
        default:
          LogProvider.Add(new LogToTrace());
          break;
      }
      // Level_Normal is the default. Log.Mode, when configured, overrides it in the last step.
      LogMode = LogType.Level_Normal;
      if (Config.Setting("Log.Exceptions", false))
      {
        ExceptionUtils.Exceptions_StartLog();
      }
      Config.Setting<LogType>("Log.Mode", true, ref LogMode);

    }


    static private string type_text(LogType type)
    {
      // Only one prefix is given, so a type with several flags gets the first that matches in this
      // order.
      if ((type & LogType.Assert) != 0) return "AS:";
      if ((type & LogType.Fatal) != 0) return "F:";
      if ((type & LogType.Exception) != 0) return "EX:";
      if ((type & LogType.CommunicationError) != 0) return "E:";
      if ((type & LogType.CommunicationSend) != 0) return "S:";
      if ((type & LogType.CommunicationReceive) != 0) return "R:";
      if ((type & LogType.Error) != 0) return "ER:";
      if ((type & LogType.File) != 0) return "FL:";
      return "";
    }
    static private string log_text(LogType type, string text, params object[] par)
    {
      // Formatting runs only when arguments were passed, so a text containing braces with no
      // arguments is written as-is.
      if (par.Length > 0) text = string.Format(text, par);
      return DateTime.Now.ToString("yy-MM-dd HH:mm:ss.fff ") + type_text(type) + text;
    }
    static private string log_text(LogType type, string text)
    {
      return DateTime.Now.ToString("yy-MM-dd HH:mm:ss.fff ") + type_text(type) + text;
    }
    /// <summary>
    /// Debug log method which is executed only in DEBUG compilation
    /// it uses ConditionalAttribute with Debug condition.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="text"></param>
    /// <param name="par"></param>
    [Conditional("DEBUG")]
    public static void DebugWrite(LogType type, string text, params object[] par)
    {
      Write(type, text, par);
    }
    /// <summary>
    /// Debug log method which is executed only in DEBUG compilation
    /// it uses ConditionalAttribute with Debug condition.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="text"></param>
    [Conditional("DEBUG")]
    public static void DebugWrite(LogType type, string text)
    {
      Write(type, text);
    }

    /// <summary>
    /// Tells if the specified LogType can occur in some of the LogProvider.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>

    static public bool IsLogging(LogType type)
    {
      bool res = false;
      // The lists are never null after construction, so this is true whenever the mode matches,
      // even when the list is empty.
      if ((type & LogMode) != 0 && LogProvider != null)
      {
        res = true;
      }
      else if ((type & SpecialLogMode) != 0 && SpecialLogProvider != null)
      {
        res = true;
      }
      return res;
    }
    /// <summary>
    /// Log message. Use Formt( as in Console.WriteLine). LogTupe specifies whether and the type. LogProvider is automatically checked and when supported thwn is processed.
    /// </summary>
    /// <param name="type">Log Level and Type</param>
    /// <param name="text">Log text.</param>
    /// <param name="par">Optional parameters</param>
    static public void Write(LogType type, string text, params object[] par)
    {
      // A writer that waits longer than LOCK_TIMEOUT ms drops its message silently instead of
      // blocking.
      if (Monitor.TryEnter(Lock, LOCK_TIMEOUT))
      {
        try
        {
          string s = null;
          if ((type & LogMode) != 0 && LogProvider != null)
          {
            s = log_text(type, text, par);
            // The text is formatted once and shared between the normal and special providers.
            foreach (LogInterface log in LogProvider) log.Write(type, s);
          }
          if ((type & SpecialLogMode) != 0 && SpecialLogProvider != null)
          {
            if (s == null) s = log_text(type, text, par);
            foreach (LogInterface log in SpecialLogProvider) log.Write(type, s);
          }
        }
        catch
        {
        }
        finally
        {
          Monitor.Exit(Lock);
        }
      }
    }



    static public void Write(LogType type, string text)
    {
      if (Monitor.TryEnter(Lock, LOCK_TIMEOUT))
      {
        try
        {
          string s = null;
          if ((type & LogMode) != 0 && LogProvider != null)
          {
            s = log_text(type, text);
            foreach (LogInterface log in LogProvider) log.Write(type, s);
          }
          if ((type & SpecialLogMode) != 0 && SpecialLogProvider != null)
          {
            if (s == null) s = log_text(type, text);
            foreach (LogInterface log in SpecialLogProvider) log.Write(type, s);
          }
        }
        finally
        {
          Monitor.Exit(Lock);
        }
      }
    }
    /// <summary>
    /// Flushes all log interfaces
    /// </summary>
    static public void Flush()
    {
      if (Monitor.TryEnter(Lock, LOCK_TIMEOUT))
      {
        try
        {
          foreach (LogInterface log in LogProvider) log.Flush();
          foreach (LogInterface log in SpecialLogProvider) log.Flush();
        }
        finally
        {
          Monitor.Exit(Lock);
        }
      }
    }
	/// <summary>
	/// Closes all Log providers
	/// </summary>
	static public void Close() 
	{
	  if (Monitor.TryEnter(Lock, LOCK_TIMEOUT))
	  {
		try
		{
		  foreach (LogInterface log in LogProvider) log.Close();
		  foreach (LogInterface log in SpecialLogProvider) log.Close();
		}
		finally
		{
		  Monitor.Exit(Lock);
		}
	  }
	}

    /// <summary>
    /// Debug log method which is executed only in DEBUG compilation
    /// it uses ConditionalAttribute with Debug condition.
    /// </summary>
    /// <param name="ex"></param>
    [Conditional("DEBUG")]
    public static void DebugWrite(Exception ex)
    {
      Write(ex);
    }

    static public void Write(Exception ex)
    {
      Write(string.Empty, ex);
    }
    static public void Write(string info_text, Exception ex)
    {
      try
      {
        if (((LogMode | SpecialLogMode) & LogType.Exception) != 0)
        {
          StringBuilder sb = new StringBuilder(info_text);
          for (Exception e = ex; e != null; e = e.InnerException)
          {
            sb.Append(e.Message).Append("\r\n");
          }

          // The logging call site's stack comes first, then the exception's own stack trace.
          string stack_trace = Environment.StackTrace + "\r\n" + ex.StackTrace;
          int i = 0;
          if (LogShortStackTrace)
          {
            while (i < stack_trace.Length)
            {
              int ni = stack_trace.IndexOf("\r\n", i);
              if (ni < 0) // Last index is -1
              {
                break;
              }
              // With short traces, only lines ending in a digit, meaning those with a line number,
              // are kept.
              if (char.IsDigit(stack_trace[ni - 1])) // Log only lines with numbers not GetType() Type Arguments
              {
                sb.Append(stack_trace, i, ni + 2 - i);
              }
              i = ni + 2;
            }
          }
          // The remaining text after the last "\r\n" is always appended.
          sb.Append(stack_trace.Substring(i));
          Log.Write(LogType.Exception, sb.ToString());
        }
      }
      catch
      {
      }
    }

    //---------------------------------
    // Conditional wríte
    //---------------------------------

    [Conditional("DEBUG")]
    public static void DebugWriteIf(bool condition, LogType type, string message, params object[] par)
    {
      if (condition) Write(type, message, par);
    }
    [Conditional("DEBUG")]
    public static void DebugWriteIf(bool condition, LogType type, string message)
    {
      if (condition) Write(type, message);
    }
    /// <summary>
    /// Writes to log if specified condition is true. This function exists regardless DEBUG or RELEASE mode.
    /// </summary>
    /// <param name="condition">Condition true or false</param>
    /// <param name="type">Log message type</param>
    /// <param name="par">parameters same as Log.Write par</param>
    public static void IfWrite(bool condition, LogType type, string message, params object[] par)
    {
      if (condition) Write(type, message, par);
    }
    /// <summary>
    /// Like IfWrite but without formating and parameters
    /// </summary>
    /// <param name="condition"></param>
    /// <param name="type"></param>
    /// <param name="message"></param>
    public static void IfWrite(bool condition, LogType type, string message)
    {
      if (condition) Write(type, message);
    }

    //----------------------------------------------------------------
    // Conditional Assert. Raise asserton System.Diagnostics.Assert
    //----------------------------------------------------------------

    [Conditional("DEBUG")]
    public static void DebugAssert(bool condition, string message)
    {
      if (!condition)
      {
        if (((LogMode | SpecialLogMode) & LogType.Assert) != 0)
        {
          DebugWrite(LogType.Fatal, message);
          Debug.Assert(condition, message);
        }
      }
    }
    [Conditional("DEBUG")]
    public static void Assert(bool condition, string message)
    {
      if (!condition)
      {
        if (((LogMode | SpecialLogMode) & LogType.Assert) != 0)
        {
          Write(LogType.Fatal, message);
          Trace.Assert(condition, message);
        }
      }
    }
    /// <summary>
    /// Log exception and raise assert but if exception is null then no assert occur
    /// </summary>
    /// <param name="ex"></param>
    public static void DebugAssert(Exception ex)
    {
      if (ex != null)
      {
        if (((LogMode | SpecialLogMode) & LogType.Assert) == LogType.Assert)
        {
          Write(ex);
          Trace.Assert(false, ex.Message);
        }
      }
    }
    /// <summary>
    /// Log exception and raise assert. Contrary to Release this applies in both RELEASE and DEBUG but if exception is null then no assert occur
    /// </summary>
    /// <param name="ex"></param>
    public static void Assert(Exception ex)
    {
      if (ex != null)
      {
        if (((LogMode | SpecialLogMode) & LogType.Assert) == LogType.Assert)
        {
          Write(ex);
          Trace.Assert(false, ex.Message);
        }
      }
    }
  }

}
