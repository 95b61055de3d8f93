// Stands in for QuickBooks Desktop (its QBXMLRP2.RequestProcessor COM object) on machines without it.
// A company is an XML file of ...Ret records; queries list them, adds append to the session's copy.
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace QuickBooks;

public sealed class RequestProcessor
{
    private readonly Dictionary<string, (string File, XElement Company)> _sessions = new();

    /// <summary>
    /// The empty body connects to nothing, whereas the QuickBooks object connects to QuickBooks and
    /// throws if it cannot.
    /// </summary>
    public void OpenConnection2(string appId, string appName, int connectionType) { }

    public string BeginSession(string companyFile, int openMode)
    {
        // An empty file name throws here, while QuickBooks takes it to mean the company already
        // open.
        if (companyFile == "" || !File.Exists(companyFile))
            throw new COMException("The QuickBooks stand-in has no company open: no file at '" + companyFile + "'. Set CompanyFile.", unchecked((int)0x80040408));
        var ticket = Guid.NewGuid().ToString();
        _sessions[ticket] = (Path.GetFullPath(companyFile), XElement.Load(companyFile));
        return ticket;
    }

    public string GetCurrentCompanyFileName(string ticket) => Session(ticket).File;

    public void EndSession(string ticket) => _sessions.Remove(ticket);

    public void CloseConnection() => _sessions.Clear();

    public string ProcessRequest(string ticket, string qbXml)
    {
        var company = Session(ticket).Company;
        var answers = XDocument.Parse(qbXml).Descendants("QBXMLMsgsRq").Elements().Select(rq => Answer(company, rq));
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + new XElement("QBXML", new XElement("QBXMLMsgsRs", answers));
    }

    private (string File, XElement Company) Session(string ticket) =>
        _sessions.TryGetValue(ticket, out var s) ? s : throw new COMException("The QuickBooks stand-in has no session '" + ticket + "'.", unchecked((int)0x80040402));

    private static XElement Answer(XElement company, XElement rq)
    {
        var name = rq.Name.LocalName;
        var rs = new XElement((Noun(name, "Rq") ?? name) + "Rs", new XAttribute("requestID", (string?)rq.Attribute("requestID") ?? ""));
        string? noun;
        if (name == "HostQueryRq")
            rs.Add(new XElement("HostRet", new XElement("ProductName", "QuickBooks stand-in"), new XElement("MajorVersion", 1), new XElement("MinorVersion", 0)));
        else if ((noun = Noun(name, "QueryRq")) != null)
        {
            var found = company.Elements(noun + "Ret").ToList();
            if (found.Count == 0) return Status(rs, 1, "No " + noun + " was found.");
            rs.Add(found);
        }
        else if ((noun = Noun(name, "AddRq")) != null && rq.Element(noun + "Add") is XElement add)
        {
            var ret = new XElement(noun + "Ret", new XElement("ListID", Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant()), add.Elements());
            company.Add(ret);
            rs.Add(ret);
        }
        else return Status(rs, 3250, "The QuickBooks stand-in does not do " + name + ".");
        return Status(rs, 0, "Status OK");
    }

    // Noun("CustomerQueryRq", "QueryRq") is "Customer"; null for a name of another form.
    private static string? Noun(string name, string suffix) =>
        name.Length > suffix.Length && name.EndsWith(suffix) ? name.Substring(0, name.Length - suffix.Length) : null;

    private static XElement Status(XElement rs, int code, string message)
    {
        rs.Add(new XAttribute("statusCode", code), new XAttribute("statusMessage", message));
        return rs;
    }
}
