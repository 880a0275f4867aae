/*
 * The service client that ClientWrapper hands out: the SOAP and the REST clients both implement
 * the IDSService members and dispose of their channels or connections through IDisposable.
 */
using System;

namespace Zalvizo.DswsApi
{
    internal interface IDSServiceClient : IDSService, IDisposable
    {
    }
}
