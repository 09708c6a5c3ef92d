using System.Diagnostics;

namespace UtilsLib
{
  /// <summary>
  /// Default log provider. Essentialy it is redirected to System.Diagnostics.Trace
  /// </summary>
  public class LogToTrace : LogInterface
  {
    public void Close()
    {
      System.Diagnostics.Trace.Close();
    }
    public void Flush()
    {
      System.Diagnostics.Trace.Flush();
    }
    public void Write(LogType type, string text)
    {
      // The type is ignored because the prefix is already in the text.
      System.Diagnostics.Trace.WriteLine(text);
    }
  }
}
