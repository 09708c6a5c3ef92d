using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

namespace UtilsLib
{
  /// <summary>
  /// Global String Manipulator
  /// </summary>
  public class GlobalString
  {
    /// <summary>
    /// Current registered String Functions delegates. The dictionary key is funvtion name
    /// </summary>
    static private Dictionary<string, StringFunction> Functions = new Dictionary<string,StringFunction>();
    /// <summary>
    /// Suffix for String Functions. Methods of type StringFunction ends with this suffix are automatically queried and registered to Functions collection.
    /// </summary>
    private const string StringFunctionSuffix = "_StringFunction";
    /// <summary>
    /// Automatically adds String Functions from specified type. All static methods of type StringFunction ends with StringFunctionSuffix suffix are automatically 
    /// added to functions collection.
    /// 
    /// So when you code any static in this style : 
    /// 
    ///   static public string Example_StringFunction(  par) { return ... }
    ///   
    ///   Add call to this routine static void AddStringFunctions() { AddStringFunctions(typeof(mytype)); }
    ///   
    ///   this function is call when static constructor is called in GlobalString class;
    /// </summary>
    /// <param name="type">Type with static string methods</param>
    public static void AddStringFunctions(Type type)
    {
      // Registration can run from other threads while Format reads Functions without a lock, so
      // registering outside the static constructor can race with formatting.
      lock (Functions)
      {
        // Private static methods are included, which is how the built-in functions below register
        // even though they are not public.
        MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        foreach (MethodInfo method in methods)
        {
          if (method.Name.EndsWith(StringFunctionSuffix))
          {
            try
            {
              // The name under which a function is called is the method name without the suffix,
              // so Example_StringFunction is called as [$Example]. Registering the same name again
              // replaces the earlier delegate.
              Functions[method.Name.Substring(0, method.Name.Length - StringFunctionSuffix.Length)] =
                (StringFunction)Delegate.CreateDelegate(typeof(StringFunction), method);
            }
            catch (System.Exception ex)
            {
              // A method with the suffix but a signature that does not match StringFunction is
              // logged and skipped, so a bad signature never stops the rest from registering.
              Log.Write(ex);
            }

          }
        }
      }
    }
    /// <summary>
    /// Adds string functions from specified type
    /// </summary>
    /// <param name="target_type"></param>
    /// <param name="method_name"></param>
    /// <param name="string_function_name"></param>
    public static void AddStringFunction(Type target_type, string method_name, string string_function_name)
    {
      // This does not take the Functions lock, unlike AddStringFunctions.
      Functions[string_function_name] = (StringFunction)Delegate.CreateDelegate(typeof(StringFunction), target_type, method_name);
    }
    /// <summary>
    /// Adds string fuction from specified object
    /// </summary>
    /// <param name="target_object"></param>
    /// <param name="method_name"></param>
    /// <param name="string_function_name"></param>
    public static void AddStringFunction(object target_object, string method_name, string string_function_name)
    {
      Functions[string_function_name] = (StringFunction)Delegate.CreateDelegate(typeof(StringFunction), target_object, method_name);
    }
    /// <summary>
    /// Creates StringFunctionDelegat for use by AddStringFunction
    /// </summary>
    /// <param name="target"></param>
    /// <param name="method_name"></param>
    /// <returns></returns>
    public static Delegate CreateStringFunctionDelegate(object target, string method_name)
    {
      return Delegate.CreateDelegate(typeof(StringFunction), target, method_name);
    }
    /// <summary>
    /// Creates StringFunctionDelegat for use by AddStringFunction
    /// </summary>
    /// <param name="target_type"></param>
    /// <param name="method_name"></param>
    /// <returns></returns>
    public static Delegate CreateStringFunctionDelegate(Type target_type, string method_name)
    {
      return Delegate.CreateDelegate(typeof(StringFunction), target_type, method_name);
    }

    static GlobalString()
    {
      // This registers every built-in *_StringFunction of this class before any Format call can
      // see the table.
      AddStringFunctions(typeof(GlobalString));
    }
    /// <summary>
    /// Delegate type for all string functions.
    /// </summary>
    /// <param name="par">Collection of string input parameters specified in the executed string [$Name par1 par2 .. parN]</param>
    /// <returns>String result used to formatted output</returns>
    public delegate string StringFunction(IList<string> par);

