/*
 * Builds UBL 2.1 invoice XML as plain strings for the tests. Invoice joins a fixed document around
 * a few parameters, Party writes both seller and buyer, and Attachment makes a reference element
 * that callers pass in as body. No value is escaped, so every argument goes into the XML as raw
 * text.
 */
using System;

namespace ZALVETIA.Tests
{
    /// <summary>A small UBL 2.1 invoice made by the tests; parts can be swapped for a case.</summary>
    public static class Ubl
    {
        /// <summary>
        /// Namespace bound to the cbc prefix; public so tests can use it outside this class.
        /// </summary>
        public const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        /// <summary>
        /// A null id drops cbc:ID altogether. extra lands directly after the root start tag, before
        /// CustomizationID, and body lands after DocumentCurrencyCode, ahead of both parties.
        /// </summary>
        public static string Invoice(string id = "R-1/2026", string issueDate = "2026-10-01", string sellerOib = "12345678901",
            string buyerOib = "98765432109", string extra = "", string body = null)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\"" +
                " xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\"" +
                " xmlns:cbc=\"" + Cbc + "\"" +
                " xmlns:ext=\"urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2\">\n" +
                extra +
                "  <cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:mfin.gov.hr:cius-2025:1.0</cbc:CustomizationID>\n" +
                (id == null ? "" : "  <cbc:ID>" + id + "</cbc:ID>\n") +
                "  <cbc:IssueDate>" + issueDate + "</cbc:IssueDate>\n" +
                "  <cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode>\n" +
                "  <cbc:DocumentCurrencyCode>EUR</cbc:DocumentCurrencyCode>\n" +
                (body ?? "") +
                Party("AccountingSupplierParty", "Prodavatelj d.o.o.", sellerOib) +
                Party("AccountingCustomerParty", "Kupac d.o.o.", buyerOib) +
                "  <cac:LegalMonetaryTotal><cbc:PayableAmount currencyID=\"EUR\">125.00</cbc:PayableAmount></cac:LegalMonetaryTotal>\n" +
                "  <cac:InvoiceLine><cbc:ID>1</cbc:ID><cbc:InvoicedQuantity unitCode=\"H87\">1</cbc:InvoicedQuantity>" +
                "<cbc:LineExtensionAmount currencyID=\"EUR\">100.00</cbc:LineExtensionAmount>" +
                "<cac:Item><cbc:Name>Usluga</cbc:Name></cac:Item></cac:InvoiceLine>\n" +
                "</Invoice>\n";
        }

        /// <summary>
        /// A null oib drops both EndpointID and PartyTaxScheme. Otherwise the tax CompanyID is "HR"
        /// followed by the OIB, e.g. "12345678901" gives "HR12345678901".
        /// </summary>
        private static string Party(string role, string name, string oib)
        {
            return "  <cac:" + role + "><cac:Party>" +
                (oib == null ? "" : "<cbc:EndpointID schemeID=\"9934\">" + oib + "</cbc:EndpointID>") +
                "<cac:PostalAddress><cbc:CityName>Zagreb</cbc:CityName><cac:Country><cbc:IdentificationCode>HR</cbc:IdentificationCode></cac:Country></cac:PostalAddress>" +
                (oib == null ? "" : "<cac:PartyTaxScheme><cbc:CompanyID>HR" + oib + "</cbc:CompanyID><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:PartyTaxScheme>") +
                "<cac:PartyLegalEntity><cbc:RegistrationName>" + name + "</cbc:RegistrationName></cac:PartyLegalEntity>" +
                "</cac:Party></cac:" + role + ">\n";
        }

        /// <summary>An additional document reference carrying Base64 content, as UBL embeds attachments.</summary>
        public static string Attachment(string name, string base64)
        {
            // name fills both cbc:ID and the filename attribute. base64 goes in verbatim, so tests
            // can put invalid text or placeholder markers there.
            return "  <cac:AdditionalDocumentReference><cbc:ID>" + name + "</cbc:ID><cac:Attachment>" +
                "<cbc:EmbeddedDocumentBinaryObject mimeCode=\"application/pdf\" filename=\"" + name + "\">" + base64 +
                "</cbc:EmbeddedDocumentBinaryObject></cac:Attachment></cac:AdditionalDocumentReference>\n";
        }
    }
}
