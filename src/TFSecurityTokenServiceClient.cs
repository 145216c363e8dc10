/*
 * Acts as a WS-Trust client that asks a security token service to issue, renew, validate or cancel
 * SAML-style tokens, in synchronous and Begin/End asynchronous forms. Every operation builds its
 * request through SetupRequest. It then picks either a SAML-suffixed action or, when the
 * constructor flag is set, the plain WS-Trust action, and sends the request through the base
 * client. Issue and renew responses pass through RetrieveSecurityToken, which checks the returned
 * token, attaches a proof key or proof token and may cache it. Validate and cancel read a status
 * code or a cancellation flag instead. Overloads that take no token use the client token held in
 * the ultimate-receiver credentials of the request context.
 */
using System;
using System.Xml;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Messaging;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Cryptography;
using Microsoft.Web.Services3.Security.Tokens;
using Minerex.Financial.Security.DirectoryServices.WebServices.Security.Token.ServiceClient.Properties;
using Minerex.Financial.Security.WebServices.Security.Token.TF;
using Minerex.Financial.Security.WebServices.Security.Token.TFSaml;

namespace Minerex.Financial.Security.WebServices.Security.Token.ServiceClient
{
    public class TFSecurityTokenServiceClient : SecurityTokenServiceClient
    {
        /// <summary>
        /// When true, requests carry the generic WS-Trust action URIs (for example RST/Issue)
        /// instead of the ones ending in /SAML; the request type URI is the same either way.
        /// </summary>
        private bool _useIssueTokenAction;
        
        /// <summary>
        /// Defaults to the SAML-suffixed actions.
        /// </summary>
        public TFSecurityTokenServiceClient(EndpointReference endpoint)
            : this(endpoint, false)
        {
        }

        /// <summary>
        /// The flag is fixed for the life of the client and applies to every operation, synchronous
        /// or asynchronous.
        /// </summary>
        public TFSecurityTokenServiceClient(EndpointReference endpoint, bool useIssueTokenAction)
            : base(endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }

            // Every request from this client is sent as SOAP 1.2.
            this.SoapVersion = System.Web.Services.Protocols.SoapProtocolVersion.Soap12;
            _useIssueTokenAction = useIssueTokenAction;
        }

        #region Asynchronous from Microsoft.Web.Services3.Security.SecurityTokenServiceClient

        public virtual IAsyncResult BeginIssueToken(AsyncCallback callback, object state)
        {
            // A null appliesTo becomes the anonymous role and null entropy means no entropy
            // element; SetupRequest handles both.
            return BeginIssueToken(null, null, callback, state);
        }

        public virtual IAsyncResult BeginIssueToken(AppliesTo appliesTo, AsyncCallback callback, object state)
        {
            return BeginIssueToken(appliesTo, null, callback, state);
        }

        public virtual IAsyncResult BeginIssueToken(AppliesTo appliesTo, Entropy entropy, AsyncCallback callback, object state)
        {
            RequestSecurityToken req;
            // Starts with the SAML-suffixed action, replaced below only when the flag is set.
            string action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue/SAML";

            // The token type here is always TFSamlToken's, unlike the synchronous three-argument
            // IssueToken, which forwards any token type.
            req = this.SetupRequest(appliesTo, entropy);
            req.RequestTypeUri = "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue";

            if (_useIssueTokenAction)
            {
                action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue";
            }

            // Completion must go through EndIssueToken, which reads the result as a TFSamlToken.
            return base.BeginRequestSecurityToken(req, action, callback, state);
        }

        public virtual TFSamlToken EndIssueToken(IAsyncResult result)
        {
            // RetrieveSecurityToken runs here; if the service returns a different token type, the
            // 'as' cast yields null rather than throwing.
            return this.EndRequestToken(result) as TFSamlToken;
        }

        public virtual IAsyncResult BeginRenewToken(AsyncCallback callback, object state)
        {
            return BeginRenewToken(null, null, callback, state);
        }

        public virtual IAsyncResult BeginRenewToken(AppliesTo appliesTo, AsyncCallback callback, object state)
        {
            return BeginRenewToken(appliesTo, null, callback, state);
        }