    /// <summary>
    /// Finds open braces [$Name  arg1 arg2 ..argN] only Name is not space separated and starts with a letter. Any character can be escaped with [[ combination
    /// </summary>
    /// <param name="str"></param>
    /// <param name="start_index"></param>
    /// <returns></returns>
    static private int GetOpenBrace(string str, int start_index)
    {
      bool escaped = false;
      if (str == null) return -1;
      // The loop stops one character early because a match needs both '[' and the '$' that follows
      // it.
      for (int i = start_index; i < str.Length - 1; i++)
      {
        if (escaped)
        {
          // This returns the index of the '[' that starts "[$". A "[[" pair cancels itself, so in
          // "[[$" the second '[' is consumed as escape and the '$' is not a placeholder start.
          if (str[i] == '$') return i - 1; // we have found open escaped brace here, so make previous unescaped one
          escaped = false;
        }
        else
        {
          if (str[i] == '[') escaped = true;
        }

      }
      return -1;
    }
    /// <summary>
    /// Finds next close brace
    /// </summary>
    /// <param name="str"></param>
    /// <param name="start_index"></param>
    /// <returns></returns>
    static private int GetCloseBrace(string str, int start_index)
    {
      if (str == null) return -1;
      for (int i = start_index; i < str.Length; i++)
      {
        if (str[i] == ']')
        {
          // A ']' at the very end of the string always closes.
          if (i + 1 >= str.Length) return i;
          // "]]" is an escaped ']' inside a placeholder and is skipped as a pair. The first single
          // ']' closes the placeholder.
          if (str[i + 1] != ']') return i;
          i++; // skip next chat
        }
      }
      return -1;
    }
    /// <summary>
    /// Copy portion of string to Strings.Builder unescaping from [[ to [
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="str"></param>
    /// <param name="start"></param>
    /// <param name="end"></param>
    private static void AppendUnEscape(StringBuilder builder, string str, int start, int end)
    {
      for (int i = start; i < end; i++)
      {
        char c = str[i];
        builder.Append(c);
        // The first '[' of a "[[" pair is appended and the second is dropped, so "a[[b" becomes
        // "a[b".
        if (c == '[' && i + 1 < end && str[i + 1] == '[') i++;
      }
    }

