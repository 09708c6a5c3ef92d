using System;
using System.Configuration;
using System.Globalization;

namespace UtilsLib
{
  /// <summary>
  /// Settings read from the program's .config file (appSettings). A missing or unreadable value
  /// leaves the default. Nothing here logs: Log's static constructor reads these settings.
  /// </summary>
  public static class Config
  {
    static bool TryGet<T>(string key, bool ignore_case, ref T value)
    {
      try
      {
        string text = ConfigurationManager.AppSettings[key];
        if (text == null) return false;
        if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text, ignore_case);
        else value = (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Returns the setting converted to the type of the default, or the default.
    /// </summary>
    public static T Setting<T>(string key, T default_value)
    {
      TryGet(key, false, ref default_value);
      return default_value;
    }

    /// <summary>
    /// Overwrites value when the setting exists and converts; returns whether it did.
    /// </summary>
    public static bool Setting<T>(string key, ref T value)
    {
      return TryGet(key, false, ref value);
    }

    /// <summary>
    /// As Setting(key, ref value); ignore_case applies to enum names, e.g. "level_verbose" or "Normal, Error".
    /// </summary>
    public static bool Setting<T>(string key, bool ignore_case, ref T value)
    {
      return TryGet(key, ignore_case, ref value);
    }
  }
}
