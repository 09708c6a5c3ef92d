using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Globalization;
using System.Xml;

namespace UtilsLib
{

  /// <summary>
  /// This holds config-string parsing and hex conversion helpers.
  /// </summary>
  public static class StringUtils
  {
    //------------------------------------------------------------
    // Config property string.
    //------------------------------------------------------------
    /// <summary>
    /// Pairs of name=value config strings
    /// </summary>
    [DebuggerDisplay("{ToString()}")]
    public class ConfigParams : Dictionary<string, string>
    {
      /// <summary>
      /// Loaded config 
      /// </summary>
      /// <param name="cfg_str">String with pairs of name=value parapater. Pairs can be separted by ;. Parameters can be quoted.</param>
      /// <returns></returns>
      public static ConfigParams Create(string cfg_str)
      {
        return DecodeConfigString(cfg_str);
      }
      /// <summary>
      /// Loaded config from XmlNode. Depending on the parameter XmlAttributes are used as configuration parameters or childern nodes which are XmlElements.
      /// </summary>
      /// <param name="node">Xml node used as configuration</param>
      /// <param name="use_attributes">When true xml attributes names and values are loaded to dictionary</param>
      /// <param name="use_elements">When true all childern XmlElements are loaded to dictionary</param>
      /// <returns></returns>
      public static ConfigParams Create(XmlNode node, bool use_attributes = true, bool use_elements = true)
      {
        ConfigParams res = new ConfigParams();
        if (use_attributes)
        {
          // Adding a repeated name overwrites the earlier value, because Add replaces existing
          // keys.
          foreach (XmlAttribute a in node.Attributes) res.Add(a.Name, a.Value);
        }
        if (use_elements)
        {
          for (XmlNode n = node.FirstChild; n != null; n = n.NextSibling)
          {
            try
            {
              if (n is XmlElement) res.Add(n.Name, n.InnerText);
            }
            catch
            {
            }
          }
        }
        return res;
      }

      private List<string> LinearList = new List<string>();
      private string GetKey(string key)
      {
        return key.Trim().ToLower();
      }
      private void LinearList_Remove(string key)
      {
        key = GetKey(key);
        for (int i = 0; i < LinearList.Count; i++)
        {
          // After RemoveAt the index is not adjusted, so a duplicate right after a match is
          // skipped.
          if (string.Equals(LinearList[i], key, StringComparison.OrdinalIgnoreCase))
          {
            LinearList.RemoveAt(i);
          }
        }
      }
      /// <summary>
      /// Checks wheter key is in collection
      /// </summary>
      /// <param name="key">key</param>
      /// <returns></returns>
      public new bool ContainsKey(string key)
      {
        return base.ContainsKey(GetKey(key));
      }
      /// <summary>
      /// Add ConfigParam
      /// </summary>
      /// <param name="key">key</param>
      /// <param name="value">value, if empty then 1</param>
      public new void Add(string key, string value)
      {
        string _key = GetKey(key);
        if (base.ContainsKey(_key))
        {
          // Replacing an existing key keeps its position and stores the value as given. An empty
          // value does not become "1" here.
          this[_key] = value;
        }
        else
        {
          // A new key with a blank value is stored as "1", so a bare flag such as "debug" reads as
          // true.
          base.Add(_key, string.IsNullOrWhiteSpace(value) ? "1" : value);
          LinearList.Add(key);
        }
      }
      /// <summary>
      /// Inserts ConfigParams to the collection
      /// </summary>
      /// <param name="index">Index position</param>
      /// <param name="key">key</param>
      /// <param name="value">Value when null or empty then "1"</param>
      public void Insert(int index, string key, string value)
      {
        string _key = GetKey(key);
        if (base.ContainsKey(_key))
        {
          // For an existing key the old value is kept and only its position moves.
          LinearList_Remove(key);
        }
        else
        {
          base.Add(_key, string.IsNullOrWhiteSpace(value) ? "1" : value);
        }
        LinearList.Insert(index, key);
      }
      /// <summary>
      /// Removes the specified parameter from collection
      /// </summary>
      /// <param name="key">key</param>
      public new void Remove(string key)
      {
        string _key = GetKey(key);
        if (base.ContainsKey(_key))
        {
          LinearList_Remove(key);
          base.Remove(_key);
        }
      }
      /// <summary>
      /// Gets ConfigParam value for its key
      /// </summary>
      /// <param name="key">key</param>
      /// <returns>Value</returns>

      public new string this[string key]
      {
        get
        {
          // A missing key throws KeyNotFoundException.
          return base[GetKey(key)];
        }
        set
        {
          string _key = GetKey(key);
          if (!base.ContainsKey(_key)) LinearList.Add(key);
          base[_key] = value;
        }
      }
      /// <summary>
      /// Gets ConfigParam value at the specified position
      /// </summary>
      /// <param name="index">index</param>
      /// <returns>Value</returns>

