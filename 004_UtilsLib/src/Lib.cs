using System;

namespace UtilsLib
{
  /// <summary>
  /// Small general helpers.
  /// </summary>
  public static class Lib
  {
    /// <summary>
    /// Saturates value into the range min..max.
    /// </summary>
    public static int Sat(int value, int min, int max)
    {
      return value < min ? min : (value > max ? max : value);
    }

    public static double Sat(double value, double min, double max)
    {
      return value < min ? min : (value > max ? max : value);
    }

    /// <summary>
    /// Copy of length items from index on.
    /// </summary>
    public static T[] SubArray<T>(this T[] data, int index, int length)
    {
      T[] result = new T[length];
      Array.Copy(data, index, result, 0, length);
      return result;
    }

    /// <summary>
    /// Copy of the items from index to the end.
    /// </summary>
    public static T[] SubArray<T>(this T[] data, int index)
    {
      return SubArray(data, index, data.Length - index);
    }

    /// <summary>
    /// A new array with the items of data followed by items.
    /// </summary>
    public static string[] Join(this string[] data, params string[] items)
    {
      string[] result = new string[(data == null ? 0 : data.Length) + items.Length];
      if (data != null) data.CopyTo(result, 0);
      items.CopyTo(result, result.Length - items.Length);
      return result;
    }
  }
}
