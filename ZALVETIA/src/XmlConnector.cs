/*
 * Loads one XML file into shared static state and answers XPath queries against it, each returning
 * 1 on success and 0 on any failure. Open must run first: it parses the file, builds a navigator
 * and registers the UBL and XML-signature prefixes, and every query checks that navigator before
 * running. Raw-XPath methods use the registered prefixes, while the simple-path methods turn a
 * slash path into local-name() tests that ignore namespaces. Count methods give the upper bound
 * for the 1-based indexed reads, and errors are appended to a log file, never thrown. Close or a
 * failed load clears the shared state.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace ZALVETIA
{
    public static class XmlConnector
    {
        /// <summary>
        /// Shared by every public method: Open sets all three fields and Close or a failed load
        /// clears them, so only one document is loaded per process at a time.
        /// </summary>
        private static XmlDocument _doc;
        /// <summary>
        /// Every query treats a null navigator as meaning that no document is open.
        /// </summary>
        private static XPathNavigator _nav;
        /// <summary>
        /// Only the raw-XPath methods use this prefix map; the simple-path methods pass no
        /// namespace manager.
        /// </summary>
        private static XmlNamespaceManager _ns;

        // ============================================================
        // LOG
        // ============================================================
        private static void LogError(string server, string msg)
        {
            // Any failure while writing the log is swallowed, so logging never raises an exception
            // into the calling method.
            try
            {
                string line =
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{server}]  {msg}{Environment.NewLine}";

                // The log file sits in the application's base directory, and each call appends one
                // timestamped line tagged with the server name.
                string logPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "mysql_log.txt"
                );

                File.AppendAllText(logPath, line);
            }
            catch { }
        }

        // ============================================================
        // OPEN
        // ============================================================
        public static int Open(string xmlFile)
        {
            try
            {
                // A missing file returns 0 without clearing the fields, so a document loaded by an
                // earlier successful Open stays queryable.
                if (string.IsNullOrEmpty(xmlFile) || !File.Exists(xmlFile))
                {
                    LogError("XmlConnector", "XML FILE NOT FOUND: " + xmlFile);
                    return 0;
                }

                _doc = new XmlDocument();
                // Whitespace text nodes are kept, so a value read later is the element text
                // exactly as written in the file, including surrounding spaces or line breaks.
                _doc.PreserveWhitespace = true;
                _doc.Load(xmlFile);

                _nav = _doc.CreateNavigator();

                // Raw XPath passed to GetValue, GetCount and GetValueN may use only the cbc, cac,
                // ext and ds prefixes registered here; any other prefix makes the query throw,
                // which is logged and returns 0.
                _ns = new XmlNamespaceManager(_doc.NameTable);
                _ns.AddNamespace(
                    "cbc",
                    "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
                );
                _ns.AddNamespace(
                    "cac",
                    "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                );
                _ns.AddNamespace(
                    "ext",
                    "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2"
                );
                _ns.AddNamespace(
                    "ds",
                    "http://www.w3.org/2000/09/xmldsig#"
                );

                return 1;
            }
            catch (Exception ex)
            {
                LogError("XmlConnector", "OPEN EXCEPTION: " + ex);
                // All three fields are cleared so no half-built state remains and later queries
                // report XML NOT OPEN.
                _doc = null;
                _nav = null;
                _ns = null;
                return 0;
            }
        }

        // ============================================================
        // GET VALUE (XPath)
        // ============================================================
        public static int GetValue(string xpath, out string value)
        {
            // The out value is set before anything else and stays an empty string on every failure
            // path, so callers can read it whatever the return code.
            value = "";
            try
            {
                if (_nav == null)
                {
                    LogError("XmlConnector", "GETVALUE: XML NOT OPEN");
                    return 0;
                }

                XPathNavigator node =
                    _nav.SelectSingleNode(xpath, _ns);

                // No match returns 0 without logging, so a caller can tell a missing node from an
                // exception only through the log file.
                if (node == null)
                    return 0;

                // Value is the node's string value: for an element it is the concatenated text of
                // all its descendants, so selecting a parent returns its children's text joined
                // together.
                value = node.Value;
                return 1;
            }
            catch (Exception ex)
            {
                LogError("XmlConnector", "GETVALUE EXCEPTION: " + ex);
                return 0;
            }
        }

        // ============================================================
        // GET COUNT (XPath)
        // ============================================================
        public static int GetCount(string xpath)
        {
            try
            {
                if (_nav == null)
                {
                    LogError("XmlConnector", "GETCOUNT: XML NOT OPEN");
                    return 0;
                }

                XPathNodeIterator it =
                    _nav.Select(xpath, _ns);

                // Count is the number of matching nodes; 0 means either no match or an error, and
                // it serves as the upper bound for GetValueN.
                return it.Count;
            }
            catch (Exception ex)
            {
                LogError("XmlConnector", "GETCOUNT EXCEPTION: " + ex);
                return 0;
            }
        }

        // ============================================================
        // GET VALUE N (XPath)
        // ============================================================
        public static int GetValueN(string xpath, int index, out string value)
        {
            value = "";
            try
            {
                if (_nav == null)
                {
                    LogError("XmlConnector", "GETVALUEN: XML NOT OPEN");
                    return 0;
                }

                // Index is 1-based; zero or a negative index returns 0 without logging.
                if (index < 1)
                    return 0;

                // The query is evaluated again on every call, so reading all N matches one by one
                // runs it N times.
                XPathNodeIterator it =
                    _nav.Select(xpath, _ns);

                // Matches are walked in document order: with three matching nodes and index 2 the
                // loop stops on the second and returns its value, while index 4 ends the loop and
                // returns 0.
                int i = 0;
                while (it.MoveNext())
                {
                    i++;
                    if (i == index)
                    {
                        value = it.Current.Value;
                        return 1;
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                LogError("XmlConnector", "GETVALUEN EXCEPTION: " + ex);
                return 0;
            }
        }

        // ============================================================
        // CLOSE
        // ============================================================
        public static int Close()
        {
            // Only the references are dropped; nothing is written back to the file, and 1 is
            // returned even if nothing was open.
            _doc = null;
            _nav = null;
            _ns = null;
            return 1;
        }

        // ============================================================
        // ===============  SIMPLE PATH API  ==========================
        // ============================================================
        // simplePath primjeri:
        //   Invoice/ID
        //   Invoice/AccountingSupplierParty/Party/PartyName/Name
        //   Invoice/InvoiceLine/Item/Name
        //
        // IGNORIŠE namespace! Koristiti local-name()
        // ------------------------------------------------------------
        // simplePath to XPath converter
        // ============================================================
        private static string BuildLocalNameXPath(string simplePath)
        {
            string[] parts = simplePath.Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries
            );

            if (parts.Length == 0)
                return "";

            string xpath = "";

            foreach (string p in parts)
            {
                // The leading slash anchors the path at the document root, so the first segment
                // must name the root element.
                xpath += "/*[local-name()='" + p + "']";
            }

            return xpath;
        }

        // ============================================================
        // GET VALUE (SIMPLE PATH)
        // ============================================================
        public static int GetValueSimple(string simplePath, out string value)
        {
            value = "";

            try
            {
                if (_nav == null)
                {
                    LogError("XmlConnector", "GETVALUESIMPLE: XML NOT OPEN");
                    return 0;
                }

                string xpath = BuildLocalNameXPath(simplePath);

                // No namespace manager is passed because local-name() tests need no prefixes.
                XPathNavigator node = _nav.SelectSingleNode(xpath);
                if (node == null)
                    return 0;

                value = node.Value;
                return 1;
            }
            catch (Exception ex)
            {
                LogError("XmlConnector", "GETVALUESIMPLE EXCEPTION: " + ex);
                return 0;
            }
        }

        // ============================================================
        // GET COUNT (SIMPLE PATH)
        // ============================================================
        public static int GetCountSimple(string simplePath)
        {
            try
            {
                if (_nav == null)
                {
                    LogError("XmlConnector", "GETCOUNTSIMPLE: XML NOT OPEN");
                    return 0;
                }

                string xpath = BuildLocalNameXPath(simplePath);

                XPathNodeIterator it = _nav.Select(xpath);
                return it.Count;
            }
            catch (Exception ex)
            {
                LogError("XmlConnector", "GETCOUNTSIMPLE EXCEPTION: " + ex);
                return 0;
            }
        }

        // ============================================================
        // GET VALUE N (SIMPLE PATH)
        // ============================================================
        public static int GetValueNSimple(string simplePath, int index, out string value)
        {
            value = "";

            try
            {
                // Unlike GetValueN, an index below 1 is logged here, under the same message as a
                // missing document.
                if (_nav == null || index < 1)
                {
                    LogError("XmlConnector", "GETVALUENSIMPLE: INVALID STATE");
                    return 0;
                }

                string xpath = BuildLocalNameXPath(simplePath);

                XPathNodeIterator it = _nav.Select(xpath);

                int i = 0;
                while (it.MoveNext())
                {
                    i++;
                    if (i == index)
                    {
                        value = it.Current.Value;
                        return 1;
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                LogError("XmlConnector", "GETVALUENSIMPLE EXCEPTION: " + ex);
                return 0;
            }
        }
    }
}
