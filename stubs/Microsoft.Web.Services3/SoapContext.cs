// Stands in for WSE 3.0: the message context, its credentials and the attribute that names a SOAP action.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3
{
    public class SoapContext
    {
        public ContextCredentials Credentials { get; } = new ContextCredentials();
    }

    public class ContextCredentials
    {
        public CredentialSet UltimateReceiver { get; private set; } = new CredentialSet();

        public void SetCredentials(CredentialSet credentials) => UltimateReceiver = credentials;
    }
}

namespace Microsoft.Web.Services3.Design
{
    public class CredentialSet : Collection<SecurityToken>
    {
        public CredentialSet(params SecurityToken[] tokens)
            : base(new List<SecurityToken>(tokens))
        {
        }

        public T GetClientToken<T>() where T : SecurityToken => this.OfType<T>().FirstOrDefault();
    }
}

namespace Microsoft.Web.Services3.Messaging
{
    [AttributeUsage(AttributeTargets.Method)]
    public class SoapMethodAttribute : Attribute
    {
        public SoapMethodAttribute(string action) => Action = action;

        public string Action { get; }

        public string ResponseAction { get; set; }
    }
}
