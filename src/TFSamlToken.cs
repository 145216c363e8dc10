/*
 * Wraps a SAML assertion element as a security token. The constructor keeps the element and reads
 * its Conditions once into TFSamlConditions, whose time bounds CheckValid compares with the
 * current UTC time. The key identifier is read from the AssertionID attribute on each access.
 * GetXml imports a deep copy of the kept element into the caller's document. TFSamlTokenManager
 * builds a token straight from whatever element it is handed.
 */
using System;
using System.Xml;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Cryptography;
using Microsoft.Web.Services3.Security.Tokens;

namespace Minerex.Financial.Security.WebServices.Security.Token.TFSaml
{
    /// <summary>
    /// A SAML 1.1 assertion issued by the TF security token service.
    /// </summary>
    public class TFSamlToken : SecurityToken
    {
        public const string TokenTypeUri = "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV1.1";
        public const string SamlNamespace = "urn:oasis:names:tc:SAML:1.0:assertion";

        private readonly XmlElement assertion;

        public TFSamlToken(XmlElement assertion)
            : base(TokenTypeUri)
        {
            this.assertion = assertion;
            // The Conditions child is looked up by local name in the SAML 1.0 assertion namespace.
            // When it is absent the indexer yields null, and TFSamlConditions then leaves both
            // bounds open.
            this.Conditions = new TFSamlConditions(assertion["Conditions", SamlNamespace]);
        }

        public override KeyIdentifier KeyIdentifier => new KeyIdentifier(this.assertion.GetAttribute("AssertionID"));

        public TFSamlConditions Conditions { get; }

        /// <summary>The proof key computed from the request's and the service's entropy.</summary>
        public SymmetricKeyAlgorithm ProofKey { get; set; }

        /// <summary>The service's proof token, where the request carried no entropy.</summary>
        public RequestedProofToken ProofToken { get; set; }

        /// <summary>
        /// NotBefore is inclusive and NotOnOrAfter exclusive. With NotBefore 10:00:00 and
        /// NotOnOrAfter 10:10:00, the token passes at 10:00:00 and at 10:09:59 but throws a
        /// TrustFault at 10:10:00.
        /// </summary>
        public void CheckValid()
        {
            DateTime now = DateTime.UtcNow;
            if (now < this.Conditions.NotBefore || now >= this.Conditions.NotOnOrAfter)
            {
                throw new TrustFault("The SAML token is not valid at this time", TrustFault.RequestFailedCode, null);
            }
        }

        /// <summary>
        /// ImportNode with deep set to true copies the whole assertion and leaves the kept element
        /// in its own document, so GetXml can be called again for other documents. The copy is not
        /// yet attached to the target document, so the caller must append it.
        /// </summary>
        public override XmlElement GetXml(XmlDocument document) => (XmlElement)document.ImportNode(this.assertion, true);
    }

    /// <summary>
    /// The saml:Conditions of an assertion; a missing bound leaves the assertion open on that side.
    /// </summary>
    public class TFSamlConditions
    {
        public TFSamlConditions(XmlElement conditions)
        {
            // A null element gives NotBefore = DateTime.MinValue, NotOnOrAfter = DateTime.MaxValue
            // and DoNotCache false, so CheckValid then passes at any time.
            this.NotBefore = Time(conditions, "NotBefore", DateTime.MinValue);
            this.NotOnOrAfter = Time(conditions, "NotOnOrAfter", DateTime.MaxValue);
            // Only the presence of a DoNotCacheCondition child in the SAML namespace counts; its
            // content is not read.
            this.DoNotCache = conditions != null && conditions["DoNotCacheCondition", TFSamlToken.SamlNamespace] != null;
        }

        public DateTime NotBefore { get; }

        public DateTime NotOnOrAfter { get; }

        public bool DoNotCache { get; }

        /// <summary>
        /// XmlDateTimeSerializationMode.Utc converts a value with an offset to UTC and takes one
        /// without a zone as UTC. An attribute that is present but not a valid xs:dateTime,
        /// including an empty one, makes XmlConvert throw FormatException rather than fall back to
        /// the open bound.
        /// </summary>
        private static DateTime Time(XmlElement conditions, string name, DateTime missing) =>
            conditions == null || !conditions.HasAttribute(name) ? missing : XmlConvert.ToDateTime(conditions.GetAttribute(name), XmlDateTimeSerializationMode.Utc);
    }

    public class TFSamlTokenManager : SecurityTokenManager
    {
        /// <summary>
        /// This is the same URI the token passes to its base constructor, which ties this manager
        /// to TFSamlToken's type.
        /// </summary>
        public override string TokenType => TFSamlToken.TokenTypeUri;

        public override SecurityToken LoadTokenFromXml(XmlElement element) => new TFSamlToken(element);
    }
}
