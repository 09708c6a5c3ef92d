using System;
using System.Collections.Generic;
using System.Xml;
using UtilsLib;
using Xunit;

namespace Tests
{
    public class StringTests
    {
        /// <summary>
        /// Called as $Upper by the format tests once this type is registered; it joins all
        /// arguments with "|" and upper-cases the result.
        /// </summary>
        static string Upper_StringFunction(IList<string> par) { return string.Join("|", par).ToUpper(); }

        [Fact]
        public void FormatReplacesFunctionsLocalValuesAndEscapes()
        {
            // Registration must come before any Format call that uses [$Upper ...].
            GlobalString.AddStringFunctions(typeof(StringTests));
            var local = new Dictionary<string, object> { { "Price", 3.14159 }, { "Name", "abc" } };
            // "[[" outside a placeholder yields "[", a quoted argument keeps its spaces, and
            // inside quotes "''" becomes "'" and "]]" becomes "]". So 'it''s]]' gives "it's]", and
            // 3.14159 with F2 gives "3.14".
            Assert.Equal("A[b] ABC|X Y|IT'S]: abc 3.14",
                GlobalString.Format("A[[b] [$Upper abc 'x y' 'it''s]]']: [$Name] [$Price:F2]", local));
            Assert.Equal("[5", GlobalString.Format("[[[$Upper 5]"));
            // An unknown name expands to nothing, leaving both spaces.
            Assert.Equal("x  y", GlobalString.Format("x [$NoSuchName 1] y"));
            Assert.Equal("no placeholder [[", GlobalString.Format("no placeholder [["));
            Environment.SetEnvironmentVariable("GS_TEST", "val");
            // The first $Env argument is the join separator. Each later argument has its %VAR%
            // expanded, giving "val;val".
            Assert.Equal("val;val", GlobalString.Format("[$Env ; %GS_TEST% %GS_TEST%]"));
            Assert.Equal("42", GlobalString.Format("[$Config Test.Number]"));
            // An unquoted argument keeps "]]" as written.
            string result = null;
            // Parsing runs on a background thread with a 5-second Join, so a hang fails the test
            // rather than stalling the test run.
            var t = new System.Threading.Thread(() => result = GlobalString.Format("[$Upper a]]b]")) { IsBackground = true };
            t.Start();
            Assert.True(t.Join(5000));
            Assert.Equal("A]]B", result);
        }

        [Fact]
        public void ConfigParamsParseQuotesFlagsAndKeepOrder()
        {
            // Keys are trimmed and matched case-insensitively. The later "provider" overwrites the
            // value but keeps the first spelling and position, a bare "debug" becomes "1", and ""
            // inside quotes becomes ".
            var p = StringUtils.ConfigParams.Create("Provider=TCP_CLIENT; host = 127.0.0.1 ;debug;text=\"a;\"\"b\"\"\";port=5;provider=SERIAL");
            Assert.Equal("SERIAL", p["PROVIDER"]);
            Assert.Equal("127.0.0.1", p["host"]);
            Assert.Equal("1", p["debug"]);
            Assert.Equal("a;\"b\"", p["text"]);
            int port = 0;
            Assert.True(p.Get("port", ref port));
            Assert.Equal(5, port);
            bool debug;
            Assert.True(p.GetBool("debug", out debug) && debug);
            Assert.Equal("host", p.KeyAtIndex(1));
            // Inserting an existing key moves it to the front and keeps its old value "5".
            p.Insert(0, "port", "9");
            Assert.Equal("port", p.KeyAtIndex(0));
            Assert.Equal("5", p[0]);
            p.Remove("text");
            Assert.Equal("port=5;Provider=SERIAL;host=127.0.0.1;debug=1", p.ToString());
            Assert.Equal(p.ToString(), StringUtils.ConfigParams.Create(p.ToString()).ToString());
            // Values with a separator or a leading quote come back as they were.
            var tricky = StringUtils.ConfigParams.Create("a=1");
            tricky["a"] = "x;y";
            tricky["b"] = "\"q";
            var back = StringUtils.ConfigParams.Create(tricky.ToString());
            Assert.Equal("x;y", back["a"]);
            Assert.Equal("\"q", back["b"]);
            // An empty segment or an empty key is rejected.
            Assert.Throws<ArgumentException>(() => StringUtils.ConfigParams.Create("a=1;;b"));
            Assert.Throws<ArgumentException>(() => StringUtils.ConfigParams.Create("=x"));

            var doc = new XmlDocument();
            doc.LoadXml("<c Host='h'><Port>7</Port></c>");
            // Both attributes and child elements become entries.
            var x = StringUtils.ConfigParams.Create(doc.DocumentElement);
            Assert.Equal("h", x["host"]);
            Assert.Equal("7", x["port"]);
            var saved = doc.CreateElement("s");
            x.SaveToXmlNode(saved);
            Assert.Equal("<s host=\"h\" port=\"7\" />", saved.OuterXml);
        }

        [Fact]
        public void HexAndReplaceHelpers()
        {
            byte[] bytes = StringUtils.ByteArrayFromHexString("0AFF10");
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, bytes);
            Assert.Equal("0AFF10", StringUtils.ToHexString(bytes));
            // Only the first 2 bytes are written, each followed by the separator.
            Assert.Equal("0A FF ", bytes.ToHexadecimalString(' ', 2));
            Assert.Equal("(null)", StringUtils.ToHexString(null));
            // Pairs apply in order: "a-b" becomes "b-b", then "c-c". The unpaired "odd" has no
            // effect.
            Assert.Equal("c-c", StringUtils.ReplaceMultiple("a-b", "a", "b", "b", "c", "odd"));
        }
    }
}