        public virtual IAsyncResult BeginRenewToken(AppliesTo appliesTo, Entropy entropy, AsyncCallback callback, object state)
        {
            // Renews the TFSamlToken found in the ultimate receiver's credentials on the request
            // context, passing whatever that lookup returns straight to the four-argument
            // overload.
            return BeginRenewToken(appliesTo, entropy, base.RequestSoapContext.Credentials.UltimateReceiver.GetClientToken<TFSamlToken>(), callback, state);
        }

        public virtual IAsyncResult BeginRenewToken(AppliesTo appliesTo, Entropy entropy, SecurityToken token, AsyncCallback callback, object state)
        {
            RequestSecurityToken req = this.SetupRequest(appliesTo, entropy);
            string action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Renew/SAML";

            req.RequestTypeUri = "http://schemas.xmlsoap.org/ws/2005/02/trust/Renew";

            if (_useIssueTokenAction)
            {
                action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Renew";
            }

            // A standalone document serves only as the factory for the RenewTarget element that is
            // added to the request's extra elements.
            XmlDocument envelope = new XmlDocument();
            XmlElement renewTarget = envelope.CreateElement("wst", "RenewTarget", "http://schemas.xmlsoap.org/ws/2005/02/trust");
            // This asynchronous path embeds the token's full XML in RenewTarget, whereas the
            // synchronous RenewToken embeds a SecurityTokenReference to it.
            renewTarget.AppendChild(token.GetXml(envelope));
           
            req.AnyElements.Add(renewTarget);

            return base.BeginRequestSecurityToken(req, action, callback, state);
        }

        public virtual TFSamlToken EndRenewToken(IAsyncResult result)
        {
            // Goes through the same token retrieval, proof-key handling and caching as issue.
            return this.EndRequestToken(result) as TFSamlToken;
        }

        public virtual IAsyncResult BeginValidateToken(AsyncCallback callback, object state)
        {
            return BeginValidateToken(null, null, callback, state);
        }

        public virtual IAsyncResult BeginValidateToken(AppliesTo appliesTo, AsyncCallback callback, object state)
        {
            return BeginValidateToken(appliesTo, null, callback, state);
        }

        /// <summary>
        /// No token is attached: the request carries only the validate request type, the applies-to
        /// value and optional entropy.
        /// </summary>
        public virtual IAsyncResult BeginValidateToken(AppliesTo appliesTo, Entropy entropy, AsyncCallback callback, object state)
        {
            RequestSecurityToken req = this.SetupRequest(appliesTo, entropy);
            string action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Validate/SAML";

            req.RequestTypeUri = "http://schemas.xmlsoap.org/ws/2005/02/trust/Validate";

            if (_useIssueTokenAction)
            {
                action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Validate";
            }

            return base.BeginRequestSecurityToken(req, action, callback, state);
        }

        /// <summary>
        /// Returns true only when the response contains a wst:Status whose wst:Code is the WS-Trust
        /// valid status URI.
        /// </summary>
        public virtual bool EndValidateToken(IAsyncResult result)
        {
            // EndRequest checks the async result but, unlike EndRequestToken, skips token
            // retrieval, since a validate response is read for its status only.
            RequestSecurityTokenResponse reqResponse = EndRequest(result);

            // Matching is by qualified name, so only elements written with the 'wst' prefix count;
            // the first such Status with a valid Code returns true.
            foreach (XmlElement ele in reqResponse.AnyElements)
            {
                if (ele.Name == "wst:Status")
                {
                    // Searches backward from the last child, so if a Status held more than one
                    // Code element, the last one is tested.
                    XmlNode n = ele.LastChild;
                    while (n != null && n.Name != "wst:Code")
                    {
                        n = n.PreviousSibling;
                    }

                    if (n != null && n.InnerText == "http://schemas.xmlsoap.org/ws/2005/02/trust/status/valid")
                    {
                        return true;
                    }
                }
            }

            // No Status element, a Status without a Code child, or any other status code all end
            // here as false.
            return false;
        }

        public virtual IAsyncResult BeginCancelToken(AsyncCallback callback, object state)
        {
            return BeginCancelToken(null, null, callback, state);
        }

