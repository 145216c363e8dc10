// Stands in for WSE 3.0: the addressing types that the token service client uses.
using System;

namespace Microsoft.Web.Services3.Addressing;

public class EndpointReference
{
    public EndpointReference(Uri address) => Address = address;

    public Uri Address { get; }
}

public class AppliesTo
{
    public AppliesTo(string value) => Value = value;

    public string Value { get; }

    public static explicit operator AppliesTo(string value) => new AppliesTo(value);
}

public static class WSAddressing
{
    public const string AnonymousRole = "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous";
}
