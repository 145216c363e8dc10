// Usage: Example.exe STS-URL [certificate-file]
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using Minerex.Financial.Security.WebServices.Security.Token.ServiceClient;
using Minerex.Financial.Security.WebServices.Security.Token.TFSaml;

public static class Example
{
    public static void Main(string[] args)
    {
        // The service address comes from the first argument. With no arguments, args[0] throws
        // IndexOutOfRangeException, and text that is not an absolute URI makes the Uri constructor
        // throw UriFormatException.
        TFSecurityTokenServiceClient client = new TFSecurityTokenServiceClient(new EndpointReference(new Uri(args[0])));

        TFSamlToken token = client.IssueToken(null, new Entropy(32));
        Console.WriteLine("issued SAML token " + token.KeyIdentifier.Identifier + " with a " + token.ProofKey.KeySize + "-bit proof key");
        // From here on, the client's request context carries a credential set holding only the
        // token just issued. The validate, renew, TF issue, cancel and second validate calls all
        // come after it is in place.
        client.RequestSoapContext.Credentials.SetCredentials(new CredentialSet(token));
        Console.WriteLine("valid " + client.ValidateToken());
        // The renewed token, not the first one, is what IssueTFSecurityToken is given below.
        TFSamlToken renewed = client.RenewToken();
        Console.WriteLine("renewed as " + renewed.KeyIdentifier.Identifier);
        Console.WriteLine("issued TF token " + client.IssueTFSecurityToken(renewed).KeyIdentifier.Identifier);
        Console.WriteLine("cancelled " + client.CancelToken());
        // This repeats the check made before the renewal, now after the cancellation, so the two
        // printed results can be compared.
        Console.WriteLine("valid " + client.ValidateToken());

        // The certificate part runs only when a second argument names a certificate file; with one
        // argument the program ends after the token calls.
        if (args.Length > 1)
        {
            // WSE's part: it hands the plug-ins the tokens it meets and asks them for the tokens that a KeyInfo names.
            X509SecurityToken certificate = new X509SecurityToken(new X509Certificate2(args[1]));
            // The manager is found by the certificate token's own type, and that one instance both
            // caches the token and answers the KeyInfo lookup below.
            SecurityTokenManager x509 = SecurityTokenManager.GetSecurityTokenManagerByTokenType(certificate.TokenType);
            x509.CacheSecurityToken(certificate);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new SecurityTokenReference(certificate));
            Console.WriteLine("X509 token " + (x509.LoadTokenFromKeyInfo(keyInfo) == certificate ? "found" : "not found") + " by its key identifier");

            // The cast requires the manager registered for the username token type to be a
            // UsernameTokenManager; an object of another type makes it throw InvalidCastException.
            UsernameTokenManager username = (UsernameTokenManager)SecurityTokenManager.GetSecurityTokenManagerByTokenType(
                "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#UsernameToken");
            // The renewed SAML token is handed to the username token manager, and the next line
            // prints only if VerifyToken returns without throwing.
            username.VerifyToken(renewed);
            Console.WriteLine("username token manager accepted the token");
        }
    }
}
