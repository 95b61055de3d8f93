/*
 * Holds one QuickBooks Desktop COM session: Connect creates the request processor, opens a
 * connection and session, then reads the company file, name and product with two fixed qbXML
 * queries. Process sends a complete document using the session ticket, and Dispose ends the
 * session, closes the connection and releases the COM object. Connected is true while a ticket is
 * held. Process relies on a prior successful Connect.
 */
using System.Xml.Linq;

namespace Deskora;

/// <summary>Deskora's connection to QuickBooks Desktop over the QBXMLRP2 COM interface.</summary>
internal sealed class QbSession : IDisposable
{
    private readonly Config _cfg;
    private object? _rp;            // RequestProcessor2 COM object
    private string? _ticket;

    public QbSession(Config cfg) { _cfg = cfg; }

    public bool Connected => _ticket != null;
    public string? CompanyName { get; private set; }
    public string? CompanyFile { get; private set; }
    public string? Product { get; private set; }

    /// <summary>Open the QuickBooks connection and session. Throws with a readable message when not possible.</summary>
    public void Connect()
    {
        // Any earlier session is closed first, so calling Connect again starts a fresh session.
        Dispose();
        // When RequestProcessor is configured, it is loaded as a .NET type name instead of the COM
        // ProgID.
        var t = (string.IsNullOrWhiteSpace(_cfg.RequestProcessor)
                    ? Type.GetTypeFromProgID("QBXMLRP2.RequestProcessor", throwOnError: false)
                    : Type.GetType(_cfg.RequestProcessor, throwOnError: false))
                ?? throw new InvalidOperationException("QuickBooks Desktop is not installed on this computer (QuickBooks SDK not found).");
        _rp = Activator.CreateInstance(t);
        dynamic rp = _rp!;
        rp.OpenConnection2(_cfg.AppId, _cfg.AppName, 1 /* QBXMLRPConnectionType.localQBD */);
        _ticket = (string)rp.BeginSession(_cfg.CompanyFile ?? "", _cfg.OpenMode);
        try
        {
            CompanyFile = (string?)rp.GetCurrentCompanyFileName(_ticket);
            // If several CompanyRet elements come back, the last one sets the name.
            foreach (var el in XDocument.Parse(Process(Envelope("<CompanyQueryRq requestID=\"1\"/>"))).Descendants("CompanyRet"))
                CompanyName = (string?)el.Element("CompanyName");
            foreach (var el in XDocument.Parse(Process(Envelope("<HostQueryRq requestID=\"2\"/>"))).Descendants("HostRet"))
                Product = (string?)el.Element("ProductName") + " " + (string?)el.Element("MajorVersion") + "." + (string?)el.Element("MinorVersion");
        }
        catch
        {
            // A failed query closes the half-open session before rethrowing, so Connected is false
            // afterwards.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Uses qbXML 13.0 for the startup queries, separate from the version Agent uses for server
    /// requests.
    /// </summary>
    private static string Envelope(string rq) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><?qbxml version=\"13.0\"?><QBXML><QBXMLMsgsRq onError=\"stopOnError\">" + rq + "</QBXMLMsgsRq></QBXML>";

    /// <summary>Send one complete qbXML document to QuickBooks and return the raw response.</summary>
    public string Process(string requestXml)
    {
        // Callers check Connected first, as Agent.Run does, because _rp is null without a session.
        dynamic rp = _rp!;
        return (string)rp.ProcessRequest(_ticket, requestXml);
    }

    public void Dispose()
    {
        // Repeated calls do nothing once the processor has been released.
        if (_rp == null) return;
        dynamic rp = _rp;
        // Each teardown step has its own try so a failure in one does not skip the rest.
        try { if (_ticket != null) rp.EndSession(_ticket); } catch { }
        try { rp.CloseConnection(); } catch { }
        try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_rp!); } catch { }
        _rp = null; _ticket = null;
    }
}