      public string this[int index]
      {
        get
        {
          return base[GetKey(LinearList[index])];
        }
        set
        {
          base[GetKey(LinearList[index])] = value;
        }

      }
      /// <summary>
      /// Gets ConfigParam key at the specified position
      /// </summary>
      /// <param name="index">index</param>
      /// <returns></returns>
      public string KeyAtIndex(int index)
      {
        return LinearList[index];
      }
      /// <summary>
      /// Gets boolean value at the specified key. Bool is recognized from strings true,false and as an integer positive value.
      /// </summary>
      /// <param name="key"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public bool GetBool(string param, out bool result)
      {
        result = false;
        if (ContainsKey(param))
        {
          int i;
          string s = this[param];
          if (bool.TryParse(s, out result))
          {
            return true;
          }
          if (int.TryParse(s, out i))
          {
            result = i > 0;
            return true;
          }
        }
        return false;
      }
      /// <summary>
      /// Gets boolean value at the specified key. Bool is recognized from strings true,false and as an integer positive value.
      /// </summary>
      /// <param name="key"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public bool Get(string param, ref bool result)
      {
        bool r;
        if (GetBool(param, out r))
        {
          result = r;
          return true;
        }
        else
        {
          return false;
        }
      }
      /// <summary>
      /// Gets integer value at the specified key
      /// </summary>
      /// <param name="key"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public bool GetInt(string param, out int result)
      {
        result = 0;
        return ContainsKey(param) && int.TryParse(this[param], out result);
      }
      /// <summary>
      /// Gets integer value at the specified key
      /// </summary>
      /// <param name="key"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public bool Get(string param, ref int result)
      {
        int r;
        if (GetInt(param, out r))
        {
          result = r;
          return true;
        }
        else
        {
          return false;
        }
      }
      /// <summary>
      /// Gets double value (real number) at the specified key
      /// </summary>
      /// <param name="key"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public bool GetDouble(string param, out double result)
      {
        result = 0;
        return ContainsKey(param) && double.TryParse(this[param], NumberStyles.Any, CultureInfo.InvariantCulture, out result);
      }
      /// <summary>
      /// Gets double value (real number) at the specified key
      /// </summary>
      /// <param name="key"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public bool Get(string param, ref double result)
      {
        double r;
        if (GetDouble(param, out r))
        {
          result = r;
          return true;
        }
        else
        {
          return false;
        }

      }
      /// <summary>
      /// Gets string value at the specified key
      /// </summary>
      /// <param name="key"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public bool GetString(string param, out string result)
      {
        result = string.Empty;
        if (ContainsKey(param))
        {
          result = this[param];
          return true;
        }
        else
        {
          return false;
        }
      }
      /// <summary>
      /// Gets string value at the specified key
      /// </summary>
      /// <param name="key"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public bool Get(string param, ref string result)
      {
        if (ContainsKey(param))
        {
          result = this[param];
          return true;
        }
        else
        {
          return false;
        }

      }

      /// <summary>
      /// Trimmed, lowercase string
      /// </summary>
      /// <param name="key"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public bool GetLowerTrimString(string param, out string result)
      {
        result = string.Empty;
        if (ContainsKey(param))
        {
          result = this[param].Trim().ToLower();
          return true;
        }
        else
        {
          return false;
        }
      }
      /// <summary>
      /// Sets param string value, it the value was changed returns true
      /// </summary>
      /// <param name="param"></param>
      /// <param name="value"></param>
      /// <returns></returns>
      public bool SetString(string param, string value)
      {
        bool res = false;
        if (!ContainsKey(param) || this[param] != value)
        {
          this[param] = value;
          res = true;
        }
        return res;
      }
      /// <summary>
      /// Sets param integer value, it the value was changed returns true
      /// </summary>
      /// <param name="param"></param>
      /// <param name="value"></param>
      /// <returns></returns>
      public bool SetInt(string param, int value)
      {
        bool res = false;
        int oldvalue;
        if (!(ContainsKey(param) && int.TryParse(this[param], out oldvalue)) || oldvalue != value)
        {
          this[param] = value.ToString();
          res = true;
        }
        return res;
      }
      /// <summary>
      /// Converts dictionary into config string
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
        StringBuilder sb = new StringBuilder();
        bool sep = true;
        foreach (string param in LinearList)
        {
          string value;
          if (this.TryGetValue(GetKey(param), out value))
          {
            if (sep) sep = false; else sb.Append(';');
            // The value is quoted when it holds '"' or the ';' separator, and embedded quotes
            // are doubled.
            if (value.IndexOfAny(new[] { '"', ';' }) >= 0)
              sb.AppendFormat("{0}=\"{1}\"", param, value.Replace("\"", "\"\""));
            else
              sb.AppendFormat("{0}={1}", param, value);
          }
        }
        return sb.ToString();
      }
      /// <summary>
      /// Saves configuration as XmlNode
      /// </summary>
      /// <param name="node">Xml Node to save configuration</param>
      /// <param name="use_attributes">when true then config parameters are save of XmlAttributes otherwise as XmlElement childern</param>
      public void SaveToXmlNode(XmlNode node, bool use_attributes = true)
      {
        if (use_attributes)
        {
          foreach (KeyValuePair<string, string> p in this)
          {
            // This writes the normalised lower-case keys in dictionary order, not the original
            // spellings in LinearList order.
            XmlAttribute a = node.OwnerDocument.CreateAttribute(p.Key);
            a.Value = p.Value;
            node.Attributes.Append(a);
          }
        }
        else
        {
          foreach (KeyValuePair<string, string> p in this)
          {
            XmlElement e = node.OwnerDocument.CreateElement(p.Key);
            e.InnerText = p.Value;
            node.AppendChild(e);
          }
        }
      }
    }


