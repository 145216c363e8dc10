/*
 * Subclasses the WSE username token manager with a parameterless constructor and a VerifyToken
 * override whose body is empty.
 */
using System.Security.Cryptography;

using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

namespace Minerex.Financial.Security.WebServices.Security.Token.ServiceClient
{
    class CustomUsernameTokenManager : UsernameTokenManager
    {
        public CustomUsernameTokenManager()
        {
        }

        public override void VerifyToken(SecurityToken token)
        {
        }
    }
}