        public virtual IAsyncResult BeginCancelToken(AppliesTo appliesTo, AsyncCallback callback, object state)
        {
            return BeginCancelToken(appliesTo, null, callback, state);
        }

        public virtual IAsyncResult BeginCancelToken(AppliesTo appliesTo, Entropy entropy, AsyncCallback callback, object state)
        {
            // Cancels the TFSamlToken taken from the ultimate receiver's credentials on the
            // request context.
            return BeginCancelToken(appliesTo, entropy, base.RequestSoapContext.Credentials.UltimateReceiver.GetClientToken<TFSamlToken>(), callback, state);
        }

        public virtual IAsyncResult BeginCancelToken(AppliesTo appliesTo, Entropy entropy, SecurityToken token, AsyncCallback callback, object state)
        {
            RequestSecurityToken req;
            string action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Cancel/SAML";

            req = this.SetupRequest(appliesTo, entropy);
            XmlDocument envelope = new XmlDocument();
            XmlElement cancelTarget = envelope.CreateElement("wst", "CancelTarget", "http://schemas.xmlsoap.org/ws/2005/02/trust");
            // Cancel references the token through a SecurityTokenReference instead of embedding
            // the token itself.
            cancelTarget.AppendChild(new SecurityTokenReference(token).GetXml(envelope));
            req.AnyElements.Add(cancelTarget);
            req.RequestTypeUri = "http://schemas.xmlsoap.org/ws/2005/02/trust/Cancel";

            if (_useIssueTokenAction)
            {
                action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Cancel";
            }

            return base.BeginRequestSecurityToken(req, action, callback, state);
        }

        public virtual bool EndCancelToken(IAsyncResult result)
        {
            // The result is the response's RequestedTokenCancelled flag; no token is retrieved or
            // cached.
            return EndRequest(result).RequestedTokenCancelled;
        }
        #endregion

        #region Synchronous
        public virtual TFSecurityToken IssueTFSecurityToken(SecurityToken token)
        {
            // Puts the given token into the credentials of the request context before issuing, so
            // the issue request is made under that token.
            base.RequestSoapContext.Credentials.SetCredentials(new CredentialSet(token));

            return this.IssueTFSecurityToken();
        }

        public virtual TFSecurityToken IssueTFSecurityToken()
        {
            return this.IssueTFSecurityToken(null, null);
        }

        public virtual TFSecurityToken IssueTFSecurityToken(AppliesTo appliesTo)
        {
            return this.IssueTFSecurityToken(appliesTo, null);
        }

        public virtual TFSecurityToken IssueTFSecurityToken(AppliesTo appliesTo, Entropy entropy)
        {
            // Asks for TFSecurityToken's token type; the 'as' cast gives null if the service
            // returns another kind of token.
            return this.IssueToken(appliesTo, entropy, TFSecurityToken.TokenTypeUri) as TFSecurityToken;
        }


        /// <summary>
        /// Uses the default applies-to and no entropy, so the response must carry a proof token or
        /// RetrieveSecurityToken throws a TrustFault.
        /// </summary>
        public virtual TFSamlToken IssueToken()
        {
            return this.IssueToken(null, null);
        }

        public virtual TFSamlToken IssueToken(AppliesTo appliesTo)
        {
            return this.IssueToken(appliesTo, null);
        }

        public virtual TFSamlToken IssueToken(AppliesTo appliesTo, Entropy entropy)
        {
            return this.IssueToken(appliesTo, entropy, TFSamlToken.TokenTypeUri) as TFSamlToken;
        }

        /// <summary>
        /// The attribute names the SAML-suffixed request and response actions, while the action
        /// string passed below can switch to the generic one.
        /// </summary>
        [SoapMethod("http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue/SAML", ResponseAction = "http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue/SAML")]
        public virtual SecurityToken IssueToken(AppliesTo appliesTo, Entropy entropy, string tokenType)
        {
            RequestSecurityToken req;
            string action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue/SAML";

            // This is the only path that forwards a caller-chosen token type to SetupRequest.
            req = this.SetupRequest(appliesTo, entropy, tokenType);
            req.RequestTypeUri = "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue";

            if (_useIssueTokenAction)
            {
                action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue";
            }

            // The raw response is turned into a checked token, with its proof key or proof token
            // set, before it is returned.
            return RetrieveSecurityToken(req, this.RequestSecurityToken(req, action));
        }

