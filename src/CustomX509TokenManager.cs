using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

namespace Minerex.Financial.Security.WebServices.Security.Token.ServiceClient
{
    /// <summary>
    /// X509 token manager that puts a most-recently-used cache of eight tokens, keyed by key
    /// identifier, in front of the base lookup.
    /// </summary>
    class CustomX509TokenManager : X509SecurityTokenManager
    {
        private MRUSecurityTokenCache cache = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomX509TokenManager"/> class.
        /// </summary>
        public CustomX509TokenManager()
            : base()
        {
            this.cache = new MRUSecurityTokenCache(8);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomX509TokenManager"/> class.
        /// </summary>
        /// <param name="nodes">The <see cref="XmlNodeList"/> containing one or more <see cref="X509SecurityToken"/> nodes.</param>
        public CustomX509TokenManager(XmlNodeList nodes)
            : base(nodes)
        {
            this.cache = new MRUSecurityTokenCache(8);
        }

        /// <summary>
        /// Returns a security token referenced by the child <c>key</c> element within the <paramref name="keyInfo"/>element.
        /// </summary>
        /// <param name="keyInfo">A <see cref="KeyInfo"/> object containing a reference to a security token.</param>
        /// <returns>A security token; otherwise <b>null</b>.</returns>
        public override SecurityToken LoadTokenFromKeyInfo(KeyInfo keyInfo)
        {
            SecurityToken token = null;

            // Only SecurityTokenReference clauses that carry a key identifier are looked up in the
            // cache; other clauses are skipped, and if no clause hits the cache the base lookup
            // runs over the whole KeyInfo.
            foreach (KeyInfoClause clause in keyInfo)
            {
                if (clause is SecurityTokenReference)
                {
                    SecurityTokenReference r = (SecurityTokenReference)clause;
                    if (r.KeyIdentifier == null)
                    {
                        continue;
                    }

                    token = this.cache[r.KeyIdentifier.Identifier];
                    if (token != null)
                    {
                        return token;
                    }
                }
            }

            return base.LoadTokenFromKeyInfo(keyInfo);
        }

        public override void CacheSecurityToken(SecurityToken token)
        {
            // token.KeyIdentifier is read before any type check, so every token passed here must
            // carry a key identifier.
            if (this.cache.Contains(token.KeyIdentifier.Identifier))
            {
                //Already in the cache
                return;
            }

            if (token is X509SecurityToken)
            {
                X509SecurityToken xToken = (X509SecurityToken)token;

                X509Chain chain = new X509Chain();

                // Only X509 tokens whose certificate chain builds under the default X509Chain
                // policy are cached; any other token type, or a chain that fails to build, is left
                // out without an error.
                if (chain.Build(xToken.Certificate))
                {
                    this.cache.Add(token.KeyIdentifier.Identifier, token);
                }
            }
        }
    }
}
