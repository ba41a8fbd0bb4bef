// Stand-in for the HZZO services: Fin.svc (the test and the production path) and the
// FileTransferWebService, over https with a client certificate, answering from the rows of
// hzzo.json; and a certificate-authenticated endpoint that takes any XML document (websend).
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Xml.Linq;

static class Hzzo
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Fin = "https://e-usluge.hzzo.hr/ews/finance";
    static readonly XNamespace Ws = "urn:publicid:-:FileTransferWebService:WS-types:1.0";
    /// <summary>The operations the stand-in was asked for, in order: GET /hzzo/requests on the plain port.</summary>
    static readonly ConcurrentQueue<object> Requests = new();

    public static void Map(WebApplication app)
    {
        var institutions = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "hzzo.json")))
            .RootElement.GetProperty("Institutions").EnumerateArray().ToList();

        app.MapGet("/hzzo/requests", () => Results.Json(Requests.ToArray()));
        // The test and the production path answer from the same rows of hzzo.json; the path only
        // goes into the recorded request.
        foreach (string path in new[] { "/testws/ews/Fin.svc", "/Fin/Fin.svc" })
            app.MapPost(path, (Func<HttpContext, Task<IResult>>)(c => Handle(c, (op, body) => FinReply(op, body, institutions, c.Request.Host.Host + c.Request.Path)))).RequireHost("*:443");
        app.MapPost("/FileTransferWebService/ws", (Func<HttpContext, Task<IResult>>)(c => Handle(c, (op, body) => FileTransferReply(op, body, c, institutions)))).RequireHost("*:8443");
        app.MapPost("/{objectName}", (HttpContext c, string objectName) => Handle(c, (op, body) => WebSendReply(objectName, body))).RequireHost("*:8444");
    }

    /// <summary>The operation is the last segment of the SOAPAction; a request without a client certificate, or whose body can't be read, gets a SOAP fault.</summary>
    static async Task<IResult> Handle(HttpContext c, Func<string, XElement, XElement> reply)
    {
        // Any certificate that passed the test CA check in Program.cs is accepted here, whatever
        // its name; only the FileTransferWebService looks at the name.
        if (c.Connection.ClientCertificate == null) return Fault("Klijentski certifikat je obavezan.");
        string action = c.Request.Headers["SOAPAction"].ToString().Trim('"');
        XDocument request;
        try { request = await XDocument.LoadAsync(c.Request.Body, LoadOptions.None, c.RequestAborted); }
        catch (System.Xml.XmlException ex) { return Fault("Zahtjev nije ispravan XML: " + ex.Message); }
        XElement answer;
        try { answer = reply(action.Substring(action.LastIndexOf('/') + 1), request.Root.Element(Soap + "Body")?.Elements().FirstOrDefault() ?? request.Root); }
        catch (InvalidOperationException ex) { return Fault(ex.Message); }
        return Xml(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", answer)), 200);
    }

    static IResult Fault(string message)
    {
        return Xml(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body",
            new XElement(Soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", message)))), 500);
    }

    static IResult Xml(XElement envelope, int status)
    {
        return Results.Text(new XDeclaration("1.0", "utf-8", null) + Environment.NewLine + envelope, "text/xml; charset=utf-8", System.Text.Encoding.UTF8, status);
    }

    static string Value(XElement parent, string name) { return parent.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? ""; }

    static string Text(JsonElement row, string name) { return row.TryGetProperty(name, out var v) ? v.ToString() : ""; }

    /// <summary>A row as an element: its values as children, each item of a list as a child named after the list.</summary>
    static XElement Row(XNamespace ns, string name, JsonElement row)
    {
        return new XElement(ns + name, row.EnumerateObject().SelectMany(p => p.Value.ValueKind == JsonValueKind.Array
            ? p.Value.EnumerateArray().Select(item => Row(ns, p.Name, item))
            : new[] { new XElement(ns + p.Name, p.Value.ToString()) }));
    }

    /// <summary>A date of the row (its first ten characters, yyyy-MM-dd) within an optional range.</summary>
    static bool InRange(JsonElement row, string field, string from, string to)
    {
        string date = Text(row, field);
        date = date.Length > 10 ? date.Substring(0, 10) : date;
        return (from == "" || string.CompareOrdinal(date, from) >= 0) && (to == "" || string.CompareOrdinal(date, to) <= 0);
    }

    static XElement FinReply(string op, XElement body, List<JsonElement> institutions, string url)
    {
        string code = Value(body, "HealthcareInstitutionCode"), unit = Value(body, "UnitCode");
        string dates = op == "GetCapitationCalculations" ? "ControlDate" : "DateReceived";
        string from = Value(body, dates + "From"), to = Value(body, dates + "To");
        Requests.Enqueue(new { Operation = op, Url = url, Institution = code, From = from, To = to });
        (string list, string item, Func<JsonElement, bool> match) query = op switch
        {
            "GetSpecificationForInvoiceRecap" => ("Invoices", "SpecificationInvoiceRecap", r => InRange(r, "DateReceived", from, to) &&
                InRange(r, "DocumentDate", Value(body, "InvoiceDateFrom"), Value(body, "InvoiceDateTo"))),
            "GetCapitationCalculations" => ("Capitation", "CapitationCalculation", r => InRange(r, "ControlDate", from, to)),
            "GetEinvoiceStatuses" => ("EinvoiceStatuses", "EinvoiceStatus", r => InRange(r, "DateReceived", from, to)),
            _ => throw new InvalidOperationException("Nepoznata operacija: " + op)
        };
        var institution = institutions.FirstOrDefault(i => Text(i, "Code") == code);
        var result = new XElement(Fin + (op + "Result"));
        if (institution.ValueKind == JsonValueKind.Undefined)
        {
            result.Add(new XElement(Fin + "ResponseCode", -1), new XElement(Fin + "ResponseMessage", "Nepoznata zdravstvena ustanova: " + code));
        }
        else
        {
            var rows = institution.GetProperty(query.list).EnumerateArray().Where(r => (unit == "" || Text(r, "UnitCode") == unit) && query.match(r)).ToList();
            result.Add(new XElement(Fin + "ResponseCode", 1), new XElement(Fin + "ResponseMessage", "Broj zapisa: " + rows.Count),
                new XElement(Fin + (query.item + "List"), rows.Select(r => Row(Fin, query.item, r))));
        }
        return new XElement(Fin + (op + "Response"), new XAttribute("xmlns", Fin.NamespaceName), result);
    }

    static XElement FileTransferReply(string op, XElement body, HttpContext c, List<JsonElement> institutions)
    {
        Requests.Enqueue(new { Operation = op });
        // echo answers with the text of the request element, whichever institution the certificate
        // names.
        if (op == "echo") return new XElement(Ws + "EchoResponse", body.Value);
        string list = op switch
        {
            "fetchListaRezultataObradeList" => "RezultatiObrade",
            "fetchListaRezultataObradeLaboratorijRacun" => "RezultatiObradeLaboratorijRacun",
            _ => throw new InvalidOperationException("Nepoznata operacija: " + op)
        };
        // The caller is the institution whose certificate name its client certificate bears.
        string name = c.Connection.ClientCertificate.GetNameInfo(X509NameType.SimpleName, false);
        var institution = institutions.FirstOrDefault(i => Text(i, "Certificate") == name);
        // A certificate that names no institution of hzzo.json gets an empty list, not a fault.
        var rows = institution.ValueKind == JsonValueKind.Undefined ? new List<JsonElement>() : institution.GetProperty(list).EnumerateArray().ToList();
        return new XElement(Ws + "ListaRezultataListResponse", rows.Select(r => Row(Ws, "RezultatObrade", r)));
    }

    /// <summary>Takes any XML document: answers with a new id for it and its identifying fields (names ending in Id, Oib or Broj).</summary>
    static XElement WebSendReply(string objectName, XElement document)
    {
        Requests.Enqueue(new { Operation = objectName });
        // IdPrimitka is a fresh Guid each time and nothing is stored, so no later call can ask
        // about it.
        return new XElement("Odgovor",
            new XElement("Objekt", objectName),
            new XElement("IdPrimitka", Guid.NewGuid()),
            new XElement("Dokument", document.Name.LocalName),
            document.DescendantsAndSelf().Where(e => !e.HasElements && System.Text.RegularExpressions.Regex.IsMatch(e.Name.LocalName, "(Id|ID|Oib|OIB|Broj)$"))
                .Select(e => new XElement(e.Name.LocalName, e.Value)));
    }
}