        public virtual TFSamlToken RenewToken()
        {
            return this.RenewToken(null, null);
        }

        public virtual TFSamlToken RenewToken(AppliesTo appliesTo)
        {
            return this.RenewToken(appliesTo, null);
        }

        public virtual TFSamlToken RenewToken(AppliesTo appliesTo, Entropy entropy)
        {
            // Renews the TFSamlToken held in the ultimate receiver's credentials on the request
            // context.
            return this.RenewToken(appliesTo, entropy, base.RequestSoapContext.Credentials.UltimateReceiver.GetClientToken<TFSamlToken>());
        }

        [SoapMethod("http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Renew/SAML", ResponseAction = "http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue/SAML")]
        public virtual TFSamlToken RenewToken(AppliesTo appliesTo, Entropy entropy, SecurityToken token)
        {
            RequestSecurityToken req = this.SetupRequest(appliesTo, entropy);
            string action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Renew/SAML";

            req.RequestTypeUri = "http://schemas.xmlsoap.org/ws/2005/02/trust/Renew";

            if (_useIssueTokenAction)
            {
                action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Renew";
            }

            XmlDocument envelope = new XmlDocument();
            XmlElement renewTarget = envelope.CreateElement("wst", "RenewTarget", "http://schemas.xmlsoap.org/ws/2005/02/trust");
            // References the token rather than embedding its XML, in the same way as the cancel
            // methods.
            renewTarget.AppendChild(new SecurityTokenReference(token).GetXml(envelope));

            req.AnyElements.Add(renewTarget);

            // The 'as' cast returns null when the service issues something other than a
            // TFSamlToken.
            return RetrieveSecurityToken(req, this.RequestSecurityToken(req, action)) as TFSamlToken;
        }

        public virtual bool ValidateToken()
        {
            return this.ValidateToken(null, null);
        }

        public virtual bool ValidateToken(AppliesTo appliesTo)
        {
            return this.ValidateToken(appliesTo, null);
        }

