// Stands in for WSE 3.0: the WS-Trust (February 2005) request and response, and the client that sends them to a
// security token service as SOAP messages over HTTP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3.Security;

internal static class Xmlns
{
    internal const string Wst = "http://schemas.xmlsoap.org/ws/2005/02/trust";
    internal const string Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    internal const string Wsp = "http://schemas.xmlsoap.org/ws/2004/09/policy";
    internal const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    internal const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    internal const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
    internal const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";

    internal static XmlElement Add(XmlNode parent, string name, string ns, string text = null)
    {
        XmlElement element = (parent.OwnerDocument ?? (XmlDocument)parent).CreateElement(name, ns);
        if (text != null)
        {
            element.InnerText = text;
        }

        return (XmlElement)parent.AppendChild(element);
    }
}

public class KeyIdentifier
{
    public KeyIdentifier(string identifier) => Identifier = identifier;

    public string Identifier { get; }
}

public class SecurityTokenReference : KeyInfoClause
{
    public SecurityTokenReference(SecurityToken token) => KeyIdentifier = token.KeyIdentifier;

    public KeyIdentifier KeyIdentifier { get; set; }

    public XmlElement GetXml(XmlDocument document)
    {
        XmlElement reference = document.CreateElement("wsse:SecurityTokenReference", Xmlns.Wsse);
        Xmlns.Add(reference, "wsse:KeyIdentifier", Xmlns.Wsse, KeyIdentifier.Identifier);
        return reference;
    }

    public override XmlElement GetXml() => GetXml(new XmlDocument());

    public override void LoadXml(XmlElement element) => KeyIdentifier = new KeyIdentifier(element["KeyIdentifier", Xmlns.Wsse]?.InnerText);
}

public class Entropy
{
    public Entropy(byte[] keyBytes) => KeyBytes = keyBytes;

    public Entropy(int size)
        : this(new byte[size])
    {
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
        {
            random.GetBytes(KeyBytes);
        }
    }

    public byte[] KeyBytes { get; }
}

public class LifeTime
{
    public LifeTime(int seconds)
    {
        Created = DateTime.UtcNow;
        Expires = Created.AddSeconds(seconds);
    }

    public DateTime Created { get; }

    public DateTime Expires { get; }
}

public class TrustFault : Exception
{
    public static readonly XmlQualifiedName RequestFailedCode = new XmlQualifiedName("RequestFailed", Xmlns.Wst);

    public TrustFault(string message, XmlQualifiedName code, Exception innerException)
        : base(message, innerException)
    {
    }
}

public class RequestSecurityToken
{
    private readonly string tokenType;
    private readonly AppliesTo appliesTo;

    public RequestSecurityToken(string tokenType, AppliesTo appliesTo)
    {
        this.tokenType = tokenType;
        this.appliesTo = appliesTo;
    }

    public string RequestTypeUri { get; set; }

    public LifeTime LifeTime { get; set; }

    public Entropy Entropy { get; set; }

    public List<XmlElement> AnyElements { get; } = new List<XmlElement>();

    internal XmlElement GetXml(XmlDocument document)
    {
        XmlElement rst = document.CreateElement("wst:RequestSecurityToken", Xmlns.Wst);
        if (tokenType != null)
        {
            Xmlns.Add(rst, "wst:TokenType", Xmlns.Wst, tokenType);
        }

        Xmlns.Add(rst, "wst:RequestType", Xmlns.Wst, RequestTypeUri);
        if (appliesTo != null)
        {
            XmlElement reference = Xmlns.Add(Xmlns.Add(rst, "wsp:AppliesTo", Xmlns.Wsp), "wsa:EndpointReference", Xmlns.Wsa);
            Xmlns.Add(reference, "wsa:Address", Xmlns.Wsa, appliesTo.Value);
        }

        if (LifeTime != null)
        {
            XmlElement lifetime = Xmlns.Add(rst, "wst:Lifetime", Xmlns.Wst);
            Xmlns.Add(lifetime, "wsu:Created", Xmlns.Wsu, XmlConvert.ToString(LifeTime.Created, XmlDateTimeSerializationMode.Utc));
            Xmlns.Add(lifetime, "wsu:Expires", Xmlns.Wsu, XmlConvert.ToString(LifeTime.Expires, XmlDateTimeSerializationMode.Utc));
        }

        if (Entropy != null)
        {
            Xmlns.Add(Xmlns.Add(rst, "wst:Entropy", Xmlns.Wst), "wst:BinarySecret", Xmlns.Wst, Convert.ToBase64String(Entropy.KeyBytes));
        }

        foreach (XmlElement element in AnyElements)
        {
            rst.AppendChild(document.ImportNode(element, true));
        }

        return rst;
    }
}

public class RequestedSecurityToken
{
    internal RequestedSecurityToken(string tokenType, XmlElement element)
    {
        SecurityToken = SecurityTokenManager.GetSecurityTokenManagerByTokenType(tokenType)?.LoadTokenFromXml(element.ChildNodes.OfType<XmlElement>().First());
    }

    public SecurityToken SecurityToken { get; }
}

public class RequestedProofToken
{
    internal RequestedProofToken(XmlElement element) => ComputedKeyAlgorithm = element["ComputedKey", Xmlns.Wst]?.InnerText;

