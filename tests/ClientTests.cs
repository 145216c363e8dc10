/*
 * Tests a token service client against a local `Sts` service started on a free loopback port.
 * xUnit builds a new `ClientTests` instance for each test, so each test gets its own service and
 * client, and `Dispose` shuts that service down. Renew, validate and cancel tests first call
 * `IssueCredential`, which installs an issued token as the client's request credentials, so later
 * calls can act on it without passing a token. Most operations are checked both synchronously and
 * through their Begin/End pairs.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using Minerex.Financial.Security.WebServices.Security.Token.ServiceClient;
using Minerex.Financial.Security.WebServices.Security.Token.TF;
using Minerex.Financial.Security.WebServices.Security.Token.TFSaml;
using Xunit;

public sealed class ClientTests : IDisposable
{
    private readonly string url;
    private readonly Sts service;
    private readonly TFSecurityTokenServiceClient client;

    public ClientTests()
    {
        // Binding port 0 lets the operating system pick an unused port, which is read back and
        // released so `Sts` can listen on it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/sts/";
        free.Stop();
        service = new Sts(url);
        client = new TFSecurityTokenServiceClient(new EndpointReference(new Uri(url)));
    }

    public void Dispose() => service.Dispose();

    /// <summary>
    /// Issues a token and stores it in the client's request credentials, so the calls that follow
    /// are made with it and act on it.
    /// </summary>
    private TFSamlToken IssueCredential()
    {
        TFSamlToken token = client.IssueToken();
        client.RequestSoapContext.Credentials.SetCredentials(new CredentialSet(token));
        return token;
    }

    [Fact]
    public void IssueToken_DerivesProofKeyFromEntropy_ElseKeepsProofToken()
    {
        // 32 bytes of entropy is 32 × 8 = 256 bits, which the test expects as the derived proof
        // key size, with no proof token returned.
        TFSamlToken token = client.IssueToken(null, new Entropy(32));
        Assert.Equal(256, token.ProofKey.KeySize);
        Assert.Null(token.ProofToken);

        // With no entropy, the test expects the reverse: a proof token and no proof key, plus a
        // different key identifier from the first token.
        TFSamlToken other = client.EndIssueToken(client.BeginIssueToken(null, null));
        Assert.NotNull(other.ProofToken);
        Assert.Null(other.ProofKey);
        Assert.NotEqual(token.KeyIdentifier.Identifier, other.KeyIdentifier.Identifier);
    }

    [Fact]
    public void IssueTFSecurityToken_SendsTheTokenAsCredential()
    {
        // With no credential set on the client, the call is expected to fail with a
        // `SoapException`.
        Assert.Throws<SoapException>(() => client.IssueTFSecurityToken());

        TFSecurityToken token = client.IssueTFSecurityToken(client.IssueToken());
        Assert.NotEmpty(token.KeyIdentifier.Identifier);
    }

    [Fact]
    public void RenewToken_ReplacesTheToken()
    {
        TFSamlToken token = IssueCredential();
        TFSamlToken renewed = client.RenewToken();
        Assert.NotEqual(token.KeyIdentifier.Identifier, renewed.KeyIdentifier.Identifier);

        // The async form passes the renewed token explicitly and must again yield a new
        // identifier.
        TFSamlToken again = client.EndRenewToken(client.BeginRenewToken(null, null, renewed, null, null));
        Assert.NotEqual(renewed.KeyIdentifier.Identifier, again.KeyIdentifier.Identifier);
    }

    [Fact]
    public void ValidateToken_IsTrueForACurrentToken()
    {
        IssueCredential();
        Assert.True(client.ValidateToken());
        Assert.True(client.EndValidateToken(client.BeginValidateToken(null, null)));
    }

    [Fact]
    public void CancelToken_EndsTheToken_SoValidateIsFalseAndRenewIsRefused()
    {
        IssueCredential();
        Assert.True(client.CancelToken());
        Assert.False(client.ValidateToken());
        Assert.False(client.EndValidateToken(client.BeginValidateToken(null, null)));
        // Once cancelled, the credential still held by the client can no longer be renewed.
        Assert.Throws<SoapException>(() => client.RenewToken());

        Entropy entropy = new Entropy(16);
        // A freshly issued token is passed explicitly, and the request is expected to carry the
        // same entropy instance.
        IAsyncResult pending = client.BeginCancelToken(null, entropy, client.IssueToken(), null, null);
        Assert.Same(entropy, ((SecurityTokenServiceClient.SecurityTokenServiceAsyncResult)pending).Request.Entropy);
        Assert.True(client.EndCancelToken(pending));
    }

    [Fact]
    public void IssueToken_RefusesEntropyUnder16Bytes()
    {
        // 15 bytes is one short of the 16-byte minimum named in the expected message.
        Exception e = Assert.Throws<Exception>(() => client.IssueToken(null, new Entropy(15)));
        Assert.Contains("16 bytes", e.Message);
    }

    [Fact]
    public void EndMethods_RefuseAForeignAsyncResult()
    {
        // A `Task` is an `IAsyncResult` but not the client's own result type, so the End methods
        // must reject it.
        Assert.Throws<ArgumentException>(() => client.EndIssueToken(Task.CompletedTask));
        Assert.Throws<ArgumentException>(() => client.EndValidateToken(Task.CompletedTask));
    }

    [Fact]
    public void IssueToken_RefusesAnExpiredAssertion()
    {
        // `ExpiredClient` requests a negative lifetime, so the issued assertion is already
        // expired.
        Assert.Throws<TrustFault>(() => new ExpiredClient(url).IssueToken());
    }

    [Fact]
    public void CustomX509TokenManager_CachesOnlyCertificatesWhoseChainBuilds()
    {
        // Loaded from a file in the test's working directory.
        X509Certificate2 certificate = new X509Certificate2("test.cer");
        X509SecurityToken token = new X509SecurityToken(certificate);
        SecurityTokenManager manager = SecurityTokenManager.GetSecurityTokenManagerByTokenType(token.TokenType);
        KeyInfo keyInfo = new KeyInfo();
        keyInfo.AddClause(new SecurityTokenReference(token));

        // Before the certificate is a trusted root, its chain does not build, so it cannot be
        // loaded back from the key info.
        manager.CacheSecurityToken(token);
        Assert.Null(manager.LoadTokenFromKeyInfo(keyInfo));

        // Trusting the certificate in the current user's root store lets its chain build; the
        // `finally` removes it even if an assertion fails.
        using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                manager.CacheSecurityToken(token);
                Assert.Same(token, manager.LoadTokenFromKeyInfo(keyInfo));
            }
            finally
            {
                store.Remove(certificate);
            }
        }
    }

    [Fact]
    public void CustomUsernameTokenManager_AcceptsEveryToken()
    {
        // Passing means `VerifyToken` returns without throwing, even for a token that is not a
        // username token.
        UsernameTokenManager manager = (UsernameTokenManager)SecurityTokenManager.GetSecurityTokenManagerByTokenType(
            "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#UsernameToken");
        manager.VerifyToken(client.IssueToken());
    }

    private class ExpiredClient : TFSecurityTokenServiceClient
    {
        public ExpiredClient(string url)
            : base(new EndpointReference(new Uri(url)))
        {
        }

        /// <summary>
        /// Keeps the base request and only replaces its lifetime with a negative one.
        /// </summary>
        protected override RequestSecurityToken SetupRequest(AppliesTo appliesTo, Entropy entropy, string tokenType)
        {
            RequestSecurityToken request = base.SetupRequest(appliesTo, entropy, tokenType);
            request.LifeTime = new LifeTime(-60);
            return request;
        }
    }
}