    //---------------------------------------------------------
    // String Config Parameters decoding
    //---------------------------------------------------------
    static string strErrConfText = "Chybný konfigurační text {0}";

    public static ConfigParams DecodeConfigString(string value)
    {
      StringBuilder b = new StringBuilder();
      ConfigParams res = new ConfigParams();
      int i = 0;
      // Each pass reads one name with an optional =value, ending at ';'. For example, "a=1; b"
      // gives a="1" and b="1".
      while (i < value.Length)
      {
        while (i < value.Length && char.IsWhiteSpace(value[i])) i++;
        // Trailing whitespace after the last ';' ends the string.
        if (i >= value.Length) break;
        b.Clear();
        while (i < value.Length && ";=".IndexOf(value[i]) < 0) b.Append(value[i++]);
        string ident = b.ToString().Trim();
        // An empty name, as in ";;" or "=x", makes the whole string rejected.
        if (string.IsNullOrEmpty(ident)) throw new ArgumentException(string.Format(strErrConfText, value));
        while (i < value.Length && char.IsWhiteSpace(value[i])) i++;
        if (i >= value.Length) { res.Add(ident, string.Empty); continue; }
        switch (value[i])
        {
          case ';': res.Add(ident, string.Empty); i++; break;
          case '=':
            i++;
            b.Clear();
            while (i < value.Length && char.IsWhiteSpace(value[i])) i++;
            if (i >= value.Length) { res.Add(ident, string.Empty); continue; }
            if (value[i] == '"')
            {
              i++;
              while (i < value.Length)
              {
                if (value[i] == '"')
                {
                  i++;
                  if (i < value.Length && value[i] == '"')
                  {
                    b.Append('"');
                    i++;
                  }
                  else
                  {
                    // This also skips spaces after the closing quote and the ';' separator.
                    while (i < value.Length && char.IsWhiteSpace(value[i])) i++;
                    i++;
                    break;
                  }
                }
                else
                {
                  b.Append(value[i++]);
                }
              }
              res.Add(ident, b.ToString());
            }
            else
            {
              while (i < value.Length && value[i] != ';') b.Append(value[i++]);
              // This steps over the ';', or past the end, which finishes the loop.
              i++;
              res.Add(ident, b.ToString().Trim());
            }
            break;
          // This default is unreachable, because the name loop stops only at ';', '=' or the end.
          default: throw new ArgumentException(string.Format(strErrConfText, value));
        }
      }
      return res;
    }

    /// <summary>
    /// Converts byte array to string of hexadecimal numbers, optionally followed by a delimiter.
    /// </summary>
    /// <param name="ba"></param>
    /// <returns></returns>
    /// 
    public static string ToHexString(byte[] ba, char delimiter = '\0', int max_size = int.MaxValue)
    {
      if (ba == null) return "(null)";
      StringBuilder sb = new StringBuilder(ba.Length*2);
      // max_size caps the number of bytes, not characters. Each byte becomes two characters, plus
      // the delimiter, which also follows the last byte.
      max_size = Math.Min(ba.Length, max_size);
      if (delimiter == '\0')
      {
        for (int i = 0; i < max_size; i++) sb.AppendFormat("{0:X2}", ba[i]);
      }
      else
      {
        for (int i = 0; i < max_size; i++) sb.AppendFormat("{0:X2}{1}", ba[i], delimiter);

      }
      return sb.ToString();
    }
    public static string ToHexadecimalString(this byte[] ba, char delimiter = '\0', int max_size = int.MaxValue)
    {
      return ToHexString(ba, delimiter, max_size);
    }
    /// <summary>
    /// Converts hexadecimal strings into byte array.
    /// </summary>
    /// <param name="hex"></param>
    /// <returns></returns>
    public static byte[] ByteArrayFromHexString(string hex)
    {
      int NumberChars = hex.Length;
      // The input must have even length: an odd length throws on the last Substring. Non-hex
      // characters throw FormatException.
      byte[] bytes = new byte[NumberChars / 2];
      for (int i = 0; i < NumberChars; i += 2)
        bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
      return bytes;
    }
    /// <summary>
    /// Performs multiple replace in the string in one pass
    /// </summary>
    /// <param name="text">text</param>
    /// <param name="replace">Pairs of replace text, ime 0 is whar to find and im 1 is with what to replace.</param>
    /// <returns></returns>
    public static string ReplaceMultiple(string text, params string[] replace)
    {
      StringBuilder b = new StringBuilder(text);
      // Pairs are applied in order over the whole text, so a later pair also sees the output of
      // earlier replacements. An odd trailing item is ignored.
      for (int i = 0; i + 1 < replace.Length; i += 2) b.Replace(replace[i], replace[i + 1]);
      return b.ToString();
    }
  }
}
