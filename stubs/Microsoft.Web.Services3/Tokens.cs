// Stands in for WSE 3.0: security tokens, their managers and the token cache. The lookup of managers by token type
// takes the place of WSE's configuration section.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Microsoft.Web.Services3.Security.Cryptography;

namespace Microsoft.Web.Services3.Security.Tokens;

public abstract class SecurityToken
{
    protected SecurityToken(string tokenType) => TokenType = tokenType;

    public string TokenType { get; }

    public virtual KeyIdentifier KeyIdentifier => null;

    public abstract XmlElement GetXml(XmlDocument document);
}

public abstract class SecurityTokenManager
{
    private static readonly Lazy<Dictionary<string, SecurityTokenManager>> Managers =
        new Lazy<Dictionary<string, SecurityTokenManager>>(FindManagers);

    private readonly Dictionary<string, SecurityToken> tokens = new Dictionary<string, SecurityToken>();

    public abstract string TokenType { get; }

    public virtual SecurityToken LoadTokenFromXml(XmlElement element) =>
        throw new NotSupportedException("This manager cannot load " + element.Name + ".");

    public virtual void CacheSecurityToken(SecurityToken token)
    {
        lock (tokens)
        {
            tokens[token.KeyIdentifier.Identifier] = token;
        }
    }

    public virtual SecurityToken LoadTokenFromKeyInfo(KeyInfo keyInfo)
    {
        lock (tokens)
        {
            foreach (SecurityTokenReference reference in keyInfo.OfType<SecurityTokenReference>())
            {
                SecurityToken token;
                if (reference.KeyIdentifier != null && tokens.TryGetValue(reference.KeyIdentifier.Identifier, out token))
                {
                    return token;
                }
            }
        }

        return null;
    }

    public static SecurityTokenManager GetSecurityTokenManagerByTokenType(string tokenType)
    {
        SecurityTokenManager manager;
        Managers.Value.TryGetValue(tokenType, out manager);
        return manager;
    }

    public static SymmetricKeyAlgorithm CreateTokenKeyAlgorithm(string tokenType, Type algorithmType) =>
        algorithmType.IsAssignableFrom(typeof(SymmetricKeyAlgorithm)) ? new SymmetricKeyAlgorithm() : null;

    public static void Cache(SecurityToken token) => GetSecurityTokenManagerByTokenType(token.TokenType)?.CacheSecurityToken(token);

    // One manager a token type, from this assembly and the loaded ones that reference it; a derived manager
    // replaces its base, as a configured plug-in replaces WSE's own.
    private static Dictionary<string, SecurityTokenManager> FindManagers()
    {
        Assembly own = typeof(SecurityTokenManager).Assembly;
        Dictionary<string, SecurityTokenManager> managers = new Dictionary<string, SecurityTokenManager>();
        IEnumerable<Type> types = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a == own || a.GetReferencedAssemblies().Any(n => n.Name == own.GetName().Name))
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(SecurityTokenManager)) && !t.IsAbstract
                && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null);
        foreach (Type type in types)
        {
            SecurityTokenManager manager = (SecurityTokenManager)Activator.CreateInstance(type, true), found;
            if (!managers.TryGetValue(manager.TokenType, out found) || type.IsSubclassOf(found.GetType()))
            {
                managers[manager.TokenType] = manager;
            }
        }

        return managers;
    }
}

public class X509SecurityToken : SecurityToken
{
    public X509SecurityToken(X509Certificate2 certificate)
        : base(X509SecurityTokenManager.X509v3) => Certificate = certificate;

    public X509Certificate2 Certificate { get; }

    public override KeyIdentifier KeyIdentifier => new KeyIdentifier(Convert.ToBase64String(Certificate.GetCertHash()));

    public override XmlElement GetXml(XmlDocument document)
    {
        XmlElement element = document.CreateElement("wsse:BinarySecurityToken", Xmlns.Wsse);
        element.SetAttribute("ValueType", X509SecurityTokenManager.X509v3);
        element.InnerText = Convert.ToBase64String(Certificate.RawData);
        return element;
    }
}

public class X509SecurityTokenManager : SecurityTokenManager
{
    internal const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

    public X509SecurityTokenManager()
    {
    }

    public X509SecurityTokenManager(XmlNodeList nodes)
    {
        foreach (XmlElement element in nodes)
        {
            base.CacheSecurityToken(LoadTokenFromXml(element));
        }
    }

    public override string TokenType => X509v3;

    public override SecurityToken LoadTokenFromXml(XmlElement element) =>
        new X509SecurityToken(new X509Certificate2(Convert.FromBase64String(element.InnerText)));
}

public class UsernameTokenManager : SecurityTokenManager
{
    public override string TokenType => "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#UsernameToken";

    /// <summary>
    /// Stands in for WSE's check of the password against the machine's accounts, which this replacement cannot
    /// make: it refuses every token.
    /// </summary>
    public virtual void VerifyToken(SecurityToken token)
    {
        throw new SecurityException("The username token could not be verified against the machine's accounts.");
    }
}

/// <summary>Keeps at most <c>capacity</c> tokens; when full, the least recently used one goes.</summary>
public class MRUSecurityTokenCache
{
    private readonly int capacity;
    private readonly OrderedDictionary entries = new OrderedDictionary(); // the most recently used first

    public MRUSecurityTokenCache(int capacity) => this.capacity = capacity;

    public SecurityToken this[string identifier]
    {
        get
        {
            lock (entries)
            {
                SecurityToken token = (SecurityToken)entries[identifier];
                if (token != null)
                {
                    Add(identifier, token);
                }

                return token;
            }
        }
    }

    public bool Contains(string identifier)
    {
        lock (entries)
        {
            return entries.Contains(identifier);
        }
    }

    public void Add(string identifier, SecurityToken token)
    {
        lock (entries)
        {
            entries.Remove(identifier);
            entries.Insert(0, identifier, token);
            if (entries.Count > capacity)
            {
                entries.RemoveAt(capacity);
            }
        }
    }
}
