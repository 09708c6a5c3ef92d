/*
 * Checks an XML file or byte array against one XSD schema and keeps every validation message in
 * Errors, so Valid is true when none arrived. Both constructors add the schema under the given
 * namespace and then read the whole input through a validating reader.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.Xml.Schema;
using System.IO;

namespace AppLib.Lib.IO
{
  //https://msdn.microsoft.com/en-us/library/bb979026.aspx

  public class XmlValidator
  {
    public List<string> Errors = new List<string>();

    public XmlValidator(string xml_file, string xsd_file, string xsd_namespace)
    {

      // Create the XmlSchemaSet class.
      XmlSchemaSet sc = new XmlSchemaSet();

      // Add the schema to the collection.
      sc.Add(xsd_namespace, xsd_file);

      using (FileStream fs = new FileStream(xml_file, FileMode.Open, FileAccess.Read))
      {
        Validate(fs, sc);
      }
    }

    public XmlValidator(byte[] data, string xsd_file, string xsd_namespace)
    {

      // Create the XmlSchemaSet class.
      XmlSchemaSet sc = new XmlSchemaSet();

      // Add the schema to the collection.
      sc.Add(xsd_namespace, xsd_file);

      using (MemoryStream ms = new MemoryStream(data))
      {
        Validate(ms, sc);
      }
    }

    private void Validate(Stream input_stream, XmlSchemaSet schemaSet)
    {
      XmlSchema compiledSchema = null;

      // The loop keeps only the last schema the set enumerates; with a single schema file, that is
      // the one just added.
      foreach (XmlSchema schema in schemaSet.Schemas())
      {
        compiledSchema = schema;
      }


      XmlReaderSettings settings = new XmlReaderSettings();
      settings.Schemas.Add(compiledSchema);
      // With a handler attached, schema violations are collected instead of thrown, and reading
      // goes on to the end. XML that is not well formed still throws XmlException.
      settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
      settings.ValidationType = ValidationType.Schema;


      // Create the XmlReader object.
      XmlReader xmlIn = XmlReader.Create(input_stream, settings);


      // Parse the file.
      while (xmlIn.Read())
        ;

      // Close the XmlReader object.
      xmlIn.Close();
    }

    private void ValidationCallBack(Object sender, ValidationEventArgs args)
    {
      Errors.Add(args.Message);
    }


    public bool Valid
    {
      get { return Errors.Count == 0; }
    }
  }
}
