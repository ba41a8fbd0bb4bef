/*
 * Runs a few ZALVETIA calls from the console. It opens the XML file named first and prints an ID,
 * an issue date and a count of invoice lines read from it, then closes it. It then encodes the
 * second file named, or the XML file itself when there is none, into a file with .b64 added to its
 * name, and prints that file's size and modified date.
 */
using System;
using ZALVETIA;

// Does the host's part for a few ZALVETIA functions: usage  ZalvetiaExample.exe invoice.xml [file]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: ZalvetiaExample.exe invoice.xml [file-to-encode]");
            return 1;
        }
        string xml = args[0];
        Console.WriteLine("XmlConnector.Open = " + XmlConnector.Open(xml));
        string value;
        Console.WriteLine("XmlConnector.GetValue(/*/cbc:ID) = " + XmlConnector.GetValue("/*/cbc:ID", out value) + " '" + value + "'");
        Console.WriteLine("XmlConnector.GetValueSimple(Invoice/IssueDate) = " + XmlConnector.GetValueSimple("Invoice/IssueDate", out value) + " '" + value + "'");
        Console.WriteLine("XmlConnector.GetCountSimple(Invoice/InvoiceLine) = " + XmlConnector.GetCountSimple("Invoice/InvoiceLine"));
        XmlConnector.Close();

        string file = args.Length > 1 ? args[1] : xml;
        Console.WriteLine("FileToBase64.ConvertFileToBase64 = " + FileToBase64.ConvertFileToBase64(file, file + ".b64") + " -> " + file + ".b64");
        int size, onDisk, created, modified;
        Console.WriteLine("FileTools.cs_check_file = " + FileTools.cs_check_file(file, out size, out onDisk, out created, out modified) +
            " size " + size + ", modified (Clarion date) " + modified);
        return 0;
    }
}