    /// <summary>
    /// Formats string with string functions.
    /// Functions accept string parameters, can be space separated or quoted.
    /// </summary>
    /// <param name="value">Input unformated string. Formated strings are defined like this [$Name par1 ... 'quoted (space separated) string parX' ... parN]. Characters [ can be escaped with [[.</param>
    /// <param name="local_par">Dictionary of used defined or local parameters. Can be null. </param>
    /// <example> "Application start dir is [$ExeDir]"  "Log file name C:\Logs\[$ExeFile log]"</example>    
    /// <returns>formated string with replace functions replaced with formated result of functions</returns>
    public static string Format(string value, IDictionary<string, object> local_par = null)
    {
      if (value == null) return null;
      // Without a "[$" start the input comes back unchanged, with no unescaping and no new string.
      int start = GetOpenBrace(value, 0);
      int end = 0;
      if (start < 0) return value;
      StringBuilder res = new StringBuilder(value.Length + 16);
      List<string> parameters = new List<string>(); // parameters of function string.
      do
      {
        // Literal text between placeholders is copied with "[[" reduced to "[". Text inside a
        // placeholder is never unescaped this way.
        if (start > end) AppendUnEscape(res, value, end, start);
        // Start is index of [$Function par1 par2 ... parN]
        end = GetCloseBrace(value, start + 2);
        // An unclosed placeholder runs to the end of the string.
        if (end < 0) end = value.Length;
        int n = start + 2; // advance from [$
        while (n < end && char.IsWhiteSpace(value[n])) n++;
        // An empty placeholder, such as "[$]" or "[$ " at the end of the string, gives nothing.
        if (n < end && char.IsLetter(value[n]))
        {
          int i = n;
          while (i < end && char.IsLetterOrDigit(value[i])) i++;
          string fname = value.Substring(n, i - n);
          Object local_value_obj = null;
          StringFunction f = null;
          if (local_par != null)
          {
            Object p;
            if (local_par.TryGetValue(fname, out p))
            {
              f = p as StringFunction;
              // A local entry that is not a delegate is a value to insert. A local delegate is
              // used instead of a registered function of the same name.
              if (f == null) local_value_obj = p;
            }
          }
          if (local_value_obj != null)
          {
            n = i;
            while (n < end && char.IsWhiteSpace(value[n])) n++;
            if (n < end)
            {
              // Anything after a local value's name becomes a composite format tail. For example,
              // [$Price:F2] with Price=3.14159 builds "{0:F2}" and inserts "3.14".
              string formater = "{0" + value.Substring(n, end - n) + "}";
              res.AppendFormat(formater, local_value_obj);
            }
            else
            {
              res.Append(local_value_obj.ToString());
            }
          }
          else if (f != null || Functions.TryGetValue(fname, out f))
          {
            StringBuilder str_b = null;
            parameters.Clear();
            n = i;
            while (n < end)
            {
              // A '[' ends the arguments. The rest of the placeholder is applied to the function
              // result as a format tail.
              if (value[n] == '[') break; // this is formated [0:0]
              while (n < end && char.IsWhiteSpace(value[n])) n++;
              if (n < end)
              {
                if (value[n] == '\'')
                {
                  if (str_b == null)
                    str_b = new StringBuilder();
                  else
                    str_b.Clear();
                  while ((n = n + 1) < end)
                  {
                    if (value[n] == '\'')
                    {
                      // Inside quotes, '' stands for one quote character. A single quote ends the
                      // argument. An unterminated quote runs to the end of the placeholder.
                      if (n + 1 < end && value[n + 1] == '\'')
                      {
                        n++;
                        str_b.Append('\'');
                      }
                      else
                      {
                        n++;
                        break;
                      }
                    }
                    else
                    {
                      str_b.Append(value[n]);
                    }
                  }
                  // "]]" inside a quoted argument becomes "]". Unquoted arguments keep it as
                  // written.
                  parameters.Add(str_b.ToString().Replace("]]", "]"));//unscape bracelets
                }
                else
                {
                  i = n;
                  while (i < end && !char.IsWhiteSpace(value[i])) i++;
                  if (i > n) parameters.Add(value.Substring(n, i - n));
                  n = i;
                }
              }
            }
            // The same parameters list is reused on every call, and some functions change it with
            // RemoveAt, so a function must not keep the list.
            string fres = f(parameters);
            if (n < end)
            {
              string formater = "{0" + value.Substring(n, end - n) + "}";
              res.AppendFormat(formater, fres);
            }
            else
            {
              res.Append(fres);
            }
          }

        }
        // This skips past the close brace. When the placeholder was unclosed, end moves past
        // value.Length and nothing more is copied.
        end++; // Skip close brace
        start = GetOpenBrace(value, end);
      } while (start >= 0);
      if (end < value.Length) AppendUnEscape(res, value, end, value.Length);
      return res.ToString();
    }
    //------------------------------------------------------------------------------------------------------------
    //  Predefined Standard String Functions
    //------------------------------------------------------------------------------------------------------------
    /// <summary>
    /// Application comand line parameter [$Arg AppDataDir] 
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string Arg_StringFunction(IList<string> par)
    {
      string value = string.Empty;
      string[] args = Environment.GetCommandLineArgs();
      if (par.Count >= 1)
      {
        int i;
        if (int.TryParse(par[0], out i))
        {
          // A numeric argument is an index into args, and args[0] is the executable. A negative
          // index throws.
          if (i < args.Length) value = args[i];
        }
        else
        {
          // A named argument returns the token after the matching switch. When the switch appears
          // more than once, the last one wins.
          for (i = 1; i + 1 < args.Length; i++)
            if (string.Equals(args[i], par[0], StringComparison.OrdinalIgnoreCase)) value = args[i + 1];
        }
      }
      return value;
    }
    /// <summary>
    /// Environment variable value without expansion [$Set appdata]
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string Set_StringFunction(IList<string> par)
    {
      // An unset variable returns null, not an empty string.
      if (par.Count == 0) return "";
      return Environment.GetEnvironmentVariable(par[0]);
    }
    /// <summary>
    /// Environment variables with automatic expansion [$Env '%appdata%\lok'], with more parameters the first one is used as separator
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string Env_StringFunction(IList<string> par)
    {
      if (par.Count == 1)
      {
        return Environment.ExpandEnvironmentVariables(par[0]);
      }
      else if (par.Count > 1)
      {
        StringBuilder b = new StringBuilder();
        for (int i = 1; i < par.Count; i++)
        {
          // The first parameter is the separator. For example, [$Env ; %A% %B%] joins the two
          // expansions with ';'.
          if (i > 1) b.Append(par[0]);
          b.Append(Environment.ExpandEnvironmentVariables(par[i]));
        }
        return b.ToString();
      }
      else return string.Empty;
    }
    /// <summary>
    /// Application whole executable location.
    /// </summary>
    static public string ExePath
    {
      // This throws when there is no entry assembly, as in some hosted or unmanaged-started
      // processes.
      get { return Assembly.GetEntryAssembly().Location; }
    }
    /// <summary>
    /// Application executable location with change file name extension. [$ExePath log]
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string ExePath_StringFunction(IList<string> par)
    {
      if (par.Count == 0) return ExePath;
      return Path.ChangeExtension(ExePath, par[0]);
    }
    /// <summary>
    /// Application directory.
    /// </summary>
    static public string ExeDir
    {
      get { return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location); }
    }

