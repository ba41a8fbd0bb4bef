/*
 * Calls two operations of a remote finance SOAP web service over TLS 1.2, signing in with a client
 * certificate the user picks from the current-user store. Each public entry builds the request XML
 * by concatenation, posts it, and writes the raw response body to responseFile. It then reads the
 * numeric ResponseCode from that file and replaces the contents of MySQL tables with rows parsed
 * from the same file. Database settings and table names come from an INI file next to the
 * executable. Failures are logged to a text file and turned into negative return codes, which
 * differ between the two entries.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;

using MySqlConnector;

using System.Security.Cryptography.X509Certificates;

using System.Collections.Generic;

namespace ZALVETIA
{
	public static class HZZOWebServisFin
	{
		// --------------------------------------------------
		// CONSTANTS
		// --------------------------------------------------

		private const string TEST_URL =
			"https://e-usluge.hzzo.hr/testws/ews/Fin.svc";

		/// <summary>
		/// Selected for any urlType other than 0.
		/// </summary>
		private const string PROD_URL =
			"https://hzzo-infoservisi.gov.hr/Fin/Fin.svc";

		private const string SOAP_ACTION_GET_SPEC =
			"https://e-usluge.hzzo.hr/ews/finance/IFin/GetSpecificationForInvoiceRecap";

		// --------------------------------------------------
		// MAIN SERVICE CALL
		// --------------------------------------------------

		public static int GetSpecificationForInvoiceRecap(
			int urlType,
			string responseFile,

			string healthcareInstitutionCode,
			string unitCode,

			string invoiceDateFrom,
			string invoiceDateTo,

			string dateReceivedFrom,
			string dateReceivedTo,

			out string errorMessage)
		{
			// Set only when no certificate is chosen; every other failure is only logged and
			// leaves this empty.
			errorMessage = string.Empty;

			try
			{
				// These are process-wide settings and affect every later HttpWebRequest in the
				// application.
				ServicePointManager.Expect100Continue = false;
				ServicePointManager.SecurityProtocol =
					SecurityProtocolType.Tls12;

				string url =
					(urlType == 0) ?
					TEST_URL :
					PROD_URL;

				// --------------------------------------------------
				// GET CERTIFICATE
				// --------------------------------------------------

				X509Certificate2 cert =
					GetCertificateFromSmartCard();

				if (cert == null)
				{
					errorMessage =
						"Certifikat sa smart kartice nije pronađen.";

					// Returned only when the user cancels or picks no certificate.
					return -100001;
				}

				// --------------------------------------------------
				// BUILD SOAP
				// --------------------------------------------------

				string soap =
					BuildSoapRequest(
						healthcareInstitutionCode,
						unitCode,

						invoiceDateFrom,
						invoiceDateTo,

						dateReceivedFrom,
						dateReceivedTo);

				LogError(
					"HZZO_FIN",
					"Korišteni URL = " + url);

				// --------------------------------------------------
				// SEND
				// --------------------------------------------------

				SendSoapRequest(
					url,
					soap,
					cert,
					responseFile,
					SOAP_ACTION_GET_SPEC);

				// --------------------------------------------------
				// READ RESPONSE CODE
				// --------------------------------------------------

				int responseCode =
					ReadResponseCodeSafe(
						responseFile);

				// --------------------------------------------------
				// PARSE & STORE
				// --------------------------------------------------

				ParseAndStoreSpecificationResponse(
					responseFile);

				return responseCode;
			}
			catch (Exception ex)
			{
				LogError(
					"HZZO_FIN",
					ex.Message);

				return -100002;
			}
		}

		// --------------------------------------------------
		// BUILD SOAP
		// --------------------------------------------------

		private static string BuildSoapRequest(
			string healthcareInstitutionCode,
			string unitCode,

			string invoiceDateFrom,
			string invoiceDateTo,

			string dateReceivedFrom,
			string dateReceivedTo)
		{
			// Arguments go into the element text as given, with no XML escaping, in whatever
			// format the caller supplies.
			return
@"<?xml version=""1.0"" encoding=""utf-8""?>
<soapenv:Envelope
    xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
    xmlns:fin=""https://e-usluge.hzzo.hr/ews/finance"">
  <soapenv:Header/>
  <soapenv:Body>
    <fin:GetSpecificationForInvoiceRecap>
      <fin:HealthcareInstitutionCode>" +
healthcareInstitutionCode +
@"</fin:HealthcareInstitutionCode>
      <fin:UnitCode>" +
unitCode +
@"</fin:UnitCode>
      <fin:InvoiceDateFrom>" +
invoiceDateFrom +
@"</fin:InvoiceDateFrom>
      <fin:InvoiceDateTo>" +
invoiceDateTo +
@"</fin:InvoiceDateTo>
      <fin:DateReceivedFrom>" +
dateReceivedFrom +
@"</fin:DateReceivedFrom>
      <fin:DateReceivedTo>" +
dateReceivedTo +
@"</fin:DateReceivedTo>
    </fin:GetSpecificationForInvoiceRecap>
  </soapenv:Body>
</soapenv:Envelope>";
		}

		// --------------------------------------------------
		// SEND REQUEST
		// --------------------------------------------------

		private static void SendSoapRequest(
			string url,
			string soapXml,
			X509Certificate2 cert,
			string responseFile,
			string soapAction)
		{
			// ContentLength is the UTF-8 byte count, not the string length, so non-ASCII
			// characters are counted correctly.
			byte[] postData =
				Encoding.UTF8.GetBytes(
					soapXml);

			HttpWebRequest request =
				(HttpWebRequest)
				WebRequest.Create(url);

			request.Method = "POST";
			request.ContentType =
				"text/xml; charset=utf-8";
			request.ContentLength =
				postData.Length;

			// The certificate is presented during the TLS handshake for client authentication.
			request.ClientCertificates.Add(
				cert);

			// SOAP 1.1 expects the action URI inside double quotes.
			request.Headers.Add(
				"SOAPAction",
				"\"" + soapAction + "\"");

			try
			{
				using (Stream stream =
					request.GetRequestStream())
				{
					stream.Write(
						postData,
						0,
						postData.Length);
				}

				using (HttpWebResponse response =
					(HttpWebResponse)
					request.GetResponse())
				using (StreamReader reader =
					new StreamReader(
						response.GetResponseStream(),
						Encoding.UTF8))
				{
					File.WriteAllText(
						responseFile,
						reader.ReadToEnd(),
						Encoding.UTF8);
				}
			}
			catch (WebException webEx)
			{
				// For an HTTP error response such as a SOAP fault, the body is still written to
				// responseFile before rethrowing. Without a response, as in a connection failure,
				// the file keeps its earlier contents.
				if (webEx.Response != null)
				{
					using (StreamReader reader =
						new StreamReader(
							webEx.Response.GetResponseStream(),
							Encoding.UTF8))
					{
						File.WriteAllText(
							responseFile,
							reader.ReadToEnd(),
							Encoding.UTF8);
					}
				}

				throw;
			}
		}

		// --------------------------------------------------
		// CERTIFICATE
		// --------------------------------------------------

		private static X509Certificate2 _cachedCert = null;
		private static readonly object _certLock = new object();

		/// <summary>
		/// Double-checked caching: the first successful call shows a selection dialog, and later
		/// calls reuse that certificate for the life of the process. A cancelled dialog caches
		/// nothing, so the next call asks again.
		/// </summary>
		private static X509Certificate2 GetCertificateFromSmartCard()
		{
			// thread-safe singleton pattern
			if (_cachedCert != null)
			{
				return _cachedCert;
			}

			lock (_certLock)
			{
				if (_cachedCert != null)
				{
					return _cachedCert;
				}

				X509Store store = new X509Store(
					StoreName.My,
					StoreLocation.CurrentUser);

				store.Open(OpenFlags.ReadOnly);

				try
				{
					// Opens a modal dialog that lists every certificate in the current user's
					// personal store.
					X509Certificate2Collection certs =
						X509Certificate2UI.SelectFromCollection(
							store.Certificates,
							"Odabir certifikata",
							"Odaberite certifikat sa smart kartice za HZZO FIN",
							X509SelectionFlag.SingleSelection);

					if (certs.Count == 0)
					{
						return null;
					}

					_cachedCert = certs[0];

					return _cachedCert;
				}
				finally
				{
					store.Close();
				}
			}
		}

		// --------------------------------------------------
		// LOGGING
		// --------------------------------------------------

		private static void LogError(
			string src,
			string msg)
		{
			try
			{
				// One line per entry: local timestamp, source tag in brackets, then the message.
				string line =
					String.Format(
						"{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}",
						DateTime.Now,
						src,
						msg,
						Environment.NewLine);

				// Informational messages are written here too; any write failure is swallowed, so
				// logging never throws.
				File.AppendAllText(
					Path.Combine(
						AppDomain.CurrentDomain.BaseDirectory,
						"mysql_log.txt"),
					line);
			}
			catch
			{
			}
		}

		// --------------------------------------------------
		// RESPONSE CODE
		// --------------------------------------------------
		private static int ReadResponseCodeSafe(
			string responseFile)
		{
			try
			{
				XmlDocument xdoc = new XmlDocument();
				// With no resolver, external DTDs and entities are not fetched while loading.
				xdoc.XmlResolver = null;
				xdoc.Load(responseFile);

				// Matching on local-name() ignores namespace prefixes and takes the first
				// ResponseCode element anywhere in the document.
				XmlNode responseCodeNode =
					xdoc.SelectSingleNode(
						"//*[local-name()='ResponseCode']");

				if (responseCodeNode == null)
				{
					LogError(
						"HZZO_FIN",
						"ResponseCode nije pronađen u XML odgovoru.");

					// Every failure here, including a missing or unreadable file, gives -100002,
					// the same value the specification entry uses for transport errors.
					return -100002;
				}

				string responseCodeText =
					(responseCodeNode.InnerText ?? "").Trim();

				if (String.IsNullOrEmpty(responseCodeText))
				{
					LogError(
						"HZZO_FIN",
						"ResponseCode je prazan.");

					return -100002;
				}

				int responseCode;

				if (!int.TryParse(
					responseCodeText,
					out responseCode))
				{
					LogError(
						"HZZO_FIN",
						"Neispravan ResponseCode: " +
						responseCodeText);

					return -100002;
				}

				return responseCode;
			}
			catch (Exception ex)
			{
				LogError(
					"HZZO_FIN",
					ex.ToString());

				return -100002;
			}
		}
		// --------------------------------------------------
		// GetCapitationCalculations
		// --------------------------------------------------

		private const string SOAP_ACTION_GET_CAPITATION =
	"https://e-usluge.hzzo.hr/ews/finance/IFin/GetCapitationCalculations";

		/// <summary>
		/// Same flow as GetSpecificationForInvoiceRecap, but it returns -1 for a missing
		/// certificate and -2 for any exception, and it stores into the capitation table.
		/// </summary>
		public static int GetCapitationCalculations(
	int urlType,
	string responseFile,

	string healthcareInstitutionCode,
	string unitCode,

	string controlDateFrom,
	string controlDateTo,

	out string errorMessage)
		{
			errorMessage = string.Empty;

			try
			{
				ServicePointManager.Expect100Continue = false;
				ServicePointManager.SecurityProtocol =
					SecurityProtocolType.Tls12;

				string url =
					(urlType == 0) ?
					TEST_URL :
					PROD_URL;

				// --------------------------------------------------
				// GET CERTIFICATE
				// --------------------------------------------------

				X509Certificate2 cert =
					GetCertificateFromSmartCard();

				if (cert == null)
				{
					errorMessage =
						"Certifikat sa smart kartice nije pronađen.";

					return -1;
				}

				// --------------------------------------------------
				// BUILD SOAP
				// --------------------------------------------------

				string soap =
					BuildSoapRequest_GetCapitationCalculations(
						healthcareInstitutionCode,
						unitCode,
						controlDateFrom,
						controlDateTo);

				// --------------------------------------------------
				// SEND
				// --------------------------------------------------

				SendSoapRequest(
					url,
					soap,
					cert,
					responseFile,
					SOAP_ACTION_GET_CAPITATION);

				// --------------------------------------------------
				// READ RESPONSE CODE
				// --------------------------------------------------

				int responseCode =
					ReadResponseCodeSafe(
						responseFile);

				// --------------------------------------------------
				// PARSE & STORE
				// --------------------------------------------------

				ParseAndStoreCapitationResponse(
					responseFile);

				return responseCode;
			}
			catch (Exception ex)
			{
				LogError(
					"HZZO_FIN",
					ex.Message);

				return -2;
			}
		}




		private static string BuildSoapRequest_GetCapitationCalculations(
	string healthcareInstitutionCode,
	string unitCode,

	string controlDateFrom,
	string controlDateTo)
		{
			return
@"<?xml version=""1.0"" encoding=""utf-8""?>
<soapenv:Envelope
    xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
    xmlns:fin=""https://e-usluge.hzzo.hr/ews/finance"">
  <soapenv:Header/>
  <soapenv:Body>
    <fin:GetCapitationCalculations>
      <fin:HealthcareInstitutionCode>" +
healthcareInstitutionCode +
@"</fin:HealthcareInstitutionCode>
      " +
(
// UnitCode is OPTIONAL for Capitation service
string.IsNullOrWhiteSpace(unitCode)
? ""
: "<fin:UnitCode>" + unitCode + "</fin:UnitCode>"
) +
@"
      <fin:ControlDateFrom>" +
controlDateFrom +
@"</fin:ControlDateFrom>
      <fin:ControlDateTo>" +
controlDateTo +
@"</fin:ControlDateTo>
    </fin:GetCapitationCalculations>
  </soapenv:Body>
</soapenv:Envelope>";
		}

		/// <summary>
		/// Returns the trimmed text after the first line in setupl.ini that starts with key
		/// followed by "=", compared case-insensitively. For example, the line "hzzofin,mysql
		/// port=3306" gives "3306". A missing file or key throws. The file is read in the system
		/// default ANSI encoding.
		/// </summary>
		private static string ReadIni(string section, string key)
		{
			string path = Path.Combine(
				AppDomain.CurrentDomain.BaseDirectory,
				"setupl.ini");

			if (!File.Exists(path))
				throw new Exception("INI file not found: " + path);

			foreach (string line in File.ReadAllLines(path, Encoding.Default))
			{
				if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
				{
					return line.Substring(key.Length + 1).Trim();
				}
			}

			throw new Exception("INI key not found: " + key);
		}
		/// <summary>
		/// Writes one row per SpecificationInvoiceRecap element, plus one error row per nested
		/// error element, linked to its invoice through BT10.
		/// </summary>
		private static void ParseAndStoreSpecificationResponse(
			string responseFile)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(responseFile);

			string connectionString = BuildMySqlConnectionString();

			string specTable = ReadIni("ZALVETIA", "hzzofin,hzzo_fin_spec table");
			string errorTable = ReadIni("ZALVETIA", "hzzofin,hzzo_fin_spec_error table");

			using (MySqlConnection conn =
				new MySqlConnection(connectionString))
			{
				conn.Open();

				// Both tables are emptied before any insert, so each call replaces earlier data
				// rather than adding to it.
				new MySqlCommand("TRUNCATE " + specTable, conn).ExecuteNonQuery();
				new MySqlCommand("TRUNCATE " + errorTable, conn).ExecuteNonQuery();

				XmlNodeList invoices =
					doc.SelectNodes(
						"//*[local-name()='SpecificationInvoiceRecap']");

				List<string> specRows = new List<string>();
				List<string> errorRows = new List<string>();

				foreach (XmlNode n in invoices)
				{
					// Read once so every error row under this invoice carries the same BT10.
					string bt10 = Get(n, "BT10");

					// The 25 values must stay in the same order as the column list passed to
					// BulkInsert below.
					specRows.Add(string.Format(
	System.Globalization.CultureInfo.InvariantCulture,
	"({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15},{16},{17},{18},{19},{20},{21},{22},{23},{24})",

					Num(Get(n, "Amount1")),
					Str(bt10),
					Str(Get(n, "BT23")),
					Str(Get(n, "DateReceived")),
					Str(Get(n, "DocumentDate")),

					Num(Get(n, "GrossAmount2")),
					Num(Get(n, "GrossAmount3")),
					Num(Get(n, "GrossAmount4")),
					Num(Get(n, "GrossAmount5")),
					Num(Get(n, "GrossAmountAll")),

					Int(Get(n, "InvoiceType")),

					Num(Get(n, "NetAmount2")),
					Num(Get(n, "NetAmount3")),
					Num(Get(n, "NetAmount4")),
					Num(Get(n, "NetAmount5")),

					Str(Get(n, "Status")),
					Str(Get(n, "UnitCode")),

					Num(Get(n, "VatAmount2")),
					Num(Get(n, "VatAmount3")),
					Num(Get(n, "VatAmount4")),
					Num(Get(n, "VatAmount5")),

					Num(Get(n, "VatRate2")),
					Num(Get(n, "VatRate3")),
					Num(Get(n, "VatRate4")),
					Num(Get(n, "VatRate5"))));

					// The leading ".//" limits the search to descendants of this invoice.
					XmlNodeList errors =
						n.SelectNodes(
							".//*[local-name()='SpecificationInvoiceRecapErrors']");

					foreach (XmlNode e in errors)
					{
						// idp is sent as SQL NULL.
						errorRows.Add(string.Format(
							"({0},{1},{2},{3},{4})",
							"NULL",
							Str(bt10),
							Str(Get(e, "ErrorMessage")),
							Str(Get(e, "ErrorMessageCode")),
							Str(Get(e, "ErrorType"))));
					}
				}

				BulkInsert(
					conn,
					specTable,
					"(Amount1,BT10,BT23,DateReceived,DocumentDate,GrossAmount2,GrossAmount3,GrossAmount4,GrossAmount5,GrossAmountAll,InvoiceType,NetAmount2,NetAmount3,NetAmount4,NetAmount5,Status,UnitCode,VatAmount2,VatAmount3,VatAmount4,VatAmount5,VatRate2,VatRate3,VatRate4,VatRate5)",
					specRows);

				BulkInsert(
					conn,
					errorTable,
					"(idp,BT10,ErrorMessage,ErrorMessageCode,ErrorType)",
					errorRows);
			}
		}


		/// <summary>
		/// Sends the rows in multi-row INSERT statements of at most MYSQL_INSERT_BATCH_LIMIT each:
		/// 1200 rows become batches of 500, 500 and 200. An empty list sends nothing. Each value
		/// string must already be a parenthesised, escaped tuple.
		/// </summary>
		private static void BulkInsert(
	MySqlConnection conn,
	string table,
	string columns,
	List<string> values)
		{
			for (
				int i = 0;
				i < values.Count;
				i += MYSQL_INSERT_BATCH_LIMIT) // koliko rekorda može limit biti
			{
				int count =
					Math.Min(
						MYSQL_INSERT_BATCH_LIMIT,
						values.Count - i);

				string batch =
					"INSERT INTO " + table + " " + columns +
					" VALUES " +
					string.Join(
						",",
						values.GetRange(i, count));

				new MySqlCommand(batch, conn)
					.ExecuteNonQuery();
			}
		}


		/// <summary>
		/// Looks only at direct children, ignoring namespaces; a missing element gives an empty
		/// string.
		/// </summary>
		private static string Get(XmlNode n, string name)
		{
			XmlNode x = n.SelectSingleNode($"./*[local-name()='{name}']");
			return x != null ? x.InnerText.Trim() : "";
		}

		/// <summary>
		/// Escapes the text for a MySQL string literal and wraps it in single quotes; null becomes
		/// ''.
		/// </summary>
		private static string Str(string s)
		{
			return "'" + MySqlHelper.EscapeString(s ?? "") + "'";
		}

		/// <summary>
		/// Parses with the invariant culture and NumberStyles.Any, so "1,234.50" becomes 1234.50;
		/// empty or unparsable text becomes 0.
		/// </summary>
		private static string Num(string s)
		{
			decimal d;
			if (!decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d)) return "0";
			return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Uses the current culture; empty or unparsable text becomes 0.
		/// </summary>
		private static string Int(string s)
		{
			int i;
			if (!int.TryParse(s, out i)) return "0";
			return i.ToString();
		}


		const int MYSQL_INSERT_BATCH_LIMIT = 500;





		/// <summary>
		/// Each of the five ReadIni calls reads the INI file again, and any missing key throws
		/// before a connection is attempted.
		/// </summary>
		private static string BuildMySqlConnectionString()
		{
			return
				string.Format(
					"Server={0};Port={1};Database={2};Uid={3};Pwd={4};CharSet=utf8;",
					ReadIni("ZALVETIA", "hzzofin,mysql host"),
					ReadIni("ZALVETIA", "hzzofin,mysql port"),
					ReadIni("ZALVETIA", "hzzofin,mysql database"),
					ReadIni("ZALVETIA", "hzzofin,mysql username"),
					ReadIni("ZALVETIA", "hzzofin,mysql password"));
		}



		/// <summary>
		/// Runs the read and store steps on a fixed local file without calling the service;
		/// exceptions are not caught here.
		/// </summary>
		public static int fin_test()
		{
			// --------------------------------------------------
			// LOCAL TEST FILE
			// --------------------------------------------------

			string responseFile = @"C:\hzzofin\test.xml";

			int responseCode =
					ReadResponseCodeSafe(
						responseFile);

			ParseAndStoreSpecificationResponse(
				responseFile);

			return responseCode;
		}



		/// <summary>
		/// Empties the capitation table, then writes one row per CapitationCalculation element.
		/// </summary>
		private static void ParseAndStoreCapitationResponse(string responseFile)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(responseFile);

			string connectionString = BuildMySqlConnectionString();
			string capTable = ReadIni("ZALVETIA", "hzzofin,hzzo_fin_cap table");

			using (MySqlConnection conn = new MySqlConnection(connectionString))
			{
				conn.Open();

				new MySqlCommand("TRUNCATE " + capTable, conn).ExecuteNonQuery();

				XmlNodeList calcs =
					doc.SelectNodes("//*[local-name()='CapitationCalculation']");

				List<string> capRows = new List<string>();

				foreach (XmlNode n in calcs)
				{
					// The 12 values must stay in the same order as the column list below.
					capRows.Add(string.Format(
	System.Globalization.CultureInfo.InvariantCulture,
	"({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11})",
						Num(Get(n, "Amount")),
						Str(Get(n, "BT10")),
						Str(Get(n, "BT23")),
						Str(Get(n, "BT72")),
						Str(Get(n, "CalculationDateFrom")),
						Str(Get(n, "CalculationDateTo")),
						Str(Get(n, "CalculationTypeCode")),
						Str(Get(n, "ControlDate")),
						Str(Get(n, "MedicalActivityCode")),
						Int(Get(n, "Month_")),
						Str(Get(n, "UnitCode")),
						Int(Get(n, "Year_"))));
				}

				BulkInsert(
					conn,
					capTable,
					"(Amount,BT10,BT23,BT72,CalculationDateFrom,CalculationDateTo,CalculationTypeCode,ControlDate,MedicalActivityCode,Month_,UnitCode,Year_)",
					capRows);
			}
		}
	}
}
