// Stand-in for the product's WS-Trust (February 2005) security token service: issues SAML 1.1 assertions and TF
// tokens, renews, validates and cancels them, and keeps what it issued in memory. Usage: Sts.exe PREFIX
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

public sealed class Sts : IDisposable
{
    private const string Wst = "http://schemas.xmlsoap.org/ws/2005/02/trust";
    private const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
    private const string SamlType = "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV1.1";
    private const string TfType = "http://security.schemas.tfn.minerex.com/TfSecurityToken/2007-01-25/#TFSecurityToken";

    private static readonly XmlNamespaceManager Ns = new XmlNamespaceManager(new NameTable());
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, DateTime> issued = new Dictionary<string, DateTime>();
    private readonly string issuer;

    static Sts()
    {
        Ns.AddNamespace("wst", Wst);
        Ns.AddNamespace("saml", "urn:oasis:names:tc:SAML:1.0:assertion");
        Ns.AddNamespace("tf", TfType.Split('#')[0]);
        Ns.AddNamespace("wsa", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
        Ns.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
        Ns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
    }

    public Sts(string prefix)
    {
        issuer = prefix;
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        using (new Sts(args[0]))
        {
            Console.WriteLine("Security token service listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }

            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            string soap = request.DocumentElement.NamespaceURI, operation = "?", id = null, outcome = "ok", body;
            try
            {
                XmlNode rst = request.SelectSingleNode("//wst:RequestSecurityToken", Ns);
                string type = rst.SelectSingleNode("wst:RequestType", Ns).InnerText;
                operation = type.Substring(type.LastIndexOf('/') + 1);
                string action = request.SelectSingleNode("//wsa:Action", Ns).InnerText;
                if (action != Wst + "/RST/" + operation && action != Wst + "/RST/" + operation + "/SAML")
                {
                    throw new InvalidOperationException("The action " + action + " does not name the operation " + type);
                }

                string caller = IdOf(request.SelectSingleNode("//wsse:Security", Ns));
                switch (operation)
                {
                    case "Issue":
                        string tokenType = rst.SelectSingleNode("wst:TokenType", Ns)?.InnerText;
                        if (tokenType != SamlType && (tokenType != TfType || !IsCurrent(caller)))
                        {
                            throw new InvalidOperationException("No " + tokenType + " is issued to this requester");
                        }

                        body = Issue(rst, tokenType, out id);
                        break;
                    case "Renew":
                        string old = IdOf(rst.SelectSingleNode("wst:RenewTarget", Ns));
                        if (!IsCurrent(old))
                        {
                            throw new InvalidOperationException("The token " + old + " is not a current token of this service");
                        }

                        issued.Remove(old);
                        body = Issue(rst, SamlType, out id);
                        outcome = "replaces " + old;
                        break;
                    case "Validate":
                        id = caller;
                        outcome = IsCurrent(caller) ? "valid" : "invalid";
                        body = "<wst:TokenType>" + Wst + "/RSTR/Status</wst:TokenType><wst:Status><wst:Code>" + Wst + "/status/" + outcome
                            + "</wst:Code><wst:Reason>The token is " + (outcome == "valid" ? "current" : "unknown or expired") + "</wst:Reason></wst:Status>";
                        break;
                    case "Cancel":
                        id = IdOf(rst.SelectSingleNode("wst:CancelTarget", Ns));
                        if (id == null || !issued.Remove(id))
                        {
                            throw new InvalidOperationException("The token " + id + " is not known here");
                        }

                        body = "<wst:RequestedTokenCancelled/>";
                        break;
                    default:
                        throw new InvalidOperationException("The request type " + type + " is not supported");
                }

                body = "<wst:RequestSecurityTokenResponse xmlns:wst='" + Wst + "'>" + body + "</wst:RequestSecurityTokenResponse>";
            }
            catch (Exception e)
            {
                outcome = "refused: " + e.Message;
                string reason = SecurityElement.Escape(e.Message);
                body = soap == Soap12
                    ? "<s:Fault><s:Code><s:Value>s:Sender</s:Value></s:Code><s:Reason><s:Text xml:lang='en'>" + reason + "</s:Text></s:Reason></s:Fault>"
                    : "<s:Fault><faultcode>s:Client</faultcode><faultstring>" + reason + "</faultstring></s:Fault>";
                context.Response.StatusCode = 500;
            }

            Console.WriteLine("{0} {1} {2}", operation, id, outcome);
            context.Response.ContentType = (soap == Soap12 ? "application/soap+xml" : "text/xml") + "; charset=utf-8";
            using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
            {
                writer.Write("<s:Envelope xmlns:s='" + soap + "'><s:Body>" + body + "</s:Body></s:Envelope>");
            }
        }
    }

    // Issues a token of the type, with a proof token, keeps its id and expiry, and returns the response's content.
    private string Issue(XmlNode rst, string tokenType, out string id)
    {
        id = "_" + Guid.NewGuid().ToString("N");
        DateTime now = DateTime.UtcNow;
        XmlNode expires = rst.SelectSingleNode("wst:Lifetime/wsu:Expires", Ns);
        issued[id] = expires == null ? now.AddMinutes(10) : XmlConvert.ToDateTime(expires.InnerText, XmlDateTimeSerializationMode.Utc);
        string token = tokenType == TfType
            ? "<tf:TFSecurityToken xmlns:tf='" + Ns.LookupNamespace("tf") + "' Id='" + id + "'/>"
            : "<saml:Assertion xmlns:saml='" + Ns.LookupNamespace("saml") + "' MajorVersion='1' MinorVersion='1' AssertionID='" + id
                + "' Issuer='" + issuer + "' IssueInstant='" + Time(now) + "'><saml:Conditions NotBefore='"
                + Time(now) + "' NotOnOrAfter='" + Time(issued[id]) + "'/></saml:Assertion>";
        string proof = rst.SelectSingleNode("wst:Entropy/wst:BinarySecret", Ns) == null
            ? "<wst:RequestedProofToken><wst:BinarySecret>" + Random() + "</wst:BinarySecret></wst:RequestedProofToken>"
            : "<wst:Entropy><wst:BinarySecret>" + Random() + "</wst:BinarySecret></wst:Entropy><wst:RequestedProofToken><wst:ComputedKey>"
                + Wst + "/CK/PSHA1</wst:ComputedKey></wst:RequestedProofToken>";
        return "<wst:TokenType>" + tokenType + "</wst:TokenType><wst:RequestedSecurityToken>" + token + "</wst:RequestedSecurityToken>" + proof;
    }

    private bool IsCurrent(string id)
    {
        return id != null && issued.TryGetValue(id, out DateTime expiry) && expiry > DateTime.UtcNow;
    }

    // The id of the token that the node holds: an assertion, a TF token or a reference to either.
    private static string IdOf(XmlNode holder)
    {
        return holder?.SelectSingleNode("saml:Assertion/@AssertionID | tf:TFSecurityToken/@Id | wsse:SecurityTokenReference/wsse:KeyIdentifier", Ns)?.InnerText;
    }

    private static string Time(DateTime time)
    {
        return XmlConvert.ToString(time, XmlDateTimeSerializationMode.Utc);
    }

    private static string Random()
    {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
        {
            random.GetBytes(bytes);
        }

        return Convert.ToBase64String(bytes);
    }
}
