/*
 * Wraps a TF token element as a security token whose key identifier is the element's Id attribute,
 * read afresh on each access. GetXml imports a deep copy of the element into the caller's document
 * and leaves the kept element where it is. TFSecurityTokenManager pairs the token type URI, which
 * is the namespace followed by "#TFSecurityToken", with a loader that wraps whatever element it is
 * given.
 */
using System.Xml;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

namespace Minerex.Financial.Security.WebServices.Security.Token.TF
{
    /// <summary>
    /// The TF security token: a tf:TFSecurityToken element whose Id attribute identifies it.
    /// </summary>
    public class TFSecurityToken : SecurityToken
    {
        public const string TFNamespace = "http://security.schemas.tfn.minerex.com/TfSecurityToken/2007-01-25/";
        public const string TokenTypeUri = TFNamespace + "#TFSecurityToken";

        private readonly XmlElement element;

        public TFSecurityToken(XmlElement element)
            : base(TokenTypeUri) => this.element = element;

        public override KeyIdentifier KeyIdentifier => new KeyIdentifier(this.element.GetAttribute("Id"));

        public override XmlElement GetXml(XmlDocument document) => (XmlElement)document.ImportNode(this.element, true);
    }

    public class TFSecurityTokenManager : SecurityTokenManager
    {
        public override string TokenType => TFSecurityToken.TokenTypeUri;

        public override SecurityToken LoadTokenFromXml(XmlElement element) => new TFSecurityToken(element);
    }
}
