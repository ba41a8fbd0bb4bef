// Stand-in for the e-invoice exchange service: a bearer token for the configured account, sending
// UBL invoices, lists of outgoing and incoming documents, fetching a document, and the participant
// check. Documents live in memory for the life of the process.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

static class EInvoice
{
    record Company(string Guid, string Scheme, string Identifier, string Name);
    record Account(string Username, string Password);
    record Settings(Account Account, Company[] Companies);
    record Document(int Id, string Guid, Company Sender, string BuyerIdentifier, string Number, string ProfileId, DateTime Created, byte[] Ubl);

    static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    static readonly ConcurrentDictionary<string, bool> Tokens = new();
    static readonly ConcurrentDictionary<string, Document> Documents = new();
    static int lastId;

    public static void Map(WebApplication app)
    {
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "einvoice.json")));

        app.MapPost("/token", (HttpRequest r) =>
        {
            var f = r.Form;
            if (f["grant_type"] != "password" || f["username"] != settings.Account.Username || f["password"] != settings.Account.Password)
                return Results.Json(new { error = "invalid_grant", error_description = "The user name or password is incorrect." }, statusCode: 400);
            // Tokens are kept for the life of the process and none is ever removed, so the
            // expires_in of 3600 in the reply is not enforced here.
            string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Tokens[token] = true;
            return Results.Json(new { access_token = token, token_type = "bearer", expires_in = 3600 }, new JsonSerializerOptions { WriteIndented = true });
        });

        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            string auth = context.HttpContext.Request.Headers.Authorization;
            if (auth == null || !auth.StartsWith("Bearer ") || !Tokens.ContainsKey(auth.Substring(7)))
                return Results.Json(new { Message = "Authorization has been denied for this request." }, statusCode: 401);
            return await next(context);
        });

        api.MapPost("/send", (HttpRequest r) =>
        {
            var f = r.Form;
            var sender = settings.Companies.FirstOrDefault(c => c.Guid == f["CompanyGuid"]);
            if (sender == null) return Results.Json(new { Message = "Unknown CompanyGuid." }, statusCode: 400);
            XDocument ubl;
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(f["Base64EncodedUbl"]);
                ubl = XDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            }
            catch (Exception ex) when (ex is FormatException || ex is System.Xml.XmlException)
            {
                return Results.Json(new { Message = "Base64EncodedUbl is not a Base64 encoded XML document: " + ex.Message }, statusCode: 400);
            }
            var root = ubl.Root;
            if (root.Name != XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"))
                return Results.Json(new { Message = "The document is not a UBL invoice: " + root.Name }, statusCode: 400);
            var buyer = root.Element(Cac + "AccountingCustomerParty")?.Element(Cac + "Party");
            var doc = new Document(Interlocked.Increment(ref lastId), Guid.NewGuid().ToString(), sender,
                (string)buyer?.Element(Cbc + "EndpointID") ?? "", (string)root.Element(Cbc + "ID") ?? "",
                (string)root.Element(Cbc + "ProfileID") ?? "", DateTime.Now, bytes);
            Documents[doc.Guid] = doc;
            // IsDraft is only echoed back: a draft is stored and listed like any other document.
            return Results.Json(new { ElectronicId = doc.Id, DocumentGuid = doc.Guid, DocumentNr = doc.Number, IsDraft = f["IsDraft"] == "true", MessageId = (string)f["messageId"] });
        });

        api.MapPost("/outgoing", (HttpRequest r) => List(r, settings, (d, c) => d.Sender == c && (r.Form["onlyP12"] != "true" || d.ProfileId == "P12")));
        api.MapPost("/incoming", (HttpRequest r) => List(r, settings, (d, c) => d.Sender != c && d.BuyerIdentifier == c.Identifier));

        api.MapPost("/outgoing/ubl", (HttpRequest r) => Find(r, d => new { MessageId = (string)r.Form["MessageId"], DocumentGuid = d.Guid, sendingInvoiceUBL = Convert.ToBase64String(d.Ubl) }));
        api.MapPost("/incoming/document", (HttpRequest r) => Find(r, d => new
        {
            MessageId = (string)r.Form["MessageId"], ElectronicId = d.Id, DocumentGuid = d.Guid, DocumentNr = d.Number,
            SenderIdentifier = d.Sender.Identifier, SenderName = d.Sender.Name, Received = d.Created, InvoiceUBL = Convert.ToBase64String(d.Ubl)
        }));

        // Only the companies of einvoice.json are known here, so any other scheme and identifier
        // gives isPublished false.
        api.MapPost("/participant", (HttpRequest r) => Results.Json(new
        {
            MessageId = (string)r.Form["messageId"],
            isPublished = settings.Companies.Any(c => c.Scheme == r.Form["scheme"] && c.Identifier == r.Form["Identifier"])
        }));
    }

    static IResult List(HttpRequest r, Settings settings, Func<Document, Company, bool> belongs)
    {
        var f = r.Form;
        var company = settings.Companies.FirstOrDefault(c => c.Guid == f["CompanyGuid"]);
        if (company == null) return Results.Json(new { Message = "Unknown CompanyGuid." }, statusCode: 400);
        // Dates are compared by their date part only, so a DateTo of a given day takes in every
        // document created on that day.
        if (!DateTime.TryParse(f["DateFrom"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) ||
            !DateTime.TryParse(f["DateTo"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var to) ||
            !int.TryParse(f["UniqueIdFrom"], out int idFrom) || !int.TryParse(f["UniqueIdTo"], out int idTo))
            return Results.Json(new { Message = "DateFrom, DateTo, UniqueIdFrom and UniqueIdTo are required." }, statusCode: 400);
        var records = Documents.Values
            .Where(d => belongs(d, company) && d.Created.Date >= from.Date && d.Created.Date <= to.Date && d.Id >= idFrom && d.Id <= idTo)
            .OrderBy(d => d.Id)
            .Select(d => new { ElectronicId = d.Id, DocumentGuid = d.Guid, DocumentNr = d.Number, SenderIdentifier = d.Sender.Identifier, BuyerIdentifier = d.BuyerIdentifier, Created = d.Created })
            .ToList();
        return Results.Json(new { MessageId = (string)f["MessageId"], NumberOfRecords = records.Count, Records = records });
    }

    static IResult Find(HttpRequest r, Func<Document, object> reply)
    {
        return Documents.TryGetValue(r.Form["Guid"].ToString(), out var d)
            ? Results.Json(reply(d))
            : Results.Json(new { Message = "Document not found: " + r.Form["Guid"] }, statusCode: 404);
    }
}
