/*
 * Tests the AES stream and block coders against a published vector and against themselves, then
 * the XML store and validator using a schema written to a temporary folder. The AES cases code
 * arrays in place. The XML case stores an object and reads it back several ways. It then validates
 * a good and a bad document and shows that a store without a schema records unknown elements
 * instead of failing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AppLib.Lib.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// XmlStore serializes these public fields; their element layout matches the Schema constant in
    /// the urn:test namespace.
    /// </summary>
    public class StoredItem
    {
        public string Name;
        public int Count;
    }

    public class IoTests
    {
        /// <summary>
        /// Turns a hex string into bytes for keys, vectors and expected output.
        /// </summary>
        static byte[] Hex(string hex) { return UtilsLib.StringUtils.ByteArrayFromHexString(hex); }

        [Fact]
        public void AesCfbMatchesNistAndDecodesByteWise()
        {
            // NIST SP 800-38A, F.3.13 CFB128-AES128.Encrypt, first two blocks.
            byte[] key = Hex("2B7E151628AED2A6ABF7158809CF4F3C"), iv = Hex("000102030405060708090A0B0C0D0E0F");
            byte[] plain = Hex("6BC1BEE22E409F96E93D7E117393172AAE2D8A571E03AC9C9EB76FAC45AF8E51");
            byte[] data = (byte[])plain.Clone();
            // Encode works in place, so plain is cloned first to keep the expected plaintext.
            new AesCFB(key, iv).Encode(data);
            Assert.Equal(Hex("3B3FD92EB72DAD20333449F8E83CFB4AC8A64537A0B3A93FCDE3CDAD9F1CE58B"), data);
            // A fresh decoder starts from the same key and IV, so feeding it each ciphertext byte
            // in turn replays the keystream from the start.
            var decoder = new AesCFB(key, iv);
            // The byte-wise form continues the same stream.
            data = data.Select(b => decoder.Decode(b)).ToArray();
            Assert.Equal(plain, data);

            // The IV must be a full block; a 3-byte one is refused.
            Assert.Throws<ArgumentException>(() => decoder.InitVector = new byte[3]);
        }

        [Fact]
        public void AesCbcDecodesWhatItEncoded()
        {
            byte[] key = Hex("000102030405060708090A0B0C0D0E0F"), iv = new byte[16];
            // The text length is not a multiple of 16, so in-place Encode and Decode must also
            // handle a partial last block.
            byte[] text = Encoding.ASCII.GetBytes("any length of text, 37 bytes long...");
            byte[] coded = (byte[])text.Clone();
            new AesCBC(key, iv).Encode(coded);
            Assert.NotEqual(text, coded);
            new AesCBC(key, iv).Decode(coded);
            Assert.Equal(text, coded);
        }

        const string Schema = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:test' xmlns='urn:test' elementFormDefault='qualified'>"
            + "<xs:element name='StoredItem'><xs:complexType><xs:sequence>"
            + "<xs:element name='Name' type='xs:string'/><xs:element name='Count' type='xs:int'/>"
            + "</xs:sequence></xs:complexType></xs:element></xs:schema>";

        [Fact]
        public void XmlStoreRoundTripsAndValidates()
        {
            // A new folder for each run keeps its files apart from other runs; it is deleted at
            // the end.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string xsd = Path.Combine(dir, "item.xsd"), file = Path.Combine(dir, "item.xml");
            File.WriteAllText(xsd, Schema);

            var store = new XmlStore(typeof(StoredItem), "urn:test", xsd);
            store.Store(file, new StoredItem { Name = "probe", Count = 3 });
            StoredItem loaded;
            // Another reader holding the file open does not stop loading or validating it.
            using (File.OpenRead(file))
            {
                loaded = (StoredItem)store.Load(file);
                Assert.True(new XmlValidator(file, xsd, "urn:test").Valid);
            }
            Assert.Equal("probe", loaded.Name);
            Assert.Equal(3, loaded.Count);
            string text = store.ObjectToString(loaded);
            Assert.StartsWith("<?xml", text);
            Assert.Contains("<Count>3</Count>", text);
            // ArrayToObject parses the same text back from its UTF-8 bytes.
            Assert.Equal("probe", ((StoredItem)store.ArrayToObject(Encoding.UTF8.GetBytes(text))).Name);
            Assert.True(store.NoError());
            Assert.True(new XmlValidator(file, xsd, "urn:test").Valid);

            // Count holds "x", which is not an xs:int, so validation must fail and list errors.
            var bad = new XmlValidator(Encoding.UTF8.GetBytes("<StoredItem xmlns='urn:test'><Name>a</Name><Count>x</Count></StoredItem>"), xsd, "urn:test");
            Assert.False(bad.Valid);
            Assert.NotEmpty(bad.Errors);

            // Without a schema unknown content is collected instead.
            var loose = new XmlStore(typeof(StoredItem), "urn:test");
            var item = (StoredItem)loose.ArrayToObject(Encoding.UTF8.GetBytes("<StoredItem xmlns='urn:test'><Name>a</Name><Extra/></StoredItem>"));
            Assert.Equal("a", item.Name);
            Assert.False(loose.NoError());
            // UknElement keeps each unknown element, here Extra, for which the type has no field.
            Assert.Equal("Extra", loose.UknElement[0].Element.Name);
            Directory.Delete(dir, true);
        }
    }
}
