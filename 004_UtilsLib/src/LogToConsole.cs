using System;

namespace UtilsLib
{
  /// <summary>
  /// Log provider which writes to the console.
  /// </summary>
  public class LogToConsole : LogInterface
  {
    public void Close()
    {
    }
    public void Flush()
    {
    }
    public void Write(LogType type, string text)
    {
      // The type is ignored because the prefix is already in the text.
      Console.WriteLine(text);
    }
  }
}