        [SoapMethod("http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Validate/SAML", ResponseAction = "http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue/SAML")]
        public virtual bool ValidateToken(AppliesTo appliesTo, Entropy entropy)
        {
            RequestSecurityToken req = this.SetupRequest(appliesTo, entropy);
            string action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Validate/SAML";

            req.RequestTypeUri = "http://schemas.xmlsoap.org/ws/2005/02/trust/Validate";

            if (_useIssueTokenAction)
            {
                action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Validate";
            }

            // Sent synchronously; the response is read for its status only, with no token
            // retrieval or caching.
            RequestSecurityTokenResponse reqResponse = this.RequestSecurityToken(req, action);

            foreach (XmlElement ele in reqResponse.AnyElements)
            {
                if (ele.Name == "wst:Status")
                {
                    // Scans forward from the first child, so the first Code element in a Status is
                    // tested, not the last as in EndValidateToken.
                    XmlNode n = ele.FirstChild;
                    while (n != null && n.Name != "wst:Code")
                    {
                        n = n.NextSibling;
                    }

                    if (n != null && n.InnerText == "http://schemas.xmlsoap.org/ws/2005/02/trust/status/valid")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public virtual bool CancelToken()
        {
            return this.CancelToken(null, null);
        }

        public virtual bool CancelToken(AppliesTo appliesTo)
        {
            return this.CancelToken(appliesTo, null);
        }

        public virtual bool CancelToken(AppliesTo appliesTo, Entropy entropy)
        {
            // Cancels the TFSamlToken held in the ultimate receiver's credentials on the request
            // context.
            return this.CancelToken(appliesTo, entropy, base.RequestSoapContext.Credentials.UltimateReceiver.GetClientToken<TFSamlToken>());
        }

        [SoapMethod("http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Cancel/SAML", ResponseAction = "http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue/SAML")]
        public virtual bool CancelToken(AppliesTo appliesTo, Entropy entropy, SecurityToken token)
        {
            RequestSecurityToken req;
            string action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Cancel/SAML";

            req = this.SetupRequest(appliesTo, entropy);
            XmlDocument envelope = new XmlDocument();
            XmlElement cancelTarget = envelope.CreateElement("wst", "CancelTarget", "http://schemas.xmlsoap.org/ws/2005/02/trust");
            cancelTarget.AppendChild(new SecurityTokenReference(token).GetXml(envelope));
            req.AnyElements.Add(cancelTarget);
            req.RequestTypeUri = "http://schemas.xmlsoap.org/ws/2005/02/trust/Cancel";

            if (_useIssueTokenAction)
            {
                action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Cancel";
            }

            // Returns the RequestedTokenCancelled flag of the response.
            return this.RequestSecurityToken(req, action).RequestedTokenCancelled;
        }

        #endregion

        #region Protected members
        /// <summary>
        /// Throws ArgumentException unless result came from the base Begin call and still carries
        /// its RequestSecurityToken, then completes the call and returns the raw response.
        /// </summary>
        protected RequestSecurityTokenResponse EndRequest(IAsyncResult result)
        {
            SecurityTokenServiceClient.SecurityTokenServiceAsyncResult asyncResult = result as SecurityTokenServiceClient.SecurityTokenServiceAsyncResult;
            if (asyncResult == null)
            {
                throw new ArgumentException(Resources.InvalidSecurityTokenServiceAsyncResult, "result");
            }

            RequestSecurityToken request = asyncResult.Request as RequestSecurityToken;

            if (request == null)
            {
                throw new ArgumentException(Resources.RequestSecurityTokenRetrieveError, "asyncResult");
            }

            return base.EndRequestSecurityToken(result);
        }

        /// <summary>
        /// Makes the same checks as EndRequest, but also keeps the original request, because
        /// RetrieveSecurityToken needs its entropy to build the proof key.
        /// </summary>
        protected SecurityToken EndRequestToken(IAsyncResult result)
        {
            SecurityTokenServiceClient.SecurityTokenServiceAsyncResult asyncResult = result as SecurityTokenServiceClient.SecurityTokenServiceAsyncResult;
            if (asyncResult == null)
            {
                throw new ArgumentException(Resources.InvalidSecurityTokenServiceAsyncResult, "result");
            }

            RequestSecurityToken request = asyncResult.Request as RequestSecurityToken;

            if (request == null)
            {
                throw new ArgumentException(Resources.RequestSecurityTokenRetrieveError, "asyncResult");
            }

            return this.RetrieveSecurityToken(request, base.EndRequestSecurityToken(result));
        }

        /// <summary>
        /// Retrieves the <see cref="SecurityToken"/> from the <see cref="RequestSecurityTokenResponse"/>
        /// </summary>
        /// <param name="request">The request that was sent to the target server with a valid <see cref="RequestSecurityTokenResponse.RequestedSecurityToken"/> field.</param>
        /// <param name="response">The response that was sent from the target server with a valid <see cref="RequestSecurityTokenResponse.RequestedSecurityToken"/> field.</param>
        /// <returns>Returns an <see cref="Microsoft.Web.Services3.Security.Tokens.SecurityToken"/></returns>
        protected virtual SecurityToken RetrieveSecurityToken(RequestSecurityToken request, RequestSecurityTokenResponse response)
        {
            if (request == null) { throw new ArgumentNullException("request"); }
            if (response == null) { throw new ArgumentNullException("response"); }

            // Any token type is returned as is; only a TFSamlToken gets the validity check, a
            // proof key or proof token, and caching.
            SecurityToken requestedToken = response.RequestedSecurityToken.SecurityToken;
            TFSamlToken providedSaml = null;

            if (requestedToken is TFSamlToken)
            {
                providedSaml = requestedToken as TFSamlToken;

                if (providedSaml == null)
                {
                    throw new TrustFault("The specified request failed", TrustFault.RequestFailedCode, new Exception(Resources.InvalidResponseSamlToken));
                }

                // CheckValid runs before any key work or caching.
                providedSaml.CheckValid();
            }

            // Four cases, in order. When both sides supplied entropy, a key is computed. When only
            // the client did and no proof token came back, the client entropy becomes the key.
            // When a proof token came back, it is attached. Otherwise no key source exists and a
            // TrustFault is thrown.
            if (request.Entropy != null && response.Entropy != null)
            {
                // The key object is created for TFSamlToken's token type even when the returned
                // token is another type; in that case the derived key is dropped.
                SymmetricKeyAlgorithm key = SecurityTokenManager.CreateTokenKeyAlgorithm(TFSamlToken.TokenTypeUri, typeof(SymmetricKeyAlgorithm)) as SymmetricKeyAlgorithm;
                // A proof token is optional here, but if one is present it must name the PSHA1
                // computed-key algorithm.
                if (response.RequestedProofToken != null && response.RequestedProofToken.ComputedKeyAlgorithm != "http://schemas.xmlsoap.org/ws/2005/02/trust/CK/PSHA1")
                {
                    throw new TrustFault("The specified request failed", TrustFault.RequestFailedCode, new Exception(Resources.ProfKeyUnsupportedAlgorithm));
                }

                // KeySize is in bits, so shifting right by 3 converts it to bytes; a 256-bit key
                // needs 32 bytes.
                int octets = key.KeySize >> 3;
                // Derives the key with P_SHA1 from the client entropy and then the service
                // entropy, taking the first octets bytes of output.
                key.KeyBytes = new PSHA1(request.Entropy.KeyBytes, response.Entropy.KeyBytes).GetKeyBytes(0, octets);

                if (requestedToken is TFSamlToken)
                {
                    providedSaml.ProofKey = key;
                }
            }
            else if (response.RequestedProofToken == null && request.Entropy != null)
            {
                // use the request entropy bytes as the key
                SymmetricKeyAlgorithm key = SecurityTokenManager.CreateTokenKeyAlgorithm(TFSamlToken.TokenTypeUri, typeof(SymmetricKeyAlgorithm)) as SymmetricKeyAlgorithm;
                // Reached when the service returned neither entropy nor a proof token, so the only
                // key material is the client's own bytes.
                key.KeyBytes = request.Entropy.KeyBytes;

                if (requestedToken is TFSamlToken)
                {
                    providedSaml.ProofKey = key;
                }
            }
            else if (response.RequestedProofToken != null)
            {
                if (requestedToken is TFSamlToken)
                {
                    // No key is derived here; the proof token from the response is attached as is.
                    providedSaml.ProofToken = response.RequestedProofToken;
                }
            }
            else
            {
                // Reached when the client sent no entropy and the response has no proof token,
                // leaving nothing to key the token with.
                throw new TrustFault("The specified request failed", TrustFault.RequestFailedCode, new Exception(Resources.ResponseProfKeyMissing));
            }

            // cache the SAML token
            if (requestedToken is TFSamlToken && providedSaml.Conditions.DoNotCache == false)
            {
                // Stored only when the token's conditions allow caching, and only after its proof
                // key or proof token has been set.
                SecurityTokenManager.Cache(providedSaml);
            }

            // Returned even when it is not a TFSamlToken; typed callers then get null from their
            // casts.
            return requestedToken;
        }


        protected virtual RequestSecurityToken SetupRequest(AppliesTo appliesTo, Entropy entropy)
        {
            // Defaults the token type to TFSamlToken's URI.
            return SetupRequest(appliesTo, entropy, TFSamlToken.TokenTypeUri);
        }

        protected virtual RequestSecurityToken SetupRequest(AppliesTo appliesTo, Entropy entropy, string tokenType)
        {
            if (appliesTo == null)
            {
                // A null applies-to becomes the WS-Addressing anonymous role, so every request
                // carries an applies-to value.
                appliesTo = (AppliesTo)WSAddressing.AnonymousRole;
            }

            RequestSecurityToken req = new RequestSecurityToken(tokenType, appliesTo);

            // Every request asks for the same fixed lifetime, built from the value 600.
            req.LifeTime = new LifeTime(600);
            if (entropy != null)
            {
                // Client entropy must be at least 16 bytes: 8 bytes throws, while 16 or more is
                // accepted.
                if (entropy.KeyBytes.Length < 16)
                {
                    throw new Exception(Resources.RequestEntropyInvalidLength);
                }

                // Null entropy leaves the request without entropy, so RetrieveSecurityToken then
                // needs a proof token in the response.
                req.Entropy = entropy;
            }

            return req;
        }

        #endregion
    }
}