    /// <summary>
    /// App DataDir or other certain directory with appended parts  [$AppData debug examples] -> C:\..\debug\examples
    /// </summary>
    /// <param name="root"></param>
    /// <param name="parts"></param>
    /// <returns></returns>
    static private string AppendPath(string root, IList<string> parts)
    {
      if (parts.Count == 0) return root;
      StringBuilder b = new StringBuilder(root);
      foreach (string p in parts)
        b.Append('\\').Append(Environment.ExpandEnvironmentVariables(p));
      return b.ToString();
    }

    /// <summary>
    /// Appended path parts with ExeDir root
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string ExeDir_StringFunction(IList<string> par)
    {
      return AppendPath(ExeDir, par);
    }
    /// <summary>
    /// Application executable file name with extension.
    /// </summary>
    public static string ExeFile
    {
      get
      {
        return Path.GetFileName(Assembly.GetEntryAssembly().Location);
      }
    }
    /// <summary>
    /// Application (Entry assembly) name
    /// </summary>
    static public string AppName
    {
      get { return Assembly.GetEntryAssembly().GetName().Name; }
    }
    /// <summary>
    /// Application executable file name with extension change e.g [$ExeFile cer]
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string ExeFile_StringFunction(IList<string> par)
    {
      if (par.Count == 0) return ExeFile;
      return Path.ChangeExtension(ExeFile, par[0]);
    }
    /// <summary>
    /// Application name string func
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string AppName_StringFunction(IList<string> par)
    {
      return AppName;
    }
    /// <summary>
    /// Application (entry assembly) name used as a sub directory of the user's documents Documents/AppName.
    /// </summary>
    static public string AppDocuments
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppName); }
    }
    /// <summary>
    /// Appendable part of application documents e.g. [$AppDocuments examples debug]
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string AppDocuments_StringFunction(IList<string> par)
    {
      return AppendPath(AppDocuments, par);
    }
    /// <summary>
    /// User's roaming application data directory
    /// </summary>
    static public string AppData
    {
      get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
    }
    /// <summary>
    /// Appendable part of ApplicationData directory (Local Settings and configs) e.g. [$AppData examples debug]
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string AppData_StringFunction(IList<string> par)
    {
      return AppendPath(AppData, par);
    }

    /// <summary>
    /// User's local application data directory
    /// </summary>
    static public string LocalAppData
    {
      get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
    }
    /// <summary>
    /// Appendable part of local application data e.g. [$LocalAppData Examples debug]
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string LocalAppData_StringFunction(IList<string> par)
    {
      return AppendPath(LocalAppData, par);
    }

    /// <summary>
    /// Special app directories [$EnvDir MyDocuments]
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string EnvDir_StringFunction(IList<string> par)
    {
      string path = string.Empty;
      if (par.Count > 0)
      {
        Environment.SpecialFolder spec;
        if (Enum.TryParse<Environment.SpecialFolder>(par[0], out spec))
        {
          path = Environment.GetFolderPath(spec);
          if (par.Count > 1)
          {
            // This removes the folder name from the shared parameters list so that only the path
            // parts remain for AppendPath.
            par.RemoveAt(0);
            path = AppendPath(path, par);
          }
        }
      }
      return path;
    }
    /// <summary>
    /// Config of application settings using Config class.
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string Config_StringFunction(IList<string> par)
    {
      if (par.Count >= 1)
        return Config.Setting(par[0], string.Empty);
      return string.Empty;
    }
    /// <summary>
    /// Reads all text from the specified file and returns it
    /// </summary>
    /// <param name="par"></param>
    /// <returns></returns>
    static private string File_StringFunction(IList<string> par)
    {
      string path = string.Empty;
      string result = string.Empty;
      // A single parameter is taken as a full path. With more parameters, the first must be ExeDir
      // or a SpecialFolder name, otherwise the path stays empty and the result is "".
      if (par.Count == 1)
      {
        path = par[0];
      }
      else if (par.Count > 1)
      {
        if (par[0] == "ExeDir")
        {
          par.RemoveAt(0);
          path = AppendPath(ExeDir, par);
        }
        else
        {
          Environment.SpecialFolder spec;
          if (Enum.TryParse<Environment.SpecialFolder>(par[0], out spec))
          {
            par.RemoveAt(0);
            path = AppendPath(Environment.GetFolderPath(spec), par);
          }
        }
      }
      try
      {
        if (!string.IsNullOrEmpty(path))
        {
          if (System.IO.File.Exists(path))
          {
            // A missing file or a read failure gives an empty string, never an exception.
            result = System.IO.File.ReadAllText(path);
          }
        }
      }
      catch (Exception ex)
      {
        Log.Write(ex);
      }


      return result;
    }


  }
}
