/*
 * Serializes objects to UTF-8 XML without a byte order mark, as a byte array, a string or a file,
 * and reads them back from bytes or a file. When the constructor was given an XSD file that
 * exists, input is first checked by XmlValidator and is deserialized only if it passes. During
 * Deserialize, the serializer's unknown attribute, element and node events and its unreferenced
 * object event are collected into public lists. A read that produces an object but leaves any list
 * non-empty goes to DeserializeError. Validation failures and exceptions appear as error dialogs
 * when ErrorMessages is set, and the unknown-content report appears only when WarningMessages is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Xml.Serialization;
using System.Xml;
using System.IO;


namespace AppLib.Lib.IO
{
  public class XmlStore : XmlSerializer
  {
    private Type ObjectType;
    /// <summary>
    /// ErrorMessages governs the validation and exception dialogs, and WarningMessages governs the
    /// report of unknown content built by DeserializeError.
    /// </summary>
    private bool ErrorMessages = true;
    private bool WarningMessages = false;


    /// <summary>
    /// These lists are cleared before each Load or ArrayToObject, so they hold the last document's
    /// findings.
    /// </summary>
    public List<XmlAttributeEventArgs> UknAttr = new List<XmlAttributeEventArgs>();
    public List<XmlElementEventArgs> UknElement = new List<XmlElementEventArgs>();
    public List<XmlNodeEventArgs> UknNode = new List<XmlNodeEventArgs>();
    public List<UnreferencedObjectEventArgs> UnrefObject = new List<UnreferencedObjectEventArgs>();
    public List<string> ValidatorErrors = new List<string>();

    private string Namespace = null;
    private string XsdFile = null;

    /// <summary>
    /// default_namespace serves both as the serializer's default namespace and as the target
    /// namespace for the schema. An xsd_file that does not exist at construction is dropped, so
    /// later reads skip validation without notice.
    /// </summary>
    public XmlStore(Type type, string default_namespace, string xsd_file = null)
      : base(type, default_namespace)
    {
      //Inicializace zachycování událostí
      UnknownAttribute += new System.Xml.Serialization.XmlAttributeEventHandler(OnAttributeEventHandler);
      UnknownElement += new System.Xml.Serialization.XmlElementEventHandler(OnElementEventHandler);
      UnknownNode += new System.Xml.Serialization.XmlNodeEventHandler(OnNodeEventHandler);
      UnreferencedObject += new System.Xml.Serialization.UnreferencedObjectEventHandler(OnUnreferencedObjectEventHandler);

      ObjectType = type;
      Namespace = default_namespace;

      if (xsd_file != null)
      {
        if (System.IO.File.Exists(xsd_file))
          XsdFile = xsd_file;
      }
    }

    /// <summary>
    /// Převod objektu do dat v daném kódování
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public byte[] ObjectToArray(object obj)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        // UTF8Encoding(false) writes no byte order mark, so the bytes begin directly with the XML.
        using (StreamWriter sw = new StreamWriter(ms,new UTF8Encoding(false)))
        {
          this.Serialize(sw, obj);
          return ms.ToArray();
        }
      }
    }

    /// <summary>
    /// Uložení objektu do XML souboru
    /// </summary>
    /// <param name="path"></param>
    /// <param name="obj"></param>
    public void Store(string path, object obj)
    {
      // FileMode.Create replaces the content of an existing file.
      using (FileStream fs = new FileStream(path, FileMode.Create))
      {
        using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
        {
          this.Serialize(sw, obj);
        }
      }
    }

    /// <summary>
    /// Převod objektu do textu
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public string ObjectToString(object obj)
    {
      // Decoding the same bytes gives a string with no leading byte order mark character.
      byte[] b = ObjectToArray(obj);
      return Encoding.UTF8.GetString(b);
    }


    private void DeserializeError()
    {
      if (WarningMessages)
      {
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("{0}\n{1}:\n", WpfLib.Lib.LStr("Xml chybny format"), WpfLib.Lib.LStr("Chyby"));

        if (UknAttr.Count() > 0)
        {
          sb.Append(WpfLib.Lib.LStr("Nezname atributy"));
          sb.Append(": ");
          foreach (var a in UknAttr)
            sb.Append(a.Attr.Name).Append(':').Append(a.LineNumber).Append(',');
          sb.Append('\n');
        }

        if (UknElement.Count() > 0)
        {
          sb.Append(WpfLib.Lib.LStr("Nezname elementy"));
          sb.Append(": ");
          foreach (var a in UknElement)
            sb.Append(a.Element.Name).Append(':').Append(a.LineNumber).Append(',');
          sb.Append('\n');
        }

        if (UknNode.Count() > 0)
        {
          sb.Append(WpfLib.Lib.LStr("Nezname uzly"));
          sb.Append(": ");
          foreach (var a in UknNode)
            sb.Append(a.Name).Append(':').Append(a.LineNumber).Append(',');
          sb.Append('\n');
        }

        if (UnrefObject.Count() > 0)
        {
          sb.Append(WpfLib.Lib.LStr("Objekty bez reference"));
          sb.Append(": ");
          // Unreferenced objects carry no line number, so only their type name is listed.
          foreach (var a in UnrefObject)
            sb.Append(a.UnreferencedObject.GetType().ToString()).Append(',');
          sb.Append('\n');
        }
        WpfLib.Dialog.Msg.Error(sb.ToString());
      }
    }

    private void ValidatorError(XmlValidator validator)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("{0}\n{1}:\n", WpfLib.Lib.LStr("Xml chybny format"), WpfLib.Lib.LStr("Chyba"));


      foreach (var e in validator.Errors)
        sb.Append(e).Append('\n');

      WpfLib.Dialog.Msg.Error(sb.ToString());
    }

    /// <summary>
    /// Převod dat v kódování na objekt
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public object ArrayToObject(byte[] data)
    {
      object obj = null; ;

      //Pokud je zadaný xsd soubor, je prováděna validace proti němu
      XmlValidator validator = null;
      if (XsdFile != null)
      {
        // Malformed XML makes the validating reader throw, and this call is outside the try below,
        // so that exception reaches the caller.
        validator = new XmlValidator(data, XsdFile, Namespace);
      }

      //Pokud je zadaný XSD soubor a selže validace, pak je chybová hláška jednoduchá
      if (validator != null && !validator.Valid)
      {
        if (ErrorMessages)
        {
          ValidatorError(validator);
        }
      }
      else
      {
        using (MemoryStream ms = new MemoryStream(data))
        {
          using (StreamReader sr = new StreamReader(ms))
          {
            try
            {
              // The lists are cleared only here, after validation has passed. A document rejected
              // by the schema leaves them as the previous read left them.
              UknAttr.Clear(); UknElement.Clear(); UknNode.Clear(); UnrefObject.Clear();
              obj = Deserialize(ms);
            }
            catch(Exception e)
            {
              if (ErrorMessages)
              {
                StringBuilder sb = new StringBuilder();
                // Messages of the exception and its inner exceptions are listed outermost first,
                // one per line. obj stays null, so the unknown-content report below is skipped.
                for ( ; e != null; e=e.InnerException)
                {
                  sb.Append(e.Message).Append('\n');
                }
                WpfLib.Dialog.Msg.Error(sb.ToString());
              }
            }
          }
        }


        if ((obj != null) && !NoError())
        {
          DeserializeError();
        }
      }

      // Null means validation failed or deserialization threw. A non-null object may still have
      // entries in the lists, which NoError reports.
      return obj;
    }

    /// <summary>
    /// Načtení konfigurace ze souboru XML
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public object Load(string path)
    {
      object obj = null;

      //Pokud je zadaný xsd soubor, je prováděna validace proti němu
      XmlValidator validator = null;
      if (XsdFile != null)
      {
        validator = new XmlValidator(path, XsdFile, Namespace);
      }

      //Pokud je zadaný XSD soubor a selže validace, pak je chybová hláška jednoduchá
      if (validator != null && !validator.Valid)
      {
        if (ErrorMessages)
        {
          ValidatorError(validator);
        }
      }
      else
      {
        // The file is opened outside the try, so a missing or locked file throws to the caller.
        // With an XSD set, the file is read twice: once by the validator and once here.
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
          using (StreamReader sr = new StreamReader(fs))
          {
            try
            {
              UknAttr.Clear(); UknElement.Clear(); UknNode.Clear(); UnrefObject.Clear();
              obj = Deserialize(fs);
            }
            catch (Exception e)
            {
              if (ErrorMessages)
              {
                StringBuilder sb = new StringBuilder();
                for (; e != null; e = e.InnerException)
                {
                  sb.Append(e.Message).Append('\n');
                }
                WpfLib.Dialog.Msg.Error(sb.ToString());
              }
            }
          }
        }


        if ((obj != null) && !NoError())
        {
          DeserializeError();
        }
      }

      return obj;
    }



    public bool NoError()
    {
      return (UknAttr.Count() == 0) &&
             (UknElement.Count() == 0) &&
             (UknNode.Count() == 0) &&
             (UnrefObject.Count() == 0);
    }

    /// <summary>
    /// These handlers run inside Deserialize and only store the event arguments, whose line numbers
    /// DeserializeError later prints.
    /// </summary>
    private void OnAttributeEventHandler(object sender, XmlAttributeEventArgs e)
    {
      UknAttr.Add(e);
    }

    private void OnElementEventHandler(object sender, XmlElementEventArgs e)
    {
      UknElement.Add(e);

    }

    private void OnNodeEventHandler(object sender, XmlNodeEventArgs e)
    {
      UknNode.Add(e);
    }

    private void OnUnreferencedObjectEventHandler(object sender, UnreferencedObjectEventArgs e)
    {
      UnrefObject.Add(e);
    }


  }
}
