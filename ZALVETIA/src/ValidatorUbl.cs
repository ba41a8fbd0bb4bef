/*
 * Checks a UBL invoice in stages and writes a plain-text report to the response file. The stages
 * are a well-formedness pass, XSD validation against every schema under Validation/XSD, and two
 * XSLT transforms, EN16931 and HR-CIUS, whose SVRL output SvrlParser turns into ValidationIssue
 * lists. A syntax or XSD failure writes its message and returns 0. Otherwise both rule sets are
 * formatted into the report, and the result is 0 if any issue is fatal or an error, 2 if there are
 * only warnings, and 1 if there are none. Unexpected exceptions write the exception text and
 * return -1. The stylesheets are compiled once per process in UblValidatorInternal's static
 * constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Saxon.Api;

namespace ZALVETIA
{

    public static class ValidatorUbl
    {
        public static long ValidatorUblFunc(string XmlFile, string OdgovorFile)
        {
            try
            {
                try
                {
                    // Reads the whole document only to detect syntax errors; with default reader
                    // settings a DOCTYPE is also rejected here.
                    using (var reader = XmlReader.Create(XmlFile))
                    {
                        while (reader.Read()) { }
                    }
                }
                catch (Exception ex)
                {
                    File.WriteAllText(OdgovorFile, "XML nije ispravno formatiran (syntax greška):\r\n" + ex.Message);
                    return 0;
                }

                try
                {
                    XsdValidator.ValidateAgainstUblSchemas(XmlFile);
                }
                catch (Exception ex)
                {
                    File.WriteAllText(OdgovorFile, "XML nije prošao XSD validaciju (UBL struktura nije ispravna):\r\n" + ex.Message);
                    return 0;
                }

                // Both rule sets always run, so the report lists EN16931 and HR-CIUS findings
                // together. A missing stylesheet surfaces here as a type initialisation error and
                // returns -1.
                var issuesEN = SvrlParser.Parse(UblValidatorInternal.ValidateEN16931(XmlFile));
                var issuesHr = SvrlParser.Parse(UblValidatorInternal.ValidateHrCius(XmlFile));

                string output =
                    SvrlParser.FormatPlainText("=== EN16931 VALIDACIJA ===", issuesEN) +
                    SvrlParser.FormatPlainText("=== HR-CIUS VALIDACIJA ===", issuesHr);

                File.WriteAllText(OdgovorFile, output);

                // An error outranks warnings: one error plus any number of warnings still returns
                // 0.
                bool hasFatal = issuesEN.Any(i => i.IsFatal) || issuesHr.Any(i => i.IsFatal);
                bool hasWarning = issuesEN.Any(i => i.IsWarning) || issuesHr.Any(i => i.IsWarning);

                if (hasFatal)
                {
                    return 0;
                }

                if (hasWarning)
                {
                    return 2;
                }
                return 1;
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(OdgovorFile, ex.ToString()); } catch { }
                return -1;
            }
        }
    }

    internal static class XsdValidator
    {
        public static void ValidateAgainstUblSchemas(string xmlPath)
        {
            // Schemas are located relative to the assembly file, not the working directory.
            var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var xsdDir = Path.Combine(baseDir, "Validation", "XSD");

            var settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;

            // Every .xsd in the folder tree is added; a null namespace means each schema's own
            // targetNamespace is used.
            foreach (var file in Directory.GetFiles(xsdDir, "*.xsd", SearchOption.AllDirectories))
            {
                settings.Schemas.Add(null, file);
            }

            // The handler throws on the first reported event, so validation stops at the first
            // problem and reports its line and position.
            settings.ValidationEventHandler += (s, e) =>
            {
                var xEx = e.Exception;
                throw new Exception(
                    "XSD greška:\r\n" +
                    $"Linija: {xEx.LineNumber}, Pozicija: {xEx.LinePosition}\r\n" +
                    e.Message
                );
            };

            using (var reader = XmlReader.Create(xmlPath, settings))
            {
                while (reader.Read()) { }
            }
        }
    }

    internal static class UblValidatorInternal
    {
        /// <summary>
        /// The processor and compiled stylesheets are shared by the whole process; each run loads a
        /// fresh transformer from them.
        /// </summary>
        private static readonly Processor processor;
        private static readonly XsltExecutable xsltEN;
        private static readonly XsltExecutable xsltHR;

        static UblValidatorInternal()
        {
            processor = new Processor();
            var compiler = processor.NewXsltCompiler();

            var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var xsltPathEn = Path.Combine(baseDir, "Validation", "EN16931-UBL-validation.xslt");
            var xsltPathHr = Path.Combine(baseDir, "Validation", "HR-CIUS.xsl");

            if (!File.Exists(xsltPathEn))
                throw new Exception("Nedostaje XSLT datoteka: " + xsltPathEn);
            if (!File.Exists(xsltPathHr))
                throw new Exception("Nedostaje XSLT datoteka: " + xsltPathHr);

            xsltEN = compiler.Compile(new Uri(xsltPathEn));
            xsltHR = compiler.Compile(new Uri(xsltPathHr));
        }

        private static string RunXslt(string xmlPath, XsltExecutable exec)
        {
            var transformer = exec.Load();

            using (var inputStream = File.OpenRead(xmlPath))
            {
                // The base URI is the invoice's full path, so relative URIs used during the
                // transform resolve against the invoice's folder.
                transformer.SetInputStream(inputStream, new Uri(Path.GetFullPath(xmlPath)));

                using (var sw = new StringWriter())
                {
                    var serializer = processor.NewSerializer();
                    serializer.SetOutputWriter(sw);
                    transformer.Run(serializer);
                    return sw.ToString();
                }
            }
        }

        public static string ValidateEN16931(string xmlPath) => RunXslt(xmlPath, xsltEN);
        public static string ValidateHrCius(string xmlPath) => RunXslt(xmlPath, xsltHR);
    }

    internal class ValidationIssue
    {
        public string RuleId;
        public string Message;
        public string Location;
        public string Severity;

        /// <summary>
        /// Severity comes from the SVRL flag attribute; "fatal" and "error" both count as fatal,
        /// ignoring case.
        /// </summary>
        public bool IsFatal =>
            Severity != null &&
            (Severity.Equals("fatal", StringComparison.OrdinalIgnoreCase) ||
             Severity.Equals("error", StringComparison.OrdinalIgnoreCase));

        public bool IsWarning =>
            Severity != null &&
            Severity.Equals("warning", StringComparison.OrdinalIgnoreCase);
    }

    internal static class SvrlParser
    {
        /// <summary>
        /// Only elements in this namespace are matched.
        /// </summary>
        private static readonly XNamespace SvrlNs = "http://purl.oclc.org/dsdl/svrl";

        public static System.Collections.Generic.List<ValidationIssue> Parse(string xml)
        {
            // Each failed-assert element becomes one issue; no other SVRL elements are read.
            return XDocument.Parse(xml)
                .Descendants(SvrlNs + "failed-assert")
                .Select(x =>
                {
                    string ruleId = (string)x.Attribute("id") ?? "";

                    // A missing flag counts as an error, so an unflagged assertion makes the
                    // result 0.
                    string severity = (string)x.Attribute("flag") ?? "error";

                    string loc = (string)x.Attribute("location") ?? "";

                    string txt = (string)x.Element(SvrlNs + "text") ?? "";
                    if (!string.IsNullOrEmpty(ruleId))
                    {
                        // Removes the bracketed rule id and any leading dashes or spaces. With id
                        // BR-01, "[BR-01]-Invoice shall..." becomes "Invoice shall...".
                        txt = txt.Replace("[" + ruleId + "]", "").TrimStart('-', ' ').Trim();
                    }

                    return new ValidationIssue
                    {
                        RuleId = ruleId,
                        Severity = severity,
                        Location = loc,
                        Message = txt
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Lines are joined with CRLF, and the empty last entry leaves a blank line between the two
        /// report sections.
        /// </summary>
        public static string FormatPlainText(string header, System.Collections.Generic.List<ValidationIssue> issues)
        {
            if (issues.Count == 0)
                return header + ": Nema grešaka.\r\n\r\n";

            var lines = new System.Collections.Generic.List<string>();
            lines.Add(header + ": " + issues.Count + " greške:");

            int i = 1;
            foreach (var issue in issues)
            {
                // Every issue not flagged as a warning is labelled FATAL, including severities
                // other than fatal or error.
                string errorType = issue.IsFatal ? "FATAL  " : (issue.IsWarning ? "Warning" : "FATAL  ");
                lines.Add(i + ") " + errorType + " [" + issue.RuleId + "] " + issue.Message);
                if (issue.IsFatal)
                {
                    string elementName = ExtractElementNameFromXPath(issue.Location);
                    lines.Add("           Element: " + elementName);
                }
                lines.Add("           Lokacija: " + issue.Location);
                i++;
            }

            lines.Add("");
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Returns the local name of the last XPath step. "/Q{urn:x}Invoice[1]/Q{urn:y}ID[1]" gives
        /// "ID", and "/cac:Party[1]/cbc:Name[1]" gives "Name".
        /// </summary>
        private static string ExtractElementNameFromXPath(string xpath)
        {
            if (string.IsNullOrEmpty(xpath))
                return "";

            string[] parts = xpath.Split('/');
            string lastPart = parts[parts.Length - 1];

            int bracketIndex = lastPart.IndexOf('[');
            if (bracketIndex >= 0)
            {
                lastPart = lastPart.Substring(0, bracketIndex);
            }

            if (lastPart.StartsWith("Q{"))
            {
                int nsEndIndex = lastPart.IndexOf('}');
                if (nsEndIndex > 0 && nsEndIndex < lastPart.Length - 1)
                {
                    return lastPart.Substring(nsEndIndex + 1);
                }
            }

            // A prefixed step keeps only the part after its first colon.
            if (lastPart.Contains(":"))
            {
                return lastPart.Substring(lastPart.IndexOf(':') + 1);
            }

            return lastPart;
        }
    }

}
