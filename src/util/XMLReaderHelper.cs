/*
 * Wraps one XmlDocument loaded from a file or a stream and answers XPath queries on it: node text,
 * attributes, counts, and boolean or integer values with defaults. Several overloads take trailing
 * {index, sub-path} pairs that pick one node from a match list and descend into it. reload()
 * parses again from a new stream, or from the file only when its last write time is newer than the
 * recorded one. save() writes the document back to the file path. Load failures are logged through
 * the optional IDCILog and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.util
{
    public class XMLReaderHelper : IDisposable
    {
        private string m_sFilePath = null;
        private IDCILog m_logger;
        /// <summary>
        /// Timestamp of the loaded content: the file's last write time for file loads, or the clock
        /// time for stream loads; reload() compares the file's write time against it.
        /// </summary>
        private DateTime m_dtContentLastModify = default(DateTime);

        private XmlDocument m_xd = new XmlDocument();

        /// <summary>
        /// Returns true after reloading and false when the file is unchanged; a stream argument
        /// always reloads, whatever the timestamps.
        /// </summary>
        public bool reload(Stream stmIn = null)
        {
            if (stmIn != null)
            {
                try
                {
                    m_xd.Load(stmIn);
                    m_dtContentLastModify = DateTime.Now;
                }
                catch (Exception exc)
                {
                    if (m_logger != null)
                        m_logger.write(IDCILogLevel.LL_ERROR, "Read xml data from stream is failed", exc);
                    throw;
                }
            }
            else if (!string.IsNullOrEmpty(m_sFilePath))
            {
                if (System.IO.File.GetLastWriteTime(m_sFilePath) <= m_dtContentLastModify)
                {
                    return false;
                }
                Console.WriteLine("XMLReaderHelper.reload(): 配置檔判定已修改, 重新載入: filepath = {0}", m_sFilePath);
                try
                {
                    m_xd.Load(m_sFilePath);
                    // Recording the file's own write time, not the clock, keeps the next
                    // comparison in step with the file system.
                    m_dtContentLastModify = System.IO.File.GetLastWriteTime(m_sFilePath);
                }
                catch (Exception exc)
                {
                    if (m_logger != null)
                        m_logger.write(IDCILogLevel.LL_ERROR, "Read xml data from file (" + m_sFilePath + ") failed", exc);
                    throw;
                }
            }
            else
            {
                // Reached when there is no stream and no file path, as for an instance built from
                // a stream.
                throw new Exception(string.Format("XMLReaderHelper.reload(): failed: stmIn = {0}, m_sFilePath = {1}", stmIn, m_sFilePath));
            }
            return true;
        }

        public XmlNode getXmlNode(string sNodePath, int IndexSubTag)
        {
            // -1 selects the first match. Any other index picks from all matches, and an index
            // past the end yields null from the XmlNodeList indexer.
            if (IndexSubTag == -1)
                return m_xd.SelectSingleNode(sNodePath);

            XmlNodeList xnlParsing = m_xd.SelectNodes(sNodePath);
            XmlNode xn = xnlParsing[IndexSubTag];
            return xn;
        }

        /// <summary>
        /// Each pair descends one level: for ("a", 1, "b") the count is of the "b" children of the
        /// second "a" match. The index must be a boxed int and the path a string.
        /// </summary>
        public int getNumberOfSubTag(string sNodePath, params object[] aoPair)
        {
            if ((aoPair.Length % 2) != 0)
                throw new ArgumentException("the 2++ parameters should be pair with {IndexSubTag, sSubNodePath} !");

            XmlNodeList xnlParsing = m_xd.SelectNodes(sNodePath);
            for (int i = 0; i < aoPair.Length / 2; i++)
            {
                int IndexSubTag = (int)aoPair[2 * i];
                string sSubNodePath = aoPair[2 * i + 1] as string;

                xnlParsing = xnlParsing[IndexSubTag].SelectNodes(sSubNodePath);
            }
            return xnlParsing.Count;
        }
        public int getNumberOfSubTag(string sNodePath)
        {
            XmlNodeList xnlParsing = m_xd.SelectNodes(sNodePath);
            return xnlParsing.Count;
        }

        /// <summary>
        /// A null sAttrID reads the node's text, otherwise the named attribute. The trimmed value
        /// is true when it is "1" or starts with Y in either case, so " yes " gives true and "0"
        /// gives false; a missing node keeps DefaultValue.
        /// </summary>
        public bool getSingleBooleanValue(string sNodePath, string sAttrID, bool DefaultValue)
        {
            string sValue;
            if (sAttrID == null)
                sValue = getSingleTagContent(sNodePath);
            else
                sValue = getSingleAttributeValue(sNodePath, sAttrID);
            try
            {
                if (sValue != null)
                {
                    sValue = sValue.Trim();
                    // Empty text after trimming makes the [0] index throw, and the empty catch
                    // then returns DefaultValue.
                    DefaultValue = sValue == "1" || sValue.ToUpper()[0] == 'Y';
                }
            }
            catch (Exception)
            {
            }
            return DefaultValue;
        }
        /// <summary>
        /// Chooses the source the same way as getSingleBooleanValue. Text such as " 42 " parses to
        /// 42, while text that does not parse is logged and DefaultValue is returned.
        /// </summary>
        public int getSingleIntegerValue(string sNodePath, string sAttrID, int DefaultValue)
        {
            string sValue;
            if (sAttrID == null)
                sValue = getSingleTagContent(sNodePath);
            else
                sValue = getSingleAttributeValue(sNodePath, sAttrID);
            try
            {
                if (sValue != null)
                {
                    sValue = sValue.Trim();
                    DefaultValue = int.Parse(sValue);
                }
            }
            catch (Exception exc)
            {
                if (m_logger != null)
                    m_logger.write(IDCILogLevel.LL_ERROR, "Read xml file (" + m_xd.BaseURI + ") failed: sNodePath=" + sNodePath + (sAttrID == null ? "" : ", sAttrID=" + sAttrID), exc);
            }
            return DefaultValue;
        }

        /// <summary>
        /// A null or empty sSubNodePath returns the attributes of the indexed node itself; a
        /// missing sub-node gives null.
        /// </summary>
        public XmlAttributeCollection getAttributeNameList(string sNodePath, int IndexSubTag, string sSubNodePath)
        {
            XmlNodeList xnlParsing = m_xd.SelectNodes(sNodePath);
            XmlNode xn = xnlParsing[IndexSubTag];
            if (!string.IsNullOrEmpty(sSubNodePath))
                xn = xn.SelectSingleNode(sSubNodePath);
            return (xn != null) ? xn.Attributes : null;
        }

        public string getSingleAttributeValue(string sNodePath, int IndexSubTag, string sSubNodePath, string sAttrID)
        {
            XmlNodeList xnlParsing = m_xd.SelectNodes(sNodePath);
            XmlNode xn = xnlParsing[IndexSubTag];
            if (!string.IsNullOrEmpty(sSubNodePath))
                xn = xn.SelectSingleNode(sSubNodePath);
            // A node that lacks the attribute yields null rather than throwing.
            return (xn != null && xn.Attributes.GetNamedItem(sAttrID) != null) ? xn.Attributes.GetNamedItem(sAttrID).InnerText : null;
        }
        public string getSingleAttributeValue(string sNodePath, string sAttrID)
        {
            var xn = m_xd.SelectSingleNode(sNodePath);
            if (xn != null)
                xn = xn.Attributes.GetNamedItem(sAttrID);
            return (xn != null) ? xn.InnerText : null;
        }

        public List<string> getMultipleTagContent(string sNodePath)
        {
            XmlNodeList xnlParsing = m_xd.SelectNodes(sNodePath);
            // No match returns null, not an empty list, so callers must check for null.
            if (xnlParsing.Count == 0)
                return null;

            List<string> lsRet = new List<string>(xnlParsing.Count);
            foreach (XmlNode xn in xnlParsing)
            {
                lsRet.Add(xn.InnerText);
            }
            return lsRet;
        }

        public string getSingleTagContent(string sNodePath, params object[] aoPair)
        {
            XmlNode xn = this.getSingleTagNode(sNodePath, aoPair);
            return (xn != null) ? xn.InnerText : null;
        }

        /// <summary>
        /// Pairs are {int index, string sub-path}. With no pairs, sNodePath itself is passed to
        /// SelectSingleNode on the document. Otherwise sNodePath is matched first, and each pair
        /// picks one node by index and then lists that node's children by the sub-path. The last
        /// pair is the exception: its sub-path is applied below with SelectSingleNode. For ("a", 1,
        /// "b", 0, "c"): take the second "a", list its "b" nodes, take the first, then return its
        /// first "c".
        /// </summary>
        private XmlNode getSingleTagNode(string sNodePath, params object[] aoPair)
        {
            if ((aoPair.Length % 2) != 0)
                throw new ArgumentException("the 2++ parameters should be pair with {IndexSubTag, sSubNodePath} !");

            XmlNode xn = m_xd;
            string sSubNodePath = sNodePath;
            XmlNodeList xnlParsing = null;
            for (int i = 0; i < aoPair.Length / 2; i++)
            {
                int IndexSubTag = (int)aoPair[2 * i];
                sSubNodePath = aoPair[2 * i + 1] as string;
                if (xnlParsing == null)
                    xnlParsing = xn.SelectNodes(sNodePath);
                xn = xnlParsing[IndexSubTag];
                if (i != aoPair.Length / 2 - 1) //last subnode-path will assigned outside this for-loop
                    xnlParsing = xn.SelectNodes(sSubNodePath);
                if (xnlParsing == null)
                {
                    break;
                }
            }
            // An empty last sub-path returns the indexed node itself.
            if (sSubNodePath != string.Empty)
                xn = xn.SelectSingleNode(sSubNodePath);
            return xn;
        }

        public string getSingleTagContent(string sNodePath, int IndexSubTag, string sSubNodePath)
        {
            XmlNodeList xnlParsing = m_xd.SelectNodes(sNodePath);
            XmlNode xn = xnlParsing[IndexSubTag];
            if (sSubNodePath != string.Empty)
                xn = xn.SelectSingleNode(sSubNodePath);
            return (xn != null) ? xn.InnerText : null;
        }

        public string getSingleTagContent(string sNodePath)
        {
            XmlNode xn = m_xd.SelectSingleNode(sNodePath);
            return (xn != null) ? xn.InnerText : null;
        }

        public string FilePath
        { set
            {
                // Relative paths are trimmed and resolved against the current directory at the
                // time of setting; rooted paths are stored as given.
                if (!System.IO.Path.IsPathRooted(value.Trim()))
                    this.m_sFilePath = System.IO.Directory.GetCurrentDirectory() + System.IO.Path.DirectorySeparatorChar + value.Trim();
                else
                    this.m_sFilePath = value;
            }}

        public IDCILog Logger { set { m_logger = value; } }

        public void save()
        {
            try
            {
                // Saving does not update the recorded timestamp, so a later reload() finds the
                // file newer and parses it again.
                m_xd.Save(m_sFilePath);
            }
            catch (Exception exc)
            {
                if (m_logger != null)
                    m_logger.write(IDCILogLevel.LL_ERROR, "Read xml file (" + m_sFilePath + ") failed", exc);
                throw;
            }
        }

        public void Dispose()
        {
            // After disposal the document is gone, and any later query or reload throws.
            m_xd = null;
        }

        public XMLReaderHelper(string sFilePath, IDCILog idcil)
        {
            m_logger = idcil;
            this.FilePath = sFilePath;
            try
            {
                m_xd.Load(m_sFilePath);
                // Storing the file's write time makes the first reload() return false until the
                // file changes.
                m_dtContentLastModify = System.IO.File.GetLastWriteTime(m_sFilePath);
                Console.WriteLine("XMLReaderHelper.ctor: 配置檔最後修改時間 = {0}", m_dtContentLastModify.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception exc)
            {
                if (m_logger != null)
                    m_logger.write(IDCILogLevel.LL_ERROR, "Read xml data from file (" + m_sFilePath + ") failed", exc);
                throw;
            }
        }

        public XMLReaderHelper(Stream stm, IDCILog idcil)
        {
            m_logger = idcil;
            // With no file path, only reload(stream) can refresh this instance.
            m_dtContentLastModify = DateTime.Now;

            try
            {
                m_xd.Load(stm);
            }
            catch (Exception exc)
            {
                if (m_logger != null)
                    m_logger.write(IDCILogLevel.LL_ERROR, "Read xml data from stream is failed", exc);
                throw;
            }
        }
    }
}
