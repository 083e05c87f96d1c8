/*
 * XMLReaderHelper over a file and a stream, its error paths, reload and save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Common.Logging;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;
using vs.com.dalbero.quabenex.telrerel.dci.ped.util;
using Xunit;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.tests
{
    /// <summary>
    /// The IDCILog a caller hands in; it records the levels written to it.
    /// </summary>
    public class RecordingLog : IDCILog
    {
        /// <summary>
        /// Collects the levels in the order write is called, so both counts and positions can be
        /// checked.
        /// </summary>
        public List<int> m_liLevel = new List<int>();
        public ILog ILogCommon { get; set; }
        /// <summary>
        /// The setter ignores its value, so no level filtering happens in this log.
        /// </summary>
        public DCILogLevel LogLevelMax { set { } }
        public void write(int LogLevel, string sMsg, object oValue) { m_liLevel.Add(LogLevel); }
    }

    public class XMLReaderHelperTests
    {
        /// <summary>
        /// Two group elements: g1 has mode="fast" and items a and b, and g2 has item c. bad holds
        /// non-integer text, and flag holds "yes".
        /// </summary>
        const string XML = "<cfg><name>alpha</name><port>8080</port><flag>yes</flag><bad>x1</bad>"
            + "<group id=\"g1\" mode=\"fast\"><item>a</item><item>b</item></group>"
            + "<group id=\"g2\"><item>c</item></group></cfg>";

        static XMLReaderHelper FromStream(string sXml, IDCILog log)
        {
            return new XMLReaderHelper(new MemoryStream(Encoding.UTF8.GetBytes(sXml)), log);
        }

        [Fact]
        public void Getters_ReadFileAndStream()
        {
            string sFile = "xmlreader_getters.xml";
            // The relative file name puts the file in the working directory.
            File.WriteAllText(sFile, XML);
            // The same assertions run against a file-based and a stream-based instance, so both
            // constructors must build equal documents.
            foreach (XMLReaderHelper xrh in new[] { new XMLReaderHelper(sFile, null), FromStream(XML, null) })
            {
                Assert.Equal("alpha", xrh.getSingleTagContent("/cfg/name"));
                // Without an index, the first matching group (g1) is read.
                Assert.Equal("fast", xrh.getSingleAttributeValue("/cfg/group", "mode"));
                // Index 1 picks the second group, g2, and the empty sub-path means the group
                // element itself.
                Assert.Equal("g2", xrh.getSingleAttributeValue("/cfg/group", 1, "", "id"));
                Assert.Equal(8080, xrh.getSingleIntegerValue("/cfg/port", null, 0));
                Assert.Equal(5, xrh.getSingleIntegerValue("/cfg/none", null, 5));
                // "yes" reads as true. A missing tag returns the supplied default, true, on the
                // next line.
                Assert.True(xrh.getSingleBooleanValue("/cfg/flag", null, false));
                Assert.True(xrh.getSingleBooleanValue("/cfg/none", null, true));
                // The path alone counts matching nodes (2 groups). With an index and a sub-tag, it
                // counts the matching children of that group: g1 has 2 items and g2 has 1.
                Assert.Equal(2, xrh.getNumberOfSubTag("/cfg/group"));
                Assert.Equal(2, xrh.getNumberOfSubTag("/cfg/group", 0, "item"));
                Assert.Equal(1, xrh.getNumberOfSubTag("/cfg/group", 1, "item"));
                // Collects matches from all groups in document order. A path with no match gives
                // null, not an empty list.
                Assert.Equal(new List<string> { "a", "b", "c" }, xrh.getMultipleTagContent("/cfg/group/item"));
                Assert.Null(xrh.getMultipleTagContent("/cfg/none"));
                Assert.Equal("c", xrh.getSingleTagContent("/cfg/group", 1, "item"));
                // The sub-path accepts an XPath positional predicate, which is 1-based, so item[2]
                // under g1 is "b".
                Assert.Equal("b", xrh.getSingleTagContent("/cfg/group", 0, "item[2]"));
                Assert.Equal("g2", xrh.getXmlNode("/cfg/group", 1).Attributes["id"].Value);
                // g2 has a single attribute, so the list's first and only entry is id.
                Assert.Equal("id", xrh.getAttributeNameList("/cfg/group", 1, null)[0].Name);
            }
        }

        [Fact]
        public void ErrorPaths_ThrowOrLogError()
        {
            RecordingLog log = new RecordingLog();
            XMLReaderHelper xrh = FromStream(XML, log);
            // These argument combinations are rejected with ArgumentException instead of returning
            // a value.
            Assert.Throws<ArgumentException>(() => xrh.getNumberOfSubTag("/cfg/group", 0));
            Assert.Throws<ArgumentException>(() => xrh.getSingleTagContent("/cfg/group", 0, "item", 1));

            // "x1" is not an integer, so the default 9 is returned and exactly one entry is
            // written to the log at LL_ERROR.
            Assert.Equal(9, xrh.getSingleIntegerValue("/cfg/bad", null, 9));
            Assert.Equal(new List<int> { IDCILogLevel.LL_ERROR }, log.m_liLevel);
            // LL_ERROR is the numeric value of DCILogLevel.ERROR, which is 1.
            Assert.Equal((int)DCILogLevel.ERROR, log.m_liLevel[0]);

            // Malformed XML logs a second entry and then lets the XmlException escape the
            // constructor.
            Assert.Throws<XmlException>(() => FromStream("<cfg><open></cfg>", log));
            Assert.Equal(2, log.m_liLevel.Count);
            // A missing file throws FileNotFoundException after logging a third entry, also at
            // LL_ERROR.
            Assert.Throws<FileNotFoundException>(() => new XMLReaderHelper("xmlreader_missing.xml", log));
            Assert.Equal(IDCILogLevel.LL_ERROR, log.m_liLevel[2]);
        }

        [Fact]
        public void ReloadAndSave()
        {
            XMLReaderHelper xrhStream = FromStream(XML, null);
            // A stream reload replaces the document and returns true.
            Assert.True(xrhStream.reload(new MemoryStream(Encoding.UTF8.GetBytes("<cfg><name>beta</name></cfg>"))));
            Assert.Equal("beta", xrhStream.getSingleTagContent("/cfg/name"));

            string sFile = "xmlreader_reload.xml";
            File.WriteAllText(sFile, XML);
            XMLReaderHelper xrh = new XMLReaderHelper(sFile, null);
            // An unchanged file returns false. The write times are pushed 5 and then 30 seconds
            // ahead, so each rewrite is strictly newer than the last load, whatever the file
            // system's timestamp resolution.
            Assert.False(xrh.reload());
            File.WriteAllText(sFile, "<cfg><name>beta</name></cfg>");
            File.SetLastWriteTime(sFile, DateTime.Now.AddSeconds(5));
            Assert.True(xrh.reload());
            Assert.Equal("beta", xrh.getSingleTagContent("/cfg/name"));
            File.WriteAllText(sFile, "<cfg><name>gamma</name></cfg>");
            File.SetLastWriteTime(sFile, DateTime.Now.AddSeconds(30));
            Assert.True(xrh.reload());
            Assert.Equal("gamma", xrh.getSingleTagContent("/cfg/name"));

            // The node is changed in memory only. save then writes the document back to the file
            // it was loaded from, which a fresh instance reads as "delta".
            xrh.getXmlNode("/cfg/name", -1).InnerText = "delta";
            xrh.save();
            Assert.Equal("delta", new XMLReaderHelper(sFile, null).getSingleTagContent("/cfg/name"));
        }
    }
}
