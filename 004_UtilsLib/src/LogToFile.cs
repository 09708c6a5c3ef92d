using System;
using System.Diagnostics;
using System.IO;

namespace UtilsLib
{
  /// <summary>
  /// Log provider for file log. Log write is protected by locking so multi-thread
  /// applications can use it.
  /// </summary>
  public class LogToFile : LogInterface
  {
    public string Name;
    /// <summary>
    /// Last checked period of the log file size
    /// </summary>
    public long LastTest = 0;
    /// <summary>
    /// Guards against reentrant writes
    /// </summary>
    public bool LockWrite = false;
    /// <summary>
    /// Maximum log file size if reached then file is renamed to .bak file and new log file is created.
    /// One backup file exists. This way there can alway be log of last two log files.
    /// </summary>
    public long MaxFileSize = Config.Setting("Log.File.MaxSize", 100 * 1000 * 1000);
    /// <summary>
    /// This is in milliseconds; the default of 3600 gives a one-hour bucket. For example, TickCount
    /// 7,250,000 / 3,600,000 = 2.
    /// </summary>
    public int MaxFileSize_Period = 1000 * Config.Setting("Log.File.MaxSize.Period", 3600); // Check only when the rest of division current time / (1000 periods) has changed

    /// <summary>
    /// Log provider which can be added to Log.LogProvider Collection or can be used as Log.SpecialLogProvider
    /// </summary>
    /// <param name="path">If null then default file name Log.txt in same directory as executed exe file.</param>
    public LogToFile(string path = null)
    {
      if (path != null)
      {
        Name = path;
      }
      else
      {
        Name = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Log.txt");
      }
    }
    public void Close()
    {
    }
    public void Flush()
    {
    }
    public void Write(LogType type, string text)
    {
      lock (this)
      {
        // This skips writes that re-enter on the same thread while holding the lock, for example
        // from a file-error log.
        if (!LockWrite)
        {
          try
          {
            LockWrite = true;
            // The size is checked only when the time bucket changes, so the file can grow past
            // MaxFileSize within one period.
            int test = Environment.TickCount / MaxFileSize_Period;
            if (test != LastTest)
            {
              LastTest = test;
              if (File.Exists(Name) && new FileInfo(Name).Length > MaxFileSize)
              {
                // The backup sits next to the log with the extension replaced, so Log.txt becomes
                // Log.bak and only one older file is kept.
                string bak_file = Path.Combine(Path.GetDirectoryName(Name), Path.GetFileNameWithoutExtension(Name)) + ".bak";
                try
                {
                  if (File.Exists(bak_file)) File.Delete(bak_file);
                  File.Move(Name, bak_file);
                }
                catch
                {
                  // When the rename fails, the oversized log is deleted so that writing can go on.
                  try
                  {
                    File.Delete(Name);
                  }
                  catch
                  {
                  }
                }
              }
            }

            File.AppendAllText(Name, text + "\r\n");
          }
          catch (Exception)
          {
          }
          finally
          {
            LockWrite = false;
          }
        }
      }
    }
  }
}