    public string ComputedKeyAlgorithm { get; }
}

public class RequestSecurityTokenResponse
{
    internal RequestSecurityTokenResponse(XmlElement rstr)
    {
        string tokenType = null;
        XmlElement requested = null;
        foreach (XmlElement element in rstr.ChildNodes.OfType<XmlElement>())
        {
            switch (element.NamespaceURI == Xmlns.Wst ? element.LocalName : null)
            {
                case "TokenType": tokenType = element.InnerText; break;
                case "RequestedSecurityToken": requested = element; break;
                case "RequestedProofToken": RequestedProofToken = new RequestedProofToken(element); break;
                case "Entropy": Entropy = new Entropy(Convert.FromBase64String(element.InnerText)); break;
                case "RequestedTokenCancelled": RequestedTokenCancelled = true; break;
                default: AnyElements.Add(element); break;
            }
        }

        RequestedSecurityToken = requested == null ? null : new RequestedSecurityToken(tokenType, requested);
    }

    public RequestedSecurityToken RequestedSecurityToken { get; private set; }

    public RequestedProofToken RequestedProofToken { get; private set; }

    public Entropy Entropy { get; private set; }

    public bool RequestedTokenCancelled { get; private set; }

    /// <summary>Every other child element of the response, its prefix kept.</summary>
    public List<XmlElement> AnyElements { get; } = new List<XmlElement>();
}

public class SecurityTokenServiceClient
{
    private readonly EndpointReference endpoint;

    public SecurityTokenServiceClient(EndpointReference endpoint) => this.endpoint = endpoint;

    public SoapProtocolVersion SoapVersion { get; set; }

    public SoapContext RequestSoapContext { get; } = new SoapContext();

    public RequestSecurityTokenResponse RequestSecurityToken(RequestSecurityToken request, string action)
    {
        bool soap12 = SoapVersion == SoapProtocolVersion.Soap12;
        string soap = soap12 ? Xmlns.Soap12 : Xmlns.Soap11;
        XmlDocument document = new XmlDocument();
        XmlElement envelope = Xmlns.Add(document, "soap:Envelope", soap);
        XmlElement header = Xmlns.Add(envelope, "soap:Header", soap);
        Xmlns.Add(header, "wsa:Action", Xmlns.Wsa, action);
        Xmlns.Add(header, "wsa:To", Xmlns.Wsa, endpoint.Address.AbsoluteUri);
        XmlElement security = Xmlns.Add(header, "wsse:Security", Xmlns.Wsse);
        foreach (SecurityToken token in RequestSoapContext.Credentials.UltimateReceiver)
        {
            security.AppendChild(token.GetXml(document));
        }

        Xmlns.Add(envelope, "soap:Body", soap).AppendChild(request.GetXml(document));

        HttpWebRequest http = (HttpWebRequest)WebRequest.Create(endpoint.Address);
        http.Method = "POST";
        if (soap12)
        {
            http.ContentType = "application/soap+xml; charset=utf-8; action=\"" + action + "\"";
        }
        else
        {
            http.ContentType = "text/xml; charset=utf-8";
            http.Headers["SOAPAction"] = "\"" + action + "\"";
        }

        using (System.IO.Stream stream = http.GetRequestStream())
        {
            document.Save(stream);
        }

        WebResponse response;
        try
        {
            response = http.GetResponse();
        }
        catch (WebException e) when (e.Response != null)
        {
            response = e.Response;
        }

        XmlDocument answer = new XmlDocument();
        using (response)
        {
            answer.Load(response.GetResponseStream());
        }

        XmlElement content = answer.DocumentElement["Body", soap].ChildNodes.OfType<XmlElement>().First();
        if (content.LocalName == "Fault")
        {
            throw new SoapException((content["Reason", soap] ?? content["faultstring"]).InnerText, SoapException.ClientFaultCode);
        }

        return new RequestSecurityTokenResponse(content);
    }

    public IAsyncResult BeginRequestSecurityToken(RequestSecurityToken request, string action, AsyncCallback callback, object state)
    {
        SecurityTokenServiceAsyncResult result = new SecurityTokenServiceAsyncResult(
            request, Task.Run(() => RequestSecurityToken(request, action)), state);
        if (callback != null)
        {
            result.Task.ContinueWith(t => callback(result));
        }

        return result;
    }

    public RequestSecurityTokenResponse EndRequestSecurityToken(IAsyncResult result)
    {
        SecurityTokenServiceAsyncResult own = result as SecurityTokenServiceAsyncResult;
        if (own == null)
        {
            throw new ArgumentException("The result was not returned by BeginRequestSecurityToken.", "result");
        }

        return own.Task.GetAwaiter().GetResult();
    }

    public class SecurityTokenServiceAsyncResult : IAsyncResult
    {
        internal SecurityTokenServiceAsyncResult(RequestSecurityToken request, Task<RequestSecurityTokenResponse> task, object state)
        {
            Request = request;
            Task = task;
            AsyncState = state;
        }

        public RequestSecurityToken Request { get; }

        internal Task<RequestSecurityTokenResponse> Task { get; }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => ((IAsyncResult)Task).AsyncWaitHandle;

        public bool CompletedSynchronously => false;

        public bool IsCompleted => Task.IsCompleted;
    }
}
